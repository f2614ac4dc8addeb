using System;
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Meta;

/// <summary>
/// The rift strand: the nodes whose ids start with Prefix, seated along a
/// curved spine relative to the black-hole unlock node, and the colours
/// they are drawn with.
/// </summary>
public static class SkillTreeRift
{
    /// <summary>
    /// Ids are matched by this prefix with an ordinal comparison, so case and culture never affect
    /// which nodes belong to the strand.
    /// </summary>
    public const string Prefix = "rift.";
    public const string Anchor = "turret.blackhole.unlock";

    public static readonly Color Rim = new Color32(0x96, 0x5A, 0xEB, 0xFF);
    public static readonly Color Bright = new Color32(0xF0, 0xC8, 0xFF, 0xFF);
    public static readonly Color Face = new Color32(0x22, 0x14, 0x46, 0xFF);
    public static readonly Color FaceOwned = new Color32(0x3A, 0x22, 0x70, 0xFF);
    public static readonly Color CountFill = new Color32(0x0A, 0x06, 0x1A, 0xFF);
    public static readonly Color PipFull = new Color32(0xD6, 0xEC, 0xF4, 0xFF);
    public static readonly Color PipEmpty = new Color32(0x5A, 0x4C, 0x82, 0xFF);

    public const int Samples = 70;
    public const float StartX = 30f;
    public const float Length = 606f;
    public const int GridX = 0;
    public const int GridY = -116;
    /// <summary>
    /// GridW and GridH must equal the view's texture size. The view maps tree pixels onto texture
    /// pixels one to one.
    /// </summary>
    public const int GridW = 668;
    public const int GridH = 232;

    public const float SeatOff = 10f;
    public const float LoopSeconds = 20f;
    public const int Fps = 12;

    /// <summary>
    /// The spine samples the strand's nodes are seated on, in seat order.
    /// </summary>
    public static readonly int[] SeatAt = { 24, 42, 60 };

    public static bool IsId(string id) => id != null && id.StartsWith(Prefix, StringComparison.Ordinal);
    public static bool Is(SkillNode n) => n != null && IsId(n.id);

    /// <summary>
    /// Sample i of the strand's centre line, where y rises. Samples lie 606/70 ≈ 8.66 px apart: i =
    /// 0 gives (30, ≈12.8) and i = 70 gives (636, ≈-57.9).
    /// </summary>
    public static Vector2 Spine(int i)
    {
        float t = i / (float)Samples;
        float y = 6f + 34f * Mathf.Sin(t * 3.3f + 0.2f) - 52f * t;
        return new Vector2(StartX + t * Length, y);
    }

    /// <summary>
    /// Half the rift's height: 1.5 px until t = 0.12, then swelling to 61.5 px at t = 0.56 and back
    /// down.
    /// </summary>
    public static float HalfHeight(int i)
    {
        float t = i / (float)Samples;
        float fat = Mathf.Max(0f, (t - 0.12f) / 0.88f);
        return 1.5f + 60f * Mathf.Pow(Mathf.Sin(Mathf.PI * fat), 0.7f);
    }

    public static Vector2 SeatOf(int k)
    {
        var o = Spine(SeatAt[Mathf.Clamp(k, 0, SeatAt.Length - 1)]);
        return new Vector2(Mathf.Round(o.x),
            Mathf.Round(-(o.y + (k % 2 == 1 ? SeatOff : -SeatOff))));
    }

    public static void Seat(IList<SkillNode> nodes)
    {
        SkillNode anchor = null;
        foreach (var n in nodes) if (n != null && n.id == Anchor) { anchor = n; break; }
        // Without the anchor no node moves. Otherwise rift nodes take seats in list order.
        if (anchor == null) return;
        int k = 0;
        foreach (var n in nodes) if (Is(n)) n.pos = anchor.pos + SeatOf(k++);
    }

    /// <summary>
    /// A rift node's place among the tree's rift nodes in asset order, or -1
    /// for a node that is not a rift node or not in the tree.
    /// </summary>
    public static int IndexOf(SkillTreeAsset t, SkillNode n)
    {
        if (t == null || t.nodes == null || !Is(n)) return -1;
        int k = 0;
        foreach (var m in t.nodes)
        {
            if (m == n) return k;
            if (Is(m)) k++;
        }
        return -1;
    }

    /// <summary>
    /// The strand's box in canvas pixels, or null while there is no rift node
    /// or the anchor is missing.
    /// </summary>
    public static Rect? RectIn(SkillTreeAsset t)
    {
        if (t == null || t.nodes == null) return null;
        bool any = false;
        foreach (var n in t.nodes) if (Is(n)) { any = true; break; }
        var anchor = any ? t.Find(Anchor) : null;
        if (anchor == null) return null;
        // The box starts at the anchor's x and reaches 116 px either side of its y.
        float x = anchor.pos.x + GridX, y = anchor.pos.y + GridY;
        return new Rect(x, y, GridW, GridH);
    }

    /// <summary>
    /// Whether the unlock has been bought, i.e. the strand is there to be
    /// seen.
    /// </summary>
    public static bool Open(SkillTreeAsset t, SaveData s)
        => t != null && s != null && t.Find(Anchor) != null && s.NodeRanks(Anchor) > 0;

    /// <summary>
    /// The whole-pixel vertical bob of item k at loop phase u.
    /// </summary>
    public static float Bob(float u, int k)
        => Mathf.Round(1.6f * Mathf.Sin(Mathf.PI * 2f * (u + k / 6f)));
}
