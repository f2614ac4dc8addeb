using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Meta
{
  /// <summary>
  /// The default tree's price table, one entry per node id: a curve family's tiers price by
  /// formula, every other node by its listed rows. The tree ships the prices tree 46 listed.
  /// </summary>
  public static class DefaultSkillTree
  {
    public sealed class Price
    {
      public CostKind kind;
      // The listed amount of each rank; null when the formula prices the rank.
      public int[] each;
      public float first;
      public float growth;

      /// <summary>The amount of rank r: its listed row (the last one past the list), else the curve.</summary>
      public int At(int r)
        => each != null ? each[Mathf.Clamp(r, 0, each.Length - 1)] : SkillNode.CurveCost(first, growth, r);
    }

    /// <summary>
    /// Built once, when the class is first used, and shared by every reader.
    /// </summary>
    public static readonly Dictionary<string, Price> Prices = Build();

    /// <summary>The sum of growth^k for k below n: what n ranks of a curve cost in units of its first.</summary>
    public static float GeoSum(float growth, int n)
    {
      // For growth 2 and n 3 this is 1 + 2 + 4 = 7. An n of zero or less gives 0.
      float sum = 0f, term = 1f;
      for (int k = 0; k < n; k++)
      {
        sum += term;
        term *= growth;
      }
      return sum;
    }

    private static Dictionary<string, Price> Build()
    {
      var prices = new Dictionary<string, Price>();
      // Tier K of a family starts at 4^(K-1) times the family's first price.
      foreach (var family in SkillTree.Curves46)
      {
        // Tiers run from 1 to Item3 inclusive. With Item1 at 10, tier 3 starts at 10 x 4^2 = 160.
        for (int k = 1; k <= family.Value.Item3; k++)
          prices[SkillTree.TierId(family.Key, k)] = new Price
          {
            kind = CostKind.Basic,
            first = family.Value.Item1 * Mathf.Pow(4f, k - 1),
            growth = family.Value.Item2,
          };
      }
      // Listed rows are written after the curves, so an id in both tables keeps its listed rows.
      foreach (var listed in SkillTree.Listed46)
      {
        var amounts = new int[listed.Value.Length];
        for (int r = 0; r < amounts.Length; r++) amounts[r] = listed.Value[r].amount;
        // The kind comes from row 0 alone, so every listed node needs at least one row.
        prices[listed.Key] = new Price { kind = listed.Value[0].kind, each = amounts };
      }
      return prices;
    }
  }
}
