using System;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ProjectCompare
{
  /// <summary>
  /// Compares two versions of objects of the accepted types.
  /// </summary>
  public interface IObjectComparer
  {
    bool AcceptsObjectType(Type objectType, Type[] embeddedObjectTypes);
    bool CheckEquality(IObject leftObject, IObject rightObject, bool bIgnoreWhitespace, bool bIgnoreComments, bool bIgnoreProperties);
  }

  [Flags]
  public enum MergeFlags
  {
    None = 0
  }

  public enum MergeResult
  {
    Merged,
    Conflict
  }

  /// <summary>
  /// Merges the changes between a base and an incoming version of an object into the destination object.
  /// </summary>
  public interface IObject3WayMerger
  {
    bool AcceptsObjectType(Type objectType, Type[] embeddedObjectTypes);
    MergeFlags GetSupportedMergeFlags(Type objectType, Type[] embeddedObjectTypes);
    MergeResult Merge(MergeFlags flags, IObject destinationObject, IObject baseObject, IObject incomingObject);
    MergeResult Merge(MergeFlags flags, IObject destinationObject, IObject baseObject, IObject incomingObject, IObject olderObject);
  }

  /// <summary>
  /// Merges objects by their embedded objects.
  /// </summary>
  public interface IGenericEmbeddedObject3WayMerger
  {
    bool AcceptsObjectType(Type[] embeddedObjectTypes);
    MergeFlags GetSupportedMergeFlags(Type[] embeddedObjectTypes);
    MergeResult Merge(MergeFlags flags, IObject destinationObject, IObject baseObject, IObject incomingObject);
    MergeResult Merge(MergeFlags flags, IObject destinationObject, IObject baseObject, IObject incomingObject, IObject olderObject);
  }
}
