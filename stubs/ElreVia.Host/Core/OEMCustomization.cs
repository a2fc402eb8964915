// Stand-in for the IDE host framework: the OEM customization of the product (values by section and key).
// This stand-in ships no OEM customization, so it holds no values.
using System.Collections.Generic;

namespace PELTELOR.ElreVia.Core
{
    public interface IOEMCustomization
    {
        bool HasValue(string stSection, string stKey);
        object GetValue(string stSection, string stKey);
        string GetStringValue(string stSection, string stKey);
        bool GetBoolValue(string stSection, string stKey);
        /// <summary>The folder name of the product below ProgramData, the temp folder and the like.</summary>
        string ProductPathComponent { get; }
    }

    class OEMCustomization : IOEMCustomization
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public bool HasValue(string stSection, string stKey) => _values.ContainsKey(stSection + "/" + stKey);
        public object GetValue(string stSection, string stKey) => _values.TryGetValue(stSection + "/" + stKey, out var o) ? o : null;
        public string GetStringValue(string stSection, string stKey) => GetValue(stSection, stKey) as string;
        public bool GetBoolValue(string stSection, string stKey) => GetValue(stSection, stKey) is bool b && b;
        public string ProductPathComponent => "ELREVIA";
    }
}
