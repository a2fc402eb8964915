// Stand-in for the IDE host framework: picks the structured view of a root object. The host knows the
// application (POU) view only, so every root object belongs to it.
using System;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Objects
{
    [TypeGuid("{5A0E9C31-6F2B-4D8A-B7E4-1C3D5E7F9A24}")]
    [SystemInterface("PELTELOR.ElreVia.Core.Objects.IStructuredViewDeterminator")]
    class HostStructuredViewDeterminator : IStructuredViewDeterminator
    {
        static readonly Guid GUID_SVPOUS = new Guid("{21AF5390-2942-461a-BF89-951AAF6999F1}");

        public Guid GetStructuredViewGuidForRootObjectType(Type objectType) => GUID_SVPOUS;
    }
}
