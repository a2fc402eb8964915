// Stand-in for IDE plug-ins that are not in this repository and that the library manager calls: the
// application, PLC logic, project information and device objects, the object manager utilities, the
// target settings, the required-library provider, the project language model provider and the security
// manager's server list (no secure server is configured here).
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.TargetSettings;

namespace PELTELOR.ElreVia.ApplicationObject
{
    public interface IApplicationObject : IObject { }
}

namespace PELTELOR.ElreVia.PlcLogicObject
{
    public interface IPlcLogicObject : IObject { }
}

namespace PELTELOR.ElreVia.ProjectInfoObject
{
    public interface IProjectInfoObject : IObject
    {
        bool ContainsValue(string stKey);
        object GetValue(string stKey);
        void PutValue(string stKey, object value);
        T TryGetTypedValue<T>(string stKey);
    }

    /// <summary>The project information (title, version, company, ...) of a project; a library's identity.</summary>
    [TypeGuid("{085AFE48-C5D8-4ea5-AB0D-2C6A6C07C7B4}")]
    public class ProjectInfoObject : GenericObject2, IProjectInfoObject
    {
        [DefaultSerialization("Keys")] [DefaultDuplication(DuplicationMethod.Clone)] string[] _keys = new string[0];
        [DefaultSerialization("Values")] [DefaultDuplication(DuplicationMethod.Clone)] object[] _values = new object[0];

        public bool ContainsValue(string stKey) => Array.IndexOf(_keys, stKey) >= 0;
        public object GetValue(string stKey) { int i = Array.IndexOf(_keys, stKey); return i < 0 ? null : _values[i]; }
        public T TryGetTypedValue<T>(string stKey) => GetValue(stKey) is T t ? t : default(T);

        public void PutValue(string stKey, object value)
        {
            int i = Array.IndexOf(_keys, stKey);
            if (i >= 0) { _values[i] = value; return; }
            _keys = _keys.Concat(new[] { stKey }).ToArray();
            _values = _values.Concat(new[] { value }).ToArray();
        }

        public IMetaObject MetaObject { get; set; }
        public Guid Namespace => Guid.Empty;
        public IEmbeddedObject[] EmbeddedObjects => null;
        public bool CheckName(string stName) => !string.IsNullOrEmpty(stName);
        public bool AcceptsChildObject(Type childObjectType) => false;
        public bool AcceptsParentObject(IObject parentObject) => parentObject == null;
        public int CheckRelationships(IObject parentObject, IObject[] childObjects) => parentObject == null && (childObjects == null || childObjects.Length == 0) ? 0 : 1;
    }

    public interface IProjectInfoServices
    {
        /// <summary>Whether signing is required for the library; this IDE always requires it for compiled libraries.</summary>
        bool GetActivateSigning(IProjectInfoObject projectInfo, out string stLibraryLocation);
    }

    [TypeGuid("{3E7B9C14-6A2D-4F81-9B5C-0D4E8F2A6C17}")]
    [SystemInterface("PELTELOR.ElreVia.ProjectInfoObject.IProjectInfoServices")]
    class ProjectInfoServices : IProjectInfoServices
    {
        public bool GetActivateSigning(IProjectInfoObject projectInfo, out string stLibraryLocation)
        {
            stLibraryLocation = projectInfo?.GetValue("LibraryLocation") as string;
            return true;
        }
    }
}

namespace PELTELOR.ElreVia.DeviceObject
{
    /// <summary>The device manager: the topmost device object above an object. Devices are updated by the device editor, which this IDE lacks.</summary>
    [TypeGuid("{6B2F0E93-4C7A-4D18-A5E6-1F9C3B8D2E40}")]
    [SystemInterface("PELTELOR.ElreVia.Core.Device.IDeviceManager")]
    class DeviceManager : IDeviceManager
    {
        public event EventHandler<DeviceCancelEventArgs> DeviceUpdating { add { } remove { } }

        public IMetaObjectStub GetPlcDevice(int nProjectHandle, Guid objectGuid)
        {
            var om = SystemInstances.ObjectManager;
            IMetaObjectStub device = null;
            for (var g = objectGuid; g != Guid.Empty && om.ExistsObject(nProjectHandle, g);)
            {
                var stub = om.GetMetaObjectStub(nProjectHandle, g);
                if (typeof(IDeviceObject).IsAssignableFrom(stub.ObjectType)) device = stub;
                g = stub.ParentObjectGuid;
            }
            return device;
        }
    }

    /// <summary>The target settings of device descriptions; this IDE has no device descriptions, so no device has settings.</summary>
    [TypeGuid("{9A4C1D72-8E3B-4F05-B6A9-2C7D0E5F8B31}")]
    [SystemInterface("PELTELOR.ElreVia.Core.TargetSettings.ITargetSettingsManager")]
    class TargetSettingsManager : ITargetSettingsManager, ITargetSettings
    {
        public ITargetSettings Settings => this;
        public ITargetSettingsSet GetTargetSettingsById(IDeviceIdentification deviceId) => null;
    }
}

namespace PELTELOR.ElreVia.ObjectManagerUtilities
{
    public interface IObjectManagerUtilities
    {
        /// <summary>The stubs of all objects of the project whose type is (or implements) that type.</summary>
        IMetaObjectStub[] GetAllMetaObjectStubs(int nProjectHandle, Type objectType);
    }

    [TypeGuid("{C2D8E4A6-1B3F-4C59-8D7E-0A6B2C4E8F93}")]
    [SystemInterface("PELTELOR.ElreVia.ObjectManagerUtilities.IObjectManagerUtilities")]
    class ObjectManagerUtilities : IObjectManagerUtilities
    {
        public IMetaObjectStub[] GetAllMetaObjectStubs(int nProjectHandle, Type objectType)
        {
            var om = SystemInstances.ObjectManager;
            return om.GetAllObjects(nProjectHandle).Select(g => om.GetMetaObjectStub(nProjectHandle, g)).Where(s => objectType.IsAssignableFrom(s.ObjectType)).ToArray();
        }
    }
}

namespace PELTELOR.ElreVia.VersionCompatibilityManager
{
    public enum UpdateEnvironmentStage { Initialization, Synchronization, Finalization }

    public class UpdateEnvironmentEventArgs : EventArgs
    {
        public UpdateEnvironmentEventArgs(UpdateEnvironmentStage stage) { Stage = stage; }
        public UpdateEnvironmentStage Stage { get; }
    }

    public interface IVersionCompatibilityManager4
    {
        event EventHandler<UpdateEnvironmentEventArgs> BeginUpdateEnvironmentStage;
        event EventHandler<UpdateEnvironmentEventArgs> EndUpdateEnvironmentStage;
    }
}

namespace PELTELOR.ElreVia.RequiredLibraryProvider
{
    public interface IRequiredLibraryProvider
    {
        /// <summary>Marks a library item added by hand as pinned in that library manager (no device may remove it).</summary>
        void MarkAsPinned(object libManItem, Guid libManObjectGuid);
    }

    [TypeGuid("{E5A1C3B7-9D2F-4E68-A0B4-7C9E1D3F5A26}")]
    [SystemInterface("PELTELOR.ElreVia.RequiredLibraryProvider.IRequiredLibraryProvider")]
    class RequiredLibraryProvider : IRequiredLibraryProvider
    {
        readonly HashSet<Tuple<object, Guid>> _pinned = new HashSet<Tuple<object, Guid>>();
        public void MarkAsPinned(object libManItem, Guid libManObjectGuid) => _pinned.Add(Tuple.Create(libManItem, libManObjectGuid));
    }
}

namespace ELREVIA.ProjectLanguageModelProvider
{
    public interface IProjectLanguageModel
    {
        void UpdateLanguageModel(IMetaObject metaObject, bool bRecursive);
    }

    /// <summary>Hands the object's changed language model on to the engine.</summary>
    [TypeGuid("{1D7F3B95-2A4C-4E86-9F0B-5C8A2E6D4B71}")]
    [SystemInterface("ELREVIA.ProjectLanguageModelProvider.IProjectLanguageModel")]
    class ProjectLanguageModel : IProjectLanguageModel
    {
        public void UpdateLanguageModel(IMetaObject metaObject, bool bRecursive) => (SystemInstances.Engine as IEngine11)?.UpdateLanguageModel(metaObject.ProjectHandle, metaObject.ObjectGuid);
    }
}

namespace ELREVIA.Security.SecurityManager
{
    public enum ServerUsage { LibraryRepository, LibraryDownload }
    public interface IDownloadFromServerInfo { string Url { get; } }
    public interface ISecureServerProvider
    {
        IEnumerable<string> GetServerUrls(ServerUsage usage);
        bool IsValidServerAddress(ServerUsage usage, IDownloadFromServerInfo info);
    }
}

// The library manager imports the namespaces of the compiler and of the library manager editor (part 008,
// which builds on this part) without using a type of them; these markers only make the namespaces exist.
namespace ELREVIA.Compiler
{
    public interface ICompilerPlaceholder { }
}

namespace PELTELOR.ElreVia.LibManEditor
{
    public interface ILibManEditorPlaceholder { }
}

namespace PELTELOR.ElreVia.VarDeclObject
{
    /// <summary>The declaration part of an object (its owner is the object).</summary>
    public interface IVarDeclObject : IEmbeddedObject
    {
        IObject OwnerObject { get; set; }
        string GetPositionText(long nPosition);
        string GetContentString(ref long nPosition, ref int nLength, bool bWord);
    }
}

namespace PELTELOR.ElreVia.Refactoring
{
    public interface ICrossRefCollection { }
    public class RefactoringExecutionPerformerEventArgs : EventArgs { }
    /// <summary>An object (or embedded object) that takes part in refactorings.</summary>
    public interface ISupportRefactoring
    {
        bool Supports(Type operation);
        bool Perform(RefactoringExecutionPerformerEventArgs refactoringEvent, ICrossRefCollection crossReferences);
    }
}

namespace PELTELOR.ElreVia
{
    /// <summary>The network variable properties of a variable list (its task slots).</summary>
    public interface INetVarProperties
    {
        Guid guidTaskStartSlot { get; set; }
        Guid guidTaskEndSlot { get; set; }
    }
}
