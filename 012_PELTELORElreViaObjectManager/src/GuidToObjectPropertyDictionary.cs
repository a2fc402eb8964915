/*
 * Stores custom properties in a Hashtable keyed by property type GUID. For archiving, it exposes
 * the table as a Keys array and a parallel Values array. On reading, Keys arrives first and is
 * held in _keys until Values comes; then the pairs are put back by position. AfterDeserialize
 * drops the held array.
 */
using System;
using System.Collections;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// The custom properties of a meta object by their type GUID. It is archived as the two arrays of
	/// keys and values; cloning clones every property.
	/// </summary>
	[TypeGuid("{2C8B5E91-0F4D-4A6E-B3C7-8D9E1F2A3B45}")]
	internal class GuidToObjectPropertyDictionary : IArchivable, ICloneable, IEnumerable
	{
		private Hashtable _table = new Hashtable();

		public IObjectProperty this[Guid propertyTypeGuid]
		{
			// A missing key, or a stored value that is not an IObjectProperty, reads as null. The
			// setter adds or overwrites.
			get { return _table[propertyTypeGuid] as IObjectProperty; }
			set { _table[propertyTypeGuid] = value; }
		}

		public int Count
		{
			get { return _table.Count; }
		}

		public void Add(Guid propertyTypeGuid, IObjectProperty property)
		{
			// Unlike the indexer, Add throws when the GUID is already present.
			_table.Add(propertyTypeGuid, property);
		}

		public void Remove(Guid propertyTypeGuid)
		{
			_table.Remove(propertyTypeGuid);
		}

		public void Clear()
		{
			_table.Clear();
		}

		public IEnumerator GetEnumerator()
		{
			return _table.GetEnumerator();
		}

		public object Clone()
		{
			GuidToObjectPropertyDictionary clone = new GuidToObjectPropertyDictionary();
			foreach (DictionaryEntry entry in _table)
				clone._table[entry.Key] = entry.Value is ICloneable ? ((ICloneable)entry.Value).Clone() : entry.Value;
			return clone;
		}

		public string[] GetSerializableValueNames()
		{
			return new string[] { "Keys", "Values" };
		}

		public object GetSerializableValue(string stValueName)
		{
			if (stValueName == "Keys")
			{
				Guid[] keys = new Guid[_table.Count];
				// Keys and values are both taken by walking the same unchanged table, so index i
				// of the two arrays forms one pair.
				_table.Keys.CopyTo(keys, 0);
				return keys;
			}
			if (stValueName == "Values")
			{
				object[] values = new object[_table.Count];
				int i = 0;
				foreach (object key in _table.Keys)
					values[i++] = _table[key];
				return values;
			}
			return null;
		}

		private Guid[] _keys;

		public void SetSerializableValue(string stValueName, object value)
		{
			if (stValueName == "Keys")
				_keys = (Guid[])value;
			else if (stValueName == "Values" && _keys != null)
			{
				object[] values = (object[])value;
				for (int i = 0; i < _keys.Length; i++)
					_table[_keys[i]] = values[i];
			}
		}

		public void AfterDeserialize()
		{
			_keys = null;
		}
	}
}
