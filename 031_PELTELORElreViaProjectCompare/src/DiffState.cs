using System;

namespace PELTELOR.ElreVia.ProjectCompare
{
  /// <summary>
  /// State of a diff row. Added: only on the left side; Deleted: only on the right side.
  /// </summary>
  [Flags]
  public enum DiffState
  {
    Equal = 0,
    Added = 1,
    Deleted = 2,
    Changed = 4,
    Opposite = 8
  }

  public enum AcceptState
  {
    None,
    Accepted
  }

  internal static class Common
  {
    internal static bool IsEqual(DiffState state) => state == DiffState.Equal;
    internal static bool IsAdded(DiffState state) => (state & DiffState.Added) != 0;
    internal static bool IsDeleted(DiffState state) => (state & DiffState.Deleted) != 0;
    internal static bool IsReplaced(DiffState state) => (state & DiffState.Opposite) != 0;
    internal static bool IsContentDifferent(DiffState state) => (state & (DiffState.Changed | DiffState.Opposite)) != 0;
    internal static bool IsAnythingAccepted(AcceptState state) => state != AcceptState.None;
  }
}
