// Stand-in for the IDE host framework: the binary archive reader and writer. An archivable is written as
// its type GUID and its (value name, value) pairs; the "new" binary form writes strings as indexes into
// a shared data storage that the project saves beside its objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Objects
{
    public interface ISharedDataStorage
    {
        void Load(Stream stringTableStream, Stream schemaTableStream);
        void Save(Stream stringTableStream, Stream schemaTableStream);
    }

    public interface ISharedDataStorage2 : ISharedDataStorage
    {
        void GetStatistics(out int nStringTableEntryCount, out int nStringTableCharsCount, out int nStringTableEntryCountUnused, out int nStringTableCharCountUnused, out int nSchemaTableItemCount, out int nSchemaTableItemCountUnused, out bool bTablesCompacted);
        void CompactTables();
    }

    public interface IArchiveReader
    {
        bool ThrowIfTypeIsMissing { get; set; }
        void Initialize(Stream stream);
        void Initialize(string stPath);
        object Load();
        void Fill(object obj);
        ISharedDataStorage CreateSharedDataStorage();
    }

    public interface IArchiveReader2 : IArchiveReader
    {
        object Load(ISharedDataStorage sharedDataStorage);
        void Fill(object obj, ISharedDataStorage sharedDataStorage);
    }

    public interface IArchiveReader3 : IArchiveReader2
    {
        object Load(IArchiveReporter reporter);
        object Load(ISharedDataStorage sharedDataStorage, IArchiveReporter reporter);
    }

    public interface IArchiveWriter
    {
        void Initialize(Stream stream, Encoding encoding);
        void Initialize(string stPath, Encoding encoding);
        void Save(object obj);
    }

    public interface IArchiveWriter2 : IArchiveWriter
    {
        void Save(object obj, ISharedDataStorage sharedDataStorage);
        void Save(object obj, Profile profile, IArchiveReporter reporter);
        void Save(object obj, ISharedDataStorage sharedDataStorage, Profile profile, IArchiveReporter reporter);
    }

    /// <summary>The string table shared by the objects of one project (the schema table lists the type GUIDs met).</summary>
    class SharedDataStorage : ISharedDataStorage2
    {
        internal readonly List<string> Strings = new List<string>();
        readonly Dictionary<string, int> _indexes = new Dictionary<string, int>();
        internal readonly List<Guid> Types = new List<Guid>();

        internal int Index(string st)
        {
            if (!_indexes.TryGetValue(st, out int n))
            {
                _indexes[st] = n = Strings.Count;
                Strings.Add(st);
            }
            return n;
        }

        internal void AddType(Guid typeGuid)
        {
            if (!Types.Contains(typeGuid)) Types.Add(typeGuid);
        }

        public void Load(Stream stringTableStream, Stream schemaTableStream)
        {
            Strings.Clear(); _indexes.Clear(); Types.Clear();
            var r = new BinaryReader(stringTableStream, Encoding.UTF8);
            for (int i = 0, n = r.ReadInt32(); i < n; i++) Index(r.ReadString());
            var s = new BinaryReader(schemaTableStream);
            for (int i = 0, n = s.ReadInt32(); i < n; i++) Types.Add(new Guid(s.ReadBytes(16)));
        }

        public void Save(Stream stringTableStream, Stream schemaTableStream)
        {
            var w = new BinaryWriter(stringTableStream, Encoding.UTF8);
            w.Write(Strings.Count);
            Strings.ForEach(w.Write);
            w.Flush();
            var s = new BinaryWriter(schemaTableStream);
            s.Write(Types.Count);
            Types.ForEach(t => s.Write(t.ToByteArray()));
            s.Flush();
        }

        public void GetStatistics(out int nStringTableEntryCount, out int nStringTableCharsCount, out int nStringTableEntryCountUnused, out int nStringTableCharCountUnused, out int nSchemaTableItemCount, out int nSchemaTableItemCountUnused, out bool bTablesCompacted)
        {
            nStringTableEntryCount = Strings.Count;
            nStringTableCharsCount = Strings.Sum(s => s.Length);
            nStringTableEntryCountUnused = nStringTableCharCountUnused = nSchemaTableItemCountUnused = 0;
            nSchemaTableItemCount = Types.Count;
            bTablesCompacted = false;
        }

        public void CompactTables()
        {
        }
    }

    enum Tag : byte { Null, Bool, Int, Long, String, Guid, Double, Bytes, DateTime, Version, Array, Archivable, Byte, Short }

    [TypeGuid("{09F6E846-4A4C-42b7-A18A-FC6B591081D8}")]
    public class BinaryArchiveWriter : IArchiveWriter2
    {
        Stream _stream;
        bool _bOwnsStream;
        SharedDataStorage _sds;
        BinaryWriter _w;

        public void Initialize(Stream stream, Encoding encoding) { _stream = stream; }

        public void Initialize(string stPath, Encoding encoding) { _stream = File.Create(stPath); _bOwnsStream = true; }

        public void Save(object obj) => Save(obj, null, null, null);
        public void Save(object obj, ISharedDataStorage sharedDataStorage) => Save(obj, sharedDataStorage, null, null);
        public void Save(object obj, Profile profile, IArchiveReporter reporter) => Save(obj, null, profile, reporter);

        public void Save(object obj, ISharedDataStorage sharedDataStorage, Profile profile, IArchiveReporter reporter)
        {
            _sds = sharedDataStorage as SharedDataStorage;
            _w = new BinaryWriter(_stream, Encoding.UTF8, true);
            try
            {
                _w.Write(_sds != null);
                Write(obj, reporter);
                _w.Flush();
            }
            finally
            {
                _w.Dispose();
                if (_bOwnsStream) _stream.Dispose();
            }
        }

        void WriteString(string st)
        {
            if (_sds != null) _w.Write(_sds.Index(st)); else _w.Write(st);
        }

        void Write(object value, IArchiveReporter reporter)
        {
            switch (value)
            {
                case null: _w.Write((byte)Tag.Null); break;
                case bool b: _w.Write((byte)Tag.Bool); _w.Write(b); break;
                case byte n: _w.Write((byte)Tag.Byte); _w.Write(n); break;
                case short n: _w.Write((byte)Tag.Short); _w.Write(n); break;
                case int n: _w.Write((byte)Tag.Int); _w.Write(n); break;
                case Enum e: _w.Write((byte)Tag.Long); _w.Write(Convert.ToInt64(e)); break;
                case long n: _w.Write((byte)Tag.Long); _w.Write(n); break;
                case uint n: _w.Write((byte)Tag.Long); _w.Write((long)n); break;
                case double d: _w.Write((byte)Tag.Double); _w.Write(d); break;
                case string s: _w.Write((byte)Tag.String); WriteString(s); break;
                case Guid g: _w.Write((byte)Tag.Guid); _w.Write(g.ToByteArray()); break;
                case DateTime dt: _w.Write((byte)Tag.DateTime); _w.Write(dt.ToBinary()); break;
                case Version v: _w.Write((byte)Tag.Version); WriteString(v.ToString()); break;
                case byte[] bytes: _w.Write((byte)Tag.Bytes); _w.Write(bytes.Length); _w.Write(bytes); break;
                case Array array:
                    _w.Write((byte)Tag.Array);
                    _w.Write((byte)ElementTag(array.GetType().GetElementType()));
                    _w.Write(array.Length);
                    foreach (var item in array) Write(item, reporter);
                    break;
                case System.Collections.IDictionary dict:
                    // collections saved as non-generic: a dictionary as an array of key/value pairs, a list as an array
                    Write(dict.Keys.Cast<object>().Select(k => (object)new[] { k, dict[k] }).ToArray(), reporter);
                    break;
                case System.Collections.IList list:
                    Write(list.Cast<object>().ToArray(), reporter);
                    break;
                case IArchivable archivable:
                    var typeGuid = TypeGuidAttribute.FromObject(archivable)?.Guid ?? throw new TypeNotSerializableException(Guid.Empty);
                    _sds?.AddType(typeGuid);
                    _w.Write((byte)Tag.Archivable);
                    _w.Write(typeGuid.ToByteArray());
                    var names = archivable.GetSerializableValueNames();
                    _w.Write(names.Length);
                    foreach (var stName in names)
                    {
                        WriteString(stName);
                        Write(archivable is IArchivable2 a2 ? a2.GetSerializableValue(stName, null, reporter) : archivable.GetSerializableValue(stName), reporter);
                    }
                    break;
                default:
                    throw new TypeNotSerializableException(TypeGuidAttribute.FromObject(value)?.Guid ?? Guid.Empty);
            }
        }

        static Tag ElementTag(Type t) =>
            t == typeof(bool) ? Tag.Bool : t == typeof(int) ? Tag.Int : t == typeof(long) ? Tag.Long : t == typeof(string) ? Tag.String :
            t == typeof(Guid) ? Tag.Guid : t == typeof(double) ? Tag.Double : Tag.Null;
    }

    [TypeGuid("{FC219EFA-AD09-425e-9F61-DD7D291245D0}")]
    public class BinaryArchiveReader : IArchiveReader3
    {
        Stream _stream;
        BinaryReader _r;
        SharedDataStorage _sds;

        public bool ThrowIfTypeIsMissing { get; set; } = true;

        public void Initialize(Stream stream) { _stream = stream; }

        public void Initialize(string stPath) { _stream = new MemoryStream(File.ReadAllBytes(stPath)); }

        public ISharedDataStorage CreateSharedDataStorage() => new SharedDataStorage();

        public object Load() => Load(null, null);
        public object Load(IArchiveReporter reporter) => Load(null, reporter);
        public object Load(ISharedDataStorage sharedDataStorage) => Load(sharedDataStorage, null);
        public void Fill(object obj) => Fill(obj, null);

        public object Load(ISharedDataStorage sharedDataStorage, IArchiveReporter reporter)
        {
            Begin(sharedDataStorage);
            using (_r) return Read(null);
        }

        /// <summary>Reads the archived values into an existing object of the archived type.</summary>
        public void Fill(object obj, ISharedDataStorage sharedDataStorage)
        {
            Begin(sharedDataStorage);
            using (_r)
            {
                if ((Tag)_r.ReadByte() != Tag.Archivable) throw new InvalidDataException("No archived object.");
                Read(null, (IArchivable)obj);
            }
        }

        void Begin(ISharedDataStorage sharedDataStorage)
        {
            _r = new BinaryReader(_stream, Encoding.UTF8, true);
            bool bShared = _r.ReadBoolean();
            _sds = sharedDataStorage as SharedDataStorage;
            if (bShared && _sds == null) throw new InvalidDataException("The archive needs its shared data storage.");
        }

        string ReadString() => _sds != null ? _sds.Strings[_r.ReadInt32()] : _r.ReadString();

        object Read(Tag? known)
        {
            var tag = known ?? (Tag)_r.ReadByte();
            switch (tag)
            {
                case Tag.Null: return null;
                case Tag.Bool: return _r.ReadBoolean();
                case Tag.Byte: return _r.ReadByte();
                case Tag.Short: return _r.ReadInt16();
                case Tag.Int: return _r.ReadInt32();
                case Tag.Long: return _r.ReadInt64();
                case Tag.Double: return _r.ReadDouble();
                case Tag.String: return ReadString();
                case Tag.Guid: return new Guid(_r.ReadBytes(16));
                case Tag.DateTime: return DateTime.FromBinary(_r.ReadInt64());
                case Tag.Version: return new Version(ReadString());
                case Tag.Bytes: return _r.ReadBytes(_r.ReadInt32());
                case Tag.Array:
                    var elementType = ElementType((Tag)_r.ReadByte());
                    var array = Array.CreateInstance(elementType, _r.ReadInt32());
                    for (int i = 0; i < array.Length; i++) array.SetValue(Read(null), i);
                    return array;
                case Tag.Archivable: return Read(null, null);
                default: throw new InvalidDataException($"Unknown archive tag {tag}.");
            }
        }

        object Read(Tag? unused, IArchivable target)
        {
            var typeGuid = new Guid(_r.ReadBytes(16));
            if (target == null)
            {
                var type = ComponentManager.Singleton.GetType(typeGuid);
                if (type == null && ThrowIfTypeIsMissing) throw new TypeLoadException($"Unknown type {typeGuid}.");
                target = type == null ? null : (IArchivable)Activator.CreateInstance(type, true);
            }
            for (int i = 0, n = _r.ReadInt32(); i < n; i++)
            {
                var stName = ReadString();
                var value = Read(null);
                target?.SetSerializableValue(stName, value);
            }
            target?.AfterDeserialize();
            return target;
        }

        static Type ElementType(Tag tag) =>
            tag == Tag.Bool ? typeof(bool) : tag == Tag.Int ? typeof(int) : tag == Tag.Long ? typeof(long) : tag == Tag.String ? typeof(string) :
            tag == Tag.Guid ? typeof(Guid) : tag == Tag.Double ? typeof(double) : typeof(object);
    }
}
