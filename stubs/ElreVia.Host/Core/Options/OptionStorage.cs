// Stand-in for the IDE host framework: the option storage. Each root is a plain text file below the
// user's application data folder (ELREVIA/Options/<root>.txt), one "subkey|name|type|value" line per value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Options
{
    public enum OptionRoot { HKLM }

    public interface IOptionStorage
    {
        IOptionKey GetRootKey(OptionRoot root);
    }

    public interface IOptionKey
    {
        IOptionKey CreateSubKey(string stName);
        bool HasValue(string stName, Type type);
        object this[string stName] { get; set; }
    }

    [TypeGuid("{8C2B4E1A-6F3D-4A57-9E21-3D5C7B9A0F42}")]
    [SystemInterface("PELTELOR.ElreVia.Core.Options.IOptionStorage")]
    class OptionStorage : IOptionStorage
    {
        public IOptionKey GetRootKey(OptionRoot root) =>
            new OptionKey(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ELREVIA", "Options", root + ".txt"), "");

        class OptionKey : IOptionKey
        {
            readonly string _stFile, _stKey;

            internal OptionKey(string stFile, string stKey) { _stFile = stFile; _stKey = stKey; }

            public IOptionKey CreateSubKey(string stName) => new OptionKey(_stFile, _stKey.Length == 0 ? stName : _stKey + "\\" + stName);

            List<string[]> Read() => File.Exists(_stFile) ? File.ReadAllLines(_stFile).Select(l => l.Split(new[] { '|' }, 4)).Where(f => f.Length == 4).ToList() : new List<string[]>();

            string[] Find(List<string[]> lines, string stName) =>
                lines.FirstOrDefault(f => string.Equals(f[0], _stKey, StringComparison.OrdinalIgnoreCase) && string.Equals(f[1], stName, StringComparison.OrdinalIgnoreCase));

            public bool HasValue(string stName, Type type) => Find(Read(), stName)?[2] == type.FullName;

            public object this[string stName]
            {
                get
                {
                    var f = Find(Read(), stName);
                    return f == null ? null : Convert.ChangeType(f[3], Type.GetType(f[2]), CultureInfo.InvariantCulture);
                }
                set
                {
                    var lines = Read();
                    lines.Remove(Find(lines, stName));
                    if (value != null)
                        lines.Add(new[] { _stKey, stName, value.GetType().FullName, Convert.ToString(value, CultureInfo.InvariantCulture) });
                    Directory.CreateDirectory(Path.GetDirectoryName(_stFile));
                    File.WriteAllLines(_stFile, lines.Select(f => string.Join("|", f)));
                }
            }
        }
    }
}
