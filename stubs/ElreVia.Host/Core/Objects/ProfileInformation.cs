// Stand-in for the IDE host framework: the profile a project was saved with, and version constraints.
using System;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Objects
{
    [TypeGuid("{6E0C4A4D-3B0B-4C0E-9E4B-5F6A0B7C8D21}")]
    public class ProfileInformation : GenericObject2
    {
        [DefaultSerialization("Name")]
        [DefaultDuplication(DuplicationMethod.Copy)]
        string _stName;

        [DefaultDuplication(DuplicationMethod.Copy)]
        Profile _profile;

        public ProfileInformation() { }

        public ProfileInformation(string stName, Profile profile) { _stName = stName; _profile = profile; }

        public string Name => _stName;

        /// <summary>The profile; after loading it is the active profile when the names match.</summary>
        public Profile Profile => _profile ?? (ComponentManager.Singleton?.ActiveProfile?.Name == _stName ? ComponentManager.Singleton.ActiveProfile : null);
    }
}
