using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;
using WaterTD.Game;
using WaterTD.Localization;

namespace WaterTD.Meta
{
    /// <summary>The upgrade page: the base hub, the links between the
    /// nodes, and each hub's name on its plate.</summary>
    public sealed class SkillTreeMap
    {
        /// <summary>
        /// Sprite key of the house mark drawn inside the base hub; PutHome draws it at
        /// HomeArtScale, twice its sprite size.
        /// </summary>
        public const string HomeArt = "ui.icon.house_s";
        public const float HomeArtScale = 2f;
        /// <summary>
        /// Gap between the plate's left outline and the first letter. PutSign adds one more pixel
        /// for the outline itself.
        /// </summary>
        public const float SignInnerPad = 4f;
        public const float SignOverrun = 6f;
        /// <summary>
        /// A locked sign's colour sits 60% of the way from its arm colour toward the slate.
        /// </summary>
        public const float LockedSignToSlate = 0.6f;

        // A starting node's sign speaks its arm's short name.
        private static readonly Dictionary<string, string> ShortSigns = new Dictionary<string, string>
        {
            { "auto", "tree.sign.auto" },
            { "flame", "tree.sign.flame" },
            { "fan", "tree.sign.fan" },
            { "tesla", "tree.sign.tesla" },
            { "laser", "tree.sign.laser" },
        };

        private SkillTreeAsset tree;
        private SkillTreeLinks links;
        private SkillTreeFlow flow;
        private SkillTreeRiftView rift;

        /// <summary>The selected-node flow mesh Build created.</summary>
        public SkillTreeFlow Flow { get { return flow; } }

        /// <summary>
        /// Apply walks this list to show, hide and recolour signs. Each label's parent is its sign
        /// object.
        /// </summary>
        private readonly List<(string hubId, Text text)> signs = new List<(string, Text)>();
        // Each sign's plate, in the map's frame (the sign's own
        // anchoredPosition included).
        private readonly Dictionary<string, Rect> plates = new Dictionary<string, Rect>();
        // Every overlay the Build created, so SetReveal fades them as one.
        private readonly List<CanvasGroup> groups = new List<CanvasGroup>();

        /// <summary>
        /// "home" always comes first, even for a null tree. Hub nodes follow in the asset's order.
        /// </summary>
        public static List<string> HubIds(SkillTreeAsset t)
        {
            var ids = new List<string> { "home" };
            if (t != null && t.nodes != null)
                foreach (var n in t.nodes)
                    if (n.role == NodeRole.Hub) ids.Add(n.id);
            return ids;
        }

        /// <summary>
        /// An unknown id or a null tree gives the map's centre.
        /// </summary>
        public static Vector2 CentreOf(SkillTreeAsset t, string id)
        {
            if (id == "home") return SkillTreeIslands.HomeOf(t);
            SkillNode n = t != null ? t.Find(id) : null;
            return n != null ? n.pos : Vector2.zero;
        }

        /// <summary>The hub's name.</summary>
        public static string SignName(SkillTreeAsset t, string hubId)
        {
            // The base is checked first, then the arm short names. Neither needs the node to exist
            // in the tree.
            if (hubId == "home") return Loc.T("tree.sign.base");
            // A starting node's name is its arm's short name.
            if (ShortSigns.TryGetValue(SkillTreeLayout.ArmSlug(hubId), out var sk))
                return Loc.T(sk);
            SkillNode hub = t != null ? t.Find(hubId) : null;
            // A shell's label is read from its tile, never from a stored name.
            if (hub != null && DemoTeasers.IsShell(hub.id))
            {
                // A shell with no slug gets no short sign and falls through to NameKeyFor.
                string slug = DemoTeasers.ShellSlug(hub.icon);
                if (slug != null && ShortSigns.TryGetValue(slug, out var key))
                    return Loc.T(key);
                string nameKey = DemoTeasers.NameKeyFor(slug);
                // An empty result means PutSign draws no sign for this hub.
                return nameKey == null ? "" : Loc.T(nameKey);
            }
            // A nameless hub has no sign.
            if (hub == null || string.IsNullOrEmpty(hub.displayName)) return "";
            return Loc.Upper(SkillText.Name(hub));
        }

        /// <summary>The letter count the plate is sized for: the node's
        /// name or the longest translation of its sign key, whichever is
        /// longer.</summary>
        public static int SignLetters(SkillNode n)
        {
            // A null node stands for the base, counted as "BASE", 4 letters. For example, a name
            // of 4 letters whose longest translation has 9 sizes the plate for 9.
            string key = SignKey(n);
            return Mathf.Max(
                n == null ? "BASE".Length
                    : string.IsNullOrEmpty(n.displayName) ? 0 : n.displayName.Length,
                LongestCell(key));
        }

        /// <summary>The key whose translations size the plate: the base's
        /// sign, a starting node's arm, or a skill's name.</summary>
        public static string SignKey(SkillNode n)
        {
            // Null means the base here, as in SignLetters.
            if (n == null) return "tree.sign.base";
            return ShortSigns.TryGetValue(SkillTreeLayout.ArmSlug(n.id), out string sk)
                ? sk
                : "node." + n.id + ".name";
        }

        // The lengths rebuild only when Loc.Rows itself changes.
        private static IReadOnlyList<Loc.Row> lengthsOf;
        /// <summary>
        /// Longest translation per key, cached until Loc.Rows hands back a different list object.
        /// Edits made inside the same list keep the old lengths.
        /// </summary>
        private static Dictionary<string, int> lengths;

        private static int LongestCell(string key)
        {
            var rows = Loc.Rows;
            // Only the En, Ru and Es cells count. A null cell counts as 0, and a repeated key
            // keeps its last row.
            if (!ReferenceEquals(rows, lengthsOf))
            {
                lengths = new Dictionary<string, int>();
                foreach (var row in rows)
                    lengths[row.Key] = Mathf.Max(row.En?.Length ?? 0,
                        Mathf.Max(row.Ru?.Length ?? 0, row.Es?.Length ?? 0));
                lengthsOf = rows;
            }
            // A key with no row gives 0.
            return lengths.TryGetValue(key, out int n) ? n : 0;
        }

        /// <summary>A locked sign fades toward the slate; any other reads
        /// its arm's full colour.</summary>
        public static Color SignColour(Color arm, bool locked)
        {
            return locked ? Color.Lerp(arm, SkillTreeLayout.Slate, LockedSignToSlate) : arm;
        }

        /// <summary>The letters the plate is sized for, falling back to the
        /// shown text's own length.</summary>
        public static int PlateLetters(SkillNode n, string text)
        {
            // The shown text's length is used only when SignLetters finds nothing, i.e. 0.
            int letters = SignLetters(n);
            if (letters > 0) return letters;
            return string.IsNullOrEmpty(text) ? 0 : text.Length;
        }

        /// <summary>The plate a sign sits on, sized to its words: the text
        /// plus 10 px, never wider than six px a letter plus 10, cut on
        /// whole pixels, 18 px high, just below the hub's half size.</summary>
        public static Rect PlateRect(float textWidth, int letters, float hubHalf)
        {
            // Worked example with 5 letters and a 27.3 px text: cap 30, w 27.3. Then 2*ceil(18.65)
            // = 38, and min(38, 40) = 38, so the plate spans -19..19. The width stays even, so
            // both halves fall on whole pixels. With no text width and 0 letters the plate is 10
            // px.
            float width = 6f * letters;
            float w = textWidth > 0f ? Mathf.Min(textWidth, width) : width;
            w = 2f * Mathf.Ceil((w + 10f) * 0.5f);
            w = Mathf.Min(w, width + 10f);
            // The plate's top edge sits SignDrop below the hub's half size and extends SignHeight
            // downward.
            float top = -(hubHalf + SkillTreeIslands.SignDrop);
            return Rect.MinMaxRect(-w * 0.5f, top - SkillTreeIslands.SignHeight, w * 0.5f, top);
        }

        /// <summary>
        /// Sibling order is draw order: rift, links, flow, base, then signs on top. Build does not
        /// call Apply, so every sign starts visible and unlocked-coloured.
        /// </summary>
        public static SkillTreeMap Build(RectTransform content, SkillTreeAsset tree)
        {
            var map = new SkillTreeMap { tree = tree };
            // The rift, behind everything else.
            map.rift = SkillTreeRiftView.Build(content, tree);
            if (map.rift != null) map.groups.Add(Faded(map.rift.gameObject));

            // The links, drawn as one mesh.
            var links = new GameObject("Links", typeof(RectTransform), typeof(CanvasRenderer));
            links.transform.SetParent(content, false);
            RectTransform linksRt = (RectTransform)links.transform;
            // A zero-size rect anchored at the centre puts mesh coordinates in the same frame as
            // the hub positions.
            linksRt.anchorMin = linksRt.anchorMax = new Vector2(0.5f, 0.5f);
            linksRt.anchoredPosition = Vector2.zero;
            linksRt.sizeDelta = Vector2.zero;
            map.links = links.AddComponent<SkillTreeLinks>();
            map.links.raycastTarget = false;
            map.groups.Add(Faded(links));

            // The selected flow: a second mesh in front of the links.
            var flow = new GameObject("Flow", typeof(RectTransform), typeof(CanvasRenderer));
            flow.transform.SetParent(content, false);
            RectTransform flowRt = (RectTransform)flow.transform;
            flowRt.anchorMin = flowRt.anchorMax = new Vector2(0.5f, 0.5f);
            flowRt.anchoredPosition = Vector2.zero;
            flowRt.sizeDelta = Vector2.zero;
            map.flow = flow.AddComponent<SkillTreeFlow>();
            map.flow.raycastTarget = false;
            map.flow.Bind(tree);
            map.groups.Add(Faded(flow));

            // The base first, at the centre.
            map.groups.Add(Faded(PutHome(content, tree).gameObject));
            // Then every hub's name.
            foreach (string id in HubIds(tree)) map.PutSign(content, id);
            return map;
        }

        /// <summary>A CanvasGroup on the overlay, so it can be faded, that
        /// never takes input.</summary>
        private static CanvasGroup Faded(GameObject go)
        {
            // The overlays never block raycasts, so clicks reach whatever lies beneath them.
            var group = go.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            return group;
        }

        /// <summary>Adds an overlay built elsewhere to the map's fade.</summary>
        public void Adopt(GameObject go) { groups.Add(Faded(go)); }

        /// <summary>Sets the alpha of every overlay the map holds. Apply
        /// still decides which of them show.</summary>
        public void SetReveal(float alpha)
        {
            // Destroyed overlays compare equal to null and are skipped.
            foreach (CanvasGroup group in groups)
                if (group != null) group.alpha = alpha;
        }

        /// <summary>The hubs the live map shows: the base, plus every hub
        /// the screen shows.</summary>
        public static List<string> ShownHubs(SkillTreeAsset t, SaveData s, IList<string> hubs)
        {
            // The input order is kept, and "home" is always kept.
            var shown = new List<string>();
            foreach (string id in hubs)
                if (id == "home" || SkillTreeScreen.Shown(t, s, id)) shown.Add(id);
            return shown;
        }

        /// <summary>The plate of a hub's sign, in the map's frame.</summary>
        public bool TryPlate(string hubId, out Rect plate)
        {
            // Only hubs that got a sign have a plate. A nameless hub returns false.
            return plates.TryGetValue(hubId, out plate);
        }

        /// <summary>The base hub: body, edge, rim and the house mark.</summary>
        private static Image PutHome(RectTransform content, SkillTreeAsset tree)
        {
            SpriteLibrary lib = SpriteLibrary.Load();
            Color hubArm = SkillTreeLayout.ArmColour(SkillTreeLayout.ArmSlug("home"));
            // The base is coloured as a maxed node in the home arm's colour. The body is created
            // first, so Edge, Rim and House draw over it.
            Image hub = Put(content, "BaseHub", lib.Resolve(SpriteKeys.Ui("node_hub")), 1f);
            ((RectTransform)hub.transform).anchoredPosition = SkillTreeIslands.HomeOf(tree);
            hub.color = SkillTreeLayout.FaceColour(NodeState.Maxed, hubArm, hubArm, true);
            Put(hub.transform, "Edge", lib.Resolve(SpriteKeys.Ui("node_hub_edge")), 1f);
            Image hubRing = Put(hub.transform, "Rim", lib.Resolve(SpriteKeys.Ui("node_hub_ring")), 1f);
            hubRing.color = SkillTreeLayout.RimColour(NodeState.Maxed, hubArm);
            // The house mark, centred in the body.
            Put(hub.transform, "House", lib.Resolve(HomeArt), HomeArtScale);
            return hub;
        }

        /// <summary>A child image, centred, sized to its sprite.</summary>
        private static Image Put(Transform parent, string name, Sprite sprite, float scale)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            var rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // A null sprite leaves a zero-size image.
            rt.sizeDelta = sprite != null ? sprite.rect.size * scale : Vector2.zero;
            return img;
        }

        /// <summary>A solid block of one colour over the given rect.</summary>
        private static void Block(Transform parent, string name, Rect r, Color c)
        {
            // The rect is taken in the parent's frame. The centred anchors make its centre the
            // offset.
            var img = Put(parent, name, ProceduralSprites.Pixel(), 1f);
            img.rectTransform.sizeDelta = r.size;
            img.rectTransform.anchoredPosition = r.center;
            img.color = c;
        }

        /// <summary>The hub's name, over a plate that clears the body.</summary>
        private void PutSign(RectTransform content, string hubId)
        {
            string name = SignName(tree, hubId);
            // An empty name means no sign object, no plate and no fade group.
            if (string.IsNullOrEmpty(name)) return;

            var go = new GameObject("Sign_" + hubId, typeof(RectTransform));
            go.transform.SetParent(content, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = CentreOf(tree, hubId);
            rt.sizeDelta = Vector2.zero;

            Text text = HudSkin.Label(go.transform, name, 16);
            text.alignment = TextAnchor.MiddleLeft;
            text.raycastTarget = false;
            // The plate clears half the hub, or half the big tile when the
            // state look draws one.
            float hubHalf = SkillTreeIslands.HubRadius;
            // Home always clears HubRadius. Other hubs clear half the big tile only when StateLook
            // is 4 or higher.
            if (SkillTreeTile.StateLook >= 4 && hubId != "home")
                hubHalf = SkillTreeTile.BigSize("node_hub") * 0.5f;
            Rect plate = PlateRect(text.preferredWidth,
                PlateLetters(hubId == "home" ? null : tree.Find(hubId), name), hubHalf);
            // Two outline blocks round two fill blocks: a plate with its
            // corners cut by one pixel.
            Transform sign = go.transform;
            // EdgeH is the full height less 1 px at each end, and EdgeV is the full width less 1
            // px top and bottom. Their union is the plate with each corner pixel missing. The
            // fills repeat this 1 px further in. For a 38×18 plate, EdgeH is 36×18 and EdgeV is
            // 38×16.
            Block(sign, "EdgeH", Rect.MinMaxRect(plate.xMin + 1f, plate.yMin, plate.xMax - 1f, plate.yMax), SkillTreeLayout.OutlineInk);
            Block(sign, "EdgeV", Rect.MinMaxRect(plate.xMin, plate.yMin + 1f, plate.xMax, plate.yMax - 1f), SkillTreeLayout.OutlineInk);
            Block(sign, "FillH", Rect.MinMaxRect(plate.xMin + 2f, plate.yMin + 1f, plate.xMax - 2f, plate.yMax - 1f), SkillTreeLayout.SignFill);
            Block(sign, "FillV", Rect.MinMaxRect(plate.xMin + 1f, plate.yMin + 2f, plate.xMax - 1f, plate.yMax - 2f), SkillTreeLayout.SignFill);
            // The label moves after the blocks so it draws over them.
            text.transform.SetAsLastSibling();
            // The words start one inset in from the plate's left end; a name
            // wider than its box overruns both ends evenly.
            RectTransform textRt = text.rectTransform;
            textRt.anchorMin = textRt.anchorMax = new Vector2(0.5f, 0.5f);
            // A left pivot makes anchoredPosition.x the text's left edge.
            textRt.pivot = new Vector2(0f, 0.5f);
            // The box is the plate less the 10 px PlateRect added.
            textRt.sizeDelta = new Vector2(plate.width - 10f, 18f);
            // Example: a 44 px name in a 28 px box overruns by 16 and shifts 8 left. With a 38 px
            // plate, the text starts at -19 + 4 + 1 = -14 before that shift.
            float overrun = Mathf.Max(0f, text.preferredWidth - textRt.sizeDelta.x);
            textRt.anchoredPosition = new Vector2(
                plate.xMin + SignInnerPad + 1f - Mathf.Floor(overrun * 0.5f), plate.center.y);
            text.color = SignColour(SkillTreeLayout.ArmColour(SkillTreeLayout.ArmSlug(hubId)), false);
            signs.Add((hubId, text));
            // The plate in the map's own frame.
            plates[hubId] = new Rect(plate.position + rt.anchoredPosition, plate.size);
            groups.Add(Faded(go));
        }

        /// <summary>Shows the links, the rift and the signs the save calls
        /// for.</summary>
        public void Apply(SaveData save)
        {
            // The links, styled from the state of their child node.
            if (links != null) links.Set(TreeLab.HidesLinks ? null
                : SkillTreeLinks.Segments(tree, save));
            // The rift shows only while it is open.
            if (rift != null) rift.gameObject.SetActive(
                SkillTreeRift.Open(tree, save));
            // Colour and visibility are recomputed on every call, so an unlocked node gets its
            // full arm colour back.
            foreach (var (hubId, text) in signs)
            {
                // A destroyed label is skipped.
                if (text == null) continue;
                // The base is always present; any other sign only while the
                // screen shows its hub.
                text.transform.parent.gameObject.SetActive(
                    hubId == "home" || SkillTreeScreen.Shown(tree, save, hubId));
                // A sign whose own node is locked fades toward the slate.
                bool locked = hubId != "home"
                    && SkillTreeScreen.State(tree, save, hubId) == NodeState.Locked;
                text.color = SignColour(
                    SkillTreeLayout.ArmColour(SkillTreeLayout.ArmSlug(hubId)), locked);
            }
        }
    }
}
