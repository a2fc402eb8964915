using System.Text;

namespace ELREVIA.APPlugInAnalyzer.Internal
{
    /// <summary>
    /// Compatibility checksums of released types (ReleasedClass/Interface/Delegate): a CRC-32 over
    /// the sorted public signatures with assembly scopes stripped, so a type that moves to another
    /// assembly keeps its checksum while any change of its surface changes it. Types that are not
    /// released get none.
    /// </summary>
    internal static class Checksum
    {
        public static string? ForClass(_TypeWithMembersInfo type)
            => type.Released ? Compute(type.Members.Concat(type.BaseTypeRefNames).Concat(type.InterfaceRefNames)).ToString("X8") : null;

        public static uint? ForInterface(_InterfaceInfo type)
            => type.Released ? Compute(type.Members.Concat(type.InterfaceRefNames)) : null;

        public static uint? ForDelegate(_DelegateInfo type)
            => type.Released && type.Method != null ? Compute(new[] { type.Method }) : null;

        private static uint Compute(IEnumerable<string> parts)
        {
            var text = string.Join("\n", parts.Select(NameHelper.ConvertMemberToOldStyle).Select(p => p.Trim()).OrderBy(p => p, StringComparer.Ordinal));
            var crc = 0xFFFFFFFFu;
            foreach (var b in Encoding.UTF8.GetBytes(text))
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                {
                    crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
                }
            }
            return ~crc;
        }
    }
}
