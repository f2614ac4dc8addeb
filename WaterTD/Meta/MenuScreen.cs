using UnityEngine;
using UnityEngine.UI;
using WaterTD.Game;
using WaterTD.Localization;

namespace WaterTD.Meta
{
    // The title screen. Builds its own menu UI at boot, over a sea-and-sky backdrop: Continue,
    // New game, Load, Settings, Credits and Quit, plus the level map, the skill tree, the save
    // slots and the confirmation dialogs. Pages swap on a router: no stacked panels.
    public class MenuScreen : MonoBehaviour
    {
        [SerializeField] CampaignAsset campaign;
        [SerializeField] SkillTreeAsset tree;
        public static bool OpenTreeOnLoad;
        public static bool OpenLevelsOnLoad;
        public static bool OpenSettingsOnLoad;
        public static bool OpenSlotsOnLoad;
        /// <summary>
        /// This is consumed only when the menu opens on the tree, and then cleared.
        /// </summary>
        public static bool TutorialTreeHint; // hint at buying a node once the tree opens, once
        public static bool OpenThanksOnLoad; // demo: back from the playtest, on the Thanks page
        static bool sessionSent; // one connect telemetry per app session, not per menu visit

        SkillTreeScreen treeScreen;
        WaterTD.Game.LevelAsset[] fullLevels; // the whole campaign, before the demo trim
        bool hasProgress;
        SlotsPage slotsPage;
        bool anyProgress;
        bool allEmpty;
        UnityEngine.UI.Text overwriteTitle;
        UnityEngine.UI.Text deleteTitle;
        LevelSelectPage levelsPage;
        const float DemoCarryRest = 84f;
        const float PrimaryWidth = 200f;
        const float ButtonWidth = 160f;
        public const string ComposerChannel = "https://video.example/@composer";
        public const string DiscordInvite = "https://chat.example/invite";

        static void SendSession(SaveData save)
        {
            // The flag is set before anything else, so later menu visits in the same session
            // return here at once. Only ResetForPlaySession clears it.
            if (sessionSent) return;
            sessionSent = true;
            int cleared = 0;
            // For example, five records with three cleared give 3. Nodes bought at ranks 2 and 1
            // give 3 points.
            foreach (LevelRecord r in save.levels) if (r.cleared) cleared++;
            int points = 0;
            foreach (NodePurchase p in save.nodes) points += p.ranks;
            Playtest.Session(cleared, points);
        }

        // Domain Reload is off, so statics persist across play sessions: a session flag must
        // never outlive it.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlaySession()
        {
            // Every load-time flag is cleared here too. A flag left true when Play Mode stopped
            // would otherwise open the tree or another page on the next run's first boot.
            sessionSent = false;
            OpenTreeOnLoad = false;
            OpenLevelsOnLoad = false;
            OpenSettingsOnLoad = false;
            OpenSlotsOnLoad = false;
            TutorialTreeHint = false;
            OpenThanksOnLoad = false;
        }

        public MenuRouter Router { get; private set; }
        /// <summary>
        /// This starts at 1 to match the dialog's starting title. Each tap of an occupied slot
        /// rewrites it.
        /// </summary>
        int overwriteSlot = 1; // the slot the overwrite prompt acts on
        int deleteSlot = 1;

        // The title's plank buttons, in display order, for DropPlanks.
        readonly System.Collections.Generic.List<Button> titlePlanks = new System.Collections.Generic.List<Button>();

        // The tree door's retry label: none after a win, the level's number when it is known.
        public static string TreeRetryLabel(bool lastWon, int playedIndex)
        {
            if (lastWon) return null;
            // playedIndex is zero-based, so index 0 reads as level 1. A negative index (not found,
            // or no campaign) falls back to the label without a number.
            return playedIndex >= 0 ? Loc.F("tree.door.retry_level", ("n", playedIndex + 1))
                                    : Loc.T("tree.door.retry");
        }

        void Start()
        {
            // The title's pause lives here, not on SeaSky: SeaSky stays safe for any scene that
            // borrows it, and Play Mode carries no stale 0 between runs.
            Time.timeScale = 1f;
            // The whole campaign, before the demo trim.
            fullLevels = campaign != null ? campaign.levels : null;
            // fullLevels was captured above, before this reassignment, so the level page still
            // receives every level. Everything else that reads campaign, including the slot count
            // and the challenge backfill, sees only the trimmed list.
            if (Demo.On && campaign != null) campaign = campaign.Trimmed(2);
            // Pick which save this save-data scene uses before anything reads it. Play Mode
            // restores these statics between runs, so the boot must set them all.
            SaveSlots.Summary[] slots = SaveSlots.ReadAll();
            int booted = SaveSlots.BootSlot(SaveSlots.Active, slots);
            if (booted != SaveSlots.Active) SaveSlots.Active = booted;
            // This load must come after the slot choice above, because DefaultPath follows
            // SaveSlots.Active. Loading first would reconcile and write back the previously active
            // slot's file.
            SaveData progress = SaveStore.Load(SaveStore.DefaultPath);
            // Bring an older save up to date; write it back only if something changed.
            bool reconcile = SkillTree.ReconcileVersion(tree, progress);
            reconcile |= PointIncome.BackfillChallengeRewards(progress, campaign);
            // Baseline runs on its own line rather than inside the `||` below: written as
            // `reconcile || UnlockArrivals.Baseline(...)`, short-circuiting would skip it whenever
            // an earlier step already changed the save.
            bool baselined = UnlockArrivals.Baseline(tree, progress);
            if (reconcile || baselined) SaveStore.Save(SaveStore.DefaultPath, progress);
            MetaBridge.ReconcileAchievements(progress, campaign, tree);
            // These flags are read once at boot and stay fixed while this menu lives. That is why
            // deleting, loading or failing a reset reloads the Menu scene instead of patching the
            // page in place.
            hasProgress = progress.HasProgress;
            anyProgress = SaveSlots.AnyFilled(slots);
            allEmpty = SaveSlots.AllEmpty(slots);
            bool askCarry = DemoCarry.ShouldAsk(slots);

            // Guarantee a camera and an event system: drop the scene into a fresh canvas and
            // this still draws. The scene's own Camera/EventSystem (if any) wins when present.
            if (Object.FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
                new GameObject("EventSystem",
                    typeof(UnityEngine.EventSystems.EventSystem),
                    typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));
            // The created camera is parented to this object, so it goes away with the menu. Its
            // size of 12 is the home size restored when leaving the tree.
            if (Camera.main == null)
            {
                GameObject camGo = new GameObject("Camera") { tag = "MainCamera" };
                camGo.transform.SetParent(transform, false);
                camGo.transform.position = new Vector3(0f, 0f, -10f);
                Camera cam = camGo.AddComponent<Camera>();
                cam.orthographic = true;
                cam.orthographicSize = 12f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = WaterTD.Game.SeaSky.DayDeep;
            }

            // Sea and sky backdrop: the scene's own, else a fresh one at a fixed zoom.
            WaterTD.Game.SeaSky menuSea = Object.FindAnyObjectByType<WaterTD.Game.SeaSky>();
            if (menuSea == null)
            {
                menuSea = new GameObject("SeaSky").AddComponent<WaterTD.Game.SeaSky>();
                menuSea.transform.SetParent(transform, false);
                menuSea.SetSeed("menu");
                menuSea.fixedZoom = true;
            }
            // Creatures drifting across the backdrop.
            Camera seaCam = Camera.main;
            // seaCam is never null here, because the block above creates a camera when the scene
            // has none. With size 12 and a 16:9 aspect, the half-extents come to about (21.33,
            // 12).
            WaterTD.Game.SeaCreatures.Attach(transform, new Rect(-14f, -6f, 28f, 12f),
                new Vector2(seaCam.orthographicSize * seaCam.aspect, seaCam.orthographicSize), null, true);

            Canvas canvas = WaterTD.Game.HudSkin.Canvas(transform);
            WaterTD.Game.FocusBrackets.Ensure(canvas); // marked targets gain the shared frame
            Router = gameObject.AddComponent<MenuRouter>();

            // Title page: the menu planks, bottom-center over the backdrop.
            GameObject titlePage = Fullscreen(canvas.transform, "Title");
            // Column anchored bottom-center, resting 24px up.
            GameObject titleCol = WaterTD.Game.HudSkin.Bare(WaterTD.Game.HudSkin.Dialog(titlePage.transform, "Column", 200f));
            titleColumn = (RectTransform)titleCol.transform;
            titleColumn.anchorMin = titleColumn.anchorMax = new Vector2(0.5f, 0f);
            titleColumn.pivot = new Vector2(0.5f, 0f);
            titleColumn.anchoredPosition = TitleColumnRest;
            VerticalLayoutGroup titleLayout = titleCol.GetComponent<VerticalLayoutGroup>();
            titleLayout.childForceExpandWidth = false; // fixed-width planks, centered
            titleLayout.childAlignment = TextAnchor.UpperCenter;
            titleLayout.spacing = 8f;
            // The crash note, parchment with red ink, above the planks: showing it is taking it.
            string notice = SaveStore.NoticeLine(SaveStore.TakeNotice());
            if (notice.Length > 0)
            {
                saveNotice = WaterTD.Game.HudSkin.Panel(titleCol.transform, "SaveNotice");
                // The notice must not catch clicks meant for the planks around it.
                saveNotice.transform.Find("Bg").GetComponent<Image>().raycastTarget = false;
                UnityEngine.UI.Text noticeLabel = WaterTD.Game.HudSkin.Label(saveNotice.transform, notice, 16);
                noticeLabel.color = WaterTD.Game.HudSkin.RedInk;
                noticeLabel.alignment = TextAnchor.MiddleCenter;
                noticeLabel.raycastTarget = false;
            }
            // The primary plank is the wider one: Continue with a save, else New game.
            bool noSave = !hasProgress;
            if (hasProgress)
                titlePlanks.Add(WideButton(WaterTD.Game.HudSkin.MenuButton(titleCol.transform, Loc.T("menu.continue"), OpenTree, "button_primary"), PrimaryWidth));
            titlePlanks.Add(WideButton(WaterTD.Game.HudSkin.MenuButton(titleCol.transform, Loc.T("menu.new_game"),
                    NewGame, noSave ? "button_primary" : "button"), noSave ? PrimaryWidth : ButtonWidth));
            Button loadPlank = WideButton(WaterTD.Game.HudSkin.MenuButton(titleCol.transform, Loc.T("menu.load_game"),
                () => ShowSlots(SlotsPage.Mode.Load)), ButtonWidth);
            // The disabled Load plank is still added to titlePlanks, so it fades in with the rest.
            if (!anyProgress)
            {
                loadPlank.interactable = false; // nothing saved anywhere yet
                loadPlank.GetComponentInChildren<UnityEngine.UI.Text>().color = WaterTD.Game.HudSkin.InkSoft;
            }
            titlePlanks.Add(loadPlank);
            titlePlanks.Add(WideButton(WaterTD.Game.HudSkin.MenuButton(titleCol.transform, Loc.T("menu.settings"),
                () => Router.Show("Settings")), ButtonWidth));
            titlePlanks.Add(WideButton(WaterTD.Game.HudSkin.MenuButton(titleCol.transform, Loc.T("menu.credits"),
                () => Router.Show("Credits")), ButtonWidth));
            if (Demo.On)
                titlePlanks.Add(WideButton(WaterTD.Game.HudSkin.MenuButton(titleCol.transform, Loc.T("demo.wishlist"), DemoStore.Open,
                        "button", WaterTD.Game.HudSkin.Gold), ButtonWidth)); // gold tint
            titlePlanks.Add(WideButton(WaterTD.Game.HudSkin.MenuButton(titleCol.transform, Loc.T("menu.quit"), () => Router.Show("Quit")), ButtonWidth));
            Router.Register("Title", titlePage);
            // This runs on every showing of the title, returns included, so the planks animate
            // each time.
            Router.Shown += page => { if (page == "Title") DropPlanks(); };
            // Demo tag in the title's top-right corner.
            if (Demo.On)
            {
                UnityEngine.UI.Text demoTag = WaterTD.Game.HudSkin.Title(titlePage.transform, Loc.T("demo.tag"), 32);
                demoTag.color = WaterTD.Game.HudSkin.Gold;
                demoTag.alignment = TextAnchor.UpperRight;
                demoTag.raycastTarget = false;
                WaterTD.Game.HudSkin.Anchor(demoTag.gameObject, new Vector2(1f, 1f), new Vector2(-12f, -10f));
                ((RectTransform)demoTag.transform).sizeDelta = new Vector2(200f, 32f);
            }

            // Bottom-left: Report a bug, opening the in-game report modal.
            GameObject bugCorner = new GameObject("BugCorner", typeof(RectTransform));
            bugCorner.transform.SetParent(titlePage.transform, false);
            WaterTD.Game.HudSkin.Anchor(bugCorner, new Vector2(0f, 0f), new Vector2(6f, 6f));
            VerticalLayoutGroup bugColumn = bugCorner.AddComponent<VerticalLayoutGroup>();
            bugColumn.childForceExpandWidth = bugColumn.childForceExpandHeight = false;
            bugColumn.childControlWidth = bugColumn.childControlHeight = true;
            ContentSizeFitter bugFit = bugCorner.AddComponent<ContentSizeFitter>();
            bugFit.verticalFit = bugFit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            WaterTD.Game.HudSkin.IconButton(bugCorner.transform, null, Loc.T("pause.report_bug"),
                () => WaterTD.Game.BugReport.Request());

            // Bottom-right: the Discord community, an outbound link.
            GameObject discordCorner = new GameObject("DiscordCorner", typeof(RectTransform));
            discordCorner.transform.SetParent(titlePage.transform, false);
            WaterTD.Game.HudSkin.Anchor(discordCorner, new Vector2(1f, 0f), new Vector2(-6f, 6f));
            VerticalLayoutGroup discordColumn = discordCorner.AddComponent<VerticalLayoutGroup>();
            discordColumn.childForceExpandWidth = discordColumn.childForceExpandHeight = false;
            discordColumn.childControlWidth = discordColumn.childControlHeight = true;
            ContentSizeFitter discordFit = discordCorner.AddComponent<ContentSizeFitter>();
            discordFit.verticalFit = discordFit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            UnityEngine.UI.Button discord = WaterTD.Game.HudSkin.IconButton(discordCorner.transform, null, Loc.T("menu.discord"),
                () => UnityEngine.Application.OpenURL(DiscordInvite));
            // The Discord mark sits inside the icon button.
            GameObject markGo = new GameObject("Mark", typeof(RectTransform));
            markGo.transform.SetParent(discord.transform, false);
            // Index 1 places the mark second among the button's children, so the button's layout
            // puts it after the first child.
            markGo.transform.SetSiblingIndex(1);
            Image mark = markGo.AddComponent<Image>();
            mark.sprite = (Resources.Load<Sprite>("Brand/discord_mark"));
            mark.preserveAspect = true;
            mark.raycastTarget = false;
            LayoutElement markSize = markGo.AddComponent<LayoutElement>();
            markSize.preferredWidth = markSize.minWidth = 16f;
            markSize.preferredHeight = markSize.minHeight = 12f;

            UpdateToast.Offer(titlePage.transform, anyProgress);

            TitleWater title = Object.FindFirstObjectByType<TitleWater>();
            float titleHp = title != null ? title.ParticleHp : 1f;
            // The level page gets both the possibly trimmed campaign and fullLevels. Picking a
            // level parks the choice in MetaHooks before the Level scene loads.
            levelsPage = LevelSelectPage.Build(canvas.transform, campaign, progress, titleHp, OpenTree, () => Router.Home("Title"), (level, challenge) =>
            {
                MetaHooks.SelectedLevel = level;
                MetaHooks.SelectedChallenge = challenge;
                SceneWipe.LoadScene("Level");
            }, fullLevels);
            Router.Register("Levels", levelsPage.Root);
            // Leaving the level page closes its modal and tells the page it was left: the
            // page stays mounted and hides between visits.
            Router.Shown += page => { if (page != "Levels") { levelsPage.CloseModal(); levelsPage.Left(); } };
            levelsPage.Showing = () => Router.Current == "Levels";
            // Forward reveals; coming back just returns.
            Router.Shown += page => { if (page != "Levels") return; if (Router.CameFromBack) levelsPage.Returned(); else levelsPage.Reveal(); };
            // Balance shifts live underneath: refresh the points from the save.
            Router.Shown += page => { if (page == "Levels") levelsPage.RefreshPoints(SaveStore.Load(SaveStore.DefaultPath)); };

            // Settings: a language change reloads the menu in the new language, back on this page.
            GameObject settingsPage = WaterTD.Game.SettingsPage.Build(canvas.transform, () => Router.Back(), () =>
            {
                // The flag is set before the scene load so the reloaded menu's Start reopens
                // Settings. Loc.Set is handed to the load as a callback rather than called here.
                OpenSettingsOnLoad = true;
                SceneWipe.LoadScene("Menu", () => Loc.Set(WaterTD.Game.GameSettings.Language));
            });
            Router.Register("Settings", settingsPage);
            Router.Shown += page =>
            {
                if (page == "Settings") WaterTD.Game.HudSkin.Settle(settingsPage);
            };

            // Save slots: one campaign per slot, same campaign asset, own save file.
            slotsPage = SlotsPage.Build(canvas.transform, campaign != null && campaign.levels != null ? campaign.levels.Length : 0,
                LoadSlot,                       // load a save
                StartNewIn,                     // empty slot chosen: fresh campaign in it
                slot => { overwriteSlot = slot; overwriteTitle.text = Loc.F("menu.overwrite.title", ("slot", slot)); Router.Show("Overwrite"); },
                slot => { deleteSlot = slot; deleteTitle.text = Loc.F("menu.delete.title", ("slot", slot)); Router.Show("Delete"); },
                () => Router.Back());
            Router.Register("Slots", slotsPage.Root);
            Router.Shown += page =>
            {
                if (page == "Slots") WaterTD.Game.HudSkin.Settle(slotsPage.Root);
            };

            // New game in an occupied slot: confirm the overwrite.
            GameObject overwrite = WaterTD.Game.HudSkin.Dialog(canvas.transform, "Overwrite", 260f);
            // Slot 1 is only the starting text. The slot callback rewrites it before each showing,
            // matching overwriteSlot's starting value.
            overwriteTitle = WaterTD.Game.HudSkin.Title(overwrite.transform, Loc.F("menu.overwrite.title", ("slot", 1)), 16);
            UnityEngine.UI.Text overwriteBody = WaterTD.Game.HudSkin.Label(overwrite.transform, Loc.T("menu.overwrite.body"), 16);
            overwriteBody.color = WaterTD.Game.HudSkin.InkSoft;
            overwriteBody.alignment = TextAnchor.MiddleCenter;
            WaterTD.Game.HudSkin.MenuButton(overwrite.transform, Loc.T("menu.overwrite.yes"),
                () => StartNewIn(overwriteSlot), "button_dark");
            WaterTD.Game.HudSkin.MenuButton(overwrite.transform, Loc.T("common.back"), () => Router.Back(), "button", null, true);
            Router.Register("Overwrite", overwrite);
            Router.Shown += page =>
            {
                if (page == "Overwrite") WaterTD.Game.HudSkin.Settle(overwrite);
            };

            // Delete: the save file is gone for good, so yes wears the dark style.
            GameObject delete = WaterTD.Game.HudSkin.Dialog(canvas.transform, "Delete", 260f);
            deleteTitle = WaterTD.Game.HudSkin.Title(delete.transform, Loc.F("menu.delete.title", ("slot", 1)), 16);
            UnityEngine.UI.Text deleteBody = WaterTD.Game.HudSkin.Label(delete.transform, Loc.T("menu.overwrite.body"), 16);
            deleteBody.color = WaterTD.Game.HudSkin.InkSoft;
            deleteBody.alignment = TextAnchor.MiddleCenter;
            WaterTD.Game.HudSkin.MenuButton(delete.transform, Loc.T("menu.delete.yes"),
                () => DeleteSlot(deleteSlot), "button_dark");
            WaterTD.Game.HudSkin.MenuButton(delete.transform, Loc.T("common.back"), () => Router.Back(), "button", null, true);
            Router.Register("Delete", delete);
            Router.Shown += page =>
            {
                if (page == "Delete") WaterTD.Game.HudSkin.Settle(delete);
            };

            // Demo: carry the demo's progress into the full game, or start fresh.
            GameObject demoCarry = WaterTD.Game.HudSkin.Dialog(canvas.transform, "DemoCarry", 360f);
            WaterTD.Game.HudSkin.Title(demoCarry.transform, Loc.T("menu.demo.title"), 16);
            UnityEngine.UI.Text demoCarryBody = WaterTD.Game.HudSkin.Label(demoCarry.transform, Loc.T("menu.demo.body"), 16);
            demoCarryBody.color = WaterTD.Game.HudSkin.InkSoft;
            demoCarryBody.alignment = TextAnchor.MiddleCenter;
            demoCarryBody.raycastTarget = false;
            // Carrying on is the primary choice; Start fresh is the opt-out.
            WaterTD.Game.HudSkin.MenuButton(demoCarry.transform, Loc.T("menu.demo.continue"), () =>
            {
                DemoCarry.Carry();
                // The pick is cleared before reloading so the reloaded menu boots on the carried
                // save with no level from the previous game parked.
                MetaHooks.SelectedLevel = null;
                MetaHooks.SelectedChallenge = null;
                SceneWipe.LoadScene("Menu");
            }, "button_primary");
            WaterTD.Game.HudSkin.MenuButton(demoCarry.transform, Loc.T("menu.demo.fresh"), () =>
            {
                DemoCarry.Decline();
                Router.Home("Title");
            });
            // Anchor the card bottom-center, above the title column's rest spot.
            RectTransform demoCarryRect = (RectTransform)demoCarry.transform;
            demoCarryRect.anchorMin = demoCarryRect.anchorMax = new Vector2(0.5f, 0f);
            demoCarryRect.pivot = new Vector2(0.5f, 0f);
            demoCarryRect.anchoredPosition = new Vector2(0f, DemoCarryRest);
            Router.Register("DemoCarry", demoCarry);
            // Leaving the card without a choice, and not mid-load, counts as starting fresh.
            bool demoCarryShown = false;
            Router.Shown += page =>
            {
                if (page == "DemoCarry")
                {
                    demoCarryShown = true;
                    WaterTD.Game.HudSkin.Settle(demoCarry);
                }
                else if (demoCarryShown)
                {
                    demoCarryShown = false;
                    // Carry's scene load also leaves this page, but with the wipe active, so
                    // choosing Carry is not counted as a decline.
                    if (!SceneWipe.Active) DemoCarry.Decline();
                }
            };

            // Exit confirmation.
            GameObject quitPage = WaterTD.Game.HudSkin.Dialog(canvas.transform, "Quit", 260f);
            WaterTD.Game.HudSkin.Title(quitPage.transform, Loc.T("menu.quit.title"), 16);
            WaterTD.Game.HudSkin.MenuButton(quitPage.transform, Loc.T("menu.quit.yes"),
                () => SceneWipe.QuitUnderCover("menu"), "button_dark");
            WaterTD.Game.HudSkin.MenuButton(quitPage.transform, Loc.T("common.back"), () => Router.Back(), "button", null, true);
            Router.Register("Quit", quitPage);
            Router.Shown += page => { if (page == "Quit") WaterTD.Game.HudSkin.Settle(quitPage); };

            // Credits page.
            GameObject credits = WaterTD.Game.HudSkin.Dialog(canvas.transform, "Credits", 320f);
            WaterTD.Game.HudSkin.Title(credits.transform, Loc.T("menu.credits"), 32);
            foreach ((string roleKey, string nameKey) in new[] { ("credits.game_by", "credits.author"), ("credits.music", "credits.composer") })
            {
                GameObject line = new GameObject("Credit", typeof(RectTransform));
                line.transform.SetParent(credits.transform, false);
                // No gap between the role and the name.
                line.AddComponent<VerticalLayoutGroup>().spacing = 0f;
                VerticalLayoutGroup lineGroup = line.GetComponent<VerticalLayoutGroup>();
                lineGroup.childControlHeight = lineGroup.childControlWidth = true;
                lineGroup.childForceExpandWidth = true;
                lineGroup.childForceExpandHeight = false;
                UnityEngine.UI.Text role = WaterTD.Game.HudSkin.Label(line.transform, Loc.T(roleKey), 16);
                role.alignment = TextAnchor.MiddleCenter;
                role.color = WaterTD.Game.HudSkin.InkSoft;
                WaterTD.Game.HudSkin.Label(line.transform, Loc.T(nameKey), 16).alignment = TextAnchor.MiddleCenter;
                if (nameKey == "credits.composer")
                {
                    // Only the music credit links out: a row of the YouTube mark and the channel name.
                    GameObject link = new GameObject("ChannelLink", typeof(RectTransform));
                    link.transform.SetParent(line.transform, false);
                    HorizontalLayoutGroup hg = link.AddComponent<HorizontalLayoutGroup>();
                    hg.spacing = 3f;
                    hg.childAlignment = TextAnchor.MiddleCenter;
                    hg.childControlHeight = hg.childControlWidth = true;
                    hg.childForceExpandHeight = hg.childForceExpandWidth = false;
                    Image youtubeMark = WaterTD.Game.HudSkin.IconCell(link.transform, "ui.icon.youtube_s");
                    youtubeMark.raycastTarget = true;
                    UnityEngine.UI.Text channel = WaterTD.Game.HudSkin.Label(link.transform, Loc.T("credits.composer_channel"), 16);
                    channel.alignment = TextAnchor.MiddleCenter;
                    channel.color = WaterTD.Game.HudSkin.InkSoft;
                    channel.raycastTarget = true;
                    // The mark's cell matches the text's height, nudged down a pixel.
                    LayoutElement youtubeMarkSize = youtubeMark.transform.parent.GetComponent<LayoutElement>();
                    // The height is read at build time from the channel label's preferred height
                    // in the current language.
                    youtubeMarkSize.preferredHeight = youtubeMarkSize.minHeight = channel.preferredHeight;
                    youtubeMark.rectTransform.anchoredPosition += Vector2.down;
                    Button linkHit = link.AddComponent<UnityEngine.UI.Button>();
                    linkHit.targetGraphic = youtubeMark; // only the mark tints
                    ColorBlock lc = linkHit.colors;
                    lc.normalColor = new Color(0.85f, 0.85f, 0.85f);
                    lc.highlightedColor = lc.selectedColor = Color.white;
                    lc.pressedColor = new Color(0.65f, 0.65f, 0.65f);
                    linkHit.colors = lc;
                    linkHit.onClick.AddListener(() => WaterTD.Steam.SteamService.OpenWebPage(ComposerChannel));
                }
            }
            UnityEngine.UI.Text credBuild = WaterTD.Game.HudSkin.Label(credits.transform, Game.BuildInfo.Display, 16);
            credBuild.alignment = TextAnchor.MiddleCenter;
            credBuild.color = WaterTD.Game.HudSkin.InkSoft; // faint context
            WaterTD.Game.HudSkin.MenuButton(credits.transform, Loc.T("common.back"), () => Router.Back(), null, null, true);
            Router.Register("Credits", credits);
            Router.Shown += page => { if (page == "Credits") WaterTD.Game.HudSkin.Settle(credits); };

            // Demo Thanks: the playtest's closing letter, with the wishlist ask and the way back.
            if (Demo.On)
            {
                GameObject thanks = WaterTD.Game.HudSkin.Dialog(canvas.transform, "Thanks", 360f);
                WaterTD.Game.HudSkin.Title(thanks.transform, Loc.T("demo.thanks.title"), 32);
                // One label per line of the body, then the challenge lines in soft ink.
                foreach (string para in Loc.T("demo.thanks.body").Split('\n'))
                {
                    UnityEngine.UI.Text bline = WaterTD.Game.HudSkin.Label(thanks.transform, para, 16);
                    bline.alignment = TextAnchor.MiddleCenter;
                    bline.raycastTarget = false;
                }
                foreach (string para in Loc.T("demo.thanks.challenges").Split('\n'))
                {
                    UnityEngine.UI.Text cline = WaterTD.Game.HudSkin.Label(thanks.transform, para, 16);
                    cline.alignment = TextAnchor.MiddleCenter;
                    cline.color = WaterTD.Game.HudSkin.InkSoft;
                    cline.raycastTarget = false;
                }
                ((RectTransform)thanks.transform).anchorMin = ((RectTransform)thanks.transform).anchorMax = new Vector2(0.5f, 0f);
                ((RectTransform)thanks.transform).pivot = new Vector2(0.5f, 0f);
                ((RectTransform)thanks.transform).anchoredPosition = TitleColumnRest;
                // Then the ask and the way home.
                WaterTD.Game.HudSkin.MenuButton(thanks.transform, Loc.T("demo.wishlist"), DemoStore.Open, "button_primary");
                WaterTD.Game.HudSkin.MenuButton(thanks.transform, Loc.T("demo.thanks.keep_playing"), () => Router.Back(), "button", null, true);
                Router.Register("Thanks", thanks);
                Router.Shown += page => { if (page == "Thanks") WaterTD.Game.HudSkin.Settle(thanks); };
            }

            // Skill tree page: opens from the world map, same panel.
            treeScreen = gameObject.AddComponent<SkillTreeScreen>();
            treeScreen.Build(canvas.transform, tree, () =>
            {
                // Back to the level page: step back when that's where we came from, else show it.
                if (Router.BackTarget == "Levels") Router.Back();
                else Router.Show("Levels");
            });
            Router.Register("Tree", treeScreen.Panel);
            // The sea camera rides the tree's pan and zoom.
            Camera camera = Camera.main;
            // homeOrtho is captured once here, after the camera guarantee in Start. The 12
            // fallback matches the size given to a camera created there.
            float homeOrtho = camera != null ? camera.orthographicSize : 12f;
            treeScreen.ViewChanged = (pan, zoom) =>
            {
                // Pan and zoom move the camera only while the tree is the current page. The
                // handler below puts the camera back whenever any other page shows.
                if (camera == null || Router.Current != "Tree") return;
                (Vector2 position, float ortho, float texel) = SkillTreeView.SeaView(
                    pan, zoom, canvas.scaleFactor, Screen.height, homeOrtho);
                camera.transform.position = new Vector3(position.x, position.y, -10f);
                camera.orthographicSize = ortho;
                menuSea.heldWorldTexel = texel;
            };
            Router.Shown += page =>
            {
                // On every page but the tree, the camera returns to the origin and home size, and
                // the held texel returns to 0.
                if (page == "Tree" || camera == null) return;
                camera.transform.position = new Vector3(0f, 0f, -10f);
                camera.orthographicSize = homeOrtho;
                menuSea.heldWorldTexel = 0f;
            };
            // Escape is checked innermost first: a settings dropdown or keybind panel, then the
            // challenges note, then the level modal, then the tree's node card. Returning false
            // lets the router handle the key.
            Router.EscapeHandled = () =>
            {
                if (Router.Current == "Settings")
                {
                    if (WaterTD.Game.SettingsPage.CloseDropdown() || WaterTD.Game.SettingsPage.CloseKeybinds())
                    { WaterTD.Game.SoundKit.UiBack(); return true; }
                }
                if (Router.Current == "Levels" && levelsPage != null && levelsPage.ChallengesNoteUp)
                { WaterTD.Game.SoundKit.UiBack(); levelsPage.DismissChallengesNote(); return true; }
                if (Router.Current == "Levels" && levelsPage != null && levelsPage.ModalOpen)
                { WaterTD.Game.SoundKit.UiBack(); levelsPage.CloseModal(); return true; }
                if (Router.Current != "Tree" || treeScreen == null) return false;
                if (!treeScreen.ModalOpen) return false;
                treeScreen.CloseNodeCard();
                return true;
            };
            Router.EscapeGoesHome("Title", "Tree", "Levels", "Slots"); // Esc on these pages goes home to the title
            // When a wipe is still active, Reveal is not called here.
            if (!SceneWipe.Active)
            {
                // The title water may reveal along with its logo; otherwise reveal now.
                if (title == null || !title.RevealWithLogo()) SceneWipe.Reveal();
            }
            // Title is shown first so that any page opened by the flags below sits on top of it
            // and Back returns to the title.
            Router.Show("Title");
            SendSession(progress);
            // The carry-over card shows only on a plain title visit.
            if (askCarry && !OpenLevelsOnLoad && !OpenTreeOnLoad && !OpenSettingsOnLoad && !OpenSlotsOnLoad && !OpenThanksOnLoad)
                Router.Show("DemoCarry");
            if (OpenSettingsOnLoad)
            {
                OpenSettingsOnLoad = false;
                Router.Show("Settings");
            }
            // Back on the slots list after a delete, while any save remains.
            if (OpenSlotsOnLoad)
            {
                OpenSlotsOnLoad = false;
                if (anyProgress) ShowSlots(SlotsPage.Mode.Load);
            }
            // The tree flag wins over the levels flag. The tree branch below shows Levels itself
            // and clears both flags.
            if (OpenLevelsOnLoad && !OpenTreeOnLoad)
            {
                OpenLevelsOnLoad = false;
                Router.Show("Levels");
            }
            // Open straight on the skill tree, with the level map underneath to return to.
            if (OpenTreeOnLoad)
            {
                OpenTreeOnLoad = false;
                OpenLevelsOnLoad = false;
                // Levels is shown before the tree so the tree's back action finds "Levels" as its
                // BackTarget and steps back to it rather than pushing a second copy.
                Router.Show("Levels");
                OpenTree();
                if (TutorialTreeHint)
                {
                    TutorialTreeHint = false;
                    treeScreen.HintBuyOne();
                }
            }
            // Demo: back from the playtest on the Thanks page.
            if (OpenThanksOnLoad)
            {
                OpenThanksOnLoad = false;
                if (Demo.On) Router.Show("Thanks");
            }
        }

        // The challenge a retry keeps: the level page's rule for keeping the player's pick.
        public static ChallengeDef RetryChallenge(CampaignAsset campaign, SaveData save,
            WaterTD.Game.LevelAsset played, ChallengeDef pick)
        {
            return LevelSelectPage.KeepPick(campaign, save, played, pick);
        }

        // Delete: gone for good. Deleting the active slot also drops its parked level pick.
        // Then reload on the slots list.
        void DeleteSlot(int slot)
        {
            // The active slot's file is reached through DefaultPath and every other slot's through
            // PathFor. Only the active slot owns the parked level pick.
            if (slot == SaveSlots.Active)
            {
                SaveStore.Reset(SaveStore.DefaultPath);
                MetaHooks.SelectedLevel = null;
                MetaHooks.SelectedChallenge = null; // the parked pick belonged to a game that no longer exists
            }
            else SaveStore.Reset(SaveSlots.PathFor(slot));
            // This is consumed by the next Start, which shows the slots list only if any save
            // remains.
            OpenSlotsOnLoad = true;
            SceneWipe.LoadScene("Menu");
        }

        // New game: straight into slot 1 when nothing is saved, otherwise pick a slot.
        void NewGame()
        {
            // allEmpty (no slot filled) skips the picker and takes slot 1. Any filled slot sends
            // the player to choose, where an occupied slot asks to overwrite first.
            if (allEmpty) StartNewIn(1);
            else ShowSlots(SlotsPage.Mode.New);
        }

        void ShowSlots(SlotsPage.Mode mode)
        {
            slotsPage.Show(mode, SaveSlots.ReadAll());
            Router.Show("Slots");
        }

        // An empty slot, or an occupied one the player approved overwriting: make it the
        // active campaign and walk straight into the first level.
        void StartNewIn(int slot)
        {
            // Active is set before Reset so that DefaultPath already names the chosen slot.
            // Swapping the two lines would wipe the previously active save instead.
            SaveSlots.Active = slot;
            // When Reset returns false, no level is started and the menu reloads from what is on
            // disk.
            if (!SaveStore.Reset(SaveStore.DefaultPath))
            {
                SceneWipe.LoadScene("Menu"); // the reset failed: reload the menu
                return;
            }
            hasProgress = false;
            StartFirstLevel();
        }

        // Pick a saved campaign and reload on its tree; the active slot switches with the
        // reload. Tapping the active save just opens its tree.
        void LoadSlot(int slot)
        {
            // Loading the slot that is already active needs no reload: its save is the one already
            // in memory.
            if (slot == SaveSlots.Active)
            {
                OpenTree();
                return;
            }
            SaveSlots.Active = slot;
            // The previous save's level pick doesn't carry over.
            MetaHooks.SelectedLevel = null;
            MetaHooks.SelectedChallenge = null;
            OpenTreeOnLoad = true;
            SceneWipe.LoadScene("Menu");
        }

        // Walk into the first level of a brand-new game; without one, show the level map.
        void StartFirstLevel()
        {
            // A missing campaign, a missing level list or an empty one all fall back to the level
            // map instead of loading a level.
            WaterTD.Game.LevelAsset first = campaign != null && campaign.levels != null && campaign.levels.Length > 0 ? campaign.levels[0] : null;
            if (first == null)
            {
                Router.Show("Levels");
                return;
            }
            MetaHooks.SelectedLevel = first;
            MetaHooks.SelectedChallenge = null;
            SceneWipe.LoadScene("Level");
        }

        static Button WideButton(Button b, float width)
        {
            // A plank has a fixed width and never stretches.
            LayoutElement le = b.GetComponent<LayoutElement>();
            // Equal min and preferred widths with no flexible share keep every plank at exactly
            // this width, whatever the column offers.
            le.minWidth = le.preferredWidth = width;
            le.flexibleWidth = 0f;
            return b;
        }

        // The title column's resting offset above the bottom edge.
        static readonly Vector2 TitleColumnRest = new Vector2(0f, 24f);
        RectTransform titleColumn;
        GameObject saveNotice; // the crash note: it fades in rather than staggering with the planks

        // Once the wipe clears, the title's planks fade in one after another while the column
        // eases down to its rest.
        void DropPlanks()
        {
            if (titleColumn == null) return;
            // A copy is taken so the closure below works on the planks as they are now.
            System.Collections.Generic.List<Button> planks = new System.Collections.Generic.List<Button>(titlePlanks);
            RectTransform column = titleColumn;
            // Each plank is hidden right away and stays hidden until the wipe clears and its
            // staggered fade starts.
            foreach (Button b in planks) WaterTD.Game.HudSkin.FadeTo(WaterTD.Game.HudSkin.FadeGroup(b.gameObject), 0f); // hidden until their turn
            CanvasGroup noticeCg = saveNotice != null ? WaterTD.Game.HudSkin.FadeGroup(saveNotice) : null;
            if (noticeCg != null) WaterTD.Game.HudSkin.FadeTo(noticeCg, 0f);
            SceneWipe.WhenClear(() =>
            {
                if (column == null) return;
                if (noticeCg != null)
                    WaterTD.Game.Tween.Run(0.18f, k => { if (noticeCg != null) WaterTD.Game.HudSkin.FadeTo(noticeCg, k); },
                        null, 0f, () => { if (noticeCg != null) WaterTD.Game.HudSkin.FadeTo(noticeCg, 1f); });
                // The column starts 16 above its rest and eases down: at k = 0 it sits at (0, 40),
                // at k = 1 at (0, 24).
                WaterTD.Game.Tween.Run(0.25f, k => { if (column != null) column.anchoredPosition = TitleColumnRest + new Vector2(0f, 16f * (1f - k)); });
                for (int i = 0; i < planks.Count; i++)
                {
                    // Planks destroyed before the wipe cleared, or without a CanvasGroup, are
                    // skipped rather than faded.
                    if (planks[i] == null) continue;
                    CanvasGroup cg = planks[i].gameObject.GetComponent<CanvasGroup>();
                    if (cg == null) continue;
                    // Each plank's start is delayed by its index through Stagger, so they appear
                    // one after another in display order. The end callback pins the alpha at 1.
                    WaterTD.Game.Tween.Run(0.18f, k => { if (cg != null) WaterTD.Game.HudSkin.FadeTo(cg, k); },
                        null, WaterTD.Game.Tween.Stagger(i, 0.06f, 0.4f), () => WaterTD.Game.HudSkin.FadeTo(cg, 1f));
                }
            });
        }

        void OpenTree()
        {
            OfferRetry();
            treeScreen.Refresh(true);
            Router.Show("Tree");
            treeScreen.Reveal();
        }

        // The tree's retry door: offered for your last attempt unless it was won.
        void OfferRetry()
        {
            WaterTD.Game.LevelAsset played = MetaHooks.SelectedLevel;
            // A null campaign or a level not in it gives -1, which TreeRetryLabel turns into the
            // plain retry label. No level picked means no door.
            string label = played != null ? TreeRetryLabel(MetaHooks.LastAttemptWon, campaign != null ? campaign.IndexOf(played) : -1) : null;
            if (label == null) { treeScreen.SetRetry(null, null); return; }
            treeScreen.SetRetry(label, () =>
            {
                // The challenge is resolved when the door is clicked, from the save as it is then,
                // not when the tree opened.
                MetaHooks.SelectedChallenge = RetryChallenge(campaign, SaveStore.Load(SaveStore.DefaultPath),
                    played, MetaHooks.SelectedChallenge);
                SceneWipe.LoadScene("Level");
            });
        }

        static GameObject Fullscreen(Transform canvas, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // The page stretches over the whole canvas with zero margins.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return go;
        }
    }
}
