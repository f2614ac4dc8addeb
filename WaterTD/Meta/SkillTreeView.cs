// The tree view's layout maths as pure functions: the zoom ladder, wheel
// notches, the drag gate, pan clamping and where the info card sits.
#region Usings

using System.Collections.Generic;
using UnityEngine;

#endregion

namespace WaterTD.Meta;

public static class SkillTreeView
{
    public const float DragThreshold = 4f;
    /// <summary>Clear kept between the card's left edge and the node it reads.</summary>
    public const float CardMargin = 20f;
    /// <summary>Clear between the card and the node tile it reads.</summary>
    public const float CardGap = 12f;
    /// <summary>The card's clear of the screen's side edges.</summary>
    public const float CardSideClear = 4f;
    /// <summary>The foot's clear of the screen's bottom edge.</summary>
    public const float CardFootClear = 6f;
    /// <summary>How far from the card's top and bottom edges the notch may sit.</summary>
    public const float NotchInset = 10f;
    /// <summary>Multiples of 1/canvasScale, from the first up to maxZoom.</summary>
    public static float[] ZoomLevels(float canvasScale, float maxZoom = 2f)
    {
        var zs = new List<float>();
        // Keeps a zero or negative scale from dividing by zero or never ending the loop.
        float cs = Mathf.Max(canvasScale, 0.001f);
        // The rungs are whole multiples of 1/cs. For example, scale 1.5 gives 0.667, 1.333 and
        // 2.0, and the tolerance keeps 2.0 despite float rounding. A scale below 1/maxZoom gives
        // an empty ladder.
        for (int k = 1; k / cs <= maxZoom + 1e-4f; k++) zs.Add(k / cs);
        return zs.ToArray();
    }

    /// <summary>Where the sea layer sits for a pan and zoom: its offset, the
    /// camera's ortho size at that zoom, and world units per canvas pixel.</summary>
    public static (Vector2 offset, float perPx, float cell) SeaView(
        Vector2 pan, float zoom, float canvasScale, float screenHeight, float homeOrtho)
    {
        float z = Mathf.Max(zoom, 1e-3f);
        // The ortho size is half the view height in world units, so this is world units per screen
        // pixel times canvasScale. For example, ortho 5, height 1000 and scale 1.5 give 0.015.
        float perPx = 2f * homeOrtho / Mathf.Max(screenHeight, 1f) * canvasScale;
        // Zooming in shrinks the ortho size and the world offset in proportion.
        return (-(pan / z) * perPx, homeOrtho / z, perPx);
    }

    /// <summary>
    /// The next zoom in or out: up the ladder you land on the smallest rung
    /// above; down, the largest below. At either end it answers the end itself.
    /// </summary>
    public static float Step(float[] levels, float zoom, int dir)
    {
        if (dir > 0)
        {
            // The tolerance stops a zoom already on a rung, up to rounding, from counting as below
            // it.
            foreach (float z in levels) if (z > zoom + 1e-4f) return z;
            return levels[levels.Length - 1];
        }
        for (int i = levels.Length - 1; i >= 0; i--)
            if (levels[i] < zoom - 1e-4f) return levels[i];
        return levels[0];
    }

    /// <summary>
    /// Turn a wheel total into whole notches, keeping the remainder in acc.
    /// Magnitudes above three are treated as 120-unit mouse notches.
    /// </summary>
    public static int TakeNotches(ref float acc, float raw)
    {
        // (int) truncates toward zero, so a negative remainder stays negative. For example, raw
        // 120 is one notch, three 0.4 ticks make 1.2, giving one notch and keeping 0.2, and -1.5
        // gives -1 and keeps -0.5.
        acc += Mathf.Abs(raw) > 3f ? raw / 120f : raw;
        int n = (int)acc;
        acc -= n;
        return n;
    }

    /// <summary>Whether a press has travelled far enough, in screen pixels, to
    /// have been a drag rather than a click.</summary>
    public static bool IsDrag(Vector2 pressScreen, Vector2 nowScreen)
        => (nowScreen - pressScreen).sqrMagnitude > DragThreshold * DragThreshold;

    /// <summary>Clamp the pan to the chart's extent at this zoom.</summary>
    public static Vector2 ClampPan(Vector2 pan, float zoom, Rect chart, Vector2 view)
    {
        // A pan of -point*zoom puts that chart point at the view origin, so these bounds keep the
        // origin over the chart. On y the low bound comes from yMax.
        float lo = -chart.xMax * zoom, hi = -chart.xMin * zoom;
        float bot = -chart.yMax * zoom, top = -chart.yMin * zoom;
        return new Vector2(Mathf.Clamp(pan.x, lo, hi), Mathf.Clamp(pan.y, bot, top));
    }

    /// <summary>
    /// The page's view target: the hint's node if there is one, else the
    /// average of the purchasable nodes, else of the reachable ones, else the
    /// home position.
    /// </summary>
    public static Vector2 Frontier(SkillTreeAsset t, SaveData s, string hintId)
    {
        if (!string.IsNullOrEmpty(hintId) && t.Find(hintId) != null) return t.Find(hintId).pos;
        var sum = new Vector2(0f, 0f);
        var n = 0;
        foreach (var node in t.nodes)
            if (SkillTreeScreen.State(t, s, node.id) == NodeState.Purchasable) { sum += node.pos; n++; }
        if (n == 0)
            foreach (var node in t.nodes)
                if (SkillTreeScreen.State(t, s, node.id) == NodeState.Reachable) { sum += node.pos; n++; }
        // Reached when no node is purchasable or reachable, including an empty tree.
        if (n <= 0) return SkillTreeIslands.HomeOf(t);
        return sum / n;
    }

    /// <summary>
    /// Shift the pan on x so the node does not sit under the open card: a node
    /// inside CardMargin of the card's left edge and within its height is
    /// pushed left past that line by a further 40 pixels.
    /// </summary>
    public static Vector2 PanToClear(Vector2 pan, float zoom,
                                      Vector2 nodeTree, Rect cardView, Vector2 view)
    {
        // The node's view position at this zoom.
        var p = nodeTree * zoom + pan;
        if (p.x < cardView.xMin - CardMargin || p.y < cardView.yMin || p.y > cardView.yMax)
            return pan;
        // For example, with the card's left edge at 500 and the node at 490, the shift is -50,
        // leaving the node at 440, 60 left of the card.
        return pan + new Vector2(cardView.xMin - CardMargin - p.x - 40f, 0f);
    }

    /// <summary>Where the card rides beside the chosen node's tile: its top
    /// left, whether it went to the left, and `notch`, the height on the card
    /// where the connector meets it — -1 while the card and the tile's lane
    /// do not lie side by side.</summary>
    public readonly struct CardSpot
    {
        public readonly Vector2 topLeft;
        public readonly bool onLeft;
        public readonly float notch;
        public CardSpot(Vector2 topLeft, bool onLeft, float notch)
        { this.topLeft = topLeft; this.onLeft = onLeft; this.notch = notch; }
    }

    public static CardSpot CardBeside(Vector2 tile, float tileHalf,
                                       Vector2 plate, float hang, Vector2 view, float barTop)
    {
        // Moves the tile from centre-origin, y-up coordinates to top-left origin, y-down
        // coordinates.
        float cx = tile.x + view.x * 0.5f, cy = view.y * 0.5f - tile.y;
        // The candidate left edges for a card right of the tile and left of it, each CardGap clear
        // of the tile.
        float gR = cx + tileHalf + CardGap, gL = cx - tileHalf - CardGap - plate.x;
        float maxX = view.x - CardSideClear - plate.x;
        // The card goes left only when the right side overflows and either the left fits or the
        // tile is right of centre.
        bool left = gR > maxX && (gL >= CardSideClear || cx > view.x * 0.5f);
        float gapX = left ? gL : gR;
        // The Max keeps the clamp range valid when the card is wider than the screen, pinning it
        // at CardSideClear.
        float x = Mathf.Round(Mathf.Clamp(gapX, CardSideClear, Mathf.Max(CardSideClear, maxX)));
        // Centred on the tile, then lifted so card and hang clear the foot, but barTop wins over
        // both.
        float y = Mathf.Round(Mathf.Max(barTop, Mathf.Min(view.y - CardFootClear - hang - plate.y,
                                                           cy - plate.y * 0.5f)));
        // The connector's end meets the card only while the card sits where
        // it was asked to and the tile's centre lies within its height.
        float notch = Mathf.Abs(x - gapX) < 1f && cy >= y && cy <= y + plate.y
                      ? Mathf.Round(Mathf.Clamp(cy - y, NotchInset, plate.y - NotchInset))
                      : -1f;
        return new CardSpot(new Vector2(x, y), left, notch);
    }
}
