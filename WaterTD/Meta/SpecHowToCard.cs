using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using WaterTD.Buildables;
using WaterTD.Game;
using WaterTD.Localization;

namespace WaterTD.Meta
{
    // The tutorial on a spec's recipe card. The node's description says what the ability does; this
    // says how to use it — what to click, and what to hold to point it.
    public class SpecHowToCard : IHowToCard
    {
        public const string HintId = "spec_howto";
        public const string ReinforceHintId = "reinforce_howto";
        public const float ClipWidth = 320f;
        public const float ClipHeight = 180f;
        /// <summary>
        /// This is three times the 320 × 180 cell, with the same 16:9 shape, so the video is scaled
        /// down evenly.
        /// </summary>
        public const int TextureWidth = 960;
        public const int TextureHeight = 540;
        public const float PadX = 14f;
        /// <summary>
        /// The card is as wide as the clip plus both side paddings: 320 + 2 × 14 = 348.
        /// </summary>
        public const float Width = 348f;
        // An introduction, then the keys for one spec, for all its towers, and held on build.
        public const int SpecPages = 4;
        public const string OneClip = "howto_keys_one";
        public const string AllClip = "howto_keys_all";
        public const string HandClip = "howto_keys_hand";

        public GameObject Root { get; private set; }
        /// <summary>
        /// A root that HudSkin reports as leaving counts as closed. Close then returns early, so a
        /// second Close during the fade neither leaves again nor fires Closed twice.
        /// </summary>
        public bool IsOpen => Root != null && Root.activeSelf && !HudSkin.Leaving(Root);
        // Set by whoever built the panel: this card only knows how to hide itself.
        public Action Closed { get; set; }

        GameObject panel;
        Text title, body;
        // The keys pages fill this rather than `body`: text with keycaps in its lines.
        IconBody iconBody;
        Text counter;
        Button next;
        RawImage clipImage;
        SkillTreeClip player;
        ClipKeys clipKeys;
        int page;

        public const string ReinforceClip = "howto_reinforce";
        /// <summary>
        /// A null or empty code gives "howto_spec_en".
        /// </summary>
        public static string ClipName(string lang) => "howto_spec_" + (string.IsNullOrEmpty(lang) ? "en" : lang);

        // True only for the spec that opens a new class of buildables, until its hint has been seen.
        public static bool ShowsFor(SkillNode bought, SaveData save)
            => bought != null && bought.effect == SkillEffectKind.UnlockSpec &&
               save != null && (save.hintsSeen == null || !save.hintsSeen.Contains(HintId));

        /// <summary>
        /// Same rule as ShowsFor, but for the wall unlock with its own hint id.
        /// </summary>
        public static bool ShowsForReinforce(SkillNode bought, SaveData save)
            => bought != null && bought.effect == SkillEffectKind.UnlockWall &&
               save != null && (save.hintsSeen == null || !save.hintsSeen.Contains(ReinforceHintId));

        // "2/4".
        public static string PageLabel(int page) => (page + 1) + "/" + SpecPages;

        // When each keycap shows over a clip: (t0, t1, keycap text), in seconds.
        public static (float, float, string)[] Beats(string clip) => clip switch
        {
            OneClip => new (float, float, string)[]
            {
                (1.00f, 1.90f, KeyNames.Ctrl + "+1"),
                (3.30f, 4.20f, KeyNames.Ctrl + "+2"),
            },
            AllClip => new (float, float, string)[]
            {
                (1.00f, 1.90f, KeyNames.Shift + "+1"),
                (2.60f, 3.50f, KeyNames.Shift + "+2"),
            },
            HandClip => new (float, float, string)[]
            {
                (1.30f, 1.90f, KeyNames.SpecHand),
                (2.50f, 3.10f, KeyNames.SpecHand),
            },
            ReinforceClip => new (float, float, string)[] { (3.20f, 4.00f, KeyNames.Z) },
            _ => new (float, float, string)[0],
        };

        // A screen over the scene when the spec arrives (parent = the passive-tree canvas), or over
        // the tower box's panel when it arrives with the buildable.
        public static SpecHowToCard Build(Transform parent, bool wash = true)
        {
            var card = new SpecHowToCard();
            var root = new GameObject("SpecHowTo", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var rt = (RectTransform)root.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var blanket = root.AddComponent<Image>();
            blanket.color = wash ? HudSkin.Wash : Color.clear;
            // The blanket catches clicks even when wash is false and it is clear, so nothing under
            // the card can be clicked.
            blanket.raycastTarget = true;
            card.Root = root;

            var panel = HudSkin.Dialog(root.transform, "Card", Width);
            card.panel = panel;
            // The card centres itself within its own root on every scene it shows over.
            var prt = (RectTransform)panel.transform;
            prt.pivot = prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0.5f);
            prt.anchoredPosition = Vector2.zero;
            var layout = panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset((int)PadX, (int)PadX, 10, 12);
            layout.spacing = 8f;

            card.title = HudSkin.Title(panel.transform, "", 16);
            card.title.color = HudSkin.BlueInk;
            card.title.horizontalOverflow = HorizontalWrapMode.Wrap;
            HudSkin.CornerClose(panel.transform, () => card.Close()).GetComponent<ButtonFeel>().Back = true;

            // "1/4" in the top-left corner, outside the layout.
            card.counter = HudSkin.Label(panel.transform, "", 16);
            card.counter.color = HudSkin.InkSoft;
            card.counter.alignment = TextAnchor.UpperLeft;
            // The counter takes no row in the vertical layout. It sits in the corner, level with
            // the 10 px top padding.
            card.counter.GetComponent<LayoutElement>().ignoreLayout = true;
            var ctr = card.counter.rectTransform;
            ctr.pivot = ctr.anchorMin = ctr.anchorMax = new Vector2(0f, 1f);
            ctr.anchoredPosition = new Vector2(PadX, -10f);
            ctr.sizeDelta = new Vector2(40f, 20f);

            // The video and the keycaps over it, in one layout cell between the title and the text.
            var clipGo = new GameObject("Clip", typeof(RectTransform));
            clipGo.transform.SetParent(panel.transform, false);
            var cle = clipGo.AddComponent<LayoutElement>();
            cle.minWidth = cle.preferredWidth = ClipWidth;
            cle.minHeight = cle.preferredHeight = ClipHeight;
            card.clipImage = clipGo.AddComponent<RawImage>();
            // The video only shows and takes no clicks.
            card.clipImage.raycastTarget = false;
            card.player = clipGo.AddComponent<SkillTreeClip>();
            card.clipKeys = clipGo.AddComponent<ClipKeys>();

            card.body = HudSkin.Label(panel.transform, "", 16);
            card.body.color = HudSkin.InkSoft;
            card.body.alignment = TextAnchor.MiddleCenter;
            card.body.lineSpacing = 1.25f;
            card.body.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The keys pages' text, with keycaps in its lines.
            card.iconBody = new IconBody(panel.transform);
            card.iconBody.Root.SetActive(false);

            card.next = HudSkin.MenuButton(panel.transform, TutorialMarker.NextLabel, () => card.NextPage());
            HudSkin.Hide(root);
            root.SetActive(false);
            return card;
        }

        public void Open()
        {
            // Does nothing if the card was never built or its root has been destroyed.
            if (Root == null) return;
            // Reopening always starts again from the intro page.
            page = 0;
            title.text = Loc.T("tree.spec_howto.title");
            ShowIcons(false);
            TutorialMarker.SetWrapped(body, Loc.T("tree.spec_howto.body"), 0f, ClipWidth, false);
            counter.text = PageLabel(0);
            counter.gameObject.SetActive(true);
            next.gameObject.SetActive(true);
            // The clip for the current language is tried first, then the English one. Play still
            // runs if both loads return null.
            var clip = SkillTreeClip.Load(ClipName(Loc.Code(Loc.Current))) ?? SkillTreeClip.Load(ClipName("en"));
            Arrive();
            // The intro video has no keycap beats.
            Play(clip, null);
        }

        public void NextPage()
        {
            // This is already the last page (index 3). Extra calls do nothing, and the next button
            // is hidden there anyway.
            if (page >= SpecPages - 1) return;
            page++;
            counter.text = PageLabel(page);
            next.gameObject.SetActive(page < SpecPages - 1);
            // The guard keeps page between 1 and 3 here, so default is only ever the third keys
            // page.
            switch (page)
            {
                // The body shows both digits in one keycap, while the clip's beats show +1 and +2
                // one at a time.
                case 1: KeysOn(Loc.T("keys.spec"), "tree.spec_howto.one_body",
                    KeyNames.Ctrl + "+1/2", OneClip); break;
                case 2: KeysOn(Loc.T("keys.spec_all_type"), "tree.spec_howto.all_body",
                    KeyNames.Shift + "+1/2", AllClip); break;
                default: KeysOn(Loc.T("keys.spec_hand"), "tree.spec_howto.hand_body",
                    KeyNames.SpecHand, HandClip); break;
            }
            // The body label was swapped, so the panel is resized now rather than at the next
            // canvas update.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)panel.transform);
        }

        // A keys page: a heading, the line with the keycap in it, and the looping video.
        void KeysOn(string heading, string bodyKey, string key, string clip)
        {
            title.text = heading;
            ShowIcons(true);
            iconBody.Set(Loc.F(bodyKey, ("key", CardIcons.Key(key))), ClipWidth, HudSkin.InkSoft);
            Play(SkillTreeClip.Load(clip), clip);
        }

        // Plays a clip, with the keycaps of the named beats over it (none when null).
        void Play(VideoClip clip, string beats)
        {
            player.Play(clipImage, clip, TextureWidth, TextureHeight);
            // With null beats, KeyAt always returns null, so no keycap shows.
            clipKeys.Set(player, beats != null ? Beats(beats) : null);
        }

        // The second hint: hold Z over a wall and click. No pages — it's one arrival, not a course.
        public void OpenReinforce()
        {
            if (Root == null) return;
            title.text = Loc.T("hint.reinforce.title");
            // The reinforce hint is a single page, so the counter and the next button are hidden.
            counter.gameObject.SetActive(false);
            next.gameObject.SetActive(false);
            ShowIcons(true);
            Arrive();
            iconBody.Set(Loc.F("hint.reinforce.body", ("lmb", CardIcons.Lmb), ("z", CardIcons.Key(KeyNames.Z))),
                ClipWidth, HudSkin.InkSoft);
            Play(SkillTreeClip.Load(ReinforceClip), ReinforceClip);
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)panel.transform);
        }

        // One label or the other, never both.
        void ShowIcons(bool icons)
        {
            body.gameObject.SetActive(!icons);
            iconBody.Root.SetActive(icons);
        }

        void Arrive()
        {
            // Above the panels it sits over (the tower box, and the upgrade card over that).
            Root.transform.SetAsLastSibling();
            HudSkin.FadeIn(Root, 0.15f, true);
            HudSkin.Settle(panel, true, 0f);
        }

        public bool Open(string id)
        {
            // Returns false for any other id, so the caller knows the hint is not this card's.
            if (id == HintId) { Open(); return true; }
            if (id == ReinforceHintId) { OpenReinforce(); return true; }
            return false;
        }

        public void Close()
        {
            if (Root == null || !IsOpen) return;
            HudSkin.Leave(Root, null, 0.12f, 0f);  // Root always: a blanket left standing eats the next panel
            Closed?.Invoke();
        }
    }

    // Shows the keycap of the clip's current beat over the bottom of the clip.
    public sealed class ClipKeys : MonoBehaviour
    {
        public const float Foot = 8f;   // keep clear of the clip's bottom edge
        public const float Scale = 2f;

        SkillTreeClip clip;
        (float, float, string)[] beats;
        GameObject shown;
        string label;

        /// <summary>
        /// Each beat covers t0 up to but not including t1, and the first match wins. With OneClip,
        /// t = 1.00 gives Ctrl+1, t = 1.90 gives null, and t = 3.30 gives Ctrl+2. A null array or a
        /// gap gives null.
        /// </summary>
        public static string KeyAt(float t, (float, float, string)[] beats)
        {
            if (beats != null)
                foreach (var b in beats)
                    if (t >= b.Item1 && t < b.Item2) return b.Item3;
            return null;
        }

        public void Set(SkillTreeClip player, (float, float, string)[] keys)
        {
            clip = player;
            beats = keys;
            // This clears the last clip's keycap and resets label, so the next Update shows the
            // new clip's beat from scratch.
            Show(null);
        }

        void Update()
        {
            // Idle until Set gives it a player.
            if (clip == null) return;
            var key = KeyAt(clip.Time, beats);
            // The string comparison is by value, so the keycap is rebuilt only when the beat
            // changes, not every frame.
            if (key != label) Show(key);
        }

        // A keycap, replacing the previous one; none for a null key.
        void Show(string key)
        {
            label = key;
            // Destroy takes effect at the end of the frame, so shown is cleared now and no later
            // call touches the old keycap.
            if (shown != null) Destroy(shown);
            shown = null;
            if (key == null) return;
            shown = HudSkin.KeyIcon(transform, key);
            var rt = (RectTransform)shown.transform;
            // The pivot and anchors are at the bottom centre, so Foot is the gap above the clip's
            // bottom edge.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, Foot);
            rt.localScale = new Vector3(Scale, Scale, 1f);
            // Nothing lays out the clip cell's children, so the fitter gives the keycap its
            // preferred size before the 2× scale.
            var fit = shown.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The keycap only shows; it takes no clicks.
            foreach (var g in shown.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
        }
    }
}
