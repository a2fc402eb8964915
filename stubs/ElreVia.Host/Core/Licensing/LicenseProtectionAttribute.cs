// Stand-in for the IDE host framework and its licence system: marks a licence-protected plug-in.
// The licence system is not here, so a protected plug-in is never licensed.
using System;
using System.Reflection;

namespace PELTELOR.ElreVia.Core.Licensing
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class LicenseProtectionAttribute : Attribute
    {
        public LicenseProtectionAttribute(params string[] data) { Data = data; }

        public string[] Data { get; }

        internal static bool IsLicensed(Assembly assembly) => GetCustomAttribute(assembly, typeof(LicenseProtectionAttribute)) == null;
    }
}
