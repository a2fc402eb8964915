// Stand-in for the IDE host framework: archivable objects, their attributes and the generic base class
// that serializes and duplicates the fields marked with [DefaultSerialization] / [DefaultDuplication].
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PELTELOR.ElreVia.Core.Objects
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class DefaultSerializationAttribute : Attribute
    {
        public DefaultSerializationAttribute(string stName) { Name = stName; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class StorageVersionAttribute : Attribute
    {
        public StorageVersionAttribute(string stVersion) { Version = new Version(stVersion); }
        public Version Version { get; }
    }

    public enum DuplicationMethod { Copy, Clone, Never, Reference }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class DefaultDuplicationAttribute : Attribute
    {
        public DefaultDuplicationAttribute(DuplicationMethod method) { Method = method; }
        public DuplicationMethod Method { get; }
    }

    public interface IArchiveVersionInfo
    {
    }

    public interface IArchiveReporter
    {
        void Warn(string stMessage);
    }

    public interface IArchivable
    {
        string[] GetSerializableValueNames();
        object GetSerializableValue(string stValueName);
        void SetSerializableValue(string stValueName, object value);
        void AfterDeserialize();
    }

    public interface IArchivable2 : IArchivable
    {
        object GetSerializableValue(string stValueName, IArchiveVersionInfo info, IArchiveReporter reporter);
    }

    public interface IArchivable6 : IArchivable2
    {
        bool IsSerializableForVersion(IArchiveVersionInfo info);
    }

    public abstract class GenericObject2 : IArchivable2, ICloneable
    {
        static readonly Dictionary<Type, MemberInfo[]> s_members = new Dictionary<Type, MemberInfo[]>();

        /// <summary>The fields and properties of the type and its bases that carry serialization or duplication attributes.</summary>
        static MemberInfo[] Members(Type type)
        {
            lock (s_members)
            {
                if (!s_members.TryGetValue(type, out var members))
                {
                    var list = new List<MemberInfo>();
                    for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                        list.AddRange(t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .Where(m => (m is FieldInfo || m is PropertyInfo p && p.CanRead && p.CanWrite) && (m.IsDefined(typeof(DefaultSerializationAttribute)) || m.IsDefined(typeof(DefaultDuplicationAttribute)))));
                    s_members[type] = members = list.ToArray();
                }
                return members;
            }
        }

        object Get(MemberInfo m) => m is FieldInfo f ? f.GetValue(this) : ((PropertyInfo)m).GetValue(this);
        void Set(MemberInfo m, object value) { if (m is FieldInfo f) f.SetValue(this, value); else ((PropertyInfo)m).SetValue(this, value); }
        static Type TypeOf(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;

        MemberInfo SerializedMember(string stValueName) =>
            Members(GetType()).FirstOrDefault(m => m.GetCustomAttribute<DefaultSerializationAttribute>()?.Name == stValueName);

        public virtual string[] GetSerializableValueNames() =>
            Members(GetType()).Select(m => m.GetCustomAttribute<DefaultSerializationAttribute>()?.Name).Where(n => n != null).ToArray();

        public object GetSerializableValue(string stValueName) => GetSerializableValue(stValueName, null, null);

        public virtual object GetSerializableValue(string stValueName, IArchiveVersionInfo info, IArchiveReporter reporter)
        {
            var member = SerializedMember(stValueName);
            return member == null ? null : Get(member);
        }

        /// <summary>Sets the member of that value name; an array or number read back is converted to the member's type. Unknown names are ignored.</summary>
        public virtual void SetSerializableValue(string stValueName, object value)
        {
            var member = SerializedMember(stValueName);
            if (member != null)
                Set(member, ConvertTo(value, TypeOf(member)));
        }

        internal static object ConvertTo(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type.IsEnum)
                return Enum.ToObject(type, value);
            if (!type.IsArray && value is Array items && typeof(System.Collections.IDictionary).IsAssignableFrom(type))
            {
                var dict = (System.Collections.IDictionary)Activator.CreateInstance(type);
                var args = type.GetGenericArguments();
                foreach (object[] pair in items)
                    dict[ConvertTo(pair[0], args[0])] = ConvertTo(pair[1], args[1]);
                return dict;
            }
            if (!type.IsArray && value is Array elements && typeof(System.Collections.IList).IsAssignableFrom(type))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (var item in elements)
                    list.Add(ConvertTo(item, type.GetGenericArguments()[0]));
                return list;
            }
            if (type.IsArray && value is Array source)
            {
                var target = Array.CreateInstance(type.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++)
                    target.SetValue(ConvertTo(source.GetValue(i), type.GetElementType()), i);
                return target;
            }
            return Convert.ChangeType(value, type);
        }

        public virtual void AfterDeserialize()
        {
        }

        public virtual void AfterClone()
        {
        }

        /// <summary>A clone of a cloneable value; a list or dictionary is copied with its elements cloned.</summary>
        static object CloneValue(object value)
        {
            if (value is ICloneable cloneable)
                return cloneable.Clone();
            if (value is System.Collections.IDictionary dict)
            {
                var copy = (System.Collections.IDictionary)Activator.CreateInstance(value.GetType());
                foreach (System.Collections.DictionaryEntry e in dict) copy[e.Key] = CloneValue(e.Value);
                return copy;
            }
            if (value is System.Collections.IList list)
            {
                var copy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(CloneValue(item));
                return copy;
            }
            return value;
        }

        /// <summary>A new instance that gets the members marked [DefaultDuplication]: cloned (Clone) or else the value itself (Copy, Reference; Never: a value that is never duplicated, e.g. a name).</summary>
        public virtual object Clone()
        {
            var clone = (GenericObject2)Activator.CreateInstance(GetType(), true);
            foreach (var member in Members(GetType()))
            {
                var dup = member.GetCustomAttribute<DefaultDuplicationAttribute>();
                if (dup == null) continue;
                var value = Get(member);
                if (dup.Method == DuplicationMethod.Clone)
                    value = CloneValue(value);
                clone.Set(member, value);
            }
            clone.AfterClone();
            return clone;
        }
    }
}
