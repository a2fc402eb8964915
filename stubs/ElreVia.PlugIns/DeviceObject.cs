// Stand-in for the IDE's device plug-ins (not in this repository): a plain device object, which carries the
// identification and name of a device description in the device repository, and a plain application
// object below a device, each with its object factory.
using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.DeviceObject
{
    [TypeGuid("{BC99D140-A8C5-48EB-9F69-D33C0FD2984A}")]
    public class DeviceObject : GenericObject2, IDeviceObject, IDeviceIdentification, IDeviceInfo
    {
        [DefaultSerialization("Type")] [DefaultDuplication(DuplicationMethod.Copy)] int _nType;
        [DefaultSerialization("Id")] [DefaultDuplication(DuplicationMethod.Copy)] string _stId;
        [DefaultSerialization("Version")] [DefaultDuplication(DuplicationMethod.Copy)] string _stVersion;
        [DefaultSerialization("Name")] [DefaultDuplication(DuplicationMethod.Copy)] string _stName;

        public DeviceObject() { }
        internal DeviceObject(int nType, string stId, string stVersion, string stName) { _nType = nType; _stId = stId; _stVersion = stVersion; _stName = stName; }

        public int Type => _nType;
        public string Id => _stId;
        public string Version => _stVersion;
        public string Name => _stName;
        /// <summary>Null for a device made without a description.</summary>
        public IDeviceIdentification DeviceIdentification => _stId == null ? null : this;
        public IDeviceInfo DeviceInfo => this;

        public IMetaObject MetaObject { get; set; }
        public Guid Namespace => new Guid("{7F5611B9-BA39-4872-8A98-ACC4732B2195}");
        public IEmbeddedObject[] EmbeddedObjects => null;
        public bool CheckName(string stName) => VarDeclObject.Identifiers.IsValid(stName);
        public bool AcceptsChildObject(Type childObjectType) => true;
        public bool AcceptsParentObject(IObject parentObject) => parentObject == null;
        public int CheckRelationships(IObject parentObject, IObject[] childObjects) => AcceptsParentObject(parentObject) ? 0 : 1;
    }

    /// <summary>Makes a device without a description, or (batch arguments type, id, version) the device of that description in the device repository.</summary>
    [TypeGuid("{8F4E2EBF-1616-404A-9A58-81C4C9E02C35}")]
    public class DeviceObjectFactory : IObjectFactory2
    {
        public IObject Create() => new DeviceObject();

        public IObject Create(string[] batchArguments)
        {
            var ident = new DeviceObject(int.Parse(batchArguments[0]), batchArguments[1], batchArguments[2], null);
            var description = (SystemInstances.Get(typeof(IDeviceRepository).FullName) as IDeviceRepository)?.GetDevice(ident, out _)
                ?? throw new ArgumentException($"The device repository has no device description {ident.Type} {ident.Id} {ident.Version}.");
            return new DeviceObject(ident.Type, ident.Id, ident.Version, description.DeviceInfo.Name);
        }

        public bool AcceptsParentObject(IObject parentObject) => parentObject == null;
    }
}

namespace PELTELOR.ElreVia.ApplicationObject
{
    [TypeGuid("{400604B0-C087-4A32-B125-900CDAA07D48}")]
    public class ApplicationObject : GenericObject2, IApplicationObject
    {
        public IMetaObject MetaObject { get; set; }
        public Guid Namespace => new Guid("{7F5611B9-BA39-4872-8A98-ACC4732B2195}");
        public IEmbeddedObject[] EmbeddedObjects => null;
        public bool CheckName(string stName) => VarDeclObject.Identifiers.IsValid(stName);
        public bool AcceptsChildObject(Type childObjectType) => true;
        /// <summary>An application sits below a device.</summary>
        public bool AcceptsParentObject(IObject parentObject) => parentObject is IDeviceObject;
        public int CheckRelationships(IObject parentObject, IObject[] childObjects) => AcceptsParentObject(parentObject) ? 0 : 1;
    }

    [TypeGuid("{22E944BB-92A5-48E7-8BB3-FEF623704398}")]
    public class ApplicationObjectFactory : IObjectFactory
    {
        public IObject Create() => new ApplicationObject();
    }
}
