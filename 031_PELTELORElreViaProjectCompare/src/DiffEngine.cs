/*
 * Defines the comparer and result contracts and diffs two lists. Compare first fills a
 * longest-common-subsequence table from the comparer, using the suffixes of both lists. It then
 * walks both lists from the start, emitting Equal for matching items. Unmatched items gather in
 * runs that Flush turns into Opposite, Added or Deleted entries, before each match and once at the
 * end. The three ignore flags are handed to the comparer unchanged.
 */
using System.Collections;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.ProjectCompare
{
  public interface IDiffComparer
  {
    bool Equals(object leftItem, object rightItem, bool bIgnoreWhitespace, bool bIgnoreComments, bool bIgnoreProperties);
    int GetHashCode(object item, bool bIgnoreWhitespace, bool bIgnoreComments, bool bIgnoreProperties);
  }

  public interface IDiffItem
  {
    object LeftItem { get; }
    object RightItem { get; }
    DiffState DiffState { get; }
  }

  /// <summary>
  /// Compares two lists by their longest common subsequence. Items only in the left list are Added,
  /// only in the right list Deleted; with opposing enabled, unmatched left and right items at the same
  /// place are paired as Opposite.
  /// </summary>
  public class DiffEngine
  {
    private class DiffItem : IDiffItem
    {
      internal DiffItem(object left, object right, DiffState state) { LeftItem = left; RightItem = right; DiffState = state; }
      public object LeftItem { get; }
      public object RightItem { get; }
      public DiffState DiffState { get; }
    }

    public IDiffItem[] Compare(IList left, IList right, IDiffComparer comparer, bool bIgnoreWhitespace, bool bIgnoreComments, bool bIgnoreProperties, bool bOpposeChanges)
    {
      int n = left.Count, m = right.Count;
      // lcs[i, j] holds the common-subsequence length of left[i..] and right[j..]. The extra row
      // and column stay 0 as the empty-suffix base case. Filling the table costs n times m
      // comparer calls and that much memory.
      int[,] lcs = new int[n + 1, m + 1];
      for (int i = n - 1; i >= 0; i--)
        for (int j = m - 1; j >= 0; j--)
          lcs[i, j] = comparer.Equals(left[i], right[j], bIgnoreWhitespace, bIgnoreComments, bIgnoreProperties)
            ? lcs[i + 1, j + 1] + 1 : System.Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

      List<IDiffItem> result = new List<IDiffItem>();
      List<object> added = new List<object>(), deleted = new List<object>();
      int x = 0, y = 0;
      // For example, with left [A,B,C] and right [A,C]: A is Equal. At B, lcs[2,1]=1 is at least
      // lcs[1,2]=0, so B is Added. C is then Equal. Ties favour taking the left item.
      while (x < n || y < m)
      {
        if (x < n && y < m && comparer.Equals(left[x], right[y], bIgnoreWhitespace, bIgnoreComments, bIgnoreProperties))
        {
          Flush(result, added, deleted, bOpposeChanges);
          result.Add(new DiffItem(left[x++], right[y++], DiffState.Equal));
        }
        else if (y >= m || x < n && lcs[x + 1, y] >= lcs[x, y + 1])
          added.Add(left[x++]);
        else
          deleted.Add(right[y++]);
      }
      Flush(result, added, deleted, bOpposeChanges);
      return result.ToArray();
    }

    private static void Flush(List<IDiffItem> result, List<object> added, List<object> deleted, bool bOpposeChanges)
    {
      // Items are paired by position within the run, and leftovers stay one-sided. With 3 added
      // and 1 deleted, opposing gives 1 Opposite and 2 Added.
      int nPaired = bOpposeChanges ? System.Math.Min(added.Count, deleted.Count) : 0;
      for (int i = 0; i < nPaired; i++)
        result.Add(new DiffItem(added[i], deleted[i], DiffState.Opposite));
      for (int i = nPaired; i < added.Count; i++)
        result.Add(new DiffItem(added[i], null, DiffState.Added));
      for (int i = nPaired; i < deleted.Count; i++)
        result.Add(new DiffItem(null, deleted[i], DiffState.Deleted));
      // Compare reuses both lists for every run, so they must be empty before the next run starts.
      added.Clear();
      deleted.Clear();
    }
  }
}
