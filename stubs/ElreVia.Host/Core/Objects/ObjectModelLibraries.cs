// Stand-in for the IDE host framework: object model pieces of library objects (storage attributes,
// localized display names, the second object interface) and system instances that need initialization.
using System;

namespace PELTELOR.ElreVia.Core.Objects
{
    public interface IObject2 : IObject { }
    public interface IHasLocalizedDisplayName { }

    /// <summary>A block of an object's text that find/replace searches; positions map its characters back to the object.</summary>
    public class SearchableTextBlock
    {
        public string Text { get; set; }
        public long[] PositionIds { get; set; }
        public int[] PositionOffsets { get; set; }
    }
    public interface IFindReplace { SearchableTextBlock[] GetSearchableTextBlocks(); void Replace(long nPosition, int nLength, string stReplacement); }
    public interface IFindReplace2 : IFindReplace { SearchableTextBlock[] GetSearchableTextBlocks(long nPosition, int nLength); }

    /// <summary>The project being saved or closed, as the object manager's ProjectSaving/ProjectClosing name it.</summary>
    public class ProjectSavingEventArgs : ProjectEventArgs { public ProjectSavingEventArgs(int nProjectHandle) : base(nProjectHandle) { } }
    public class ProjectClosingEventArgs : ProjectEventArgs { public ProjectClosingEventArgs(int nProjectHandle) : base(nProjectHandle) { } }
    /// <summary>The value a member has when the archive does not hold it.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class StorageDefaultValueAttribute : Attribute { public StorageDefaultValueAttribute(object value) { Value = value; } public object Value { get; } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public sealed class StorageIgnorableAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public sealed class StorageSaveAsNonGenericCollectionAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public sealed class StorageDefaultValueEmptyCollectionAttribute : Attribute { }
}

namespace PELTELOR.ElreVia.Core.Components
{
    /// <summary>A system instance that the component manager initializes once all system instances exist.</summary>
    public interface ISystemInstanceRequiresInitialization { void OnAllSystemInstancesAvailable(); }
}
