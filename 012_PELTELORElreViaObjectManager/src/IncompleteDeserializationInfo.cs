using System;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// Each factory fills only one kind of status; the others stay null or false.
	/// </summary>
	class IncompleteDeserializationInfo : IIncompleteDeserializationInfo
	{
		// Incomplete deserialization status:
		// 1. Warning: final result is useable
		// 2. Cancellation: final result is not usable
		// 3. Unknown object: Deserialized as unknown object, i.e. user data may still exist (e.g. EA Object's preview image.)
		public string Cancellation { get; private set; }
		public Type Type { get; private set; }
		public bool UnknownObject { get; private set; }
		public string UnknownSerializableValueName { get; private set; }
		public string Warning { get; private set; }

		private IncompleteDeserializationInfo()
		{
		}

		/// <summary>
		/// Records the type and the serializable value name that could not be read; nothing else is
		/// set.
		/// </summary>
		internal static IncompleteDeserializationInfo DataSkipped(Type type, string serializableValueName)
		{
			return new IncompleteDeserializationInfo { Type = type, UnknownSerializableValueName = serializableValueName };
		}

		internal static IncompleteDeserializationInfo Warn(string message)
		{
			return new IncompleteDeserializationInfo { Warning = message };
		}

		internal static IncompleteDeserializationInfo Cancel(string message)
		{
			return new IncompleteDeserializationInfo { Cancellation = message };
		}

		/// <summary>
		/// Marks that the data was read back as an unknown object.
		/// </summary>
		internal static IncompleteDeserializationInfo Unknown()
		{
			return new IncompleteDeserializationInfo { UnknownObject = true };
		}
	}
}
