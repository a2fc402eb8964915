/*
 * Defines the stored data and helper routines of persistent variable lists. Each list's entries
 * are PersVariable records, kept per list object GUID in PersistentVariableTable.
 * CRCCalculation.BuildCRC gives a checksum of a type's text, and it refuses pointer and reference
 * types by filling in an UnsupportedTypeMessage. Common checks names and parent/child relations,
 * using the parent test in VarPersistentObjectFactory, and reads the PLC device's target settings
 * through LocalTargetSettings. RefactoringHelper passes refactorings on to the embedded objects
 * that support them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.TargetSettings;
using PELTELOR.ElreVia.Refactoring;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.GVLObject
{
	/// <summary>
	/// Each numbered interface extends the one before it, so an object implementing
	/// IPersistentGVLObject3 is also an IPersistentGVLObject2, an IPersistentGVLObject and an
	/// IGVLObject.
	/// </summary>
	public interface IGVLObject : IObject { }
	public interface IGVLObject2 : IGVLObject { }
	public interface IPersistentGVLObject : IGVLObject { }
	public interface IPersistentGVLObject2 : IPersistentGVLObject { void CleanList(); }
	public interface IPersistentGVLObject3 : IPersistentGVLObject2 { bool CheckIfListIsChanged(); }
	public interface IHasNetVarProperties { INetVarProperties NetVarProperties { get; set; } INetVarProperties CreateNetVarProperties(); }

	/// <summary>One entry of a persistent variable list as stored in the project: the declaration and its memory layout.</summary>
	[TypeGuid("{5B8D1F36-2C4A-4E97-8A03-6F1C9E7B2D54}")]
	public class PersVariable : GenericObject2
	{
		/// <summary>
		/// Each field is serialized under the string tag in its DefaultSerialization attribute, so
		/// the stored value is identified by that tag and not by the field name.
		/// </summary>
		[DefaultSerialization("Name")] [DefaultDuplication(DuplicationMethod.Copy)] public string Name = string.Empty;
		[DefaultSerialization("Type")] [DefaultDuplication(DuplicationMethod.Copy)] public string Type = string.Empty;
		[DefaultSerialization("Initial")] [DefaultDuplication(DuplicationMethod.Copy)] public string Initial = string.Empty;
		[DefaultSerialization("Address")] [DefaultDuplication(DuplicationMethod.Copy)] public string Address = string.Empty;
		[DefaultSerialization("Comment")] [DefaultDuplication(DuplicationMethod.Copy)] public string Comment = string.Empty;
		[DefaultSerialization("Attributes")] [DefaultDuplication(DuplicationMethod.Copy)] public string[] Attributes = new string[0];
		[DefaultSerialization("AttributesValue")] [DefaultDuplication(DuplicationMethod.Clone)] public LList<string> AttributesValue = new LList<string>();
		[DefaultSerialization("SourcePosition")] [DefaultDuplication(DuplicationMethod.Copy)] public string SourcePosition = string.Empty;
		[DefaultSerialization("SourcePositionOffset")] [DefaultDuplication(DuplicationMethod.Copy)] public long SourcePositionOffset;
		[DefaultSerialization("TypeUserdef")] [DefaultDuplication(DuplicationMethod.Copy)] public string TypeUserdef = string.Empty;
		[DefaultSerialization("TypeSize")] [DefaultDuplication(DuplicationMethod.Copy)] public int TypeSize;
		[DefaultSerialization("TypeCRC")] [DefaultDuplication(DuplicationMethod.Copy)] public uint TypeCRC;
		[DefaultSerialization("CompiledTypeSize")] [DefaultDuplication(DuplicationMethod.Copy)] public int CompiledTypeSize;
		[DefaultSerialization("GapBefore")] [DefaultDuplication(DuplicationMethod.Copy)] public int GapBefore;
		[DefaultSerialization("DummyVar")] [DefaultDuplication(DuplicationMethod.Copy)] public bool DummyVar;
	}

	/// <summary>The persistent variable lists of a project by object GUID (the auxiliary entry "PersistentVarLists").</summary>
	[TypeGuid("{A2E6C9D1-7F3B-4A58-9C14-3B8E0D6F1A97}")]
	public class PersistentVariableTable : GenericObject2
	{
		/// <summary>
		/// Has no initializer, so it stays null until it is assigned; each key is a list object's
		/// GUID and maps to that list's entries.
		/// </summary>
		[DefaultSerialization("PersistentVariables")] [DefaultDuplication(DuplicationMethod.Clone)] public LDictionary<Guid, LList<PersVariable>> PersistentVariables;
	}

	/// <summary>
	/// The task start and end slot GUIDs are stored and serialized in the private fields; the
	/// public properties only forward reads and writes to them.
	/// </summary>
	[TypeGuid("{E7C3A5B9-1D4F-4862-B0A7-9F2C6E8D4B13}")]
	public class NetVarProperties : GenericObject2, INetVarProperties
	{
		[DefaultSerialization("guidTaskStartSlot")] [DefaultDuplication(DuplicationMethod.Copy)] private Guid _guidTaskStartSlot;
		[DefaultSerialization("guidTaskEndSlot")] [DefaultDuplication(DuplicationMethod.Copy)] private Guid _guidTaskEndSlot;
		public Guid guidTaskStartSlot { get => _guidTaskStartSlot; set => _guidTaskStartSlot = value; }
		public Guid guidTaskEndSlot { get => _guidTaskEndSlot; set => _guidTaskEndSlot = value; }
	}

	/// <summary>A type that persistent variables cannot have (kind: e.g. "POINTER"), found in the variable or in a type it uses.</summary>
	public class UnsupportedTypeMessage
	{
		/// <summary>
		/// All four values are fixed at construction. BuildCRC passes a null signature and Error
		/// severity when it refuses a variable's own type.
		/// </summary>
		public UnsupportedTypeMessage(string stKind, IVariable variable, ISignature signature, Severity severity) { Kind = stKind; Variable = variable; Signature = signature; Severity = severity; }
		public string Kind { get; }
		public IVariable Variable { get; }
		public ISignature Signature { get; }
		public Severity Severity { get; }
	}

	/// <summary>Ids unique within one object.</summary>
	public class LocalUniqueIdGenerator : DefaultUniqueIdGenerator, IUniqueIdGenerator
	{
		/// <summary>
		/// Starts at zero, so the first GetNext returns 1 and then 2, 3 and so on; every new
		/// generator starts again at 1.
		/// </summary>
		private long _nLastId;
		public long GetNext() => ++_nLastId;
	}

	/// <summary>The type checksum of persistent variables: a CRC over the type text; pointers and references are not allowed.</summary>
	internal static class CRCCalculation
	{
		/// <summary>
		/// Returns false with typeCRC 0 and message set when the type, or any array base it wraps,
		/// is a pointer or a reference. Otherwise it returns true with a CRC-32 of the type's text
		/// and leaves message unchanged. typeCRCCache is both read and written.
		/// </summary>
		internal static bool BuildCRC(IVariable variable, IType type, IPreCompileContext4 precom, out uint typeCRC, ref UnsupportedTypeMessage message, LDictionary<string, uint> typeCRCCache)
		{
			typeCRC = 0;
			// Follows nested array bases only, so ARRAY OF POINTER is refused, but this loop does
			// not look at the members of a user-defined type.
			for (var t = type; t != null; t = (t as IArrayType)?.Base)
				if (t.Class == TypeClass.Pointer || t.Class == TypeClass.Reference)
				{
					// Kind is the enum name in upper case, e.g. TypeClass.Pointer gives "POINTER".
					message = new UnsupportedTypeMessage(t.Class.ToString().ToUpperInvariant(), variable, null, Severity.Error);
					return false;
				}
			// Every whitespace character is removed and the text is upper-cased, so "array [1..2]
			// of int" and "ARRAY[1..2]OF INT" share one key and one checksum; a null type is
			// hashed as empty text.
			var stType = Regex.Replace(type?.ToString() ?? string.Empty, @"\s", "").ToUpperInvariant();
			if (!typeCRCCache.TryGetValue(stType, out typeCRC))
			{
				// Reflected CRC-32 with polynomial 0xEDB88320, an all-ones start value and a final
				// inversion, fed one char per step; for ASCII text the result equals the usual
				// CRC-32 of the bytes.
				uint crc = 0xFFFFFFFF;
				foreach (var c in stType)
				{
					crc ^= c;
					// (uint)-(int)(crc & 1) is all ones when the low bit is 1 and zero otherwise,
					// so the polynomial is XORed in only after a 1 bit is shifted out, without a
					// branch.
					for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
				}
				// The inverted value goes both into the cache and into the out parameter; a cache
				// hit skips the whole computation.
				typeCRCCache[stType] = typeCRC = ~crc;
			}
			return true;
		}
	}

	internal static class Common
	{
		private static readonly Regex s_identifier = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$");

		/// <summary>
		/// Accepts an ASCII letter or underscore followed by letters, digits or underscores, and
		/// rejects any double underscore: "_a1" passes, while "a__b", "1a" and null fail.
		/// </summary>
		internal static bool CheckIdentifier(string stName) => stName != null && s_identifier.IsMatch(stName) && !stName.Contains("__");

		/// <summary>A persistent variable list holds its implicit objects only.</summary>
		internal static bool AcceptsChildObject(Type childObjectType) => false;

		/// <summary>
		/// Counts problems: 1 when the parent is not an application, plus one for each child, since
		/// a list accepts no children; the result is 0 only for an application parent with no
		/// children, and a null array counts as no children.
		/// </summary>
		internal static int CheckRelationships(IObject parentObject, IObject[] childObjects) =>
			(VarPersistentObjectFactory.CheckAcceptsParentObject(parentObject) ? 0 : 1) + (childObjects?.Length ?? 0);

		/// <summary>The target settings of the PLC device above the application; null without a device or settings.</summary>
		internal static LocalTargetSettings GetTargetSettings(int nProjectHandle, Guid applicationGuid)
		{
			// Each step gives null when the one before it did: no device manager, no PLC device,
			// an object that is not an IDeviceObject, no target settings manager, or no settings
			// for that identification.
			var device = APEnvironment.DeviceMgr?.GetPlcDevice(nProjectHandle, applicationGuid);
			var ident = device == null ? null : (APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, device.ObjectGuid).Object as IDeviceObject)?.DeviceIdentification;
			var settings = ident == null ? null : APEnvironment.TargetSettingsMgr?.Settings.GetTargetSettingsById(ident);
			// The wrapper is built without a path; the caller passes the path to GetBoolValue.
			return settings == null ? null : new LocalTargetSettings(null, settings);
		}
	}

	/// <summary>The target settings of a device, read by path ("section\\setting"); the paths the list reads are named here.</summary>
	internal class LocalTargetSettings
	{
		/// <summary>
		/// Holds no settings, so GetBoolValue on this instance always returns bDefault; its Path is
		/// the value to pass to an instance that wraps a device's settings.
		/// </summary>
		internal static readonly LocalTargetSettings ExtendedPersistentVariables = new LocalTargetSettings("memory-layout\\extended-persistent-variables", null);
		private readonly ITargetSettingsSet _settings;
		internal LocalTargetSettings(string stPath, ITargetSettingsSet settings) { Path = stPath; _settings = settings; }
		internal string Path { get; }

		/// <summary>The device's value of the setting at that path; bDefault where the device does not set it.</summary>
		internal bool GetBoolValue(string stPath, bool bDefault)
		{
			// For "memory-layout\\extended-persistent-variables", the first part names the
			// section, the last part names the setting, and any parts in between walk subsections.
			var names = stPath.Split('\\');
			var section = _settings?.Sections?[names[0]];
			for (int i = 1; i < names.Length - 1 && section != null; i++)
				section = section.SubSections?[names[i]];
			// A missing section, subsection or setting leaves value null, and the method then
			// returns bDefault.
			var value = section?.Settings?.Cast<ITargetSetting>().FirstOrDefault(s => s.Name == names[names.Length - 1])?.DefaultValue;
			// The setting's DefaultValue is converted with the invariant culture; text must read
			// "True" or "False" in any letter case, or Convert throws FormatException.
			return value == null ? bDefault : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>Where a persistent variable list may be added: below an application only.</summary>
	internal static class VarPersistentObjectFactory
	{
		/// <summary>
		/// Only an object implementing IApplicationObject qualifies, and null fails the is test.
		/// </summary>
		internal static bool CheckAcceptsParentObject(IObject parentObject) => parentObject is ApplicationObject.IApplicationObject;
	}

	/// <summary>Refactorings of a list are those of its embedded declaration.</summary>
	internal static class RefactoringHelper
	{
		/// <summary>
		/// True when at least one embedded object that supports refactoring accepts the operation
		/// type; false for an empty array.
		/// </summary>
		internal static bool CheckRefactoringSupportForEmbeddedObjects(Type operation, IEmbeddedObject[] embeddedObjects) =>
			embeddedObjects.OfType<ISupportRefactoring>().Any(o => o.Supports(operation));

		internal static bool PerformRefactoringForEmbeddedObjects(RefactoringExecutionPerformerEventArgs refactoringEvent, ICrossRefCollection crossReferences, IEmbeddedObject[] embeddedObjects)
		{
			bool bChanged = false;
			foreach (var o in embeddedObjects.OfType<ISupportRefactoring>())
				bChanged |= o.Perform(refactoringEvent, crossReferences);
			return bChanged;
		}
	}
}
