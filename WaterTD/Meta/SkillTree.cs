/*
 * Prices, buys, refunds and resolves skill-tree ranks. Every call takes a SkillTreeAsset and a
 * SaveData, and all mutable state lives in the save: the three point pools, the nodes list of
 * NodePurchase rows and lastTreeVersion. A purchase runs TryBuy → CanBuy, which checks the node
 * exists, PrereqsMet, NextCost and Pool, then deducts and adds a rank. Respecs, whether the
 * player's or the one ReconcileVersion forces on an older save, send each purchase through
 * RefundOf, which picks the price actually paid from the historical tables and the before-version
 * flags, then clear the list. Resolve folds the owned ranks into one SkillEffects.
 */
using System.Collections.Generic;
using UnityEngine;
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Game;

namespace WaterTD.Meta
{
  /// <summary>
  /// Pure queries and logic over the skill tree. No Unity lifecycle, no UI.
  /// Ownership always comes from SaveData.
  /// </summary>
  public static class SkillTree
  {
    /// <summary>
    /// Granted free by EnsureStartingKit after every respec and version reconcile. An id that the
    /// current tree lacks is skipped rather than granted.
    /// </summary>
    public static readonly string[] StartingKit = { "turret.auto.unlock", "ability.fireball.unlock" };

    /// <summary>Ids no tree sells any more, refunded at the prices they were bought at.</summary>
    public static readonly Dictionary<string, RankCost[]> Retired = new Dictionary<string, RankCost[]>
    {
      ["base.stone_foundations"] = new[] { new RankCost { kind = CostKind.Clear, amount = 1 } },
      ["blackhole.long_horizon"] = new[] { new RankCost { kind = CostKind.Basic, amount = 25 },
                                           new RankCost { kind = CostKind.Basic, amount = 38 },
                                           new RankCost { kind = CostKind.Basic, amount = 50 },
                                           new RankCost { kind = CostKind.Basic, amount = 75 } },
      ["flame.sweep"] = new[] { new RankCost { kind = CostKind.Clear, amount = 1 } },
    };

    /// <summary>Retired ids rebuilt as nodes so their refunds replay the curve they were priced on.</summary>
    public static readonly Dictionary<string, SkillNode> RetiredCurves = new Dictionary<string, SkillNode>
    {
      ["auto.precision"] = Ghost("auto.precision", 1f),
      ["auto.precision.t2"] = Ghost("auto.precision.t2", 4f),
      ["turret.buoy.unlock"] = GhostOne("turret.buoy.unlock", NodeRole.Unlock, CostKind.Clear, 1),
      ["buoy.count"] = GhostBasic("buoy.count", 9, 40f),
      ["buoy.more_nozzles"] = GhostBasic("buoy.more_nozzles", 5, 40f),
      ["buoy.burn_duration"] = GhostBasic("buoy.burn_duration", 4, 40f),
      ["buoy.hot_ring"] = Ghost("buoy.hot_ring", 40f),
      ["buoy.hot_ring.t2"] = Ghost("buoy.hot_ring.t2", 160f),
      ["buoy.hot_ring.t3"] = Ghost("buoy.hot_ring.t3", 640f),
      ["buoy.hot_ring.t4"] = Ghost("buoy.hot_ring.t4", 2560f),
      ["buoy.long_leash"] = Ghost("buoy.long_leash", 40f),
      ["buoy.long_leash.t2"] = Ghost("buoy.long_leash.t2", 160f),
      ["buoy.long_leash.t3"] = Ghost("buoy.long_leash.t3", 640f),
      ["buoy.long_leash.t4"] = Ghost("buoy.long_leash.t4", 2560f),
      ["buoy.spin"] = Ghost("buoy.spin", 40f, 1.25f, 4),
      ["buoy.spin.t2"] = Ghost("buoy.spin.t2", 160f, 1.25f, 4),
      ["buoy.fast_burner"] = Ghost("buoy.fast_burner", 40f, 1.19f, 5),
      ["buoy.fast_burner.t2"] = Ghost("buoy.fast_burner.t2", 160f, 1.19f, 5),
      ["buoy.fast_burner.t3"] = Ghost("buoy.fast_burner.t3", 640f, 1.19f, 5),
      ["buoy.fast_burner.t4"] = Ghost("buoy.fast_burner.t4", 2560f, 1.19f, 5),
      ["buoy.fast_burner.t5"] = Ghost("buoy.fast_burner.t5", 10240f, 1.19f, 5),
      ["buoy.flywheel"] = GhostOne("buoy.flywheel", NodeRole.Verb, CostKind.Clear, 2),
      ["buoy.wildfire"] = GhostOne("buoy.wildfire", NodeRole.Capstone, CostKind.Perfect, 2),
    };

    /// <summary>Old ids whose ranks refund as the node that replaced them.</summary>
    public static readonly Dictionary<string, string> Replaced = new Dictionary<string, string>
    {
      ["auto.muzzle_velocity"] = "auto.pierce",
      ["auto.pierce_distance"] = "auto.pierce",
    };

    /// <summary>
    /// A save stored below this version, on a tree at or above it, refunds with before40 set. That
    /// switches to PricesBefore40 and the BasicBefore40 rescale.
    /// </summary>
    public const int RepricedVersion = 40;
    /// <summary>
    /// The pair sets the ratio BasicBefore40 applies: 1.5 / 2.25, so old basic prices scale by two
    /// thirds.
    /// </summary>
    private const float PriceScaleBefore40 = 1.5f;
    private const float PriceScaleAt40 = 2.25f;

    /// <summary>
    /// Builds comma-separated "Arm":ranks pairs. Ranks are summed per SkillArm over every owned
    /// node the tree knows, and arms whose total is zero or less are left out. For example, two
    /// nodes in one arm holding 3 and 2 ranks give "Arm":5. A null tree or save returns an empty
    /// field.
    /// </summary>
    public static string ArmsField(SkillTreeAsset t, SaveData s)
    {
      if (t == null || s == null) return "";
      // One counter per SkillArm value, indexed by the enum's integer value.
      var counts = new int[System.Enum.GetValues(typeof(SkillArm)).Length];
      foreach (var p in s.nodes)
      {
        // Null purchase rows and ids the tree no longer has contribute nothing.
        var node = p != null ? t.Find(p.nodeId) : null;
        // The bound check drops arm values past the enum's count instead of letting them index out
        // of range.
        if (node != null && (int)node.arm < counts.Length) counts[(int)node.arm] += p.ranks;
      }
      // The invariant culture keeps digits free of locale-specific formatting.
      var inv = System.Globalization.CultureInfo.InvariantCulture;
      var field = new System.Text.StringBuilder();
      for (int k = 0; k < counts.Length; k++)
      {
        // Arms with no ranks are omitted, so a save with nothing owned yields an empty string.
        if (counts[k] <= 0) continue;
        if (field.Length > 0) field.Append(',');
        field.Append('"').Append(((SkillArm)k).ToString()).Append("\":").Append(counts[k].ToString(inv));
      }
      return field.ToString();
    }

    /// <summary>
    /// What ranking this node up next would cost; null once it is already
    /// maxed or unknown. The cost step lives on the node (CostAt).
    /// </summary>
    public static RankCost? NextCost(SkillTreeAsset t, SaveData s, string nodeId)
    {
      // An unknown id yields null, the same answer as a maxed node.
      var n = t.Find(nodeId);
      if (n == null) return null;
      // The owned rank count is the zero-based index of the next rank. A node with 3 max ranks and
      // 1 owned prices CostAt(1), its second rank, and at 3 owned returns null.
      int ranks = s.NodeRanks(nodeId);
      if (ranks >= n.MaxRanks) return null;
      return n.CostAt(ranks);
    }

    /// <summary>
    /// A node id's position in its chain: the digits that follow the last ".t".
    /// Anything else after it, a number below 2, or no suffix at all is tier 1.
    /// </summary>
    public static int TierOf(string id)
    {
      // Null or empty ids count as tier 1.
      if (string.IsNullOrEmpty(id)) return 1;
      // Only the last ".t" matters. In "turret.tesla.unlock" it finds ".tesla", whose 'e' fails
      // the digit test, so the result is tier 1.
      int at = id.LastIndexOf(".t", System.StringComparison.Ordinal);
      // A trailing ".t" with nothing after it is tier 1.
      if (at < 0 || at + 2 >= id.Length) return 1;
      int tier = 0;
      for (int i = at + 2; i < id.Length; i++)
      {
        char c = id[i];
        // Any non-digit drops to tier 1. The tier > 99 check refuses a fourth digit, so "x.t100"
        // gives 100 but "x.t1000" gives 1, and the int can never overflow.
        if (c < '0' || c > '9' || tier > 99) return 1;
        tier = tier * 10 + (c - '0');
      }
      // "buoy.hot_ring.t3" gives 3. Both "x.t1" and "x.t0" fall to 1, because only 2 and up count
      // as chained tiers.
      return tier >= 2 ? tier : 1;
    }

    /// <summary>The family a chained id belongs to: everything before its tier suffix, or the whole
    /// id when it has none.</summary>
    public static string FamilyOf(string id)
    {
      // This relies on TierOf, so a suffix TierOf rejects (".t1", ".tx", four digits) stays part
      // of the family name. A null id passes through as null.
      int tier = TierOf(id);
      // "buoy.hot_ring.t4" cuts at its last ".t", giving "buoy.hot_ring".
      return tier <= 1 ? id : id.Substring(0, id.LastIndexOf(".t", System.StringComparison.Ordinal));
    }

    /// <summary>The id a family's tier holds: tier 1 keeps the bare family id; every later tier
    /// is "family.tK".</summary>
    public static string TierId(string family, int k)
      => k > 1 ? family + ".t" + k : family;

    /// <summary>
    /// How many ranks a family holds — walked from tier 1 until the first missing tier.
    /// </summary>
    public static int FamilyRanks(SkillTreeAsset t, SaveData s, string family)
    {
      // Sums ranks across tiers 1..99 of a family, e.g. 5 in "laser.focus" plus 2 in
      // "laser.focus.t2" gives 7.
      int ranks = 0;
      for (int k = 1; k < 100; k++)
      {
        string id = TierId(family, k);
        // The walk stops at the first tier the tree lacks, so tiers past a gap are never counted.
        if (t.Find(id) == null) break;
        ranks += s.NodeRanks(id);
      }
      return ranks;
    }

    /// <summary>
    /// Buy the first unmaxed tier of a family. False when every tier is maxed, or the next
    /// tier cannot be afforded; a family whose tier-1 node is missing walks nothing.
    /// </summary>
    public static bool BuyInFamily(SkillTreeAsset t, SaveData s, string family)
    {
      // Tiers are tried in order, and only the first unmaxed one is attempted. A later tier is
      // never bought while an earlier one still has ranks left.
      for (int k = 1; k < 100; k++)
      {
        string id = TierId(family, k);
        var n = t.Find(id);
        // A tier missing from the tree ends the family, including when tier 1 itself is missing.
        if (n == null) return false;
        // TryBuy still checks prereqs and funds, so false here can also mean an unmet prereq.
        if (s.NodeRanks(id) < n.MaxRanks) return TryBuy(t, s, id);
      }
      return false;
    }

    /// <summary>
    /// The three effect kinds that grant a turret, wall or ability, used to recognise the root of
    /// an arm.
    /// </summary>
    public static bool IsUnlock(SkillNode n)
      => n.effect == SkillEffectKind.UnlockTurret || n.effect == SkillEffectKind.UnlockWall
      || n.effect == SkillEffectKind.UnlockAbility;

    /// <summary>The unlock node at the root of a node's prereq chain, or null when the root is no unlock.</summary>
    public static SkillNode ArmUnlock(SkillTreeAsset t, SkillNode n)
    {
      // Follows prereqId links upward until a node with an empty prereqId is reached.
      var node = n;
      // The guard stops after 64 hops, so a prereq cycle cannot loop forever.
      for (int guard = 0; node != null && node.prereqId != "" && guard < 64; guard++)
        node = t.Find(node.prereqId);
      // A root that is not an unlock yields null. A node that is itself a root unlock returns
      // itself.
      return node != null && IsUnlock(node) ? node : null;
    }

    public static bool InStartingKit(string nodeId)
      => System.Array.IndexOf(StartingKit, nodeId) >= 0;

    /// <summary>
    /// Install whatever starting-kit rows the save is missing. Idempotent on purpose: it runs on
    /// every enter and after every respec. Returns whether anything changed.
    /// </summary>
    public static bool EnsureStartingKit(SkillTreeAsset t, SaveData s)
    {
      // Grants exactly one rank to each kit id with no ranks, charging no points. Ids already
      // owned keep their ranks.
      bool changed = false;
      foreach (var id in StartingKit)
      {
        // A null tree makes every id skip, so the method returns false without touching the save.
        if (t == null || t.Find(id) == null) continue;
        // AddNodeRank goes through SaveData, so the row is created or bumped there.
        if (s.NodeRanks(id) <= 0) { s.AddNodeRank(id); changed = true; }
      }
      return changed;
    }

    /// <summary>
    /// Prereqs held, and the node allowed by the demo gate.
    /// </summary>
    public static bool PrereqsMet(SkillTreeAsset t, SaveData s, SkillNode n)
      => Demo.Allows(n.id) && PrereqsOwned(t, s, n);

    /// <summary>
    /// The prereq half of <see cref="PrereqsMet"/>, ungated. Empty second and third prereqs
    /// mean no such parent.
    /// </summary>
    public static bool PrereqsOwned(SkillTreeAsset t, SaveData s, SkillNode n)
    {
      // A maxed gate refuses when its prereq is unknown or not yet at max ranks.
      if (n.prereqMaxed && !string.IsNullOrEmpty(n.prereqId))
      {
        // The maxed gate is looked up by id so its current MaxRanks is known. An unknown gate
        // refuses the node.
        var gate = t.Find(n.prereqId);
        if (gate == null || s.NodeRanks(gate.id) < gate.MaxRanks) return false;
      }
      // The first prereq needs at least one rank, in addition to the maxed check above.
      if (n.prereqId != "" && s.NodeRanks(n.prereqId) == 0) return false;
      // Second and third parents are optional. When set, each needs at least one rank.
      if (!string.IsNullOrEmpty(n.prereq2Id) && s.NodeRanks(n.prereq2Id) == 0) return false;
      if (!string.IsNullOrEmpty(n.prereq3Id) && s.NodeRanks(n.prereq3Id) == 0) return false;
      // Besides direct parents, the unlock at the root of the chain must be owned, so no stat node
      // can be bought in an arm whose unlock is missing.
      var armUnlock = ArmUnlock(t, n);
      // The id comparison lets an unlock node pass this check against itself.
      if (armUnlock != null && armUnlock.id != n.id && s.NodeRanks(armUnlock.id) == 0) return false;
      return true;
    }

    /// <summary>Can the player afford and qualify for the node's next rank?</summary>
    public static bool CanBuy(SkillTreeAsset t, SaveData s, string nodeId)
    {
      // The checks run in order: the node exists, its prereqs (demo gate included) are met, it is
      // not maxed, and the matching pool covers the amount.
      var n = t.Find(nodeId);
      if (n == null) return false;
      if (!PrereqsMet(t, s, n)) return false;
      var cost = NextCost(t, s, nodeId);
      // With a next cost of Basic 40 and 39 basic points, the result is false. A maxed node has a
      // null cost and is refused.
      return cost != null && Pool(s, cost.Value.kind) >= cost.Value.amount;
    }

    /// <summary>
    /// Buys the next rank if affordable.
    /// </summary>
    public static bool TryBuy(SkillTreeAsset t, SaveData s, string nodeId)
    {
      // Every guard lives in CanBuy, so TryBuy leaves the save untouched whenever it returns
      // false.
      if (!CanBuy(t, s, nodeId)) return false;
      // The cost is read before AddNodeRank. Reading it after the rank is added would price the
      // following rank instead.
      var cost = NextCost(t, s, nodeId).Value;
      // Points are deducted from the pool matching the cost kind.
      AddToPool(s, cost.kind, -cost.amount);
      s.AddNodeRank(nodeId);
      // After the rank is added, AbilitySpecs.Pick is called for any node that
      // AbilitySpecs.UnlockOf resolves.
      if (AbilitySpecs.UnlockOf(t, nodeId) != null) AbilitySpecs.Pick(s, t, nodeId);
      return true;
    }

    // ---- Respec: rip everything out, hand back the full refund ----

    /// <summary>
    /// What a node returns on respec. Saves from older trees refund at the prices they
    /// were bought at, not at today's curve, so a respec never returns more than was paid.
    /// </summary>
    private static int RefundOf(SkillTreeAsset t, NodePurchase p, System.Action<CostKind, int> pay,
      bool before40 = false, bool before41 = false, bool before42 = false, bool before43 = false,
      bool before47 = false)
    {
      // Pre-41 basic amounts are multiplied by BasicRescale (25). ReconcileVersion has already
      // multiplied the stored basic pool by 25, so refunds land in the same units.
      int banked(CostKind kind, int amount) => before41 && kind == CostKind.Basic ? amount * BasicRescale : amount;
      // Saves from before 47 are priced against the tables tree 46 shipped (Node46), not against
      // today's asset.
      SkillNode lookup(string id) => before47 ? Node46(id) : t.Find(id);
      int total = 0;
      // Lookup order: the node itself, then the node that replaced it, then a rebuilt retired
      // curve. The flat Retired ledger is used only when all three miss.
      SkillNode n = lookup(p.nodeId);
      // Replaced ids refund at their successor's prices, e.g. "auto.muzzle_velocity" ranks refund
      // as "auto.pierce" ranks.
      if (n == null && Replaced.TryGetValue(p.nodeId, out var replacement)) n = lookup(replacement);
      if (n == null && RetiredCurves.TryGetValue(p.nodeId, out var lost)) n = lost;
      if (n != null)
      {
        (float, float, int) cur = default;
        // A save crossing 41, 42 or 43 looks up the node's tree-42 curve. When one exists, its
        // rank count replaces MaxRanks as the refund cap.
        bool curved = (before41 || before42 || before43) && Curves42.TryGetValue(n.id, out cur);
        // Ranks past the cap refund nothing here. RefundRanksAboveMax handles that case
        // separately, and only on the current tree.
        int ranks = Mathf.Min(p.ranks, curved ? cur.Item3 : n.MaxRanks);
        // Pre-40 saves refund hand-listed ids strictly from PricesBefore40. Ranks beyond the
        // listed rows refund nothing, and the curve loop below is skipped.
        if (before40 && PricesBefore40.TryGetValue(n.id, out var ancient))
        {
          int rows = Mathf.Min(ranks, ancient.Length);
          for (int k = 0; k < rows; k++)
          {
            int amount = banked(ancient[k].kind, ancient[k].amount);
            pay(ancient[k].kind, amount);
            total += amount;
          }
          return total;
        }
        // Non-basic costs always refund at the node's own CostAt. Only basic costs vary by save
        // age.
        for (int k = 0; k < ranks; k++)
        {
          var c = n.CostAt(k);
          int amount = c.amount;
          // The branches are exclusive and ordered, so the oldest matching flag wins. A pre-41
          // save is priced by PriceBefore41 even though before42 and before43 are also true.
          if (c.kind == CostKind.Basic && before41)
          {
            amount = PriceBefore41(n, k);
            // For a pre-40 save, the pre-41 price is first shrunk to the 40 scale and then
            // multiplied by 25.
            if (before40) amount = BasicBefore40(amount);
            amount = banked(c.kind, amount);
          }
          else if (c.kind == CostKind.Basic && before42) amount = PriceAt41(n, k);
          else if (c.kind == CostKind.Basic && curved) amount = SkillNode.CurveCost(cur.Item1, cur.Item2, k);
          pay(c.kind, amount);
          total += amount;
        }
        return total;
      }
      // The ledger pays row by row, capped at its length. Three ranks of "blackhole.long_horizon"
      // refund 25 + 38 + 50 = 113 basic, or 2825 when banked for a pre-41 save.
      if (Retired.TryGetValue(p.nodeId, out var retired))
      {
        int rows = Mathf.Min(p.ranks, retired.Length);
        for (int k = 0; k < rows; k++)
        {
          int amount = banked(retired[k].kind, retired[k].amount);
          pay(retired[k].kind, amount);
          total += amount;
        }
      }
      // An id no tree and no ledger names refunds nothing.
      return total;
    }

    /// <summary>
    /// A five-rank stat node at growth 1.25 starting at first. "auto.precision.t2" starts at 4,
    /// four times its tier-1 base.
    /// </summary>
    private static SkillNode Ghost(string id, float first)
      => Ghost(id, first, 1.25f, 5);

    /// <summary>
    /// Curve nodes carry no rankCosts. Their prices come from curveBase, curveGrowth and curveRanks
    /// through CostAt.
    /// </summary>
    private static SkillNode Ghost(string id, float first, float growth, int ranks)
      => new SkillNode { id = id, role = NodeRole.Stat, curveKind = CostKind.Basic, curveBase = first,
        curveGrowth = growth, curveRanks = ranks };

    /// <summary>
    /// Unlike Ghost, this freezes the curve into explicit rankCosts on a Perk node, one row per
    /// rank at growth 1.25.
    /// </summary>
    private static SkillNode GhostBasic(string id, int ranks, float first)
    {
      var costs = new RankCost[ranks];
      for (int k = 0; k < ranks; k++) costs[k] = new RankCost { kind = CostKind.Basic,
        amount = SkillNode.CurveCost(first, 1.25f, k) };
      return new SkillNode { id = id, role = NodeRole.Perk, rankCosts = costs };
    }
    /// <summary>
    /// A single-rank node with one fixed cost row.
    /// </summary>
    private static SkillNode GhostOne(string id, NodeRole role, CostKind kind, int amount)
      => new SkillNode { id = id, role = role, rankCosts = One(kind, amount) };

    /// <summary>Basic before 40, rescaled from the old price scale to the one at 40.</summary>
    public static int BasicBefore40(int amount) => Mathf.Max(1, Mathf.RoundToInt(amount * PriceScaleBefore40 / PriceScaleAt40));

    /// <summary>
    /// A one-row cost table, shared by the price tables below.
    /// </summary>
    private static RankCost[] One(CostKind kind, int amount)
      => new[] { new RankCost { kind = kind, amount = amount } };

    /// <summary>
    /// Refund prices for saves older than RepricedVersion, one row per rank. Only these ids take
    /// the hand-listed pre-40 path in RefundOf.
    /// </summary>
    public static readonly Dictionary<string, RankCost[]> PricesBefore40 =
      new Dictionary<string, RankCost[]>
      {
        ["turret.tesla.unlock"] = One(CostKind.Basic, 17),
        ["turret.buoy.unlock"] = One(CostKind.Basic, 17),
        ["turret.laser.unlock"] = One(CostKind.Basic, 29),
        ["turret.blackhole.unlock"] = One(CostKind.Perfect, 1),
        ["tesla.fork"] = One(CostKind.Clear, 1),
        ["buoy.flywheel"] = One(CostKind.Clear, 1),
        ["laser.bounce"] = One(CostKind.Clear, 1),
        ["blackhole.event_horizon"] = One(CostKind.Clear, 1),
        ["tesla.static"] = One(CostKind.Perfect, 1),
        ["buoy.wildfire"] = One(CostKind.Perfect, 1),
        ["laser.overload"] = One(CostKind.Perfect, 1),
        ["blackhole.singularity"] = One(CostKind.Perfect, 1),
        ["base.levee"] = new[] { new RankCost { kind = CostKind.Clear, amount = 1 },
                                 new RankCost { kind = CostKind.Clear, amount = 1 } },
        ["base.last_stand"] = One(CostKind.Perfect, 1),
        ["light.hops"] = One(CostKind.Clear, 1),
      };

    /// <summary>
    /// Crossing this version multiplies the stored basic pool by BasicRescale in ReconcileVersion,
    /// and RefundOf banks pre-41 basic refunds by the same factor.
    /// </summary>
    public const int RescaledVersion = 41;
    public const int BasicRescale = 25;
    /// <summary>
    /// Crossing this version sets before42, which prices basic ranks through PriceAt41.
    /// </summary>
    public const int RepricedVersion42 = 42;

    /// <summary>
    /// The curves tree 41 shipped: base value, growth and rank count per id.
    /// </summary>
    public static readonly Dictionary<string, (float, float, int)> Curves41
      = new Dictionary<string, (float, float, int)>
    {
      // Each entry is (base, growth, rank count) in post-41 units. PriceAt41 uses them directly,
      // while PriceBefore41 divides the base by 25 and flattens the growth.
      ["gen.field_notes"] = (56.25f, 1.3f, 15), ["base.reinforced_homes"] = (16.625496f, 1.2f, 20),
      ["base.armour"] = (43.08706f, 1.2f, 15), ["auto.heavy_rounds"] = (119.56622f, 1.2f, 10),
      ["auto.long_barrel"] = (16.625496f, 1.2f, 20), ["auto.autoloader"] = (9.807991f, 1.2f, 25),
      ["auto.precision"] = (119.56622f, 1.2f, 10), ["auto.pierce"] = (25.35388f, 1.2f, 20),
      ["flame.hotter_burn"] = (28.263346f, 1.2f, 20), ["flame.wide_nozzle"] = (28.263346f, 1.2f, 20),
      ["flame.long_reach"] = (28.263346f, 1.2f, 20), ["flame.fast_burner"] = (16.673588f, 1.2f, 25),
      ["laser.focus"] = (81.681076f, 1.2f, 20), ["laser.long_beam"] = (81.681076f, 1.2f, 20),
      ["laser.pulse"] = (48.186672f, 1.2f, 25), ["tesla.voltage"] = (70.06955f, 1.2f, 20),
      ["tesla.rapid_fire"] = (28.345098f, 1.2f, 25), ["tesla.range"] = (48.047688f, 1.2f, 20),
      ["tesla.wide_bolt"] = (48.047688f, 1.2f, 20), ["buoy.hot_ring"] = (48.047688f, 1.2f, 20),
      ["buoy.long_leash"] = (48.047688f, 1.2f, 20), ["buoy.spin"] = (271.83115f, 1.2f, 8),
      ["buoy.fast_burner"] = (28.345098f, 1.2f, 25), ["blackhole.pull"] = (138.85783f, 1.2f, 20),
      ["blackhole.core"] = (138.85783f, 1.2f, 20), ["blackhole.ring"] = (138.85783f, 1.2f, 20),
      ["blackhole.appetite"] = (81.91734f, 1.2f, 25), ["fan.stronger_draft"] = (28.263346f, 1.2f, 20),
      ["fan.long_reach"] = (28.263346f, 1.2f, 20), ["fan.wide_blades2"] = (28.263346f, 1.2f, 20),
      ["fan.gale"] = (16.673588f, 1.2f, 25), ["fan.fast_gusts"] = (28.263346f, 1.2f, 20),
      ["abil.quick_recovery"] = (16.625496f, 1.2f, 20), ["abil.bigger_blast"] = (16.625496f, 1.2f, 20),
      ["abil.hotter_blast"] = (16.625496f, 1.2f, 20), ["tidal.longer"] = (16.625496f, 1.2f, 20),
      ["tidal.thick_ice"] = (16.625496f, 1.2f, 20), ["tidal.wide_wall"] = (16.625496f, 1.2f, 20),
      ["light.voltage"] = (16.625496f, 1.2f, 20), ["light.wider_strike"] = (16.625496f, 1.20f, 20),
      ["rev.longer"] = (16.625496f, 1.2f, 20), ["rev.strong_ebb"] = (16.625496f, 1.2f, 20),
    };

    /// <summary>The hand prices tree 41 shipped, one entry per rank.</summary>
    public static readonly Dictionary<string, int[]> Listed41 = new Dictionary<string, int[]>
    {
      ["gen.fast_forward"] = new[] { 1 },
      ["auto.count"] = new[] { 1, 112, 169, 169, 225, 225, 281, 281, 338 },
      ["turret.flame.unlock"] = new[] { 382 },
      ["flame.count"] = new[] { 191, 191, 287, 287, 382, 382, 478, 478, 574 },
      ["flame.burn_duration"] = new[] { 191, 287, 382, 574 },
      ["laser.count"] = new[] { 553, 553, 829, 829, 1105, 1105, 1382, 1382, 1658 },
      ["laser.afterglow"] = new[] { 553, 829, 1105, 1658 },
      ["tesla.count"] = new[] { 325, 325, 488, 488, 650, 650, 813, 813, 975 },
      ["tesla.bounce"] = new[] { 325, 488, 650, 975 },
      ["tesla.conductor"] = new[] { 325, 488, 650, 975 },
      ["buoy.count"] = new[] { 325, 325, 488, 488, 650, 650, 813, 813, 975 },
      ["buoy.more_nozzles"] = new[] { 325, 488, 650, 975, 1300 },
      ["buoy.burn_duration"] = new[] { 325, 488, 650, 975 },
      ["blackhole.count"] = new[] { 940, 940, 1409 },
      ["turret.fan.unlock"] = new[] { 191 },
      ["fan.count"] = new[] { 325, 325, 488, 488, 650, 650, 813, 813, 975 },
      ["wall.unlock"] = new[] { 382 },
      ["wall.stamps"] = new[] { 191, 191, 287, 287, 382, 382, 478 },
      ["wall.radius"] = new[] { 191, 287, 382, 574 },
      ["ability.fireball.unlock"] = new[] { 112 },
      ["abil.twin_charge"] = new[] { 450 },
      ["ability.tidalwall.unlock"] = new[] { 225 },
      ["tidal.glacier"] = new[] { 450 },
      ["ability.lightning.unlock"] = new[] { 338 },
      ["light.hot_chain"] = new[] { 112, 169, 225, 338 },
      ["light.storm"] = new[] { 450 },
      ["ability.reverse.unlock"] = new[] { 338 },
      ["rev.riptide"] = new[] { 450 },
    };

    /// <summary>
    /// Crossing this version sets before43. Without before41 or before42, that prices Curves42 ids
    /// on their tree-42 curve.
    /// </summary>
    public const int TieredVersion = 43;

    /// <summary>
    /// The flat curves tree 42 shipped.
    /// </summary>
    public static readonly Dictionary<string, (float, float, int)> Curves42
      = new Dictionary<string, (float, float, int)>
    {
      // Each entry is (base, growth, rank count). In RefundOf the rank count caps refunds for any
      // save crossing 41, 42 or 43, and the curve prices only the before43-only case.
      ["gen.field_notes"] = (5f, 1.25f, 15), ["base.reinforced_homes"] = (2f, 1.25f, 20),
      ["base.armour"] = (2f, 1.25f, 15), ["auto.heavy_rounds"] = (1f, 1.25f, 10),
      ["auto.long_barrel"] = (1f, 1.25f, 20), ["auto.autoloader"] = (1f, 1.19f, 25),
      ["auto.precision"] = (1f, 1.25f, 10), ["auto.pierce"] = (1f, 1.25f, 20),
      ["flame.hotter_burn"] = (10f, 1.25f, 20), ["flame.wide_nozzle"] = (10f, 1.25f, 20),
      ["flame.long_reach"] = (10f, 1.25f, 20), ["flame.fast_burner"] = (10f, 1.19f, 25),
      ["fan.stronger_draft"] = (10f, 1.25f, 20), ["fan.long_reach"] = (10f, 1.25f, 20),
      ["fan.wide_blades2"] = (10f, 1.25f, 20), ["fan.gale"] = (10f, 1.19f, 25),
      ["fan.fast_gusts"] = (10f, 1.25f, 20), ["tesla.voltage"] = (40f, 1.25f, 20),
      ["tesla.rapid_fire"] = (40f, 1.19f, 25), ["tesla.range"] = (40f, 1.25f, 20),
      ["tesla.wide_bolt"] = (40f, 1.25f, 20), ["buoy.hot_ring"] = (40f, 1.25f, 20),
      ["buoy.long_leash"] = (40f, 1.25f, 20), ["buoy.spin"] = (40f, 1.25f, 8),
      ["buoy.fast_burner"] = (40f, 1.19f, 25),["laser.focus"] = (100f, 1.25f, 20),
      ["laser.long_beam"] = (100f, 1.25f, 20), ["laser.pulse"] = (100f, 1.19f, 25),
      ["blackhole.pull"] = (200f, 1.25f, 20), ["blackhole.core"] = (200f, 1.25f, 20),
      ["blackhole.ring"] = (200f, 1.25f, 20), ["blackhole.appetite"] = (200f, 1.19f, 25),
      ["abil.quick_recovery"] = (2f, 1.25f, 20), ["abil.bigger_blast"] = (1f, 1.25f, 20),
      ["abil.hotter_blast"] = (1f, 1.25f, 20), ["tidal.longer"] = (10f, 1.25f, 20),
      ["tidal.thick_ice"] = (10f, 1.25f, 20), ["tidal.wide_wall"] = (10f, 1.25f, 20),
      ["light.voltage"] = (40f, 1.25f, 20), ["light.wider_strike"] = (40f, 1.25f, 20),
      ["rev.longer"] = (40f, 1.25f, 20), ["rev.strong_ebb"] = (40f, 1.25f, 20),
    };

    /// <summary>
    /// Crossing this version sets before47, which makes RefundOf look nodes up through Node46
    /// instead of the current asset.
    /// </summary>
    public const int IsletsVersion = 47;

    /// <summary>
    /// The curve families tree 46 shipped; tier K of a family starts at 4^(K-1) times the base.
    /// </summary>
    public static readonly Dictionary<string, (float, float, int)> Curves46 = new Dictionary<string, (float, float, int)>
    {
      // Here the third item is the number of tiers in a family, not ranks. Node46 rejects any tier
      // above it, and every accepted tier is a five-rank ghost.
      ["gen.field_notes"] = (5f, 1.25f, 3), ["base.reinforced_homes"] = (2f, 1.25f, 4),
      ["base.armour"] = (2f, 1.25f, 3),
      ["auto.heavy_rounds"] = (1f, 1.25f, 2), ["auto.long_barrel"] = (1f, 1.25f, 4),
      ["auto.autoloader"] = (1f, 1.19f, 5), ["auto.pierce"] = (1f, 1.25f, 4),
      ["flame.hotter_burn"] = (10f, 1.25f, 4), ["flame.wide_nozzle"] = (10f, 1.25f, 4),
      ["flame.long_reach"] = (10f, 1.25f, 4), ["flame.fast_burner"] = (10f, 1.19f, 5),
      ["laser.focus"] = (100f, 1.25f, 4), ["laser.long_beam"] = (100f, 1.25f, 4),
      ["laser.pulse"] = (100f, 1.19f, 5), ["tesla.voltage"] = (40f, 1.25f, 4),
      ["tesla.rapid_fire"] = (40f, 1.19f, 5), ["tesla.range"] = (40f, 1.25f, 4),
      ["tesla.wide_bolt"] = (40f, 1.25f, 4), ["mortar.damage"] = (40f, 1.25f, 4),
      ["mortar.range"] = (40f, 1.25f, 4), ["mortar.fire_rate"] = (40f, 1.19f, 5),
      ["mortar.blast_radius"] = (40f, 1.25f, 4), ["blackhole.pull"] = (200f, 1.25f, 4),
      ["blackhole.core"] = (200f, 1.25f, 4), ["blackhole.ring"] = (200f, 1.25f, 4),
      ["blackhole.appetite"] = (200f, 1.19f, 5),
      ["fan.stronger_draft"] = (10f, 1.25f, 4), ["fan.long_reach"] = (10f, 1.25f, 4),
      ["fan.wide_blades2"] = (10f, 1.25f, 4), ["fan.gale"] = (10f, 1.19f, 5),
      ["fan.fast_gusts"] = (10f, 1.25f, 4),
      ["abil.quick_recovery"] = (2f, 1.25f, 4), ["abil.bigger_blast"] = (1f, 1.25f, 4),
      ["abil.hotter_blast"] = (1f, 1.25f, 4),
      ["tidal.longer"] = (10f, 1.25f, 4), ["tidal.thick_ice"] = (10f, 1.25f, 4),
      ["tidal.wide_wall"] = (10f, 1.25f, 4),
      ["light.voltage"] = (40f, 1.25f, 4), ["light.wider_strike"] = (40f, 1.25f, 4),
      ["rev.longer"] = (40f, 1.25f, 4), ["rev.strong_ebb"] = (40f, 1.25f, 4),
    };

    /// <summary>
    /// The hand-priced rows tree 46 shipped.
    /// </summary>
    public static readonly Dictionary<string, RankCost[]> Listed46
      = new Dictionary<string, RankCost[]>
    {
      ["gen.fast_forward"] = Basic46(1), ["gen.perfectionist"] = One(CostKind.Perfect, 1),
      ["base.levee"] = new[] { new RankCost { kind = CostKind.Clear, amount = 1 },
                               new RankCost { kind = CostKind.Clear, amount = 2 } },
      ["base.last_stand"] = One(CostKind.Perfect, 2),
      ["turret.auto.unlock"] = Basic46(0),
      ["auto.count"] = Basic46(1, 1, 2, 2, 2, 3, 4, 5, 6),
      ["auto.cannon"] = One(CostKind.Clear, 1),
      ["auto.shotgun"] = One(CostKind.Perfect, 1),
      ["turret.flame.unlock"] = Basic46(10),
      ["flame.count"] = Basic46(10, 13, 16, 20, 24, 31, 38, 48, 60),
      ["flame.burn_duration"] = Basic46(10, 13, 16, 20),
      ["flame.wildfire"] = One(CostKind.Clear, 1),
      ["flame.blowtorch"] = One(CostKind.Perfect, 1),
      ["turret.laser.unlock"] = One(CostKind.Clear, 2),
      ["laser.count"] = Basic46(100, 125, 156, 195, 244, 305, 381, 477, 596),
      ["laser.afterglow"] = Basic46(100, 125, 156, 195),
      ["laser.bounce"] = One(CostKind.Clear, 3),
      ["laser.overload"] = One(CostKind.Perfect, 3),
      ["turret.tesla.unlock"] = One(CostKind.Clear, 1),
      ["tesla.count"] = Basic46(40, 50, 63, 78, 98, 122, 153, 191, 238),
      ["tesla.bounce"] = Basic46(40, 50, 63, 78),
      ["tesla.conductor"] = Basic46(40, 50, 63, 78),
      ["tesla.fork"] = One(CostKind.Clear, 2),
      ["tesla.static"] = One(CostKind.Perfect, 2),
      ["turret.mortar.unlock"] = One(CostKind.Clear, 1),
      ["mortar.count"] = Basic46(40, 50, 63, 78, 98, 122, 153, 191, 238),
      ["mortar.barrage"] = One(CostKind.Clear, 2),
      ["mortar.cluster"] = One(CostKind.Perfect, 2),
      ["turret.blackhole.unlock"] = One(CostKind.Perfect, 3),
      ["blackhole.count"] = Basic46(200, 250, 313),
      ["blackhole.event_horizon"] = One(CostKind.Clear, 3),
      ["blackhole.singularity"] = One(CostKind.Perfect, 4),
      ["turret.fan.unlock"] = Basic46(5),
      ["fan.count"] = Basic46(40, 50, 63, 78, 98, 122, 153, 191, 238),
      ["fan.slipstream"] = One(CostKind.Clear, 1),
      ["fan.intake"] = One(CostKind.Perfect, 1),
      ["wall.unlock"] = Basic46(10),
      ["wall.stamps"] = Basic46(10, 13, 16, 20, 24, 31, 38),
      ["wall.radius"] = Basic46(10, 13, 16, 20),
      ["ability.fireball.unlock"] = Basic46(1),
      ["abil.twin_charge"] = Basic46(2),
      ["ability.tidalwall.unlock"] = Basic46(10),
      ["tidal.glacier"] = Basic46(20),
      ["ability.lightning.unlock"] = Basic46(40),
      ["light.hot_chain"] = Basic46(40, 50, 63, 78),
      ["light.hops"] = One(CostKind.Clear, 2),
      ["light.storm"] = Basic46(80),
      ["ability.reverse.unlock"] = Basic46(40),
      ["rev.riptide"] = Basic46(80),
    };

    /// <summary>Basic cost of one rank before the 41 rescale.</summary>
    public static int PriceBefore41(SkillNode n, int r)
    {
      // Curve ids divide the base by 25 to undo the rescale.
      if (Curves41.TryGetValue(n.id, out var curve))
      {
        float first = curve.Item1 / 25f;
        float growth = curve.Item2;
        // For growth 1.2 curves, the base is scaled by the ratio of DefaultSkillTree.GeoSum at 1.2
        // to GeoSum at 1.06 over the curve's rank count, and ranks are then priced at growth 1.06.
        // Approximately guards the float compare.
        if (Mathf.Approximately(growth, 1.2f))
        {
          first *= DefaultSkillTree.GeoSum(1.2f, curve.Item3) / DefaultSkillTree.GeoSum(1.06f, curve.Item3);
          growth = 1.06f;
        }
        return SkillNode.CurveCost(first, growth, r);
      }
      // Other ids divide the tree-41 price by 25, rounded, with a floor of 1. "auto.count" rank 1
      // lists 112, giving 4.48 and then 4, while its rank 0 lists 1, giving 0.04 and then 1.
      return Mathf.Max(1, Mathf.RoundToInt(PriceAt41(n, r) / 25f));
    }

    /// <summary>Basic cost of one rank as tree 41 priced it; the node's own cost past the listed ranks.</summary>
    public static int PriceAt41(SkillNode n, int r)
    {
      // A curve id priced past its listed rank count falls back to the node's current CostAt.
      if (Curves41.TryGetValue(n.id, out var curve))
        return r >= curve.Item3 ? n.CostAt(r).amount : SkillNode.CurveCost(curve.Item1, curve.Item2, r);
      // Listed ids index by rank. "wall.stamps" has 7 rows, so r = 7 falls back to n.CostAt(7).
      if (Listed41.TryGetValue(n.id, out var listed))
        return r >= listed.Length ? n.CostAt(r).amount : listed[r];
      return n.CostAt(r).amount;
    }

    /// <summary>Basic-cost rows, one per listed amount.</summary>
    private static RankCost[] Basic46(params int[] amounts)
    {
      // One Basic row per argument, in order. Basic46(0) gives a single free rank.
      var costs = new RankCost[amounts.Length];
      for (int k = 0; k < amounts.Length; k++) costs[k] = new RankCost { kind = CostKind.Basic, amount = amounts[k] };
      return costs;
    }

    /// <summary>A listed id as a node, cost-for-cost what 46 shipped; null off the table.</summary>
    public static SkillNode Node46(string id)
    {
      // Listed ids come first and become Perk nodes with the shipped rows.
      if (string.IsNullOrEmpty(id)) return null;
      if (Listed46.TryGetValue(id, out var costs))
        return new SkillNode { id = id, role = NodeRole.Perk, rankCosts = costs };
      // Other ids must be a tier of a Curves46 family within its tier count.
      int tier = TierOf(id);
      if (!Curves46.TryGetValue(FamilyOf(id), out var c) || tier > c.Item3) return null;
      // "laser.focus.t3" is within 4 tiers, so it starts at 100 × 4² = 1600 with growth 1.25 over
      // 5 ranks. "auto.heavy_rounds.t3" exceeds its 2 tiers and yields null.
      return Ghost(id, c.Item1 * Mathf.Pow(4f, tier - 1), c.Item2, 5);
    }

    /// <summary>
    /// Refund every purchase into its pool and clear the tree.
    /// </summary>
    public static void Respec(SkillTreeAsset t, SaveData s)
      => Respec(t, s, false, false, false, false, false);

    /// <summary>
    /// The share of refunded basic points PlayerRespec keeps back.
    /// </summary>
    public const int RespecLossPercent = 10;

    /// <summary>
    /// Integer percent rounding half up: 125 basic loses (1250 + 50) / 100 = 13 and 124 loses 12.
    /// Zero or negative totals lose nothing.
    /// </summary>
    public static int RespecLoss(int basic) => basic > 0 ? (basic * RespecLossPercent + 50) / 100 : 0;

    /// <summary>
    /// What a respec would return, summed through the same refund table the respec uses,
    /// and the basic points it would lose. All zeros on a missing tree or save.
    /// </summary>
    public static RespecRefund RespecPreview(SkillTreeAsset t, SaveData s)
    {
      // Fields start at zero, which is the answer for a missing tree, save or node list.
      var r = new RespecRefund();
      if (t == null || s == null || s.nodes == null) return r;
      foreach (var p in s.nodes)
      {
        // RefundOf runs with every before-flag false, so the preview prices at today's tree, as
        // the public Respec does.
        if (p != null) RefundOf(t, p, (kind, amount) =>
        {
          // The split matches AddToPool: any kind that is neither Basic nor Clear counts as
          // perfect.
          if (kind == CostKind.Basic) r.basic += amount;
          else if (kind == CostKind.Clear) r.clear += amount;
          else r.perfect += amount;
        });
      }
      // The loss is taken from basic points only. Clear and perfect refunds come back in full.
      r.lost = RespecLoss(r.basic);
      return r;
    }

    /// <summary>
    /// The player's respec: refunds everything, charges the loss, regrants the starting kit.
    /// Returns the refund shown to the player; nothing happens when there is nothing to refund.
    /// </summary>
    public static RespecRefund PlayerRespec(SkillTreeAsset t, SaveData s)
    {
      // The preview must be taken first, because Respec clears the node list it is summed from.
      var preview = RespecPreview(t, s);
      // With nothing to refund, no loss is charged and the starting kit is not regranted.
      if (t == null || s == null || !preview.Any) return preview;
      // Refunds go into the pools before the loss is subtracted, so the loss comes out of the
      // refunded points.
      Respec(t, s);
      s.basicPoints -= preview.lost;
      // The kit is regranted free after the clear, so a respec never leaves the save without it.
      EnsureStartingKit(t, s);
      return preview;
    }

    /// <summary>
    /// Refunds each purchase into its pool at the prices the flags select, then empties the list.
    /// Ranks are not decremented one by one.
    /// </summary>
    private static void Respec(SkillTreeAsset t, SaveData s, bool before40, bool before41, bool before42, bool before43, bool before47)
    {
      foreach (var p in s.nodes)
      {
        // Null rows are skipped. The callback credits pools immediately, so refunds accumulate
        // across rows.
        if (p != null) RefundOf(t, p, (kind, amount) => AddToPool(s, kind, amount), before40,
          before41, before42, before43, before47);
      }
      s.nodes.Clear();
    }

    /// <summary>
    /// Called when the tree comes on screen. A save from an older tree is respecced at the
    /// prices it was bought at. Returns false on a newer save, which must be refused: its
    /// ids and effects are ones this build does not know.
    /// </summary>
    public static bool ReconcileVersion(SkillTreeAsset t, SaveData s)
    {
      // Without a tree nothing is reconciled.
      if (t == null) return false;
      // A save from a newer tree is marked through SaveStore and left untouched. The false return
      // is the same value given when nothing changed.
      if (s.lastTreeVersion > t.treeVersion) { SaveStore.MarkNewer(s); return false; }
      bool changed = false;
      // Any version difference triggers a full respec, even when no threshold is crossed. In that
      // case refunds use current prices.
      if (s.lastTreeVersion != t.treeVersion)
      {
        // Each crossing flag needs the stored version above 0 and below the threshold, with the
        // tree at or above it.
        bool r41 = s.lastTreeVersion > 0 && s.lastTreeVersion < RescaledVersion
          && t.treeVersion >= RescaledVersion;
        // The pool is multiplied before the respec so refunds, banked by the same factor, land in
        // the new units. For example, 10 basic points become 250.
        if (r41) s.basicPoints *= BasicRescale;
        bool r42 = s.lastTreeVersion > 0 && s.lastTreeVersion < RepricedVersion42
          && t.treeVersion >= RepricedVersion42;
        bool r43 = s.lastTreeVersion > 0 && s.lastTreeVersion < TieredVersion
          && t.treeVersion >= TieredVersion;
        bool r47 = s.lastTreeVersion > 0 && s.lastTreeVersion < IsletsVersion
          && t.treeVersion >= IsletsVersion;
        // The before40 flag is computed inline. Unlike the others, it has no lastTreeVersion > 0
        // condition.
        Respec(t, s, s.lastTreeVersion < RepricedVersion
          && t.treeVersion >= RepricedVersion, r41, r42, r43, r47);
        // Recording the version makes the next call skip the respec.
        s.lastTreeVersion = t.treeVersion;
        changed = true;
      }
      // These two run on every call, including when the version already matches.
      changed |= RefundRanksAboveMax(t, s);
      changed |= EnsureStartingKit(t, s);
      return changed;
    }

    /// <summary>
    /// Hand back any rank the tree no longer sells: ranks past MaxRanks are refunded and
    /// clamped. Unknown ids are left alone.
    /// </summary>
    public static bool RefundRanksAboveMax(SkillTreeAsset t, SaveData s)
    {
      // Returns whether any row was clamped. Missing inputs change nothing.
      if (t == null || s == null || s.nodes == null) return false;
      bool changed = false;
      foreach (var p in s.nodes)
      {
        if (p == null) continue;
        var n = t.Find(p.nodeId);
        // Ids the tree no longer knows keep their ranks untouched.
        if (n == null) continue;
        int cap = n.MaxRanks;
        if (p.ranks <= cap) continue;
        // Refunds ranks cap..ranks-1. A cap of 4 with 6 owned refunds the fifth and sixth ranks.
        for (int k = cap; k < p.ranks; k++)
        {
          RankCost c;
          // Curve nodes price the excess ranks from their own curve.
          if (n.OnCurve) c = n.CostAt(k);
          else if (DefaultSkillTree.Prices.TryGetValue(n.id, out var price) && price.each == null)
            c = new RankCost { kind = price.kind, amount = price.At(k) };
          else
          {
            // A node with no cost rows refunds nothing for its excess ranks, but is still clamped
            // below.
            if (n.rankCosts == null || n.rankCosts.Length == 0) continue;
            // Otherwise every excess rank refunds at the last listed row.
            c = n.rankCosts[n.rankCosts.Length - 1];
          }
          AddToPool(s, c.kind, c.amount);
        }
        // The clamp happens even when some excess ranks refunded nothing.
        p.ranks = cap;
        changed = true;
      }
      return changed;
    }

    /// <summary>
    /// The effect kinds whose Apply case lowers a value rather than adding to it.
    /// </summary>
    public static bool Reduces(SkillEffectKind k)
      => k == SkillEffectKind.BaseDamagePercent || k == SkillEffectKind.AbilityCooldownPercent
      || k == SkillEffectKind.SupernovaRequirementMinus;

    /// <summary>
    /// Sum the ranks of every owned node times its effect. <paramref name="shiftId"/> adds
    /// <paramref name="shift"/> ranks as a read-only overlay; nothing persists.
    /// </summary>
    public static SkillEffects Resolve(SkillTreeAsset t, SaveData s)
      => Resolve(t, s, null, 0);

    /// <summary>
    /// owned merges ranks per id, so duplicate rows for one id add together. order keeps first-seen
    /// order, so effects are applied in save order.
    /// </summary>
    public static SkillEffects Resolve(SkillTreeAsset t, SaveData s, string shiftId, int shift)
    {
      var fx = SkillEffects.FreshSave;
      var order = new List<string>();
      var owned = new Dictionary<string, int>();
      void Count(string id, int ranks)
      {
        if (string.IsNullOrEmpty(id)) return;
        if (!owned.ContainsKey(id))
        {
          owned[id] = 0;
          order.Add(id);
        }
        owned[id] += ranks;
      }
      foreach (var p in s.nodes)
      {
        if (p != null) Count(p.nodeId, p.ranks);
      }
      // The overlay joins the counts but is never written back to the save. A negative shift
      // lowers the counted ranks.
      if (shiftId != null) Count(shiftId, shift);
      foreach (var id in order)
      {
        var n = t.Find(id);
        if (n != null && AbilitySpecs.IsAbilitySpec(n.effect))
        {
          // Only the active spec of a chain contributes.
          if (AbilitySpecs.Active(t, s, n.prereqId, shift > 0 ? shiftId : null) != n.id) continue;
        }
        // Ids missing from the tree reach Apply as null and add nothing.
        Apply(ref fx, n, owned[id]);
      }
      // These multipliers are floored at 0.5. If base damage started at 1, reductions totalling
      // 60% would leave 0.4, clamped to 0.5.
      fx.baseDamageMult = Mathf.Max(0.5f, fx.baseDamageMult);
      fx.abilityCooldownMult = Mathf.Max(0.5f, fx.abilityCooldownMult);
      // Dev unlock is applied after the clamps, on top of the resolved effects.
      if (DevUnlock.On) fx.OpenEverything();
      return fx;
    }

    // Unknown effect: contribute nothing rather than guess.
    private static void Apply(ref SkillEffects fx, SkillNode n, int owned)
    {
      // Null nodes, from ids the tree lacks, contribute nothing.
      if (n == null)
      {
        return;
      }
      // Ranks past the node's MaxRanks give no effect.
      int ranks = UnityEngine.Mathf.Min(owned, n.MaxRanks);
      // Zero or negative counts, possible through a negative overlay, add nothing.
      if (ranks <= 0) return;
      // perRank 5 with 3 ranks gives amt 15, frac 0.15 and whole 15.
      float amt = n.perRank * ranks;
      float frac = amt / 100f; // percent-style effects apply as a fraction
      int whole = UnityEngine.Mathf.RoundToInt(amt);
      // Effect kinds with no case fall through and leave fx unchanged.
      switch (n.effect)
      {
        case SkillEffectKind.UnlockFastForward: fx.fastForward = true; break;
        // For cap and unlock kinds, perRank holds an enum value rather than an amount. Here the
        // rank count is the cap increase.
        case SkillEffectKind.KindCapPlus: fx.AddKindCap((BuildableKind)(int)n.perRank, ranks); break;
        case SkillEffectKind.BasicPointPercent: fx.basicPointMult += frac; break;
        case SkillEffectKind.BasicPointFlat: fx.basicPointFlat += amt; break;
        case SkillEffectKind.BaseHpFlat: fx.bonusBaseHp += amt; break;
        // Cost-reducing percents subtract from the multiplier. Resolve floors the result at 0.5.
        case SkillEffectKind.BaseDamagePercent: fx.baseDamageMult -= frac; break;
        case SkillEffectKind.UnlockTurret: fx.UnlockTurret((BuildableKind)(int)n.perRank); break;
        case SkillEffectKind.UnlockWall: fx.wallUnlocked = true; break;
        case SkillEffectKind.UnlockAbility: fx.UnlockAbility((AbilityKind)(int)n.perRank); break;
        case SkillEffectKind.UnlockSpec: fx.UnlockSpec((SpecKind)(int)n.perRank); break;
        case SkillEffectKind.AutoDamagePlus: fx.autoDamagePlus += amt; break;
        case SkillEffectKind.AutoRatePlus: fx.autoRatePlus += amt; break;
        case SkillEffectKind.AutoReachPlus: fx.autoReachPlus += amt; break;
        case SkillEffectKind.AutoPiercePlus: fx.autoPiercePlus += amt; break;
        case SkillEffectKind.CannonSizePlus: fx.cannonSizePlus += amt; break;
        case SkillEffectKind.ShotgunPelletsPlus: fx.shotgunPelletsPlus += whole; break;
        case SkillEffectKind.FlameTickDamagePlus: fx.flameTickDamagePlus += amt; break;
        case SkillEffectKind.FlameTicksPerSecondPlus: fx.flameTicksPerSecondPlus += amt; break;
        case SkillEffectKind.FlameBurnSecondsPlus: fx.flameBurnSecondsPlus += amt; break;
        case SkillEffectKind.FlameReachPlus: fx.flameReachPlus += amt; break;
        case SkillEffectKind.WildfireJumpsPlus: fx.wildfireJumpsPlus += whole; break;
        case SkillEffectKind.NapalmSecondsPlus: fx.napalmSecondsPlus += amt; break;
        case SkillEffectKind.FanForcePlus: fx.fanForcePlus += amt; break;
        case SkillEffectKind.FanReachPlus: fx.fanReachPlus += amt; break;
        case SkillEffectKind.SlipstreamSecondsPlus: fx.slipstreamSecondsPlus += amt; break;
        case SkillEffectKind.WallDurabilityPercent: fx.wallDurabilityMult += frac; break;
        case SkillEffectKind.WallRadiusPlus: fx.wallRadiusPlus += amt; break;
        case SkillEffectKind.WallStampsPlus: fx.wallStamps += whole; break;
        case SkillEffectKind.LaserDamagePlus: fx.laserDamagePlus += amt; break;
        case SkillEffectKind.LaserRatePlus: fx.laserRatePlus += amt; break;
        case SkillEffectKind.LaserReachPlus: fx.laserReachPlus += amt; break;
        case SkillEffectKind.LaserLengthPlus: fx.laserLengthPlus += amt; break;
        case SkillEffectKind.PrismBoltsPlus: fx.prismBoltsPlus += whole; break;
        case SkillEffectKind.OverloadRampPlus: fx.overloadRampPlus += amt; break;
        case SkillEffectKind.TeslaDamagePlus: fx.teslaDamagePlus += amt; break;
        case SkillEffectKind.TeslaRatePlus: fx.teslaRatePlus += amt; break;
        case SkillEffectKind.TeslaRangePlus: fx.teslaRangePlus += amt; break;
        case SkillEffectKind.TeslaAreaPlus: fx.teslaAreaPlus += amt; break;
        case SkillEffectKind.TeslaBouncePlus: fx.teslaExtraBounces += whole; break;
        case SkillEffectKind.ForkSplitsPlus: fx.forkSplitsPlus += whole; break;
        case SkillEffectKind.SurgeStrengthPlus: fx.surgeFarPlus += amt; break;
        case SkillEffectKind.MortarDamagePlus: fx.mortarDamagePlus += amt; break;
        case SkillEffectKind.MortarRatePlus: fx.mortarRatePlus += amt; break;
        case SkillEffectKind.MortarReachPlus: fx.mortarReachPlus += amt; break;
        case SkillEffectKind.MortarRadiusPlus: fx.mortarRadiusPlus += amt; break;
        case SkillEffectKind.BarrageShellsPlus: fx.barrageShellsPlus += whole; break;
        case SkillEffectKind.ClusterBombletsPlus: fx.clusterBombletsPlus += whole; break;
        case SkillEffectKind.BlackHoleDamagePlus: fx.blackHoleDamagePlus += amt; break;
        case SkillEffectKind.BlackHoleTicksPlus: fx.blackHoleTicksPlus += amt; break;
        case SkillEffectKind.BlackHoleRangePlus: fx.blackHoleRangePlus += amt; break;
        case SkillEffectKind.HorizonSizePlus: fx.horizonSizePlus += amt; break;
        case SkillEffectKind.SupernovaRequirementMinus: fx.supernovaRequirementMinus += whole; break;
        case SkillEffectKind.TurretDamagePercent: fx.turretDamageMult += frac; break;
        case SkillEffectKind.TurretRangePercent: fx.turretRangeMult += frac; break;
        case SkillEffectKind.TurretRatePercent: fx.turretRateMult += frac; break;
        case SkillEffectKind.TurretCapPlus: fx.turretCapPlus += whole; break;
        case SkillEffectKind.BaseHpPercent: fx.baseHpMult += frac; break;
        case SkillEffectKind.AbilityCooldownPercent: fx.abilityCooldownMult -= frac; break;
        case SkillEffectKind.FireballDamagePlus: fx.fireballDamagePlus += amt; break;
        case SkillEffectKind.FireballRadiusPlus: fx.fireballRadiusPlus += amt; break;
        // Twin charge sets the count to 2 however many ranks are owned.
        case SkillEffectKind.FireballTwinCharge: fx.fireballCharges = 2; break;
        case SkillEffectKind.FireballMeteor: fx.fireballMeteor = true; break;
        case SkillEffectKind.FrostWallThicknessPlus: fx.frostWallThicknessPlus += amt; break;
        case SkillEffectKind.FrostWallLifetimePlus: fx.frostWallLifetimePlus += amt; break;
        case SkillEffectKind.FrostWallLengthPlus: fx.frostWallLengthPlus += amt; break;
        case SkillEffectKind.FrostWallGlacier: fx.glacier = true; break;
        case SkillEffectKind.LightningDamagePlus: fx.lightningDamagePlus += amt; break;
        case SkillEffectKind.LightningRadiusPlus: fx.lightningRadiusPlus += amt; break;
        case SkillEffectKind.LightningHopsPlus: fx.lightningHops += whole; break;
        case SkillEffectKind.LightningTicksPlus: fx.lightningTicksPlus += whole; break;
        case SkillEffectKind.LightningStorm: fx.lightningStorm = true; break;
        case SkillEffectKind.LightningBall: fx.lightningBall = true; break;
        case SkillEffectKind.ReverseDurationPlus: fx.reverseSeconds += amt; break;
        case SkillEffectKind.ReverseStrengthPlus: fx.reverseStrengthPlus += amt; break;
        case SkillEffectKind.ReverseUndertow: fx.undertow = true; break;
      }
    }

    // ---------- shared ----------

    public static int Pool(SaveData s, CostKind kind)
      => kind == CostKind.Basic ? s.basicPoints
       : kind == CostKind.Clear ? s.clearPoints
       : s.perfectPoints;

    /// <summary>
    /// The delta may be negative, as in TryBuy. No floor is applied here.
    /// </summary>
    private static void AddToPool(SaveData s, CostKind kind, int delta)
    {
      if (kind == CostKind.Basic) s.basicPoints += delta;
      else if (kind == CostKind.Clear) s.clearPoints += delta;
      else s.perfectPoints += delta;
    }

    /// <summary>
    /// A respec's refund split by pool, plus the basic points the player respec keeps back.
    /// </summary>
    public struct RespecRefund
    {
      public int basic;
      public int clear;
      public int perfect;
      /// <summary>
      /// The loss is computed from basic alone and is excluded from Any.
      /// </summary>
      public int lost;

      /// <summary>
      /// True when any pool would receive points. PlayerRespec does nothing when this is false.
      /// </summary>
      public bool Any => basic > 0 || clear > 0 || perfect > 0;
    }
  }
}
