/*
 * Builds one skill-tree node as a small tree of UI objects and keeps it painted and moving. Build
 * creates the child images (breathing ring, face, edge, rim, icon or turret art, selection ring,
 * price and rank pips) and ends with Apply(Locked) so a new tile is already painted. After that
 * the screen calls Apply whenever the node's state or cost changes, and Breathe every frame.
 * Breathe advances the stamp, foam, landing and bob timers, which all end in LabPlace, the one
 * place that sets the tile's position. The static StateLook is read when sizes are taken, so a
 * tile keeps the size of the look it was built under.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using WaterTD.ArtPipeline;
using WaterTD.Buildables;
using WaterTD.Game;

namespace WaterTD.Meta
{
    /// <summary>
    /// One node's button on the tree: face, edge and rim in the node's shape, its icon (or, for a
    /// turret unlock, the turret's art on its base), the price above and the rank pips below.
    /// Shapes, colours and texts come from SkillTreeLayout; the screen paints it through Apply and
    /// moves it each frame through Breathe.
    /// </summary>
    public class SkillTreeTile : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        // The tile look: 0 the plain tiles; any other also strokes the links by state and puts a
        // wash behind the chart; from 4 on the tiles are drawn big and the chart spread to fit.
        public static int StateLook;

        /// <summary>
        /// Used both to grow tile sizes and to spread node positions in LookTree, so the gaps
        /// between tiles grow with the tiles.
        /// </summary>
        const float BigScale = 1.5f;
        const float PriceGap = 10f;
        const float PipSize = 14f;
        const float StampSeconds = 0.6f;
        /// <summary>
        /// Chart units the stamp ring grows outward, beyond half + 2, over StampSeconds.
        /// </summary>
        const float StampTravel = 10f;
        const float BreathSeconds = 1.6f;
        const float FoamSeconds = 0.5f;
        const float LandSeconds = 0.35f;
        /// <summary>
        /// The landing starts this far above the node and falls back to zero on a quadratic ease.
        /// </summary>
        const float LandDrop = 24f;
        const float BurstSeconds = 0.32f;
        const float BurstSize = 48f;

        public static readonly Color PriceOutline = SkillTreeLayout.OutlineInk;
        static readonly Color LookWashColor = new Color(0.05f, 0.08f, 0.12f, 0.55f);

        public event Action<SkillTreeTile> Hovered;
        public event Action<SkillTreeTile> Unhovered;
        public event Action<SkillTreeTile> Clicked;
        public event Action<SkillTreeTile> DoubleClicked;

        public SkillNode Node { get; private set; }
        public RectTransform Rt { get; private set; }
        public NodeState State { get; private set; }
        // Not shown yet: the tile keeps its place as a dark shape.
        public bool Waiting { get; set; }
        // The demo locks the node.
        public bool BlackedOut { get { return Node != null && Demo.Locks(Node.id); } }
        /// <summary>
        /// Apply hides the edge, art, price, pips and rank text of a dark tile, but only Waiting
        /// turns off the face's raycast, so a blacked-out tile still takes pointer events.
        /// </summary>
        public bool Dark { get { return Waiting || BlackedOut; } }

        // Held by the rift's opening: hidden until it lands, its price until it settles.
        public bool arriving;
        /// <summary>
        /// Read only in Apply, so changing it shows or hides the price on the next Apply.
        /// </summary>
        public bool priceHeld;

        // The parts a lab look restyles, and the offset it rides the tile on.
        public SkillTreeWave LabWave { get { return wave; } }
        public Image LabFace { get { return face; } }
        public Image LabRim { get { return rim; } }
        public Image LabIcon { get { return icon; } }
        public Image LabArt { get { return art; } }
        public Image LabBaseArt { get { return baseArt; } }
        /// <summary>
        /// Added in LabPlace; setting it moves nothing until LabPlace runs, which Breathe does
        /// every frame.
        /// </summary>
        public Vector2 LabOffset { get; set; }

        SkillTreeAsset tree;
        string shape;
        float half;
        bool hub;
        /// <summary>
        /// -1 marks a tile outside the rift; a rift tile takes the rift colours in Apply and a bob
        /// in Breathe.
        /// </summary>
        int riftIndex = -1;
        CanvasGroup group;
        Image face, edge, rim, icon, art, baseArt;
        SkillTreeWave wave;
        SkillTreeWave ring;
        RectTransform price;
        Text priceText;
        Image pricePip;
        Image[] pips;
        Text rankText;
        /// <summary>
        /// The rim colour Apply last chose; the foam wash fades back to it.
        /// </summary>
        Color rimColour;
        /// <summary>
        /// Three vertical offsets, summed in LabPlace: the reveal slide, the landing drop and the
        /// rift bob.
        /// </summary>
        float revealDy, landDy, bob;
        /// <summary>
        /// -1 means the effect is idle; otherwise it holds the VisualClock time the effect began.
        /// </summary>
        float stampAt = -1f, foamAt = -1f, landAt = -1f;
        Action landed;

        // ---- Sizes ------------------------------------------------------

        static float PlainSize(string shape)
        {
            // Any shape not listed here gets the 40-unit size.
            switch (shape)
            {
                case "node_circle": return 26f;
                case "node_hub": return 56f;
                case "node_hex": return 32f;
                default: return 40f;
            }
        }

        /// <summary>A shape's size in the big look, on whole even pixels.</summary>
        public static float BigSize(string shape)
        {
            // Halve, round, double, to keep the size even: node_circle gives 26 × 1.5 = 39, then
            // 19.5 rounds to 20, so 40; a hub gives 84 and a default tile 60.
            return Mathf.Round(PlainSize(shape) * BigScale * 0.5f) * 2f;
        }

        static float SizeOf(string shape)
        {
            // Any look of 4 or more uses the big sizes.
            return StateLook >= 4 ? BigSize(shape) : PlainSize(shape);
        }

        /// <summary>The price's height above a tile's centre.</summary>
        public static float PriceY(string shape)
        {
            // Half the tile plus the gap: a plain default tile gives 20 + 10 = 30 above its
            // centre.
            return SizeOf(shape) * 0.5f + PriceGap;
        }

        // ---- The look ---------------------------------------------------

        /// <summary>The tree the screen lays out: the asset itself, or under the big look a copy
        /// spread about home so the big tiles keep their gaps.</summary>
        public static SkillTreeAsset LookTree(SkillTreeAsset t)
        {
            // Outside the big look the same asset comes back; under it each call makes a new asset
            // instance.
            if (StateLook < 4 || t == null || t.nodes == null) return t;
            // Home is the fixed point of the spread: a node at home + (10, 0) lands at home + (15,
            // 0).
            Vector2 home = SkillTreeIslands.HomeOf(t);
            SkillTreeAsset spread = ScriptableObject.CreateInstance<SkillTreeAsset>();
            spread.name = t.name;
            spread.treeVersion = t.treeVersion;
            spread.nodes = new SkillNode[t.nodes.Length];
            for (int i = 0; i < t.nodes.Length; i++)
            {
                // Null nodes stay null; the spread position is written on the result of Clone,
                // never on t.nodes[i].
                spread.nodes[i] = t.nodes[i] != null ? t.nodes[i].Clone() : null;
                if (spread.nodes[i] != null) spread.nodes[i].pos = home + (t.nodes[i].pos - home) * BigScale;
            }
            if (t.hubs != null)
            {
                spread.hubs = new SkillTreeAsset.HubDef[t.hubs.Length];
                // Only id, name and pos are carried over to the spread hubs.
                for (int i = 0; i < t.hubs.Length; i++)
                    spread.hubs[i] = new SkillTreeAsset.HubDef { id = t.hubs[i].id, name = t.hubs[i].name, pos = home + (t.hubs[i].pos - home) * BigScale };
            }
            return spread;
        }

        /// <summary>The state look's wash behind the chart, just above the backdrop; gone in the plain look.</summary>
        public static void LookWash(Transform panel)
        {
            if (panel == null) return;
            // Found by name, so calls after the first reuse the same wash instead of stacking new
            // ones.
            Transform wash = panel.Find("LookWash");
            if (StateLook == 0)
            {
                if (wash != null) wash.gameObject.SetActive(false);
                return;
            }
            if (wash == null)
            {
                var go = new GameObject("LookWash", typeof(RectTransform));
                go.transform.SetParent(panel, false);
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                Image img = go.AddComponent<Image>();
                img.color = LookWashColor;
                img.raycastTarget = false;
                wash = go.transform;
            }
            wash.gameObject.SetActive(true);
            // Index 1 sets the wash just above the panel's first child, the backdrop; Min gives 0
            // when the wash is the panel's only child.
            wash.SetSiblingIndex(Mathf.Min(1, panel.childCount - 1));
        }

        /// <summary>The state look's link: a buyable child's link glows in its arm, a locked or
        /// unaffordable one is dashed, a locked one dimmed toward the slate.</summary>
        public static void LookLink(NodeState child, Color arm, ref Color colour, ref float width,
            out Color halo, out float haloWidth, out bool dashed)
        {
            halo = Color.clear;
            haloWidth = 0f;
            // Locked and Reachable children are dashed, and a locked one is also blended halfway
            // to the slate. A Purchasable child takes the arm colour plus a halo 2 wider at alpha
            // 0.35. Any other state keeps the colour it came with, and width is only read here.
            dashed = child == NodeState.Locked || child == NodeState.Reachable;
            if (child == NodeState.Locked)
                colour = Color.Lerp(colour, SkillTreeLayout.Slate, 0.5f);
            if (child == NodeState.Purchasable)
            {
                colour = arm;
                halo = new Color(arm.r, arm.g, arm.b, 0.35f);
                haloWidth = width + 2f;
            }
        }

        // ---- Building ---------------------------------------------------

        public static SkillTreeTile Build(RectTransform content, SkillNode node, SkillTreeAsset tree)
        {
            var go = new GameObject("Node_" + node.id, typeof(RectTransform));
            go.transform.SetParent(content, false);
            SkillTreeTile tile = go.AddComponent<SkillTreeTile>();
            tile.Node = node;
            tile.tree = tree;
            tile.Rt = (RectTransform)go.transform;
            tile.shape = SkillTreeLayout.TileShape(node);
            tile.hub = tile.shape == "node_hub";
            // A non-negative index makes this a rift tile.
            tile.riftIndex = SkillTreeRift.IndexOf(tree, node);
            float size = SizeOf(tile.shape);
            // Half the side: the rings, the rank pips and the filter holes are all placed from it.
            tile.half = size * 0.5f;
            RectTransform rt = tile.Rt;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            // The starting position; LabPlace overwrites it with the offsets added.
            rt.anchoredPosition = node.pos;
            tile.group = go.AddComponent<CanvasGroup>();

            SpriteLibrary lib = SpriteLibrary.Load();
            SkillTreeWave.Shape ringShape = SkillTreeWave.ShapeFor(node);
            // Created first so it draws under the face, since UI children draw in sibling order;
            // it starts hidden.
            tile.wave = Ring(go.transform, "Wave", ringShape, tile.half + 2f);
            tile.face = Put(go.transform, "Face", lib.Resolve(SpriteKeys.Ui(tile.shape)), new Vector2(size, size));
            // The face is the only child that takes raycasts, so every pointer event on the tile
            // arrives through it.
            tile.face.raycastTarget = true;
            tile.edge = Put(go.transform, "Edge", lib.Resolve(SpriteKeys.Ui(tile.shape + "_edge")), new Vector2(size, size));
            tile.rim = Put(go.transform, "Rim", lib.Resolve(SpriteKeys.Ui(tile.shape + "_ring")), new Vector2(size, size));
            if (node.effect == SkillEffectKind.UnlockTurret)
            {
                // For a turret unlock, perRank carries the turret kind, cast through int.
                string kind = Roster.Key((BuildableKind)(int)node.perRank);
                // The base is created before the turret art so the art draws over it; both fit a
                // box of 80 % of the tile at native scale.
                tile.baseArt = Fit(go.transform, "BaseArt", lib.Resolve(SpriteKeys.Turret(kind, 0, "base")), size * 0.8f, 1f);
                tile.art = Fit(go.transform, "Art", lib.Resolve(SpriteKeys.Turret(kind, 0, "idle")), size * 0.8f, 1f);
            }
            else
            {
                // A stat node without its own icon uses its arm's plus icon, falling back to
                // NodeIcon when PlusIcon gives null.
                string key = string.IsNullOrEmpty(node.icon) && node.role == NodeRole.Stat
                    ? SkillTreeLayout.PlusIcon(node.arm) ?? SkillTreeLayout.NodeIcon(node)
                    : SkillTreeLayout.NodeIcon(node);
                // Hub icons are doubled before being fitted to 75 % of the tile.
                tile.icon = Fit(go.transform, "Icon", lib.Resolve(key), size * 0.75f, tile.hub ? 2f : 1f);
            }
            // One unit wider than the breathing ring and created after the icon so it draws above
            // it; hidden until SetSelected.
            tile.ring = Ring(go.transform, "Selected", ringShape, tile.half + 3f);
            tile.ring.color = SkillTreeLayout.Foam;

            // The price: the currency's pip, then the amount, centred on the tile.
            var priceGo = new GameObject("Price", typeof(RectTransform));
            priceGo.transform.SetParent(go.transform, false);
            tile.price = (RectTransform)priceGo.transform;
            tile.price.anchorMin = tile.price.anchorMax = new Vector2(0.5f, 0.5f);
            // A zero-size anchor at the price height; the amount and pip are placed about its
            // centre.
            tile.price.sizeDelta = Vector2.zero;
            tile.price.anchoredPosition = new Vector2(0f, PriceY(tile.shape));
            tile.priceText = Words(priceGo.transform, "Amount", Vector2.zero);
            // The pip has no sprite until Apply picks one for the cost's currency.
            tile.pricePip = Put(priceGo.transform, "Pip", null, new Vector2(PipSize, PipSize));

            // The rank pips below the tile, or the rank alone for an endless node.
            if (node.Endless)
                tile.rankText = Words(go.transform, "Rank", new Vector2(0f, -24f));
            else if (!tile.hub && node.MaxRanks > 1)
            {
                // One pip per rank; an endless node gets rank text instead, and hubs and
                // single-rank nodes get neither.
                tile.pips = new Image[node.MaxRanks];
                float left = SkillTreeIslands.RankPipLeft(node.MaxRanks);
                // Just under the tile's bottom edge, dropped by MarksDrop to the middle of the
                // mark row.
                float y = -(tile.half - 1f + SkillTreeIslands.MarksDrop + SkillTreeIslands.MarksHeight * 0.5f);
                for (int k = 0; k < tile.pips.Length; k++)
                {
                    tile.pips[k] = Put(go.transform, "Pip_" + k, ProceduralSprites.Pixel(), new Vector2(SkillTreeIslands.MarksHeight, SkillTreeIslands.MarksHeight));
                    // Pip k is centred at left + k × MarkPitch + half a mark.
                    tile.pips[k].rectTransform.anchoredPosition = new Vector2(left + k * SkillTreeIslands.MarkPitch + SkillTreeIslands.MarksHeight * 0.5f, y);
                }
            }
            // Paints the new tile as locked with no ranks and no cost before the screen's first
            // Apply.
            tile.Apply(NodeState.Locked, 0, node.MaxRanks, null, false);
            return tile;
        }

        static Image Put(Transform parent, string name, Sprite sprite, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            return img;
        }

        // Art at its own size times scale, shrunk to fit a box of the given side.
        static Image Fit(Transform parent, string name, Sprite sprite, float side, float scale)
        {
            // Art is never enlarged to fill the box, only shrunk: a 64 × 32 sprite in a 32 box has
            // over = 2 and becomes 32 × 16. With no sprite the box itself is used.
            Vector2 size = sprite != null ? sprite.rect.size * scale : new Vector2(side, side);
            float over = Mathf.Max(size.x, size.y) / side;
            return Put(parent, name, sprite, over > 1f ? size / over : size);
        }

        static SkillTreeWave Ring(Transform parent, string name, SkillTreeWave.Shape shape, float radius)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            go.transform.SetParent(parent, false);
            SkillTreeWave ring = go.AddComponent<SkillTreeWave>();
            ring.raycastTarget = false;
            ring.Set(shape, radius, 1f);
            // Rings start inactive; Apply, Stamp and SetSelected switch them on.
            go.SetActive(false);
            return ring;
        }

        static Text Words(Transform parent, string name, Vector2 at)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Text t = go.AddComponent<Text>();
            t.font = HudSkin.PixelFont;
            t.fontSize = 16;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            // A small box with overflow on both axes, so longer text spills out centred; Apply
            // widens the price amount to its preferred width.
            t.rectTransform.sizeDelta = new Vector2(30f, 12f);
            t.rectTransform.anchoredPosition = at;
            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = PriceOutline;
            outline.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        // ---- Painting ---------------------------------------------------

        public void Apply(NodeState st, int ranks, int max, RankCost? cost, bool offersBuy)
        {
            State = st;
            bool rift = riftIndex >= 0;
            Color arm = SkillTreeLayout.ArmColour(SkillTreeLayout.ArmOf(tree, Node));
            Color rimBase = SkillTreeLayout.RimBase(Node, arm);
            bool showArt = art != null;
            // Dark takes priority over the rift look, and the rift look over the plain one.
            if (Dark)
            {
                face.color = Color.Lerp(SkillTreeLayout.Slate, SkillTreeLayout.SeaDeep, 0.5f);
                // Zero alpha hides the rim while dark but keeps its hue.
                rimColour = new Color(rimBase.r, rimBase.g, rimBase.b, 0f);
            }
            else if (rift)
            {
                face.color = st == NodeState.Owned || st == NodeState.Maxed ? SkillTreeRift.FaceOwned : SkillTreeRift.Face;
                rimColour = st == NodeState.Purchasable ? SkillTreeRift.Bright : SkillTreeLayout.RimColour(st, SkillTreeRift.Rim);
            }
            else
            {
                face.color = SkillTreeLayout.FaceColour(st, rimBase, arm, hub);
                rimColour = SkillTreeLayout.RimColour(st, rimBase);
                // Under any state look a buyable tile's rim turns to foam, overriding the layout's
                // colour.
                if (StateLook != 0 && st == NodeState.Purchasable) rimColour = SkillTreeLayout.Foam;
            }
            rim.color = rimColour;
            edge.enabled = !Dark;
            // Only Waiting removes the face's raycast; a blacked-out tile stays clickable.
            face.raycastTarget = !Waiting;
            float lit = SkillTreeLayout.IconBrightness(st, showArt);
            Color tone = new Color(lit, lit, lit, 1f);
            foreach (Image part in new[] { icon, art, baseArt })
            {
                if (part == null) continue;
                part.color = tone;
                part.enabled = !Dark;
            }

            // The price shows only on a lit tile whose price is not held and whose state and cost
            // pass ShowsPrice.
            bool priced = !Dark && !priceHeld && SkillTreeLayout.ShowsPrice(st, cost.HasValue);
            price.gameObject.SetActive(priced);
            if (priced)
            {
                RankCost c = cost.Value;
                priceText.text = SkillTreeLayout.CostText(c);
                priceText.color = SkillTreeLayout.PriceColor(c.kind, offersBuy, st);
                float w = priceText.preferredWidth;
                // The box is set to the text's width so the pip below and FilterHoles can measure
                // from it.
                priceText.rectTransform.sizeDelta = new Vector2(w, 12f);
                pricePip.sprite = HudSkin.IconSprite(SkillTreeLayout.PipKey(c.kind));
                pricePip.color = SkillTreeLayout.PipColor(!offersBuy);
                // The pip sits left of the amount with a 2-unit gap: with w = 20 its centre is at
                // -(10 + 2 + 7) = -19.
                pricePip.rectTransform.anchoredPosition = new Vector2(-(w * 0.5f + 2f + PipSize * 0.5f), 0f);
            }

            if (pips != null)
            {
                for (int k = 0; k < pips.Length; k++)
                {
                    // Pips past max are hidden; the first `ranks` pips take the rim colour, or the
                    // rift's full colour.
                    pips[k].enabled = !Dark && k < max;
                    bool full = k < ranks;
                    pips[k].color = rift ? (full ? SkillTreeRift.PipFull : SkillTreeRift.PipEmpty)
                                         : (full ? rimColour : SkillTreeLayout.PipEmpty);
                }
            }
            if (rankText != null)
            {
                // The rank is blanked on a dark tile.
                rankText.text = Dark ? "" : SkillTreeLayout.RankText(Node, ranks, tree);
                rankText.color = rift ? SkillTreeRift.PipFull : rimColour;
            }

            // A buyable tile breathes its ring; a running stamp keeps it.
            wave.gameObject.SetActive(!Dark && (st == NodeState.Purchasable || stampAt >= 0f));
        }

        public void SetSelected(bool on)
        {
            ring.gameObject.SetActive(on);
        }

        public void SetReveal(float alpha, float dy)
        {
            // Alpha on the CanvasGroup fades every child of the tile at once.
            group.alpha = alpha;
            revealDy = dy;
            LabPlace();
        }

        /// <summary>Puts the tile at its node, plus the lab's offset and what the tile's own motion adds.</summary>
        public void LabPlace()
        {
            // Every motion offset is vertical; LabOffset is the only sideways one.
            Rt.anchoredPosition = Node.pos + LabOffset + new Vector2(0f, revealDy + landDy + bob);
        }

        /// <summary>The tile brought up over the filter's wash.</summary>
        public void Raise()
        {
            // Last sibling draws above everything else under the same parent.
            transform.SetAsLastSibling();
        }

        /// <summary>The holes the filter's wash leaves around the tile and its price.</summary>
        public IEnumerable<SkillTreeWash.Hole> FilterHoles()
        {
            // Taken from the current anchored position, so the holes follow the tile's last
            // LabPlace.
            Vector2 at = Rt.anchoredPosition;
            float r = half + 2f;
            // Hubs leave a rectangle, diamonds a diamond, other shapes a round hole, all with the
            // breathing ring's half + 2 radius.
            SkillTreeWash.HoleShape body = shape == "node_hub" ? SkillTreeWash.HoleShape.Rect
                : shape == "node_diamond" ? SkillTreeWash.HoleShape.Diamond : SkillTreeWash.HoleShape.Round;
            yield return new SkillTreeWash.Hole { shape = body, centre = at, half = new Vector2(r, r) };
            if (price.gameObject.activeSelf)
            {
                float w = priceText.rectTransform.sizeDelta.x;
                // The pip's left edge relative to the tile's centre. With w = 20, left = -24, so
                // the hole is centred at x = -7 with half-width 18, covering pip and amount with
                // one unit to spare.
                float left = -(w * 0.5f + 2f + PipSize);
                yield return new SkillTreeWash.Hole
                {
                    shape = SkillTreeWash.HoleShape.Rect,
                    centre = at + new Vector2((left + w * 0.5f) * 0.5f, price.anchoredPosition.y),
                    half = new Vector2((w * 0.5f - left) * 0.5f + 1f, PipSize * 0.5f),
                };
            }
        }

        // ---- Motion -----------------------------------------------------

        /// <summary>The bought stamp: the tile jumps and sends a ring off in its price's tint.</summary>
        public void Stamp()
        {
            // The ring turns on even for a tile that is not buyable; Apply leaves it on while
            // stampAt is set.
            stampAt = VisualClock.Now;
            wave.color = SkillTreeLayout.WaveTint(SkillTreeScreen.CurrencyOf(Node));
            wave.gameObject.SetActive(true);
        }

        /// <summary>The rim washes to foam and back.</summary>
        public void FoamRim()
        {
            // Breathe fades the rim from foam back to rimColour.
            foamAt = VisualClock.Now;
        }

        /// <summary>Drops the tile in from above; landed runs when it touches down.</summary>
        public void RiftLand(Action landed)
        {
            // A second call replaces any earlier callback without running it.
            this.landed = landed;
            landAt = VisualClock.Now;
            landDy = LandDrop;
            LabPlace();
        }

        /// <summary>Ends a landing where it is, without its touch-down.</summary>
        public void EndLand()
        {
            // The callback is dropped, not run.
            landAt = -1f;
            landed = null;
            landDy = 0f;
            LabPlace();
        }

        /// <summary>The tile's frame: the stamp and the breathing ring, the foam, the landing and
        /// the rift's bob. unitPx is screen pixels per chart unit, so a ring stays one pixel wide.</summary>
        public void Breathe(float now, float unitPx)
        {
            // One screen pixel in chart units; the 0.01 floor keeps a zero or negative unitPx from
            // dividing by zero.
            float px = 1f / Mathf.Max(unitPx, 0.01f);
            // Reset every frame, so the stamp's pop ends as soon as the stamp does.
            transform.localScale = Vector3.one;
            if (stampAt >= 0f)
            {
                float k = (now - stampAt) / StampSeconds;
                // A clock that went backwards (k < 0) also ends the stamp.
                if (k >= 1f || k < 0f)
                    stampAt = -1f;
                else
                {
                    if (wave.gameObject.activeSelf)
                    {
                        // The ring grows from half + 2 to half + 12 on OutCubic and thins from 2
                        // to one pixel: at k = 0.5 its width is max(px, 1).
                        wave.Set(SkillTreeWave.ShapeFor(Node), half + 2f + StampTravel * Ease.OutCubic(k), Mathf.Max(px, 2f * (1f - k)));
                        Color c = wave.color;
                        wave.color = new Color(c.r, c.g, c.b, 1f - k);
                    }
                    // The pop: 1.2 for the first 10 % (0.06 s), 1.1 for the next 10 %, then normal
                    // size.
                    transform.localScale = Vector3.one * (k < 0.1f ? 1.2f : k < 0.2f ? 1.1f : 1f);
                }
            }
            // Runs in the same frame a stamp ends, handing the ring over to breathing or hiding
            // it.
            if (stampAt < 0f && wave.gameObject.activeSelf)
            {
                if (State != NodeState.Purchasable || Dark)
                    wave.gameObject.SetActive(false);
                else
                {
                    // b swings 0 to 1 once every 1.6 s, giving alpha 0.3 to 0.7 and up to 1.5
                    // units of swell.
                    float b = 0.5f + 0.5f * Mathf.Sin(now * 2f * Mathf.PI / BreathSeconds);
                    Color tint = SkillTreeLayout.WaveTint(SkillTreeScreen.CurrencyOf(Node));
                    wave.color = new Color(tint.r, tint.g, tint.b, 0.3f + 0.4f * b);
                    wave.Set(SkillTreeWave.ShapeFor(Node), half + 2f + 1.5f * b, px);
                }
            }

            if (foamAt >= 0f)
            {
                float k = (now - foamAt) / FoamSeconds;
                if (k >= 1f || k < 0f) foamAt = -1f;
                // On the frame the fade ends the rim is restored to rimColour exactly; an Apply
                // during the fade changes the colour it fades toward.
                rim.color = foamAt < 0f ? rimColour : Color.Lerp(SkillTreeLayout.Foam, rimColour, k);
            }

            if (landAt >= 0f)
            {
                float k = Mathf.Clamp01((now - landAt) / LandSeconds);
                // Quadratic fall: halfway through, k = 0.5 leaves 24 × 0.25 = 6 units to drop.
                landDy = LandDrop * (1f - k) * (1f - k);
                if (k >= 1f)
                {
                    landAt = -1f;
                    // The callback is cleared before it runs, so a callback that starts a new
                    // landing keeps its own.
                    Action done = landed;
                    landed = null;
                    done?.Invoke();
                }
            }

            if (riftIndex >= 0)
            {
                // Time is stepped to the rift's frame rate, so the bob moves in frames and not
                // smoothly.
                float step = Mathf.Floor(now * SkillTreeRift.Fps) / SkillTreeRift.Fps;
                bob = SkillTreeRift.Bob(step / SkillTreeRift.LoopSeconds, riftIndex);
            }
            // Called every frame, so LabOffset and all offsets take effect here.
            LabPlace();
        }

        /// <summary>The unlock art played once at a point, then gone. No art, no burst.</summary>
        public static void PlayUnlockBurst(Transform parent, Vector2 at, float scale, string name)
        {
            SpriteLibrary lib = SpriteLibrary.Load();
            string key = SpriteKeys.Fx("unlock");
            // No burst without a parent or real unlock art.
            if (parent == null || !lib.HasReal(key)) return;
            Sprite[] frames = lib.ResolveFrames(key);
            if (frames == null || frames.Length == 0) return;
            Image img = Put(parent, name, frames[0], Vector2.one * BurstSize * scale);
            img.rectTransform.anchoredPosition = at;
            // Kept out of any layout group on the parent so the burst stays where it was placed.
            img.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            img.transform.SetAsLastSibling();
            GameObject go = img.gameObject;
            int last = frames.Length - 1;
            Tween.Run(BurstSeconds, k =>
            {
                // Frame index is floor(k × count), clamped: with 4 frames, k = 0.5 shows frame 2
                // and k = 1 is clamped to frame 3. The null check covers an image already
                // destroyed.
                if (img != null) img.sprite = frames[Mathf.Clamp(Mathf.FloorToInt(k * frames.Length), 0, last)];
            }, k => k, 0f, () => { if (go != null) Destroy(go); });
        }

        // ---- Pointer ----------------------------------------------------

        public void OnPointerEnter(PointerEventData e)
        {
            Hovered?.Invoke(this);
        }

        public void OnPointerExit(PointerEventData e)
        {
            Unhovered?.Invoke(this);
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Only the left button counts.
            if (e.button != PointerEventData.InputButton.Left)
                return;
            // The first click of a double click still raises Clicked; only the second raises
            // DoubleClicked.
            if (e.clickCount >= 2)
                DoubleClicked?.Invoke(this);
            else
                Clicked?.Invoke(this);
        }
    }
}
