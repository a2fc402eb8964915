// Stand-in for the IDE host framework: ini files ("[Section]" lines, then "Key=Value" lines; ';' or '#' start a comment).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PELTELOR.ElreVia.IniFiles
{
    public class IniFile
    {
        readonly List<IniSection> _sections = new List<IniSection>();

        public void Load(string stFileName)
        {
            _sections.Clear();
            IniSection section = null;
            foreach (var stRaw in File.ReadAllLines(stFileName))
            {
                var stLine = stRaw.Trim();
                if (stLine.Length == 0 || stLine[0] == ';' || stLine[0] == '#') continue;
                if (stLine[0] == '[' && stLine.EndsWith("]"))
                    _sections.Add(section = new IniSection(stLine.Substring(1, stLine.Length - 2).Trim()));
                else if (section != null && stLine.IndexOf('=') > 0)
                    section.Entries.Add(new IniSectionEntry(stLine.Substring(0, stLine.IndexOf('=')).Trim(), stLine.Substring(stLine.IndexOf('=') + 1).Trim()));
            }
        }

        /// <summary>The section of that name (without case), or null.</summary>
        public IniSection ReadSection(string stName) => _sections.FirstOrDefault(s => string.Equals(s.Name, stName, StringComparison.OrdinalIgnoreCase));
    }

    public class IniSection
    {
        internal IniSection(string stName) { Name = stName; }

        public string Name { get; }
        internal List<IniSectionEntry> Entries { get; } = new List<IniSectionEntry>();

        public IniSectionEntry GetSectionEntry(string stKey) => Entries.FirstOrDefault(e => string.Equals(e.Key, stKey, StringComparison.OrdinalIgnoreCase));
    }

    public class IniSectionEntry
    {
        readonly string _stValue;

        internal IniSectionEntry(string stKey, string stValue) { Key = stKey; _stValue = stValue; }

        public string Key { get; }
        public string GetValue() => _stValue;
    }
}
