namespace WaterTD.Meta {
using UnityEngine;      // GameObject, RectTransform, Vector2
using UnityEngine.UI;   // Button, Text (legacy built-in UI)
using WaterTD.ArtPipeline;  // SpriteKeys
using WaterTD.Game;     // HudSkin
using WaterTD.Localization; // Loc
using static WaterTD.Localization.Loc;

    // The card a node opens, built by hand in code and laid out by the vertical group on the card
    // itself: heading, body, the effect table and any gate line are authored, in order, right
    // here. A section that is absent simply is not there.
    public sealed class SkillTreeModal
    {
        public GameObject Root;
        private RectTransform rt;
        private Text name, body, quote, gate;
        /// <summary>
        /// Show fills at most three rows (stat, this rank, rank count), so SetRow's index stays
        /// below 3.
        /// </summary>
        private readonly StatRow[] rows = new StatRow[3];
        private RectTransform rule;            // the rule before the effect, drawn as art
        private Button close;
        private Button wishlist;
        /// <summary>
        /// Side padding: 220 - 2*12 = 196, the inner column.
        /// </summary>
        private const int Pad = 12;
        // The card's width, and its inner column: 12 a side of the 220.
        public const float Width = 220f;
        public const float InnerWidth = 196f;
        /// <summary>
        /// Title lines are fitted 3 px inside the inner column on each side.
        /// </summary>
        public const float TitleWidth = 190f;
        /// <summary>
        /// Height of each effect row; the notch is drawn at this height too.
        /// </summary>
        private const float RowHeight = 15f;
        private const float BandReach = 4f;
        private const float FootRoom = 13f;
        /// <summary>
        /// The tab is 24 high and centred on the card's bottom edge, so 12 hangs below it.
        /// </summary>
        public const float TabHang = 12f;
        private const float TabHeight = 24f;
        private const float TabPad = 12f;
        /// <summary>
        /// The ring is 206×113, leaving a 1 px border around these frames.
        /// </summary>
        public const int ClipWidth = 204;
        public const int ClipHeight = 111;
        /// <summary>
        /// Top padding, and the title room when a clip shows.
        /// </summary>
        private const int TopPad = 6;
        private GameObject clipRow;
        private RawImage clipImage;
        private SkillTreeClip clipPlayer;
        private string clipKey;
        private RectTransform tab;
        private Image tabRim;
        private Button tabBuy;
        private GameObject priceGroup;
        private Image pricePip;
        private Text price;
        private Text tabWords;
        private RectTransform notch;
        private bool settlePending;
        /// <summary>
        /// -1 means no settle window, so Rest always snaps.
        /// </summary>
        private float settleUntil = -1f;
        private const float UnderClose = 8f;
        /// <summary>
        /// Tighter leading, used only for a name that breaks over two lines.
        /// </summary>
        private const float TitleLeading = 0.8f;
        public const float DockTop = 32f;
        public const float DockRight = 8f;
        /// <summary>
        /// The notch sits 7 px outside the card. NotchHalf 7 puts its middle pixel row (of 15) on
        /// the pointed-at spot.
        /// </summary>
        private const float NotchReach = 7f;
        private const float NotchHalf = 7f;
        public static bool BesideNode = true;

        /// <summary>
        /// A centred line up to 174 px wide ends 23 px short of the card's right edge, clear of the
        /// close button.
        /// </summary>
        public static bool TitleClearsClose(float lineWidth)
            => lineWidth * 0.5f <= 87f;
        public SkillTreeModal() {}
        public const float CloseInset = 5f;
        // The heading's room above the name: its height is set per name by SetName.
        private LayoutElement titleRoom;

        public static SkillTreeModal Build(Transform parent, System.Action onClose, System.Action onBuy = null) {
            var p = new SkillTreeModal();
            var root = HudSkin.Dialog(parent, "NodeModal", Width);
            p.Root = root;
            p.rt = (RectTransform)root.transform;
            var layout = root.GetComponent<VerticalLayoutGroup>();
            // No bottom padding: the Foot spacer supplies the bottom room.
            layout.padding = new RectOffset(Pad, Pad, TopPad, 0);
            layout.spacing = 3f;
            layout.childAlignment = TextAnchor.UpperCenter;
            // The card plate is nine-sliced with a 6 px border.
            root.transform.Find("Bg").GetComponent<Image>().sprite = HudSkin.NineSlice(SpriteKeys.Ui("card_plate"), 6f);

            // The clip row: a recessed ring with the clip's frames centred inside it.
            p.clipRow = new GameObject("Clip", typeof(RectTransform));
            p.clipRow.transform.SetParent(root.transform, false);
            var clipElement = p.clipRow.AddComponent<LayoutElement>();
            // Matches the ring's 113 px height.
            clipElement.minHeight = clipElement.preferredHeight = 113f;
            var ring = ClipPart<Image>(p.clipRow.transform, "Ring", 206, 113);
            ring.color = HudSkin.Recess;
            p.clipImage = ClipPart<RawImage>(ring.transform, "Frames", ClipWidth, ClipHeight);
            p.clipPlayer = p.clipRow.AddComponent<SkillTreeClip>();
            // Hidden until ShowClip finds a clip.
            p.clipRow.SetActive(false);

            // Spacer between the clip row and the name. Sibling order is layout order, so it must
            // stay here.
            var room = new GameObject("TitleRoom", typeof(RectTransform));
            room.transform.SetParent(root.transform, false);
            p.titleRoom = room.AddComponent<LayoutElement>();

            // 32 is only a start; SetName picks the size per name.
            p.name = HudSkin.Label(root.transform, "", 32);
            Wrap(p.name);
            p.name.alignment = TextAnchor.UpperCenter;
            p.name.color = HudSkin.Gold;

            p.rule = BuildRule(root.transform);

            p.body  = HudSkin.Label(root.transform, "", 16);
            Wrap(p.body);
            var table = new GameObject("Stats", typeof(RectTransform));
            table.transform.SetParent(root.transform, false);
            var vlg = table.AddComponent<VerticalLayoutGroup>();
            vlg.childControlWidth = vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            // Three rows, authored; the label flexes, the values beside it keep their widths.
            for (int i = 0; i < p.rows.Length; i++) p.rows[i] = BuildRow(table.transform, i);

            p.quote  = HudSkin.Label(root.transform, "", 16) ;
            p.quote.color = HudSkin.InkSoft;
            Wrap(p.quote);
            p.quote.alignment = TextAnchor.UpperCenter;
            
            p.gate   = HudSkin.Label(root.transform, "", 16);
            p.gate.color = HudSkin.InkSoft;
            Wrap(p.gate);
            p.gate.alignment = TextAnchor.UpperCenter;

            // Wishlist, shown only where the demo locks the node.
            if (Demo.On) {
                // Built only when Demo.On at build time. Show checks for null before toggling it.
                p.wishlist = HudSkin.MenuButton(root.transform, Loc.T("demo.wishlist"),
                    DemoStore.Open, "button_primary");
                p.wishlist.gameObject.SetActive(false);
            }

            var foot = new GameObject("Foot", typeof(RectTransform));
            foot.transform.SetParent(root.transform, false);
            // 13 px is more than the tab's 12 px hang, so the card's content clears the tab.
            LayoutElement footElement = foot.AddComponent<LayoutElement>(); footElement.minHeight=FootRoom;

            p.BuildTab(root.transform, onBuy);
            
            //notch
            p.notch = Art  (root.transform, "Notch", SpriteKeys.Ui("card_notch"), 8f, RowHeight).rectTransform;
            // Hidden until PlaceBeside finds a side fit.
            p.notch.gameObject.SetActive(false);
            if (onClose != null) {
                p.close = HudSkin.CornerClose(root.transform, () => onClose());
                p.close.GetComponent<RectTransform>().anchoredPosition = new Vector2(-CloseInset,-CloseInset);
            }
            // Hidden until the first Show.
            root.SetActive(false);
            return p;
        }

        // A sliced image that fills its parent, ignored by the parent's layout group.
        private static Image Stretched(Transform parent, string name, Sprite sprite) {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Ignored by the layout group. Zero offsets on 0..1 anchors stretch it over the
            // parent.
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            var image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f;
            image.raycastTarget = false;
            var r = image.rectTransform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
            return image;
        }

        // A sized icon image, ignored by the parent's layout group. A null key blanks the image.
        private static Image Art(Transform parent, string name, string key, float w, float h) {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            var image = go.AddComponent<Image>();
            image.sprite = key != null ? HudSkin.IconSprite(key) : null;
            image.raycastTarget = false;
            image.rectTransform.sizeDelta = new Vector2(w, h);
            return image;
        }

        // The rule before the effect: one pixel high, tiled in the edge colour.
        private static RectTransform BuildRule(Transform root) {
            var go = new GameObject("Rule", typeof(RectTransform));
            go.transform.SetParent(root, false);
            var element = go.AddComponent<LayoutElement>();
            // One pixel high. The tiled sprite repeats across the column.
            element.minHeight = element.preferredHeight = 1f;
            var image = go.AddComponent<Image>();
            image.sprite = HudSkin.IconSprite(SpriteKeys.Ui("card_rule"));
            image.type = Image.Type.Tiled;
            image.pixelsPerUnitMultiplier = 1f;
            image.color = HudSkin.Edge;
            image.raycastTarget = false;
            return (RectTransform)go.transform;
        }

        // The tint of the band behind alternate rows of the effect table.
        public static readonly Color Band = new Color32(0x1C, 0x22, 0x2F, 0xFF);

        private sealed class StatRow { public GameObject go; public Image band; public Text label, now, next; public Image arrow; }

        private static StatRow BuildRow(Transform table, int i) {
            var go = new GameObject("Row" + i, typeof(RectTransform));
            go.transform.SetParent(table, false);
            var rowElement = go.AddComponent<LayoutElement>();
            rowElement.minHeight = rowElement.preferredHeight = RowHeight;
            var box = go.AddComponent<HorizontalLayoutGroup>();
            box.spacing = 4f;
            box.childControlWidth = box.childControlHeight = true;
            box.childForceExpandWidth = box.childForceExpandHeight = false;
            box.childAlignment = TextAnchor.MiddleLeft;

            // Created first, so it draws behind the label and values.
            var band = Stretched(go.transform, "Band", ProceduralSprites.Pixel());
            band.type = Image.Type.Simple;
            band.color = Band;
            // The band reaches 4 px past the row on either side.
            band.rectTransform.offsetMin = new Vector2(-BandReach, 0f);
            band.rectTransform.offsetMax = new Vector2(BandReach, 0f);
            // Alternate rows carry the band.
            band.enabled = i % 2 == 0;
            var label = HudSkin.Label(go.transform, "", 16); label.color = HudSkin.InkSoft;
            // The label takes all spare width. Now, arrow and next keep their preferred widths.
            label.GetComponent<LayoutElement>().flexibleWidth = 1f;
            var now = HudSkin.Label(go.transform, "", 16);
            var arrowGo = new GameObject("Arrow", typeof(RectTransform));
            arrowGo.transform.SetParent(go.transform, false);
            var arrow = arrowGo.AddComponent<Image>();
            arrow.sprite = HudSkin.IconSprite(SpriteKeys.Ui("card_arrow"));
            arrow.color = HudSkin.InkSoft; arrow.raycastTarget = false;
            var arrowSize = arrowGo.AddComponent<LayoutElement>(); arrowSize.minWidth = arrowSize.preferredWidth = 3; arrowSize.minHeight = arrowSize.preferredHeight = 7;
            var next = HudSkin.Label(go.transform, "", 16);
            return new StatRow { go = go, label = label,band=band, now = now, next = next ,arrow = arrow};
        }

        // The buy tab: the Button is the tab, with a Face and a Rim stretched over it and the price
        // and label laid out by its horizontal group, whose preferred width sizes the tab.
        private void BuildTab(Transform root, System.Action onBuy) {
            var g = new GameObject("Tab", typeof(RectTransform));
            g.transform.SetParent(root, false);
            // Off the card's layout chain: the tab's rect is owned by FitTab, and it hangs off the
            // card's bottom edge.
            g.AddComponent<LayoutElement>().ignoreLayout = true;
            tab = (RectTransform)g.transform;
            // Anchored at the card's bottom centre with a centre pivot, so the tab's middle sits
            // on the bottom edge.
            tab.anchorMin = tab.anchorMax = new Vector2(0.5f, 0f);
            tab.pivot = new Vector2(0.5f, 0.5f);
            tab.anchoredPosition = Vector2.zero;               // straddling the card's bottom edge
            var horizontal = g.AddComponent<HorizontalLayoutGroup>();
            int pad = Mathf.RoundToInt(TabPad);
            horizontal.padding = new RectOffset(pad, pad, 0, 0);
            horizontal.spacing = 8f;
            horizontal.childControlWidth = horizontal.childControlHeight = true;
            horizontal.childForceExpandWidth = horizontal.childForceExpandHeight = false;
            horizontal.childAlignment = TextAnchor.MiddleCenter;
            // The Face catches clicks as the button's target graphic. The Rim, made after it,
            // draws on top and takes no clicks.
            var tabImage = Stretched(tab, "Face", HudSkin.NineSlice(SpriteKeys.Ui("card_tab_face"), 4f));
            tabImage.raycastTarget = true;
            tabRim=Stretched(tab, "Rim", HudSkin.NineSlice(SpriteKeys.Ui("card_tab"), 4f));
            priceGroup = new GameObject("Price", typeof(RectTransform));
            priceGroup.transform.SetParent(tab, false);
            var priceBox = priceGroup.AddComponent<HorizontalLayoutGroup>();
            priceBox.spacing = 3f;
            priceBox.childControlWidth = priceBox.childControlHeight = true;
            priceBox.childForceExpandWidth = priceBox.childForceExpandHeight = false;
            priceBox.childAlignment = TextAnchor.MiddleLeft;
            var pipObject = new GameObject("Pip", typeof(RectTransform));
            pipObject.transform.SetParent(priceGroup.transform, false);
            pricePip = pipObject.AddComponent<Image>(); pricePip.raycastTarget = false;
            var pipSize = pipObject.AddComponent<LayoutElement>();
            pipSize.minWidth = pipSize.preferredWidth = 14;
            pipSize.minHeight = pipSize.preferredHeight = 14;
            price = HudSkin.Label(priceGroup.transform, "", 16);
            tabWords = HudSkin.Label(tab, "", 16);
            // Without onBuy there is no Button, so the tab only shows price and words.
            if (onBuy != null) {
                tabBuy = g.AddComponent<Button>();
                tabBuy.targetGraphic = tabImage;
                HudSkin.NoTint(tabBuy);
                tabBuy.onClick.AddListener(() => onBuy());
                g.AddComponent<ButtonFeel>().SpriteStates = false;
            }
            g.SetActive(false);
        }

        /// <summary>
        /// Callers must pass a next cost whenever maxed is false; Show makes maxed true when there
        /// is no cost.
        /// </summary>
        private void ShowTab(RankCost? next, int have, bool maxed, bool forSale, bool locked, string words) {
            tab.gameObject.SetActive(true);
            priceGroup.SetActive(!maxed);
            if (tabBuy != null) tabBuy.interactable = !maxed;
            // Priority: maxed gold, buyable blue, locked edge colour, otherwise red.
            tabRim.color = maxed ? HudSkin.Gold
                : (forSale && !locked) ? HudSkin.BlueInk
                : locked  ? HudSkin.Edge
                : HudSkin.RedInk;
            if (!maxed) {
                var cost = next.Value;
                pricePip.sprite = HudSkin.IconSprite(SkillTreeLayout.PipKey(cost.kind));
                price.text = Number(cost.amount);
                // The price turns red when the pool falls short of it.
                price.color = have < cost.amount ? HudSkin.RedInk : HudSkin.Ink;
            }
            tabWords.text = maxed ? Upper(T("tree.maxed")) : words ?? "";
            tabWords.color = maxed ? HudSkin.Gold : HudSkin.InkSoft;
            tabWords.gameObject.SetActive(tabWords.text.Length > 0);
            // Hiding the gate here also clears any Notice from the last show.
            gate.gameObject.SetActive(false);
            FitTab();
            // Past 212 px the words move to the gate line and the tab is refitted around the price
            // alone. A maxed tab never moves its words.
            if (!maxed && tab.rect.width > 212f && tabWords.gameObject.activeSelf) {
                // A tab whose inline words cannot fit moves them to the gate line instead.
                tabWords.gameObject.SetActive(false);
                gate.text = words;
                gate.color = HudSkin.InkSoft;
                gate.gameObject.SetActive(true);
                FitTab();
            }
        }

        // Sizes the tab to its content's preferred width, rounded up to an even number.
        private void FitTab() {
            // The layout is measured at a known width first, then set to the preferred width.
            tab.sizeDelta = new Vector2(Width, TabHeight);
            LayoutRebuilder.ForceRebuildLayoutImmediate(tab);
            float width = Mathf.Ceil(LayoutUtility.GetPreferredWidth(tab));
            // Example: 97.3 rounds up to 98 and stays there; 99 becomes 100. Because the width is
            // even, the centred tab lands on whole pixels.
            tab.sizeDelta = new Vector2(width + width % 2f, TabHeight);
            LayoutRebuilder.ForceRebuildLayoutImmediate(tab);
        }

        private void SetRow(int i, string label, string now, string next,
            Color nowInk, Color nextInk) {
            var row = rows[i];
            row.go.SetActive(true);
            row.label.text = label;
            row.now.text = now;
            row.now.color = nowInk;
            // A null next leaves a single-value row with no arrow.
            bool ranked = next != null;
            row.arrow.gameObject.SetActive(ranked);
            row.next.gameObject.SetActive(ranked);
            if (ranked) { row.next.text = next; row.next.color = nextInk; }
        }
        
        // A centred, fixed-size graphic: the clip's ring and its frames.
private static T ClipPart<T>(Transform parent, string name, int w, int h)
    where T : MaskableGraphic {
    var go = new GameObject(name, typeof(RectTransform));
    go.transform.SetParent(parent, false);
    var rect = (RectTransform)go.transform;
    rect.pivot = new Vector2(0.5f, 0.5f);
    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
    rect.anchoredPosition = Vector2.zero;
    rect.sizeDelta = new Vector2(w, h);
    T image = go.AddComponent<T>();
    image.raycastTarget = false;
    return image;
}
        // The clip key the card shows, for tests to read: null while no clip row is up.
        public string ClipShown => clipRow != null && clipRow.activeSelf ? clipKey : null;

        // The card's long strings wrap to the column and take their own preferred height. The
        // label's LayoutElement is dropped so the root group sizes the text from its real lines.
        private static void Wrap(Text t) {
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            var le = t.GetComponent<LayoutElement>();
            // Destroy is deferred to the end of the frame, and edit mode needs DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(le); else UnityEngine.Object.DestroyImmediate(le);
        }

        // True while the card is up.
        public bool Open => Root.activeSelf;

        public RectTransform Tab => tab;

        public void Hide() {
            // Only an open card is sent through Leave.
            if (Root.activeSelf)
                HudSkin.Leave(Root, null, 0.120f, 6f);
            // The next open starts a fresh settle.
            settlePending = false;
            settleUntil = -1f;
            // Forget the shown clip so the next show asks for it again.
            clipKey = null;
        }

        public void Show(SkillTreeAsset tree, SaveData save, SkillNode sel) {
            if (sel == null) { Hide(); return; }
            // A hidden or leaving card counts as opening: it settles on its next Rest and its clip
            // restarts.
            if (!Root.activeSelf || HudSkin.Leaving(Root)) settlePending = true;
            bool opening = settlePending;
            Root.SetActive(true);
            Root.transform.SetAsLastSibling();
            bool demoLocked = Demo.Locks(sel.id);
            if (wishlist != null) wishlist.gameObject.SetActive(demoLocked);
            // A node locked by the demo gets the full-game card. No clip, rows or tab are shown.
            if (demoLocked) { ShowFullGame(); return; }
            // This must run before SetName, which reads whether the clip row is up.
            ShowClip(SkillTreeLayout.ClipName(sel), opening);
            int ranks = save.NodeRanks(sel.id);
            NodeState state = SkillTreeScreen.State(tree, save, sel.id);
            SetName(Upper(SkillText.Name(sel)));
            var catalog = DefinitionCatalog.Load();
            SkillEffects effects = SkillTree.Resolve(tree, save);
            // When a reading exists, the body and stat numbers come from it. Otherwise the layout
            // supplies them.
            bool read = SkillNumbers.TryRead(tree, save, sel, out SkillNumbers.Reading reading, catalog, effects);
            body.text = SkillText.Fill(SkillNumbers.Body(sel, read, reading), effects, catalog);
            body.gameObject.SetActive(body.text.Length > 0);
            quote.text = SkillText.Quote(sel);
            quote.gameObject.SetActive(quote.text.Length > 0);

            string now, next;
            if (read) {
                now = reading.StatNow;
                next = reading.StatNext;
            } else {
                (now, next) = SkillTreeLayout.EffectNowNext(sel, ranks, tree);
            }
            string step = read ? reading.StepSigned : SkillTreeLayout.EffectStep(sel, ranks, tree);
            RankCost? cost = SkillTree.NextCost(tree, save, sel.id);
            // A node without a next cost counts as maxed, so ShowTab never reads an empty cost.
            bool maxed = state == NodeState.Maxed || !cost.HasValue;
            // Every row is hidden, then refilled from index 0.
            foreach (var row in rows) row.go.SetActive(false);

            int used = 0;
            if (now.Length > 0) {
                var (label, nowCell, nextCell, hue) = SkillText.StatCells(sel.effect, now, next, ranks >= sel.MaxRanks);
                Color ink = hue == default(SkillText.Hue) ? (Color)HudSkin.Ink : (Color)SkillText.Of(hue);
                // With a next value, now is plain ink and next takes the hue. Without one, now
                // takes the hue.
                SetRow(used++, label, nowCell, nextCell, nextCell != null ? (Color)HudSkin.Ink : ink, ink);
                if (nextCell != null && !string.IsNullOrEmpty(step))
                    SetRow(used++, T("tree.card.this_rank"), step, null, SkillText.CountInk, SkillText.CountInk);
            }
            if (sel.MaxRanks > 1) {
                // An endless node shows only its rank count.
                string count = sel.Endless ? ranks.ToString() : ranks + " / " + sel.MaxRanks;
                SetRow(used++, T("tree.card.rank"), count, null, HudSkin.Ink, HudSkin.Ink);
            }
            // Shown here because ShowFullGame hides it.
            rule.gameObject.SetActive(true);

            bool forSale = SkillTreeScreen.OffersBuy(tree, save, sel.id);
            bool locked = state == NodeState.Locked;
            int have = cost.HasValue ? SkillTree.Pool(save, cost.Value.kind) : 0;
            // A locked node shows its reason. A node with a cost that isn't offered shows what it
            // needs. Otherwise there are no words.
            string words = locked ? SkillTreeLayout.LockedReason(tree, save, sel)
                : !forSale && cost.HasValue ? SkillTreeLayout.NeedLine(cost.Value, have)
                : null;
            ShowTab(cost, have, maxed, forSale, locked, words);
            // rt.rect must be current before PlaceBeside or DockedRect reads its size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        }

        // The name is sized and balanced once per text; the room above it clears the clip, or
        // the close button where the first line would reach under it.
        private void SetName(string text) {
            name.fontSize = SkillTreeLayout.TitleSize(text, TitleWidth);
            name.text = SkillTreeLayout.BalanceTitle(name.font, name.fontSize, text, TitleWidth);
            name.lineSpacing = name.text.IndexOf('\n') >= 0 ? TitleLeading : 1f;
            string firstLine = name.text.Split('\n')[0];
            // Room above the name is 6 px with a clip up, 0 when the first line clears the close
            // button, and 8 otherwise.
            float roomHeight = clipRow.activeSelf ? TopPad
                : TitleClearsClose(SkillTreeLayout.LineWidth(name.font, name.fontSize, firstLine)) ? 0f
                : UnderClose;
            titleRoom.minHeight = titleRoom.preferredHeight = roomHeight;
        }

        // The demo's card for a node only the full game has.
        private void ShowFullGame() {
            // Clearing the key makes the next regular show reload the clip.
            clipKey = null;
            clipRow.SetActive(false);
            tab.gameObject.SetActive(false);
            SetName(T("demo.tree.title"));
            body.text = T("demo.tree.body");
            body.gameObject.SetActive(true);
            quote.gameObject.SetActive(false);
            foreach (var row in rows) row.go.SetActive(false);
            rule.gameObject.SetActive(false);
            gate.gameObject.SetActive(false);
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        }

        // Plays the node's clip when the card opens or the clip changes; no clip hides the row.
        private void ShowClip(string key, bool opening) {
            // Opening reloads even an unchanged key, so the clip restarts.
            if (opening || key != clipKey) {
                var clip = SkillTreeClip.Load(key);
                // No clip hides the row and forgets the key.
                if (clip == null) {
                    clipKey = null;
                    clipRow.SetActive(false);
                    return;
                }
                clipRow.SetActive(true);
                clipPlayer.Play(clipImage, clip);
            }
            clipKey = key;
        }

        // A red line on the open card, in the gate's place.
        public void Notice(string text) {
            // Ignored while the card is closed. The next ShowTab clears it.
            if (!Root.activeSelf) return;
            gate.text = text;
            gate.color = HudSkin.RedInk;
            gate.gameObject.SetActive(true);
            FitTab();
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        }

        // Rests the card beside its node, measured with the tab that hangs below it; the notch
        // shows where the fit points at the node.
        public void PlaceBeside(Vector2 tileView, float tileHalf, Vector2 view) {
            // A top-left anchor and pivot make the position the card's top-left corner, with y
            // growing downward as negative.
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
            // The hanging tab is counted only while it shows.
            float tabFoot = tab.gameObject.activeSelf ? TabHang : 0f;
            var spot = SkillTreeView.CardBeside(tileView, tileHalf, rt.rect.size, tabFoot, view, DockTop);
            // A negative notch means no side fit, so the notch stays hidden.
            bool beside = spot.notch >= 0f;
            notch.gameObject.SetActive(beside);
            if (beside) {
                notch.anchorMin = notch.anchorMax = new Vector2(spot.onLeft ? 1 : 0, 1);
                notch.pivot = new Vector2(0, 1);
                // On the left side, the notch is anchored to the card's right edge and mirrored.
                notch.localScale = new Vector3(spot.onLeft ? -1 : 1, 1, 1);
                notch.anchoredPosition = new Vector2(spot.onLeft ? NotchReach : -NotchReach, -(spot.notch - NotchHalf));
            }
            // The spot measures y downward; the anchored position needs it negated.
            Rest(new Vector2(spot.topLeft.x, -spot.topLeft.y));
        }

        // Docks the card at the top-right corner.
        public void Dock() {
            // 8 px in from the right and 32 px down from the top.
            rt.anchorMin = rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(1, 1);
            notch.gameObject.SetActive(false);
            Rest(new Vector2(-DockRight, -DockTop));
        }

        // Sets the resting spot; a card that has just opened settles in.
        void Rest(Vector2 target) {
            HudSkin.SetRest(rt, target);
            // Within 0.18 s of opening the card is not snapped, so Settle can move it in.
            if (Time.unscaledTime >= settleUntil) rt.anchoredPosition = target;
            if (settlePending) {
                settlePending = false;
                settleUntil = Time.unscaledTime + 0.18f;
                HudSkin.Settle(Root, true, 0, 10f);
            }
        }

        // The rect the card holds when docked, in view coordinates.
        public Rect DockedRect(Vector2 viewHalf)
            => new Rect(viewHalf.x - DockRight - Width, viewHalf.y - DockTop - rt.rect.height, Width, rt.rect.height);
    }
}
