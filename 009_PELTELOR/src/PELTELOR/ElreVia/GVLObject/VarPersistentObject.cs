/*
 * Represents a persistent global variable list and turns its declaration into the compiler's
 * language model. The typed declaration lives in an embedded IVarDeclObject. GetLanguageModel
 * parses it and passes it through GetInterface, which produces a regenerated declaration with
 * hidden header fields. It emits that together with a helper __GVL list, a __persinit
 * initialisation POU and, when variables are mapped, a __var_persistent_write POU. The stored
 * variable layout is kept by PersistentVariableManager under the object's guid, so MetaObject must
 * be set before that list or the language model is used. Compiler version checks choose the exact
 * text that is emitted.
 */
using System;
using PELTELOR.ElreVia;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.VarDeclObject;
using PELTELOR.ElreVia.Refactoring;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;

using System.Globalization;

namespace PELTELOR.ElreVia.GVLObject
{
	/// <summary>
	/// Object type for a persistent variable list. It delegates editing, search, replace and
	/// refactoring to the embedded declaration object and adds generation of the persistent layout.
	/// </summary>
	[TypeGuid("{261bd6e6-249c-4232-bb6f-84c2fbeef430}")]
	[StorageVersion("3.3.0.0")]
	public class VarPersistentObject
		: GenericObject2
		, IPersistentGVLObject3
		, IPersistentGVLObject2
		, IPersistentGVLObject
		, IGVLObject2
		, IGVLObject
		, IObject
		, ILanguageModelProvider
		, IFindReplace2
		, IFindReplace
		, ILanguageModelProviderWithDependencies
		, IGenericInterfaceExtensionProvider
		, ISupportRefactoring
		, ILanguageModelProviderBuildPropertiesControl
		, IHasNetVarProperties
	{
		#region constants

		private static readonly Guid GUID_GUIDGVL = new Guid("{32296483-2FDA-4B85-BF20-32B829E00490}");
		/// <summary>
		/// Returned by Namespace and NamespaceGuid, so every instance of this type reports the same
		/// identifier namespace.
		/// </summary>
		private static readonly Guid GUID_POUNAMESPACE = new Guid("{E5B60C93-5445-4e40-ADA9-CD9C005549B4}");
		
		// declaration template
		// ************************************
		// {0} ............ = "" or "RETAIN", depending on the "RETAIN" scope
		// MAKE SURE TO KEEP BACKSLASH-r-backslash-n WITHIN THE GLOBAL VAR DECLARATION!!!!
		private static string s_stDeclString = @"
			VAR_GLOBAL PERSISTENT {0}
			";

		private static string s_stImplVarsTemplate = @"
				{{attribute 'hide'}}
				__stApplicationName : STRING(31) := '{1}';
				{{attribute 'hide'}}
				__dwChecksum : DWORD := __CRC({0});
				{{attribute 'hide'}}
				__ulLength : DWORD := __MaxOffset({0});
				{{attribute 'hide'}}
				__bInitNew : BOOL  := FALSE;
				{{attribute 'hide'}}
				__bDummyForAlignment   : ARRAY [0..2] OF BYTE;
			";

		public static string s_stGlobalDecl =
			@"
			{implicit on}
			{attribute 'qualified_only'}
			VAR_GLOBAL CONSTANT
				{attribute 'hide'}
				{attribute 'noinit'}
				{warning disable C0228}
				__bInitNew2 : ARRAY [0..0] OF BOOL;
			END_VAR
			{implicit off}
			";

		public static string s_stGlobalDecl_3560 =
			@"
			{implicit on}
			{attribute 'qualified_only'}
			VAR_GLOBAL CONSTANT
				{attribute 'hide'}
				{attribute 'noinit'}
				{warning disable C0228}
				__bInitNew2 : ARRAY [0..0] OF BOOL := [0];
			END_VAR
			{implicit off}
			";

		/// <summary>
		/// Written into every GetInterface result as the value of the 'authentification' attribute.
		/// </summary>
		public static readonly Guid GUID_AUTHENTIFICATION = new Guid("{d433c4d1-208a-4b7a-b4ba-e3c77e67e46b}");

		#endregion constants

		#region constructors

		/// <summary>
		/// The Interface setter links the new declaration object back to this instance through
		/// OwnerObject. Reading PersistentVariableManager.Singleton makes the manager exist before
		/// any layout list is requested.
		/// </summary>
		public VarPersistentObject()
		{
			Interface = APEnvironment.CreateVarDeclObject();
			_baseGenericInterfaceExtensionProvider = APEnvironment.TryCreateGenericInterfaceExtensionProviderImpl();
			_ = PersistentVariableManager.Singleton;
		}

		#endregion constructors

		#region attributes

		/// <summary>
		/// Counter that GetDeclarationSnippet writes into a 'dummy' attribute in front of the
		/// declaration. CleanList increments it when it discards a list that has gaps or differs,
		/// so the parsed declaration text changes with each increment.
		/// </summary>
		[DefaultSerialization("dymmattributecount")]
		[StorageVersion("3.4.4.30-3.4.999.999;3.5.1.0")]
		[StorageDefaultValue(0)]
		[DefaultDuplication(DuplicationMethod.Reference)]
		private int _nDummyAttributeCount;

		/// <summary>
		/// May be null. RaiseEvent, AttachToEvent and DetachFromEvent then throw
		/// NotSupportedException.
		/// </summary>
		private IGenericInterfaceExtensionProvider _baseGenericInterfaceExtensionProvider;
		/// <summary>
		/// Holds a layout read from storage until MetaObject is assigned, because the manager's
		/// list can only be looked up once the object guid is known.
		/// </summary>
		private LList<PersVariable> _persvariableTemp;
		/// <summary>
		/// When true, GetLanguageModel hands MyPersistents and ExtendedPersistent() to
		/// GetInterface. Otherwise it uses the plain path with no stored layout.
		/// </summary>
		private bool _bDoInternalList;
		/// <summary>
		/// Handed out through UniqueIdGenerator.
		/// </summary>
		private LocalUniqueIdGenerator _idGen = new LocalUniqueIdGenerator();

		/// <summary>
		/// The getter always returns null. The setter only stores a non-empty array, copied into
		/// _persvariableTemp. A null or zero-length value leaves any pending list untouched.
		/// </summary>
		[DefaultSerialization("persvarlist")]
		[StorageVersion("3.4.4.20")]
		[DefaultDuplication(DuplicationMethod.Reference)]
		[StorageDefaultValue(null)]
		private PersVariable[] ListToSerialize { get => null;
			set {
				if (value != null && value.Length != 0)
				{
					_persvariableTemp = new LList<PersVariable>();
					_persvariableTemp.AddRange(value);
				}
			} 
		}

		/// <summary>
		/// The setter dereferences the value, so it must not be null.
		/// </summary>
		[DefaultSerialization("Interface")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Reference)]
		public IVarDeclObject Interface
		{
			get { return _interface; }
			set
			{
				_interface = value;
				_interface.OwnerObject = this;
			}
		}

		private IVarDeclObject _interface;

		// global ID for automatically generated ST code of this object
		// this identifier is used for semantic check error handling
		[DefaultSerialization("guidinit")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Reference)]
		private Guid _guidInitFunction = Guid.NewGuid();
		/// <summary>
		/// Id of the __var_persistent_write POU. When no variable is mapped, GetLanguageModel
		/// removes the language model registered under this id instead of emitting one.
		/// </summary>
		[DefaultSerialization("guidcyclic")]
		[StorageVersion("3.3.1.0")]
		[DefaultDuplication(DuplicationMethod.Reference)]
		private Guid _guidCyclicFunction = Guid.NewGuid();

		/// <summary>
		/// The setter stores the value with an 'as' cast, so any INetVarProperties that is not a
		/// NetVarProperties is stored as null.
		/// </summary>
		[DefaultSerialization("NetVarProperties")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Reference)]
		public INetVarProperties NetVarProperties { 
			get { return _netVarProperties; }
			set { _netVarProperties = value as NetVarProperties; }
		}
		private NetVarProperties _netVarProperties;

		/// <summary>
		/// Returns a new instance with fresh task start and end slot guids. It does not assign the
		/// instance to NetVarProperties.
		/// </summary>
		public INetVarProperties CreateNetVarProperties()
		{
			INetVarProperties res = new NetVarProperties();
			res.guidTaskStartSlot = Guid.NewGuid();
			res.guidTaskEndSlot   = Guid.NewGuid();
			return res;
		}
#endregion attributes

		#region IObject and IVarDeclObject

		public IVarDeclObject VarDeclObject
		{
			get { return Interface; }
		}

		#endregion

		#region IObject Member

		public bool CanRename
		{
			get { return true; }
		}

		/// <summary>
		/// Get the namespace of identifiers defined by this object.
		/// (Only one object can define identifiers in a given namespace.)
		/// </summary>
		/// <returns>the namespace</returns>
		public Guid Namespace
		{
			get { return NamespaceGuid; }
		}

		// this is also needed for the Exchange command
		public static Guid NamespaceGuid
		{
			get
			{
				return GUID_POUNAMESPACE;
			}
		}

		/// <summary>
		/// Reads the guid from the TypeGuid attribute on this class through reflection, so it
		/// always matches the attribute value.
		/// </summary>
		public static Guid TypeGuid
		{
			get { return ((TypeGuidAttribute)(typeof(VarPersistentObject).GetCustomAttributes(typeof(TypeGuidAttribute), false))[0]).Guid; }
		}

		#endregion

		#region IEmbeddedObject Member

		/// <summary>
		/// Both position helpers forward to the embedded declaration object and return null when
		/// there is none.
		/// </summary>
		public string GetPositionText(long nPosition)
		{
			if (_interface == null)
			{
				return null;
			}
			return _interface.GetPositionText(nPosition);
		}

		public string GetContentString(ref long nPosition, ref int nLength, bool bWord)
		{
			if (_interface == null)
			{
				return null;
			}
			return _interface.GetContentString(ref nPosition, ref nLength, bWord);
		}

		#endregion

		#region IGVLObject Member

		private IMetaObject _metaObject;
		/// <summary>
		/// Assigning a non-null meta object while a loaded layout is pending moves that layout into
		/// the manager's list for the object's guid and drops the pending copy, so the transfer
		/// happens once.
		/// </summary>
		public IMetaObject MetaObject
		{
			get { return _metaObject; }
			set
			{
				_metaObject = value;
				if (_persvariableTemp != null && _metaObject != null)
				{
					MyPersistents.AddRange(_persvariableTemp);
					_persvariableTemp = null;
				}
			}
		}

		/// <summary>
		/// Uses the shared identifier check from Common.
		/// </summary>
		public bool CheckName(string stName)
		{
			return Common.CheckIdentifier(stName);
		}

		public void HandleRenamed()
		{
		}

		/// <summary>
		/// Requires MetaObject to be set. Returns the parent guid only when the parent stub exists
		/// and its type implements IApplicationObject. A parent of another type, or no parent,
		/// yields an empty array.
		/// </summary>
		public Guid[] ObjectsToUpdate
		{
			get
			{
				if (_metaObject.ParentObjectGuid != Guid.Empty)
				{
					IMetaObjectStub stub = APEnvironment.ObjectMgr.GetMetaObjectStub(_metaObject.ProjectHandle, _metaObject.ParentObjectGuid);
					if ((stub != null) && 
						stub.ObjectGuid != Guid.Empty &&
						typeof(IApplicationObject).IsAssignableFrom(stub.ObjectType))
					{
						return new Guid[1] { _metaObject.ParentObjectGuid };
					}
					return new Guid[0];
				}
				return new Guid[0];
			}
		}
		#endregion
		#region signature generation

		/// <summary>
		/// True when either version check passes. The static version helpers below are read again
		/// on every call and are not cached.
		/// </summary>
		public static bool CompilerVersionGreater33140 {
			get {
				return
					APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 3, 1, 40) ||
					APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 0, 0);
			}
		}

		public static bool CompilerVersionGreater34000 {
			get {
				return
					APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 0, 0);
			}
		}
		public static bool CompilerVersionGreater33210 {
			get {
				return
					APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 3, 2, 10);
			}
		}
		public static bool CompilerVersionGreater3310 {
			get {
				return
					APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 3, 1, 0);
			}
		}

		/// <summary>
		/// Builds the text handed to the compiler for this list. stBuild first receives the list
		/// attributes, optional checksum overrides, the authentification and init attributes, and a
		/// VAR_GLOBAL PERSISTENT block holding the hidden header fields. For old compilers or
		/// signatures with errors, the raw declaration is appended and sign is returned as signout.
		/// Otherwise a second block is rebuilt variable by variable into builder, from sign in
		/// plain mode or from varsSorted in extended mode. That block alone is parsed into signout
		/// and then appended.
		/// </summary>
		public string GetInterface(ISignature2 sign, string stInterface, string stName, string stApplicationName, out ISignature2 signout, LList<PersVariable> varsSorted, bool bExtendedPersistent)
		{
			// general mechanism: use dummy type if you dunno anything about the current variable
			//               also specify an attribute to indicate that this is dummy entry!

			string stRetain = string.Empty;
			// Only the first variable's Retain flag decides the RETAIN keyword for the whole list.
			// An empty signature never gets RETAIN.
			if (sign.All.Length > 0 && sign.All[0].GetFlag(VarFlag.Retain))
			{
				stRetain = "RETAIN";
			}

			// With stRetain "RETAIN" this yields a line break, "VAR_GLOBAL PERSISTENT RETAIN" and
			// another line break. The same string opens both the header block and the regenerated
			// block.
			string stDeclVarString = string.Format(s_stDeclString, stRetain);

			StringBuilder stBuild = new StringBuilder();

			// Each flag is true when the active compiler version is at least the version written
			// in its name. They are read once per call.
			bool bCompilerVersionGreater34180 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 1, 80);
			bool bCompilerVersionGreater34200 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 2, 0);
			bool bCompilerVersionGreater34400 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 4, 0);
			bool bCompilerVersionGreater34430 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 4, 30);
			bool bCompilerVersionGreater34500 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 5, 0);
			bool bCompilerVersionGreater34520 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 5, 20);
			bool bCompilerVersionGreater34560 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 5, 60);
			bool bCompilerVersionGreater345110 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 5, 110);
			bool bCompilerVersionGreater35000 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 0, 0);
			bool bCompilerVersionGreater35100 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 1, 0);
			bool bCompilerVersionGreater35200 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 2, 0);
			bool bCompilerVersionGreater35340 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 3, 40);
			bool bCompilerVersionGreater35400 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 4, 0);
			bool bCompilerVersionGreater35500 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 5, 0);
			bool bCompilerVersionGreater35640 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 6, 40);
			bool bCompilerVersionGreater35700 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 7, 0);
			bool bCompilerVersionGreater35730 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 7, 30);
			bool bCompilerVersionGreater35900 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 9, 0);
			bool bCompilerVersionGreater351000 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 10, 0);
			bool bCompilerVersionGreater3510100 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 10, 100);
			bool bCompilerVersionGreater351100 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 11, 0);
			bool bCompilerVersionGreater351220 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 12, 20);

			string stAttributeFormat = "attribute '{0}'";
			string stAttributeValueFormat = "attribute '{0}' := '{1}'";

			bool bPersistentRetainMismatch = bCompilerVersionGreater34430 && (!bCompilerVersionGreater35000 || bCompilerVersionGreater35100);
			bool bPersistentRetainLocationstring = bCompilerVersionGreater34500 && (!bCompilerVersionGreater35000 || bCompilerVersionGreater35200);
			bool bPersistRetainGapStatSize = bCompilerVersionGreater34520 && (!bCompilerVersionGreater35000 || bCompilerVersionGreater35100);
			bool bPersistNotRetainDataTypeAlignment = bCompilerVersionGreater34560 && (!bCompilerVersionGreater35000 || bCompilerVersionGreater35340);

			bool bCompilerVersionGreater35350 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 3, 50);
			bool bCompilerVersionGreater34561 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 5, 61);
			bool bCompilerVersionGreater34570 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 5, 70);

			bool bPersistNotRetainDataTypeLength = bCompilerVersionGreater34561 && (!bCompilerVersionGreater35000 || bCompilerVersionGreater35400);
			bool bPersistRetainInitSequence = bCompilerVersionGreater34561 && (!bCompilerVersionGreater35000 || bCompilerVersionGreater35350);
			bool bPersistRetainSequenceChecksum = bCompilerVersionGreater34570 && (!bCompilerVersionGreater35000 || bCompilerVersionGreater35400);

			bool bHasMessages = false;

			// Only checked when the mismatch feature is on. Any message of severity Error or
			// FatalError sends the method down the fallback branch further below.
			if (bPersistentRetainMismatch)
			{
				foreach (IMessage msg in sign.Messages)
				{
					if (msg.Severity == Severity.Error || msg.Severity == Severity.FatalError)
					{
						bHasMessages = true;
					}
				}
			}

			// Attribute serializatiom
			if (bCompilerVersionGreater34400)
			{
				string[] strVarAttributesSort = sign.Attributes;
				bool bStrictSort = bCompilerVersionGreater3510100 && !bCompilerVersionGreater351100;

				if (bCompilerVersionGreater351220 || bStrictSort)
				{
					// Strict sort comparer
					LSortedList<string, string> lst = new LSortedList<string, string>();
					foreach (string item in strVarAttributesSort)
					{
						lst.Add(item, item);
					}
					lst.Keys.CopyTo(strVarAttributesSort, 0);
				}
				else if (!bCompilerVersionGreater351000)
				{
					Hashtable hashtable = new Hashtable();
					foreach (string item in strVarAttributesSort)
					{
						hashtable.Add(item, item);
					}
					hashtable.Keys.CopyTo(strVarAttributesSort, 0);
				}
				foreach (string stAttributes in strVarAttributesSort)
				{
					string stAttributeValue = sign.GetAttributeValue(stAttributes);


					if (bCompilerVersionGreater35700 && stAttributes == CompileAttributes.ATTRIBUTE_COMMENT)
					{
						stBuild.AppendLine("(*" + stAttributeValue + "*)");
					}
					else if (bCompilerVersionGreater35700 && stAttributes == CompileAttributes.ATTRIBUTE_DOCUCOMMENT)
					{
						// A multi-line value "a\r\nb" becomes "///a" followed by "///b", so every
						// line stays a documentation comment.
						string stDocuComment = stAttributeValue.Replace("\r\n", "\r\n///");
						stBuild.AppendLine("///" + stDocuComment);
					}
					else
					{

						string stAttribute = null;

						// A missing or empty value produces {attribute 'x'}, otherwise {attribute
						// 'x' := 'v'}. The same rule is repeated for per-variable attributes
						// below.
						if (string.IsNullOrEmpty(stAttributeValue))
						{
							stAttribute = string.Format(stAttributeFormat, stAttributes);
						}
						else
						{
							stAttribute = string.Format(stAttributeValueFormat, stAttributes, stAttributeValue);
						}
						stBuild.AppendLine("{" + stAttribute + "}");
					}
				}
			}

			// The recursive call runs in plain mode with no layout list, so it cannot recurse
			// again. Its text is parsed so that the checksums of the plain declaration can be
			// written as override attributes on the extended layout.
			if (bExtendedPersistent && bPersistentRetainMismatch)
			{

				string stInterface2 = GetInterface(sign, stInterface, stName, stApplicationName, out _, null, false);
				var scanner = APEnvironment.LanguageModelMgr.CreateScanner(stInterface2, false, false, true, false);
				scanner.AllowMultipleUnderlines = true;
				var varsignature = (APEnvironment.LanguageModelMgr.CreateParser(scanner) as IParser3).ParseGlobalVarlist(stName) as ISignature2;
				
				stBuild.AppendLine("{attribute 'checksum_override' := '" + (varsignature as ISignature4).Checksum.ToString(CultureInfo.InvariantCulture) + "'}");
				stBuild.AppendLine("{attribute 'checksumnoinit_override' := '" + (varsignature as ISignature4).ChecksumNoInit.ToString(CultureInfo.InvariantCulture) + "'}");

				if (bCompilerVersionGreater35340)
				{
					string stCodeChecksumPersistentOverride = string.Format("attribute 'init_related_code' := '{0}'", _guidInitFunction.ToString());
					stBuild.AppendLine("{" + stCodeChecksumPersistentOverride + "}");
				}
			}

			//Guid identifier for identification in database within PLC device.
			stBuild.AppendLine("{attribute 'authentification' := '" + GUID_AUTHENTIFICATION.ToString() + "'}");

			if (bCompilerVersionGreater35000 || (bCompilerVersionGreater34180 && !bCompilerVersionGreater34200) || (bCompilerVersionGreater345110 && !bCompilerVersionGreater35000))
			{
				stBuild.AppendLine("{attribute 'vfinitonly'}");
			}
			else
			{
				stBuild.AppendLine("{attribute 'noinit'}");
			}
			stBuild.AppendLine("{implicit on}");
			//build declaration for actual PersistentVar struct
			stBuild.AppendLine(stDeclVarString);
			// The header fields come before every user variable in the output.
			stBuild.AppendLine(string.Format(s_stImplVarsTemplate, stName, stApplicationName));

			stBuild.AppendLine("{implicit off}");
			stBuild.AppendLine("END_VAR");

			// Old compilers, or a signature with errors when the mismatch feature is on, get the
			// user's declaration text unchanged after the header. The input signature is returned
			// as is, and the regenerated block is not built.
			if (!CompilerVersionGreater3310 || bHasMessages)
			{
				// we need that for old compiler version and
				// if semantic errors exist to create
				// correct global var list for pararellel compilation
				// without {allowpaths}
				stBuild.Append(stInterface);
				signout = sign;
				return stBuild.ToString();
			}
			// builder holds only the regenerated variable block. That block is what gets parsed
			// into signout, so signout never contains the header fields.
			StringBuilder builder = new StringBuilder();
			builder.AppendLine("{implicit on}");
			builder.AppendLine(stDeclVarString);
			// Numbers the placeholder variables for dotted names in output order: __m0, __m1 and
			// so on, or __mapvar0 and so on on older compilers.
			int dummyvarmapCount = 0;
			if (!bExtendedPersistent)
			{
				// Plain mode keeps the declaration order of the parsed signature.
				foreach (IVariable3 var in sign.All)
				{
					string varstring = string.Empty;
					//identifier
					builder.Append("{messageguid '" + sign.ObjectGuid + "'}");
					if (bCompilerVersionGreater34400)
					{
						foreach (string stAttributes in var.Attributes)
						{
							string stAttributeValue = var.GetAttributeValue(stAttributes);
							if (stAttributes == CompileAttributes.ATTRIBUTE_COMMENT && bCompilerVersionGreater35730)
							{
								continue;
							}

							if (bCompilerVersionGreater35200)
							{
								if (stAttributes == CompileAttributes.ATTRIBUTE_COMMENT && !bCompilerVersionGreater35640)
								{
									if (bCompilerVersionGreater35500)
									{
										builder.AppendLine("(*" + stAttributeValue + "*)");
									}
									else
									{
										builder.AppendLine("//" + stAttributeValue);
									}
									continue;
								}
								else if (stAttributes == CompileAttributes.ATTRIBUTE_DOCUCOMMENT)
								{
									builder.AppendLine("///" + stAttributeValue);
									continue;
								}
							}

							string stAttribute = null;

							if (string.IsNullOrEmpty(stAttributeValue))
							{
								stAttribute = string.Format(stAttributeFormat, stAttributes);
							}
							else
							{
								stAttribute = string.Format(stAttributeValueFormat, stAttributes, stAttributeValue);
							}
							builder.AppendLine("{" + stAttribute + "}");
						}
					}
					//source position


					if (var.Name.Contains("."))
					{
						// if complex path take variable map
						builder.AppendLine("{attribute 'hide'}");
						string strAttributeMapTo = string.Format("attribute 'map_to' := '{0}'", var.OrgName);
						builder.AppendLine("{" + strAttributeMapTo + "}");

						string dummyvarmap = null;
						if (bCompilerVersionGreater35900)
						{
							dummyvarmap = "__m" + dummyvarmapCount.ToString(CultureInfo.InvariantCulture);
							for (; var.OrgName.Length > dummyvarmap.Length; dummyvarmap = dummyvarmap + " ") { };
						}
						else
						{
							dummyvarmap = "__mapvar" + dummyvarmapCount.ToString(CultureInfo.InvariantCulture);
						}
						dummyvarmapCount++;

						if (var.Initial != null)
						{
							varstring = $"{dummyvarmap} : {var.Type} := {var.Initial};\r\n";
						}
						else
						{
							varstring = $"{dummyvarmap} : {var.Type};\r\n";
						}
					}
					else if ((CompilerVersionGreater33140))
					{
						string strAt = string.Empty;
						if (var.Address != null)
						{
							strAt = "AT " + var.Address;
						}
						string strInt = string.Empty;
						if (var.Initial != null)
						{
							strInt = ":= " + var.Initial;
						}
						varstring = $"{var.OrgName} {strAt}: {var.Type} {strInt};\r\n";
					}
					else
					{
						if (var.Initial != null)
						{
							varstring = $"{var.OrgName} : {var.Type} := {var.Initial};\r\n";
						}
						else
						{
							varstring = $"{var.OrgName} : {var.Type};\r\n";
						}
					}
					
					builder.Append("{p " + var.SourcePosition.Position + "}");

					builder.Append(' ', (int)var.SourcePosition.PositionOffset);
					builder.Append(varstring);
					if (bCompilerVersionGreater35640 && !string.IsNullOrEmpty(var.Comment))
					{
						builder.AppendLine("(*" + var.Comment + "*)");
					}
					
				}
			}
			else if (bExtendedPersistent)
			{
				// adding gaps
				dummyvarmapCount = 0;
				bool bAddAllVariables = false;

				// When no stored layout exists yet, the layout is built from the signature through
				// CopyVar and is cleared again at the end. varsSorted must not be null in this
				// mode, and the list passed in is changed for the duration of the call.
				if (varsSorted.Count == 0 && sign.All.Length > 0)
				{
					bAddAllVariables = true;
					foreach (IVariable tempvars in sign.All)
					{
						IVariable3 var = (IVariable3)tempvars;
						PersVariable pVar = new PersVariable();
						PersistentVariableManager.CopyVar(var, out pVar);
						varsSorted.Add(pVar);
					}
				}

				foreach (var var in varsSorted)
				{
					string varstring = string.Empty;
					//identifier
					builder.Append("{messageguid '" + sign.ObjectGuid + "'}");
					if (var.Name.StartsWith("Dummy__"))
					{
						builder.Append("{p -1}");
					}
					
					// Names and values are parallel arrays read by index, so the value array must
					// be at least as long as the name array.
					string[] astrAttributeKeytTemp = var.Attributes;
					var astrAttributeValueTemp = var.AttributesValue;

					if (bCompilerVersionGreater351000)
					{
						for (int i = 0; i < astrAttributeKeytTemp.Length; i++)
						{
							string stAttributes = astrAttributeKeytTemp[i];
							string stAttributeValue = astrAttributeValueTemp[i];
							if (bCompilerVersionGreater35730 && stAttributes == CompileAttributes.ATTRIBUTE_COMMENT)
							{
								continue;
							}

							if (bCompilerVersionGreater35340)
							{
								if (stAttributes == CompileAttributes.ATTRIBUTE_COMMENT)
								{
									builder.AppendLine("(*" + stAttributeValue + "*)");
									continue;
								}
								else if (stAttributes == CompileAttributes.ATTRIBUTE_DOCUCOMMENT)
								{
									builder.AppendLine("///" + stAttributeValue);
									continue;
								}
							}

							string stAttribute = null;

							if (string.IsNullOrEmpty(stAttributeValue))
							{
								stAttribute = string.Format(stAttributeFormat, stAttributes);
							}
							else
							{
								stAttribute = string.Format(stAttributeValueFormat, stAttributes, stAttributeValue);
							}
							builder.AppendLine("{" + stAttribute + "}");

						}
					}
					else
					{
						int i = 0;
						foreach (string stAttributes in astrAttributeKeytTemp)
						{
							string stAttributeValue = var.AttributesValue[i++];
							if (bCompilerVersionGreater35730 && stAttributes == CompileAttributes.ATTRIBUTE_COMMENT)
							{
								continue;
							}

							if (bCompilerVersionGreater35340)
							{
								if (stAttributes == CompileAttributes.ATTRIBUTE_COMMENT)
								{
									builder.AppendLine("(*" + stAttributeValue + "*)");
									continue;
								}
								else if (stAttributes == CompileAttributes.ATTRIBUTE_DOCUCOMMENT)
								{
									builder.AppendLine("///" + stAttributeValue);
									continue;
								}
							}

							string stAttribute = null;

							if (string.IsNullOrEmpty(stAttributeValue))
							{
								stAttribute = string.Format(stAttributeFormat, stAttributes);
							}
							else
							{
								stAttribute = string.Format(stAttributeValueFormat, stAttributes, stAttributeValue);
							}
							builder.AppendLine("{" + stAttribute + "}");
						}
					}


					if (var.Name.Contains(".") && !var.Name.Contains("Dummy__"))
					{
						builder.AppendLine("{attribute 'hide'}");

						string strAttributeMap = string.Format("attribute 'map_to' := '{0}'", var.Name);

						// Write Checksum informations
						if (bCompilerVersionGreater35700)
						{
							string strNameAttribute = string.Format("attribute 'Checksum_Name' := '{0}'", var.Name.ToUpperInvariant());
							builder.AppendLine("{" + strNameAttribute + "}");
							string strAttribute = string.Format("attribute 'Checksum_Type' := '{0}'", var.TypeCRC.ToString());
							builder.AppendLine("{" + strAttribute + "}");
						}

						builder.AppendLine("{" + strAttributeMap + "}");

						string strDummiVarmap = null;
						if (bCompilerVersionGreater35900)
						{
							strDummiVarmap = "__m" + dummyvarmapCount.ToString(CultureInfo.InvariantCulture);
							for (; var.Name.Length > strDummiVarmap.Length; strDummiVarmap = strDummiVarmap + " ") { };
						}
						else
						{
							strDummiVarmap = "__mapvar" + dummyvarmapCount.ToString(CultureInfo.InvariantCulture);
						}
						dummyvarmapCount++;
						// In the stored layout an empty string, not null, marks a missing initial
						// value or address.
						if (var.Initial != string.Empty)
						{
							varstring = $"{strDummiVarmap}: {var.Type} := {var.Initial};\r\n";
						}
						else
						{
							varstring = $"{strDummiVarmap}: {var.Type};\r\n";
						}
					}
					else
					{
						// Change Name for ST-Compiler correction
						string stVarName = var.Name;
						if (stVarName.Contains(".") && stVarName.Contains("Dummy__"))
						{
							stVarName = stVarName.Replace(".", "__");
						}
						if (stVarName.Contains("Dummy__") && bPersistentRetainMismatch)
						{
							if (stVarName.Contains("[") && stVarName.Contains("Dummy__"))
							{
								stVarName = stVarName.Replace("[", "__");
							}
							if (stVarName.Contains("]") && stVarName.Contains("Dummy__"))
							{
								stVarName = stVarName.Replace("]", "__");
							}
						}

						string strAt = string.Empty;
						if (var.Address != string.Empty)
						{
							strAt = "AT " + var.Address;
						}
						string strInt = string.Empty;
						if (var.Initial != string.Empty)
						{
							strInt = ":= " + var.Initial;
						}

						bool bDummyVar = false;
						if (var.Name.StartsWith("Dummy__"))
						{
							bDummyVar = true;

							// With the location-string feature, gaps whose TypeCRC is 0 get no
							// declaration line at all.
							if (bPersistentRetainLocationstring && var.TypeCRC == 0)
							{
								// skip this case, to reduce persistent vars
								continue;
							}

							// Gaps only reserve space, so the initial value is dropped once the
							// gap-size feature is on.
							if (bPersistRetainGapStatSize)
							{
								// set initial empty for Dummy-Gaps
								strInt = string.Empty;
							}

							builder.AppendLine("{attribute 'hide'}");

							if (bPersistentRetainMismatch)
							{
								// Write Checksum informations
								string strNameChecksum = var.Name.Substring("Dummy__".Length).ToUpperInvariant();

								if (bPersistRetainGapStatSize)
								{
									if (strNameChecksum.Contains("__"))
									{
										int nLastSeparator = strNameChecksum.LastIndexOf("__");
										strNameChecksum = strNameChecksum.Substring(0, nLastSeparator);
									}
								}

								string strNameAttribute = string.Format("attribute 'Checksum_Name' := '{0}'", strNameChecksum);
								builder.AppendLine("{" + strNameAttribute + "}");
							}

							builder.AppendLine("{attribute 'hide'}");
						}

						string stVarDatatype = var.Type;
						// With the mismatch feature, a gap of unknown size (TypeSize -1) becomes a
						// DWORD once init-sequence is on. Otherwise a gap's byte size is
						// CompiledTypeSize when positive, else TypeSize, plus GapBefore when it is
						// 0 or more. For example, TypeSize 4 with GapBefore 2 gives 6, and with
						// the alignment feature the gap is declared as "ARRAY [0..6-1] OF BYTE".
						if (bPersistentRetainMismatch)
						{
							if (var.TypeSize == -1 && bPersistRetainInitSequence && bDummyVar)
							{
								stVarDatatype = "DWORD";
							}
							else
							{
								string strAttribute = string.Format("attribute 'Checksum_Type' := '{0}'", var.TypeCRC.ToString());
								builder.AppendLine("{" + strAttribute + "}");
								int iCompiledTypeSize = var.TypeSize;
								if ((bDummyVar && bPersistNotRetainDataTypeLength))
								{
									if (var.CompiledTypeSize > 0)
									{
										iCompiledTypeSize = var.CompiledTypeSize;
									}
									if (var.GapBefore >= 0)
									{
										iCompiledTypeSize = iCompiledTypeSize + var.GapBefore;
									}
									// Writing the total back and zeroing GapBefore changes the
									// stored entry, so a later call does not add the same gap a
									// second time.
									if (bPersistRetainSequenceChecksum)
									{
										var.CompiledTypeSize = iCompiledTypeSize;
										var.GapBefore = 0;
									}
								}

								if (bDummyVar && bPersistNotRetainDataTypeAlignment)
								{
									stVarDatatype = string.Format(CultureInfo.InvariantCulture, "ARRAY [0..{0}-1] OF BYTE", iCompiledTypeSize);
								}
							}
						}
						varstring = $"{stVarName} {strAt}: {stVarDatatype} {strInt};\r\n";
					}
					// Here the source position is a plain number stored in the layout entry,
					// followed by its column offset as spaces.
					builder.Append("{p " + var.SourcePosition + "}");
					builder.Append(' ', (int)var.SourcePositionOffset);
					builder.Append(varstring);

					if (bCompilerVersionGreater35730 && !string.IsNullOrEmpty(var.Comment))
					{
						builder.AppendLine("(*" + var.Comment + "*)");
					}
					
				}

				if (bAddAllVariables)
				{
					// Clear used Hash again
					varsSorted.Clear();
				}
			}

			builder.AppendLine("END_VAR");
			

			builder.AppendLine("{implicit off}");

			// Only the regenerated block is parsed into signout. The returned string is that block
			// appended to the header text.
			string buildSignatureRed = builder.ToString();
			signout = ParseSignature(stName, buildSignatureRed);

			stBuild.Append(builder.ToString());

			return stBuild.ToString();
		}




		public static ISignature2 ParseSignature(string stName, string stInterface)
		{
			string stInterface2 = null;
			if (CompilerVersionGreater3310)
			{
				// new AllowPath alway use
				stInterface2 = "{allowpaths}" + stInterface;
			}
			else
			{
				// old backwards compatible compiler version behavior
				stInterface2 = stInterface;
			}

			bool bAddDummy = false;
			if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 2, 0))
			{
				bAddDummy = true;
			}

			var scanner = APEnvironment.LanguageModelMgr.CreateScanner(stInterface2, bAddDummy, false, true, false);
			scanner.AllowMultipleUnderlines = true;
			var signature = (APEnvironment.LanguageModelMgr.CreateParser(scanner) as IParser3).ParseGlobalVarlist(stName) as ISignature2;

			return signature;
		}

		#endregion



		/// <summary>
		/// Counts array dimensions through nested arrays. ARRAY[0..1,0..2] OF ARRAY[0..3] OF INT
		/// gives 2 + 1 + 0 = 3, and a non-array type gives 0.
		/// </summary>
		public static int GetArrayRanges(IType type)
		{
			if (type.Class != TypeClass.Array)
			{
				return 0;
			}
			IArrayType arraytype = type as IArrayType;
			return arraytype.Dimensions.Length + GetArrayRanges(arraytype.Base);
		}

		public static int GetNumberOfImplicitIndexVariables(ISignature signPersistent)
		{
			int res = 0;
			// we need always 3 index variables --> compiler error with only 2
			if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 3, 0, 10))
			{
				res = 3;
			}

			foreach (var var in signPersistent.All)
			{
				int tmp = GetArrayRanges(var.Type);
				if (res < tmp)
				{
					res = tmp;
				}
			}
			return res;
		}


		public static string GetInitialisationFunctionInterface(ISignature2 sign, string stName, bool bExtendedPersistent)
		{
			var strBld = new StringBuilder();

			strBld.AppendLine("{implicit on}");

			bool bCompilerVersionGreator34430 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 4, 30);
			bool bCompilerVersionGreator35000 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 0, 0);
			bool bCompilerVersionGreator35101 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 1, 0);

			if ((bCompilerVersionGreator34430 && !bCompilerVersionGreator35000 || bCompilerVersionGreator35101) && bExtendedPersistent)
			{
				string stPouflag = string.Format("attribute '{0}' := '{1}'", CompileAttributes.ATTRIBUTE_POU_FLAG, 32u.ToString(CultureInfo.InvariantCulture));
				strBld.AppendLine("{" + stPouflag + "}");
			}

			if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 14, 0))
			{
				string stAttribute = string.Format("attribute '{0}'", CompileAttributes.ATTRIBUTE_HIDE);
				strBld.AppendLine("{" + stAttribute + "}");
			}

			strBld.AppendLine("FUNCTION __persinit");
			strBld.AppendLine("VAR");
			strBld.AppendFormat("dwChecksumNew : DWORD := __CRC({0});\r\n", stName);
			strBld.AppendFormat("ulLengthNew : UDINT := __MaxOffset({0});\r\n", stName);
			strBld.AppendLine("ulStartOffsetToInit : UDINT := 0;");
			strBld.AppendLine("bInitRetains : BOOL := TRUE;");
			strBld.AppendLine("bInCopyCode : BOOL := FALSE;");
			if (sign != null)
			{
				// The count is recomputed before each iteration but depends only on sign, so the
				// loop runs a fixed number of times.
				for (int i = 0; i < GetNumberOfImplicitIndexVariables(sign); i++)
				{
					if (CompilerVersionGreater33210)
					{
						strBld.AppendFormat("__Index__{0} : DINT;\r\n", i);
					}
					else
					{
						strBld.AppendFormat("__Index__{0} : INT;\r\n", i);
					}
				}
			}

			strBld.AppendLine("END_VAR");

			strBld.AppendLine("{implicit off}");
			return strBld.ToString();
		}

		/// <summary>
		/// Builds the body of __persinit, or an empty string for a null signature. It returns at
		/// once when the stored checksum equals the new one. Otherwise every variable whose offset
		/// is at least ulStartOffsetToInit is re-initialised, and the new checksum, length and
		/// application name are stored.
		/// </summary>
		internal static string GetInitialisationFunctionCode(ISignature2 sign, string stName, string stApplicationName, Guid guidObject)
		{
			if (sign == null)
			{
				return string.Empty;
			}

			var strBld = new StringBuilder();
			strBld.AppendLine("{implicit on}");

			// test for retain checksum changes
			strBld.AppendFormat("IF {0}.__dwChecksum = dwChecksumNew THEN\r\n", stName);
			strBld.AppendLine("RETURN;");
			strBld.AppendLine("END_IF");

			if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 1, 0))
			{
				strBld.AppendFormat("IF {0}__GVL.__bInitNew2[0] THEN\r\n", stName);
			}
			else
			{
				strBld.AppendFormat("IF {0}.__bInitNew THEN\r\n", stName);
			}

			// With that flag set, only variables beyond the previously stored length are
			// re-initialised. If the old length is 40, a variable whose __LOCALOFFSET divided by 8
			// is 40 gets __INIT, while one at 32 keeps its value. Without the flag the start
			// offset stays 0 and every variable is re-initialised.
			strBld.AppendFormat("ulStartOffsetToInit := {0}.__ulLength;\r\n", stName);
			strBld.AppendLine("END_IF");


			// initialize any variables
			foreach (var var in sign.All)
			{
				strBld.AppendFormat("IF DINT_TO_UDINT(__LOCALOFFSET({0}.{1})/8) >= ulStartOffsetToInit THEN\r\n", stName, var.Name);
				strBld.AppendFormat("__INIT({0}.{1});\r\n", stName, var.Name);
				strBld.AppendLine("END_IF");
			}
			strBld.AppendFormat("{0}.__dwCheckSum := dwCheckSumNew;\r\n", stName);
			strBld.AppendFormat("{0}.__ulLength := ulLengthNew;\r\n", stName);
			strBld.AppendFormat("{0}.__stApplicationName := '{1}';\r\n", stName, stApplicationName);

			if (CompilerVersionGreater34000)
			{
				strBld.Append("{IF defined(pou: __var_persistent_write)}");
				strBld.Append("__var_persistent_write();");
				strBld.Append("{END_IF}");
			}

			strBld.Append("{implicit off}");
			return strBld.ToString();
		}

		internal static string GetWriteInstanceFunctionInterface(ISignature2 sign, string stName)
		{
			if (sign == null || !CompilerVersionGreater3310)
			{
				return null;
			}

			// no mapping no need to use the function
			foreach (var var in sign.All)
			{
				if (var.HasAttribute("map_to"))
				{
					StringBuilder builder = new StringBuilder();
					if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 8, 40))
					{
						var signature_flag = "{attribute 'signature_flag' := '" + 0x40000100.ToString(CultureInfo.InvariantCulture)
							+ "'}";
						builder.AppendLine(signature_flag);
						var pou_flag = "{attribute 'pou_flag' := '" + 32.ToString(CultureInfo.InvariantCulture)
							+ "'}";
						builder.AppendLine(pou_flag);
					}
					else
					{
						var signature_flag = "{attribute 'signature_flag' := '" + 0x40000000.ToString(CultureInfo.InvariantCulture)
							+ "'}";
						builder.AppendLine(signature_flag);
					}
					var startpos = "{attribute 'call_after_global_init_slot' := '" + 123.ToString(CultureInfo.InvariantCulture)
						+ "'}";
					builder.AppendLine(startpos);
					builder.AppendLine("{implicit on}");
					builder.AppendLine("FUNCTION __var_persistent_write");
					builder.AppendLine("VAR");
					builder.AppendLine("END_VAR");
					builder.AppendLine("{implicit off}");
					return builder.ToString();
				}
			}
			return null;
		}

		internal static string GetWriteInstanceFunctionCode(ISignature2 sign, Guid guidObject)
		{
			if (sign == null || !CompilerVersionGreater3310)
			{
				return string.Empty;
			}



			StringBuilder builder = new StringBuilder();
			builder.AppendLine("{implicit on}");
			foreach (var var in sign.All)
			{
				if (var.HasAttribute("map_to"))
				{
					string mapvar = var.GetAttributeValue("map_to");
					string strProperty = string.Format("IF defined (variable:{0})", mapvar);
					builder.Append("{" + strProperty + "}\r\n");

					string typecomparison = var.Name;
					if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 8, 0))
					{
						string strProperty_ = string.Format("IF hastype (variable:{0}, {1})", mapvar, var.OriginalType.ToString());

						typecomparison = sign.OrgName + "." + var.OrgName;
						builder.Append("{" + strProperty_ + "}\r\n");
					}
					builder.AppendFormat("{0} := {1};\r\n", mapvar, typecomparison);
					if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 8, 0))
					{
						builder.Append("{ELSE}\r\n");
						builder.Append("{messageguid '" + guidObject.ToString() + "'}");
						builder.Append("{p " + var.SourcePosition.Position + "}\t");
						string stWarningSrcVarOrgType = "Type of mapped variable is not equal to original type";
						builder.Append("{error '" + stWarningSrcVarOrgType + "'");
						builder.AppendFormat(", Length := {0}", mapvar.Length);
						builder.Append("}");
						builder.Append("{END_IF}\r\n");
					}
					
					builder.Append("{ELSE}\r\n");
					builder.Append("{messageguid '" + guidObject.ToString() + "'}");
					builder.Append("{p " + var.SourcePosition.Position + "}\t");
					string stWarningInstanceVarPath = string.Format(APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "WarningInstancePath"), mapvar);
					if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 4, 0) ||
						(APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 5, 70) && !APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 0, 0)))
					{
						builder.Append("{warning '" + stWarningInstanceVarPath + "'");
						builder.AppendFormat(", Length := {0}", mapvar.Length);
						builder.Append("}");
					}
					else
					{
						builder.Append("{warning '" + stWarningInstanceVarPath + "'}");
					}
					builder.Append("{END_IF}\r\n");
				}
			}
			builder.Append("{implicit off}");
			return builder.ToString();
		}

		internal bool DoInternalList
		{
			get { return _bDoInternalList; }
			set { _bDoInternalList = value; }
		}

		/// <summary>
		/// Walks every object of the project. For each persistent list it records all application
		/// ancestors up the tree. A second list under an application already recorded returns
		/// false, with a message naming that application, so one application with two lists fails.
		/// </summary>
		private bool CheckUnique(int nProjectHandle, out string message)
		{
			message = "";
			LHashSet<Guid> applicationGuids = new LHashSet<Guid>();
			foreach (Guid guidObject in APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle))
			{
				IMetaObjectStub stub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, guidObject);
				if (typeof(IPersistentGVLObject).IsAssignableFrom(stub.ObjectType))
				{
					Guid guidParent = stub.ParentObjectGuid;
					while (guidParent != Guid.Empty)
					{
						IMetaObjectStub parentStub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, guidParent);
						if (typeof(IApplicationObject).IsAssignableFrom(parentStub.ObjectType))
						{
							if (applicationGuids.Contains(guidParent))
							{
								message = string.Format(Strings.AmbiguousPersistantVarsList, parentStub.Name);
								return false;
							}
							applicationGuids.Add(guidParent);
						}
						guidParent = parentStub.ParentObjectGuid;
					}
				}
			}
			return true;
		}

		#region ILanguageModelProvider Member

		public string GetLanguageModel()
		{
			if (_metaObject == null)
			{
				throw new InvalidOperationException("This object does not belong to a meta object.");
			}

			Guid guidApplication = Guid.Empty;
			string stApplicationName = string.Empty;
			IMetaObject metaParent = null;
			// The application id and name are only filled when the parent is an application.
			// Otherwise the name stays empty and no application-id attribute is written.
			if (_metaObject.ParentObjectGuid != Guid.Empty)
			{
				metaParent = APEnvironment.ObjectMgr.GetObjectToRead(_metaObject.ProjectHandle, _metaObject.ParentObjectGuid);
				Debug.Assert(metaParent != null);
				if (metaParent.Object is IApplicationObject)
				{
					guidApplication = metaParent.ObjectGuid;
					stApplicationName = metaParent.Name;
				}
				else
				{
					Debug.Assert(false);
				}
			}

			StringWriter stringWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
			xmlWriter.WriteStartElement("language-model");
			if (guidApplication != Guid.Empty)
			{
				xmlWriter.WriteAttributeString("application-id", guidApplication.ToString());
			}
			if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 2, 1, 20))
			{
				xmlWriter.WriteAttributeString("object-id", _metaObject.ObjectGuid.ToString());
			}

			IProject project = APEnvironment.Engine.Projects.GetProjectByHandle(_metaObject.ProjectHandle);
			Debug.Assert(project != null);
			if (project.Library)
			{
				xmlWriter.WriteAttributeString("library-id", project.Id);
			}

			xmlWriter.WriteStartElement("global-interface");
			xmlWriter.WriteAttributeString("id", XmlConvert.ToString(_metaObject.ObjectGuid));
			xmlWriter.WriteAttributeString("name", _metaObject.Name);

			string stDeclaration = GetDeclarationSnippet();
			ISignature2 sign = ParseSignature(_metaObject.Name, stDeclaration);
			ISignature2 signOut = null;
			string stInterface;
			// Only with DoInternalList set is the stored layout used and extended mode decided by
			// target settings. Otherwise the plain path is used.
			if (DoInternalList)
			{
				stInterface = GetInterface(sign, stDeclaration, _metaObject.Name, stApplicationName, out signOut, MyPersistents, ExtendedPersistent());
			}
			else
			{
				stInterface = GetInterface(sign, stDeclaration, _metaObject.Name, stApplicationName, out signOut, null, false);
			}
			string stImplementation = ((ILanguageModelSnippetProvider)Interface).GetImplementationSnippet();

			StringBuilder interfaceBuilder = new StringBuilder();
			string stMessage;
			if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 6, 0) && metaParent != null && !CheckUnique(metaParent.ProjectHandle, out stMessage))
			{
				interfaceBuilder.Append(string.Format("{{error '{0}'}}", stMessage));
			}
			interfaceBuilder.Append(stInterface);

			// Sub-objects that provide implicit declarations add their snippets after the
			// generated interface, one per line.
			foreach (Guid guidSubObject in _metaObject.SubObjectGuids)
			{
				IMetaObject metaSubObject = APEnvironment.ObjectMgr.GetObjectToRead(_metaObject.ProjectHandle, guidSubObject);
				Debug.Assert(metaSubObject != null);
				IImplicitDeclarationSnippetProvider snippetProvider = metaSubObject.Object as IImplicitDeclarationSnippetProvider;
				if (snippetProvider != null)
				{
					string stSnippet = snippetProvider.GetImplicitDeclarationSnippet();
					if (stSnippet != null)
					{
						interfaceBuilder.AppendFormat("{0}\r\n", stSnippet);
					}
				}
			}

			// The interface element is omitted when nothing was generated, and the body element is
			// omitted when the declaration object returns no implementation.
			if (interfaceBuilder.Length > 0)
			{
				xmlWriter.WriteElementString("interface", interfaceBuilder.ToString());
			}
			if (stImplementation != null)
			{
				xmlWriter.WriteElementString("body", stImplementation);
			}
			xmlWriter.WriteEndElement();

			// The helper list "<name>__GVL" holds __bInitNew2, which __persinit reads on these
			// versions.
			if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 1, 0))
			{
				xmlWriter.WriteStartElement("global-interface");
				xmlWriter.WriteAttributeString("id", XmlConvert.ToString(GUID_GUIDGVL));
				xmlWriter.WriteAttributeString("name", _metaObject.Name + "__GVL");
				if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 6, 0))
				{
					xmlWriter.WriteElementString("interface", s_stGlobalDecl_3560);
				}
				else
				{
					xmlWriter.WriteElementString("interface", s_stGlobalDecl);
				}
				xmlWriter.WriteEndElement();
			}

			xmlWriter.WriteStartElement("pou");
			xmlWriter.WriteAttributeString("id", _guidInitFunction.ToString());
			xmlWriter.WriteAttributeString("name", "__persinit");
			xmlWriter.WriteAttributeString("online_change_slot", "8465");
			xmlWriter.WriteAttributeString("download_slot", "8465");
			xmlWriter.WriteElementString("interface", GetInitialisationFunctionInterface(signOut, _metaObject.Name, ExtendedPersistent()));
			xmlWriter.WriteElementString("body", GetInitialisationFunctionCode(signOut, _metaObject.Name, stApplicationName, _metaObject.ObjectGuid));
			xmlWriter.WriteEndElement();

			string stWriteInterface = GetWriteInstanceFunctionInterface(signOut, _metaObject.Name);
			// Removing the model registered under _guidCyclicFunction means a write POU generated
			// earlier does not stay in the build once no variable is mapped.
			if (stWriteInterface == null)
			{
				APEnvironment.LanguageModelMgr.RemoveLanguageModelOfObject(_metaObject.ProjectHandle, _guidCyclicFunction);
			}
			else
			{
				xmlWriter.WriteStartElement("pou");
				xmlWriter.WriteAttributeString("id", _guidCyclicFunction.ToString());
				xmlWriter.WriteAttributeString("name", "__var_persistent_write");
				xmlWriter.WriteAttributeString("slot", "32500");
				xmlWriter.WriteElementString("interface", stWriteInterface);
				xmlWriter.WriteElementString("body", GetWriteInstanceFunctionCode(signOut, _metaObject.ObjectGuid));
				xmlWriter.WriteEndElement();
			}

			xmlWriter.WriteEndElement();
			xmlWriter.Close();
			return stringWriter.ToString();
		}

		#endregion

		#region relationships and embedded objects

		public bool AcceptsChildObject(Type childObjectType)
		{
			return Common.AcceptsChildObject(childObjectType);
		}

		public bool AcceptsParentObject(IObject parentObject)
		{
			return VarPersistentObjectFactory.CheckAcceptsParentObject(parentObject);
		}

		public int CheckRelationships(IObject parentObject, IObject[] childObjects)
		{
			return Common.CheckRelationships(parentObject, childObjects);
		}

		/// <summary>
		/// The declaration object is the only embedded object.
		/// </summary>
		public IEmbeddedObject[] EmbeddedObjects
		{
			get { return new IEmbeddedObject[] { _interface }; }
		}

		public IUniqueIdGenerator UniqueIdGenerator
		{
			get { return _idGen; }
		}

		#endregion

		#region IFindReplace Member

		/// <summary>
		/// Returns null when the declaration object does not support find and replace.
		/// </summary>
		public SearchableTextBlock[] GetSearchableTextBlocks()
		{
			IFindReplace findReplace = _interface as IFindReplace;
			if (findReplace == null)
			{
				return null;
			}
			return findReplace.GetSearchableTextBlocks();
		}

		/// <summary>
		/// Uses IFindReplace2 directly when available. Otherwise it calls the declaration object's
		/// generic "GetSearchableTextBlocks" function with an Input document and reads back the
		/// format that CallFunction writes. Unknown nodes and ids or offsets that do not parse are
		/// skipped, and a missing list element becomes null. If neither path applies, the result is
		/// null.
		/// </summary>
		public SearchableTextBlock[] GetSearchableTextBlocks(long nPosition, int nLength)
		{
			SearchableTextBlock[] result = null;
			if (_interface is IFindReplace2)
			{
				result = ((IFindReplace2)_interface).GetSearchableTextBlocks(nPosition, nLength);
			}
			else if (_interface is IGenericInterfaceExtensionProvider && ((IGenericInterfaceExtensionProvider)_interface).IsFunctionAvailable("GetSearchableTextBlocks"))
			{
				IGenericInterfaceExtensionProvider provider = (IGenericInterfaceExtensionProvider)_interface;

				XmlDocument input = new XmlDocument();
				input.AppendChild(input.CreateElement("Input"));
				XmlElement positionElement = input.CreateElement("nPosition");
				input.DocumentElement.AppendChild(positionElement);
				positionElement.InnerText = nPosition.ToString();
				XmlElement lengthElement = input.CreateElement("nLength");
				input.DocumentElement.AppendChild(lengthElement);
				lengthElement.InnerText = nLength.ToString();

				XmlDocument output = provider.CallFunction("GetSearchableTextBlocks", input);
				List<SearchableTextBlock> blocks = new List<SearchableTextBlock>();
				foreach (XmlNode node in output.DocumentElement.ChildNodes)
				{
					XmlElement blockElement = node as XmlElement;
					if (blockElement == null || blockElement.Name != "SearchableTextBlock")
					{
						continue;
					}

					SearchableTextBlock block = new SearchableTextBlock();
					block.Text = blockElement["Text"] != null ? blockElement["Text"].InnerText : null;

					if (blockElement["PositionIds"] != null)
					{
						List<long> positionIds = new List<long>();
						foreach (XmlNode idNode in blockElement["PositionIds"].ChildNodes)
						{
							long nPositionId;
							if (idNode is XmlElement && idNode.Name == "PositionId" && long.TryParse(idNode.InnerText, out nPositionId))
							{
								positionIds.Add(nPositionId);
							}
						}
						block.PositionIds = positionIds.ToArray();
					}
					else
					{
						block.PositionIds = null;
					}

					if (blockElement["PositionOffsets"] != null)
					{
						List<int> positionOffsets = new List<int>();
						foreach (XmlNode offsetNode in blockElement["PositionOffsets"].ChildNodes)
						{
							int nPositionOffset;
							if (offsetNode is XmlElement && offsetNode.Name == "PositionOffset" && int.TryParse(offsetNode.InnerText, out nPositionOffset))
							{
								positionOffsets.Add(nPositionOffset);
							}
						}
						block.PositionOffsets = positionOffsets.ToArray();
					}
					else
					{
						block.PositionOffsets = null;
					}

					blocks.Add(block);
				}
				result = blocks.ToArray();
			}
			return result;
		}

		/// <summary>
		/// Does nothing when the declaration object does not support find and replace.
		/// </summary>
		public void Replace(long nPosition, int nLength, string stReplacement)
		{
			IFindReplace findReplace = _interface as IFindReplace;
			if (findReplace != null)
			{
				findReplace.Replace(nPosition, nLength, stReplacement);
			}
		}

		#endregion

		#region IGenericInterfaceExtensionProvider Member

		public void RaiseEvent(string stEvent, XmlDocument eventData)
		{
			if (_baseGenericInterfaceExtensionProvider == null)
			{
				throw new NotSupportedException();
			}
			_baseGenericInterfaceExtensionProvider.RaiseEvent(stEvent, eventData);
		}

		public void AttachToEvent(string stEvent, GenericEventDelegate callback)
		{
			if (_baseGenericInterfaceExtensionProvider == null)
			{
				throw new NotSupportedException();
			}
			_baseGenericInterfaceExtensionProvider.AttachToEvent(stEvent, callback);
		}

		public void DetachFromEvent(string stEvent, GenericEventDelegate callback)
		{
			if (_baseGenericInterfaceExtensionProvider == null)
			{
				throw new NotSupportedException();
			}
			_baseGenericInterfaceExtensionProvider.DetachFromEvent(stEvent, callback);
		}

		/// <summary>
		/// Reports only "GetSearchableTextBlocks", whether or not a base provider exists.
		/// </summary>
		public bool IsFunctionAvailable(string stFunction)
		{
			if (stFunction == null)
			{
				throw new ArgumentNullException("stFunction");
			}
			return stFunction == "GetSearchableTextBlocks";
		}

		/// <summary>
		/// For "GetSearchableTextBlocks", reads nPosition and nLength from the input and writes
		/// each block's text, position ids and offsets under Output. Any other function name
		/// returns an empty Output element. A missing or malformed number makes the parse throw.
		/// </summary>
		public XmlDocument CallFunction(string stFunction, XmlDocument functionData)
		{
			if (stFunction == null)
			{
				throw new ArgumentNullException("stFunction");
			}
			if (functionData == null)
			{
				throw new ArgumentNullException("functionData");
			}

			XmlDocument output = new XmlDocument();
			output.AppendChild(output.CreateElement("Output"));
			if (stFunction == "GetSearchableTextBlocks")
			{
				long nPosition = long.Parse(functionData.DocumentElement["nPosition"].InnerText);
				int nLength = int.Parse(functionData.DocumentElement["nLength"].InnerText);
				SearchableTextBlock[] blocks = GetSearchableTextBlocks(nPosition, nLength);
				if (blocks != null)
				{
					foreach (SearchableTextBlock block in blocks)
					{
						XmlElement blockElement = output.CreateElement("SearchableTextBlock");
						output.DocumentElement.AppendChild(blockElement);
						if (block.Text != null)
						{
							XmlElement textElement = output.CreateElement("Text");
							blockElement.AppendChild(textElement);
							textElement.InnerText = block.Text;
						}
						if (block.PositionIds != null)
						{
							XmlElement idsElement = output.CreateElement("PositionIds");
							blockElement.AppendChild(idsElement);
							foreach (long nPositionId in block.PositionIds)
							{
								XmlElement idElement = output.CreateElement("PositionId");
								idsElement.AppendChild(idElement);
								idElement.InnerText = nPositionId.ToString();
							}
						}
						if (block.PositionOffsets != null)
						{
							XmlElement offsetsElement = output.CreateElement("PositionOffsets");
							blockElement.AppendChild(offsetsElement);
							foreach (int nPositionOffset in block.PositionOffsets)
							{
								XmlElement offsetElement = output.CreateElement("PositionOffset");
								offsetsElement.AppendChild(offsetElement);
								offsetElement.InnerText = nPositionOffset.ToString();
							}
						}
					}
				}
			}
			return output;
		}

		#endregion

		#region persistent list handling

		/// <summary>
		/// Uses the same version rule as the pou_flag in GetInitialisationFunctionInterface. For
		/// extended lists the declaration is prefixed with the gap counter, so a count of 2 gives
		/// "{attribute 'dummy' := '2'}" on its own line before the snippet.
		/// </summary>
		internal string GetDeclarationSnippet()
		{
			bool bCompilerVersionGreater34430 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 4, 30);
			bool bCompilerVersionGreater35000 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 0, 0);
			bool bCompilerVersionGreater35100 = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 1, 0);
			if (((bCompilerVersionGreater34430 && !bCompilerVersionGreater35000) || bCompilerVersionGreater35100) && ExtendedPersistent())
			{
				return "{attribute 'dummy' := '" + _nDummyAttributeCount.ToString() + "'}\r\n" + ((ILanguageModelSnippetProvider)Interface).GetDeclarationSnippet();
			}
			return ((ILanguageModelSnippetProvider)Interface).GetDeclarationSnippet();
		}

		/// <summary>
		/// Without a meta object this returns a new empty list that is not stored, so changes to it
		/// are lost. Otherwise it returns the manager's list for this object's guid.
		/// </summary>
		public LList<PersVariable> MyPersistents
		{
			get
			{
				if (_metaObject == null)
				{
					return new LList<PersVariable>(0);
				}
				return PersistentVariableManager.Singleton.GetPersistentVariablesByGuid(_metaObject.ObjectGuid);
			}
		}

		public bool ShowPropertiesDialog
		{
			get { return true; }
		}

		public bool ExcludeFromBuildEnabled
		{
			get { return true; }
		}

		public bool ExternalEnabled
		{
			get { return false; }
		}

		public bool EnableSystemCallEnabled
		{
			get { return false; }
		}

		public bool LinkAlwaysEnabled
		{
			get { return true; }
		}

		public bool CompilerDefinesEnabled
		{
			get { return false; }
		}

		/// <summary>
		/// An empty stored layout counts as unchanged. Any gap entry counts as changed. Without
		/// gaps, the parsed declaration is compared by count and then by name, case-insensitively
		/// and position by position. A stored [a, b] against a declared [a, c] returns true.
		/// </summary>
		public bool CheckIfListIsChanged()
		{
			bool bHasDummies = false;
			if (MyPersistents.Count == 0)
			{
				return false;
			}
			foreach (PersVariable pVar in MyPersistents)
			{
				if (pVar.Name.StartsWith("Dummy__"))
				{
					bHasDummies = true;
					break;
				}
			}

			bool bChanged = false;
			if (!bHasDummies)
			{
				string stDeclaration = GetDeclarationSnippet();
				ISignature2 sign = ParseSignature(_metaObject.Name, stDeclaration);
				IVariable[] variables = sign.All;
				if (sign.All.Length != MyPersistents.Count)
				{
					bChanged = true;
				}
				else
				{
					for (int i = 0; i < MyPersistents.Count; i++)
					{
						IVariable variable = variables[i];
						PersVariable pVar = MyPersistents[i];
						if (!string.Equals(variable.Name, pVar.Name, StringComparison.OrdinalIgnoreCase))
						{
							bChanged = true;
							break;
						}
					}
				}
			}
			return bHasDummies || bChanged;
		}

		public void CleanList()
		{
			bool bHasDummies = false;
			if (MyPersistents.Count == 0)
			{
				return;
			}
			foreach (PersVariable pVar in MyPersistents)
			{
				if (pVar.Name.StartsWith("Dummy__"))
				{
					bHasDummies = true;
					break;
				}
			}

			bool bChanged = false;
			if (!bHasDummies)
			{
				string stDeclaration = GetDeclarationSnippet();
				ISignature2 sign = ParseSignature(_metaObject.Name, stDeclaration);
				if (sign.All.Length != MyPersistents.Count)
				{
					bChanged = true;
				}
				else
				{
					for (int i = 0; i < MyPersistents.Count; i++)
					{
						IVariable variable = sign.All[i];
						PersVariable pVar = MyPersistents[i];
						if (!string.Equals(variable.Name, pVar.Name, StringComparison.OrdinalIgnoreCase))
						{
							bChanged = true;
							break;
						}
					}
				}
			}

			if (!bHasDummies && !bChanged)
			{
				MyPersistents.Clear();
				if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 8, 0))
				{
					bool bFirstResult = false;
					bool bSecondResult = false;
					bool bFlag = false;
					LList<PersistentVariableManager.MMessage> messages = new LList<PersistentVariableManager.MMessage>();
					Guid guidParent = _metaObject.ParentObjectGuid;
					IPreCompileContext4 context = APEnvironment.LanguageModelMgr.GetPrecompileContext(guidParent) as IPreCompileContext4;
					PersistentVariableManager.Singleton.UpdatePersistentVarlist(this, _metaObject, context, out bFirstResult, out bSecondResult, bFlag, messages);
				}
				return;
			}
			MyPersistents.Clear();
			_nDummyAttributeCount++;
		}

		/// <summary>
		/// Returns 1 when no value storage service is available.
		/// </summary>
		public int SaveActualValues()
		{
			string stDeclaration = GetDeclarationSnippet();
			ISignature2 sign = ParseSignature(_metaObject.Name, stDeclaration);
			return APEnvironment.VarPersistentValueStorageOrNull?.SaveActualValues(_metaObject.ProjectHandle, _metaObject.ObjectGuid, sign) ?? 1;
		}

		/// <summary>
		/// Returns false when no value storage service is available.
		/// </summary>
		public bool RestoreValues()
		{
			return APEnvironment.VarPersistentValueStorageOrNull?.RestoreValues(_metaObject.ProjectHandle, _metaObject.ObjectGuid) ?? false;
		}

		/// <summary>
		/// Counts the gap entries and reports the count, or reports that none exist. An empty
		/// layout produces no message.
		/// </summary>
		public void ShowDummyGaps()
		{
			bool bHasDummies = false;
			int nGaps = 0;
			if (MyPersistents.Count == 0)
			{
				return;
			}
			foreach (PersVariable pVar in MyPersistents)
			{
				if (pVar.Name.StartsWith("Dummy__"))
				{
					bHasDummies = true;
					nGaps++;
				}
			}
			if (bHasDummies)
			{
				APEnvironment.MessageService.Information("Actually " + Convert.ToString(nGaps) + " gap(s) found. To save storage space run 'Clean dummy gaps' command.", "DummyVariablesFound", nGaps);
				return;
			}
			APEnvironment.MessageService.Information("Actually no dummy variables found.", "NoDummyVariablesFound");
		}

		public bool ExtendedPersistent()
		{
			bool bDefault = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 1, 0);
			if (_metaObject == null)
			{
				return false;
			}
			var targetSettings = Common.GetTargetSettings(_metaObject.ProjectHandle, _metaObject.ParentObjectGuid);
			if (targetSettings == null)
			{
				return false;
			}
			return targetSettings.GetBoolValue(LocalTargetSettings.ExtendedPersistentVariables.Path, bDefault);
		}

		#endregion

		#region ISupportRefactoring Member

		/// <summary>
		/// Refactoring support and execution are both delegated for the single embedded declaration
		/// object.
		/// </summary>
		public bool Supports(Type operation)
		{
			return GVLObject.RefactoringHelper.CheckRefactoringSupportForEmbeddedObjects(operation, new IEmbeddedObject[] { Interface });
		}

		public bool Perform(RefactoringExecutionPerformerEventArgs refactoringEvent, ICrossRefCollection crossReferences)
		{
			return GVLObject.RefactoringHelper.PerformRefactoringForEmbeddedObjects(refactoringEvent, crossReferences, new IEmbeddedObject[] { Interface });
		}

		#endregion
	}
}
