/*
 * Base class for exporting one project object as PLCopen XML. Subclasses write their element in
 * Export and reuse the helpers here for children, data types, variables, interfaces, bodies,
 * values and documentation, mapping textual type names onto PLCopen type elements with regular
 * expressions. Vendor data goes into "data" blocks inside one "addData" element per owner.
 * StartData opens addData on first use and sets the caller's flag, each helper closes only its own
 * data block, and the code that holds the flag closes addData. Signatures come from the
 * pre-compile set, or failing that from parsing a DUT's own declaration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using ELREVIA.PLCopenXMLCommon;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DUTObject;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.VarDeclObject;

namespace PELTELOR.ElreVia.PLCopenXML
{
	/// <summary>
	/// One project object to export: writes signatures, variables, types and values in PLCopen syntax and the
	/// vendor data in "addData" blocks, which the callers open once and flag in bPPXAddDataWritten.
	/// </summary>
	internal abstract class AbstractPLCopenXMLExportObject : IPLCopenXMLExportObject
	{
		/// <summary>
		/// Key of the build property, read by IsExcludedFromBuild and passed to the component
		/// manager by APEnvironment.CreateBuildProperty.
		/// </summary>
		internal static readonly Guid GUID_BUILDPROPERTY = new Guid("{5DEA5E4B-7E9C-4A28-9C9D-7A4C4E0B31E5}");
		internal static readonly Guid GUID_SIL2NONSAFEPRG_PROPERTY = new Guid("{0C2D8E27-3B6A-4F19-A1E8-6F5D0B7C9A42}");
		/// <summary>
		/// Group 1 is the text up to the first closing bracket and group 2 is the base type, so
		/// "ARRAY [1..10, 0..3] OF INT" gives "1..10, 0..3" and "INT". A nested "ARRAY[1..2] OF
		/// ARRAY[0..1] OF BOOL" leaves the inner array in group 2, where the recursion handles it.
		/// </summary>
		static readonly Regex s_array = new Regex(@"^ARRAY\s*\[(.*?)\]\s*OF\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		static readonly Regex s_pointer = new Regex(@"^POINTER\s+TO\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		/// <summary>
		/// Matches STRING or WSTRING with an optional length in round or square brackets, so
		/// "STRING(80)" gives "STRING" and "80".
		/// </summary>
		static readonly Regex s_string = new Regex(@"^(W?STRING)\s*(?:[\(\[]\s*(\d+)\s*[\)\]])?$", RegexOptions.IgnoreCase);
		/// <summary>
		/// Matches the elementary type keywords as whole names, ignoring case; any other name falls
		/// through to a derived type.
		/// </summary>
		static readonly Regex s_elementary = new Regex(@"^(BOOL|BYTE|WORD|DWORD|LWORD|SINT|INT|DINT|LINT|USINT|UINT|UDINT|ULINT|REAL|LREAL|TIME|DATE|DT|TOD|DATE_AND_TIME|TIME_OF_DAY)$", RegexOptions.IgnoreCase);

		protected AbstractPLCopenXMLExportObject(IPLCopenXMLExportObject parent, int nProjectHandle, Guid objectGuid)
		{
			Parent = parent;
			ProjectHandle = nProjectHandle;
			ObjectGuid = objectGuid;
			// The name is read once from the object's stub at construction and is not refreshed
			// afterwards.
			Name = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, objectGuid).Name;
		}

		public IPLCopenXMLExportObject Parent { get; }
		public string Name { get; }
		protected int ProjectHandle { get; }
		protected Guid ObjectGuid { get; }
		public abstract IPLCopenXMLExportObject[] Children { get; }
		public abstract PLCopenXMLObjectType Type { get; }
		public abstract bool RequiresParentObject { get; }
		/// <summary>
		/// Writes this object's element; ExportChildren and ExportChildrenEx call it on each child.
		/// </summary>
		internal abstract void Export(XmlWriter writer, IPLCopenXMLExportSettings settings, IPLCopenXMLExportReporter reporter);

		/// <summary>The pre-compiled signature of the object, or null.</summary>
		protected ISignature FindSignature(Guid objectGuid)
			=> APEnvironment.LMServiceProvider.PreCompileService.GetPreCompileSet(objectGuid)?.GetSignature(objectGuid) ?? CreateSignature(APEnvironment.ObjectMgr.GetObjectToRead(ProjectHandle, objectGuid));

		/// <summary>
		/// Returns false when the object has no property under that key, or when that property is
		/// not an IBuildProperty.
		/// </summary>
		protected static bool IsExcludedFromBuild(IMetaObject mo) => (mo.GetProperty(GUID_BUILDPROPERTY) as IBuildProperty)?.ExcludeFromBuild ?? false;

		/// <summary>A signature read by the language model from the object's own declaration (for objects the pre-compile leaves out); null for none.</summary>
		protected static ISignature CreateSignature(IMetaObject mo)
		{
			// Only a DUT object whose interface is a textual declaration yields text; any other
			// object gives a null signature.
			string stDeclaration = ((mo.Object as IDUTObject)?.Interface as ITextVarDeclObject)?.TextDocument;
			if (stDeclaration == null)
				return null;
			// Also null when the parser does not implement IParser4.
			return (APEnvironment.LanguageModelMgr.CreateParser(APEnvironment.LanguageModelMgr.CreateScanner(stDeclaration, false, false, false, false)) as IParser4)?.ParseDataType();
		}

		/// <summary>The export objects of the object's children.</summary>
		protected IPLCopenXMLExportObject[] CreateChildObjects(int nProjectHandle, Guid objectGuid)
			=> APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, objectGuid).SubObjectGuids
				.Select(g => PLCopenXMLExporter.CreateExportObject(this, nProjectHandle, g)).Where(o => o != null).ToArray();

		/// <summary>
		/// Writes all children of one type inside a single wrapper element named stElementName.
		/// </summary>
		protected void ExportChildren(XmlWriter writer, string stElementName, PLCopenXMLObjectType type, IPLCopenXMLExportSettings settings, IPLCopenXMLExportReporter reporter)
		{
			// A null Children counts as empty. The cast throws for a child of that type that does
			// not derive from this class.
			var children = (Children ?? new IPLCopenXMLExportObject[0]).Where(c => c.Type == type).Cast<AbstractPLCopenXMLExportObject>().ToList();
			// The wrapper is written only when at least one child has that type, so no empty
			// wrapper appears.
			if (children.Count == 0)
				return;
			writer.WriteStartElement(stElementName);
			foreach (var child in children)
				child.Export(writer, settings, reporter);
			writer.WriteEndElement();
		}

		/// <summary>The children of that type, each in its own vendor "data" block named stDataName.</summary>
		protected void ExportChildrenEx(XmlWriter writer, string stDataName, PLCopenXMLObjectType type, IPLCopenXMLExportSettings settings, IPLCopenXMLExportReporter reporter, ref bool bPPXAddDataWritten)
		{
			// Unlike ExportChildren there is no wrapper: each child gets its own data block. The
			// first StartData call opens addData, which the caller must close.
			foreach (var child in (Children ?? new IPLCopenXMLExportObject[0]).Where(c => c.Type == type).Cast<AbstractPLCopenXMLExportObject>())
			{
				StartData(writer, stDataName, "implementation", ref bPPXAddDataWritten);
				child.Export(writer, settings, reporter);
				// Closes only this child's data block; addData stays open for the next block.
				writer.WriteEndElement();
			}
		}

		/// <summary>The type the signature declares: a struct of its variables, or the alias/enum type of its single declaration.</summary>
		protected void ExportPPXDataType(XmlWriter writer, string stElementName, int nProjectHandle, Guid objectGuid, ISignature signature, IPLCopenXMLExportReporter reporter, out IExpression initialValue, out IList<KeyValuePair<string, string>> enumInfo)
		{
			// Both outputs stay null unless the alias or enum branch below sets them.
			initialValue = null;
			enumInfo = null;
			writer.WriteStartElement(stElementName);
			IVariable[] all = signature.All;
			// Alias and enum signatures write their own type. Any other signature becomes a struct
			// of its variables.
			if (signature is IDataTypeSignature dts && (dts.Kind == DataTypeKind.Alias || dts.Kind == DataTypeKind.Enum))
			{
				IVariable single = all.FirstOrDefault();
				if (dts.Kind == DataTypeKind.Enum)
				{
					writer.WriteStartElement("enum");
					writer.WriteStartElement("values");
					// enumInfo collects a name and comment pair only for values that have a
					// comment; a value RED commented "stop" adds (RED, stop).
					enumInfo = new List<KeyValuePair<string, string>>();
					foreach (IVariable v in all)
					{
						writer.WriteStartElement("value");
						writer.WriteAttributeString("name", v.OrgName);
						if (v.Initial != null)
							writer.WriteAttributeString("value", v.Initial.ToString());
						writer.WriteEndElement();
						if (!string.IsNullOrEmpty(v.Comment))
							enumInfo.Add(new KeyValuePair<string, string>(v.OrgName, v.Comment));
					}
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
				else if (single != null)
				{
					// An alias writes the type of its first variable and hands that variable's
					// initial value back to the caller. With no variable, the element stays empty.
					WritePPXType(writer, single.Type?.ToString() ?? string.Empty);
					initialValue = single.Initial;
				}
			}
			else
			{
				writer.WriteStartElement("struct");
				// Variables whose names contain a double underscore are left out of the struct, as
				// in ExportInterface.
				ExportVariableElements(writer, all.Where(v => !v.OrgName.Contains("__")));
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		protected static void ExportPPXValue(XmlWriter writer, string stElementName, IExpression value)
		{
			writer.WriteStartElement(stElementName);
			writer.WriteStartElement("simpleValue");
			// value must not be null; the expression's text is written unchanged as the simple
			// value.
			writer.WriteAttributeString("value", value.ToString());
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		protected static void ExportVariables(XmlWriter writer, int nProjectHandle, Guid objectGuid, LList<IVariable> variables, IPLCopenXMLExportReporter reporter)
			=> ExportVariableElements(writer, variables);

		/// <summary>
		/// Each variable element holds, in this order, the name, the type, an optional initial
		/// value, optional attributes in their own addData, and optional documentation.
		/// </summary>
		static void ExportVariableElements(XmlWriter writer, IEnumerable<IVariable> variables)
		{
			foreach (IVariable v in variables)
			{
				writer.WriteStartElement("variable");
				writer.WriteAttributeString("name", v.OrgName);
				writer.WriteStartElement("type");
				// A variable without a type passes an empty string, which WritePPXType turns into
				// a derived type with an empty name.
				WritePPXType(writer, v.Type?.ToString() ?? string.Empty);
				writer.WriteEndElement();
				if (v.Initial != null)
					ExportPPXValue(writer, "initialValue", v.Initial);
				if (v.Attributes != null && v.Attributes.Length > 0)
				{
					// A fresh false flag makes WriteAttributes open a new addData inside this
					// variable, separate from any addData of the enclosing object.
					bool bAddData = false;
					WriteAttributes(writer, v.Attributes, v.GetAttributeValue, ref bAddData);
					// Closes that addData, because WriteAttributes closes only its own data block.
					writer.WriteEndElement();
				}
				if (!string.IsNullOrEmpty(v.Comment))
					ExportDocumentation(writer, v.Comment);
				writer.WriteEndElement();
			}
		}

		/// <summary>A type as PLCopen type element: elementary, string, array, pointer or derived.</summary>
		static void WritePPXType(XmlWriter writer, string stType)
		{
			// Order matters: array and pointer are tried first, so their base types, such as the
			// STRING(10) in "POINTER TO STRING(10)", reach the string and elementary checks
			// through recursion.
			stType = stType.Trim();
			Match m;
			if ((m = s_array.Match(stType)).Success)
			{
				writer.WriteStartElement("array");
				foreach (string dim in m.Groups[1].Value.Split(','))
				{
					// A dimension without ".." uses the same text for both bounds, so "1..10"
					// gives 1 and 10, and "5" gives 5 and 5.
					string[] bounds = dim.Split(new[] { ".." }, StringSplitOptions.None);
					writer.WriteStartElement("dimension");
					writer.WriteAttributeString("lower", bounds[0].Trim());
					writer.WriteAttributeString("upper", bounds.Length > 1 ? bounds[1].Trim() : bounds[0].Trim());
					writer.WriteEndElement();
				}
				writer.WriteStartElement("baseType");
				WritePPXType(writer, m.Groups[2].Value);
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			else if ((m = s_pointer.Match(stType)).Success)
			{
				writer.WriteStartElement("pointer");
				writer.WriteStartElement("baseType");
				WritePPXType(writer, m.Groups[1].Value);
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			else if ((m = s_string.Match(stType)).Success)
			{
				// The element is named "string" or "wstring" in lowercase, and the length
				// attribute is written only when a length was given.
				writer.WriteStartElement(m.Groups[1].Value.ToLowerInvariant());
				if (m.Groups[2].Success)
					writer.WriteAttributeString("length", m.Groups[2].Value);
				writer.WriteEndElement();
			}
			else if (s_elementary.IsMatch(stType))
			{
				// The keyword is uppercased, so "int" becomes an INT element.
				writer.WriteElementString(stType.ToUpperInvariant(), string.Empty);
			}
			else
			{
				// Every other name, including an empty one, becomes a derived type that carries
				// the name as written.
				writer.WriteStartElement("derived");
				writer.WriteAttributeString("name", stType);
				writer.WriteEndElement();
			}
		}

		/// <summary>The "interface" element: the signature's variables, each section by its kind.</summary>
		protected void ExportInterface(XmlWriter writer, int nProjectHandle, Guid objectGuid, IEmbeddedObject iface, ISignature signature, string stName, IPLCopenXMLExportSettings settings, IPLCopenXMLExportReporter reporter)
		{
			writer.WriteStartElement("interface");
			// Names with a double underscore are skipped, and all others go into a single
			// localVars section. That section is left out when nothing remains, so the interface
			// element may be empty.
			var variables = signature.All.Where(v => !v.OrgName.Contains("__")).ToList();
			if (variables.Count > 0)
			{
				writer.WriteStartElement("localVars");
				ExportVariableElements(writer, variables);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>The "body" element with the structured text of the implementation.</summary>
		protected static void ExportBody(XmlWriter writer, int nProjectHandle, Guid objectGuid, IImplementationObject implementation, IPLCopenXMLExportReporter reporter)
		{
			writer.WriteStartElement("body");
			writer.WriteStartElement("ST");
			writer.WriteStartElement("xhtml", "http://www.w3.org/1999/xhtml");
			// The implementation text is written as escaped character data inside an XHTML
			// element.
			writer.WriteString(implementation.TextDocument);
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		protected static void ExportAttributes(XmlWriter writer, ISignature signature, ref bool bPPXAddDataWritten)
		{
			// Only a signature that implements ISignature2 and has at least one attribute produces
			// a data block.
			if (signature is ISignature2 s2 && s2.Attributes.Length > 0)
				WriteAttributes(writer, s2.Attributes, s2.GetAttributeValue, ref bPPXAddDataWritten);
		}

		/// <summary>
		/// For callers already inside their own data block, this writes the Attributes element
		/// directly, without addData.
		/// </summary>
		protected static void ExportAttributesNoAddData(XmlWriter writer, ISignature signature)
		{
			if (!(signature is ISignature2 s2) || s2.Attributes.Length == 0)
				return;
			writer.WriteStartElement("Attributes");
			WriteAttributeElements(writer, s2.Attributes, s2.GetAttributeValue);
			writer.WriteEndElement();
		}

		/// <summary>
		/// Writes a data block named with the attributes suffix that holds one Attributes element,
		/// then closes both. addData is left open for whichever code owns the flag.
		/// </summary>
		static void WriteAttributes(XmlWriter writer, string[] attributes, Func<string, string> valueOf, ref bool bPPXAddDataWritten)
		{
			StartData(writer, TextObjectHelper.PPX_NAMESPACE + "/attributes", "implementation", ref bPPXAddDataWritten);
			writer.WriteStartElement("Attributes");
			WriteAttributeElements(writer, attributes, valueOf);
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		static void WriteAttributeElements(XmlWriter writer, string[] attributes, Func<string, string> valueOf)
		{
			foreach (string stAttribute in attributes)
			{
				writer.WriteStartElement("Attribute");
				writer.WriteAttributeString("Name", stAttribute);
				// An attribute without a value is written with an empty Value.
				writer.WriteAttributeString("Value", valueOf(stAttribute) ?? string.Empty);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// With a null property nothing is written and the flag is left unchanged.
		/// </summary>
		protected static void ExportBuildProperty(XmlWriter writer, IBuildProperty buildProperty, ref bool bPPXAddDataWritten)
		{
			if (buildProperty == null)
				return;
			StartData(writer, TextObjectHelper.PPX_NAMESPACE + "/buildproperties", "implementation", ref bPPXAddDataWritten);
			WriteBuildProperties(writer, buildProperty);
			writer.WriteEndElement();
		}

		/// <summary>
		/// Overload for callers already inside a data block; it writes BuildProperties directly.
		/// </summary>
		protected static void ExportBuildProperty(XmlWriter writer, IBuildProperty buildProperty)
		{
			if (buildProperty != null)
				WriteBuildProperties(writer, buildProperty);
		}

		static void WriteBuildProperties(XmlWriter writer, IBuildProperty bp)
		{
			writer.WriteStartElement("BuildProperties");
			writer.WriteElementString("ExcludeFromBuild", XmlConvert.ToString(bp.ExcludeFromBuild));
			writer.WriteElementString("External", XmlConvert.ToString(bp.External));
			writer.WriteElementString("EnableSystemCall", XmlConvert.ToString(bp.EnableSystemCall));
			writer.WriteElementString("LinkAlways", XmlConvert.ToString(bp.LinkAlways));
			writer.WriteElementString("CompilerDefines", bp.CompilerDefines ?? string.Empty);
			writer.WriteEndElement();
		}

		/// <summary>Marks a POU as non-safe program of a SIL2 project when it carries that property.</summary>
		protected static void ExportSIL2NonSafePRGObjectProperty(XmlWriter writer, IBuildProperty buildProperty, IObjectProperty sil2NonSafePRGProperty, ref bool bPPXAddDataWritten)
		{
			if (sil2NonSafePRGProperty == null)
				return;
			// handleUnknown is "discard" here, for object ids and for customer data, and
			// "implementation" for attributes, build properties and plain-text interfaces.
			StartData(writer, TextObjectHelper.PPX_NAMESPACE + "/sil2nonsafeprg", "discard", ref bPPXAddDataWritten);
			writer.WriteElementString("SIL2NonSafePRG", XmlConvert.ToString(true));
			writer.WriteEndElement();
		}

		protected static void ExportInterfaceAsPlainText(XmlWriter writer, IEmbeddedObject iface, ref bool bPPXAddDataWritten)
		{
			StartData(writer, TextObjectHelper.PPX_NAMESPACE + "/interfaceasplaintext", "implementation", ref bPPXAddDataWritten);
			ExportInterfaceAsPlainText(writer, iface);
			writer.WriteEndElement();
		}

		protected static void ExportInterfaceAsPlainText(XmlWriter writer, IEmbeddedObject iface)
		{
			writer.WriteStartElement("InterfaceAsPlainText");
			writer.WriteStartElement("xhtml", "http://www.w3.org/1999/xhtml");
			// An interface that is not a textual declaration gives an empty text.
			writer.WriteString((iface as ITextVarDeclObject)?.TextDocument ?? string.Empty);
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		protected static void ExportObjectId(XmlWriter writer, Guid objectGuid, ref bool bPPXAddDataWritten)
		{
			StartData(writer, TextObjectHelper.PPX_NAMESPACE + "/objectid", "discard", ref bPPXAddDataWritten);
			writer.WriteElementString("ObjectId", objectGuid.ToString());
			writer.WriteEndElement();
		}

		protected static void ExportCustomerAddData(XmlWriter writer, ref bool bPPXAddDataWritten, IObject obj, PLCopenXMLObjectType type, IPLCopenXMLExportReporter reporter)
		{
			// Each provider that reports data for this object and type gets its own data block
			// under the provider's name. The provider writes the block's content, and this loop
			// closes the block.
			foreach (IPLCopenXMLCustomerDataProvider provider in APEnvironment.CustomerDataProviders)
			{
				if (!provider.HasData(obj, type))
					continue;
				StartData(writer, provider.DataName, "discard", ref bPPXAddDataWritten);
				provider.Export(writer, obj, type);
				writer.WriteEndElement();
			}
		}

		protected static void ExportDocumentation(XmlWriter writer, string stDocumentation)
		{
			writer.WriteStartElement("documentation");
			writer.WriteStartElement("xhtml", "http://www.w3.org/1999/xhtml");
			writer.WriteString(stDocumentation);
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		/// <summary>Opens "addData" if not yet open and a "data" block in it.</summary>
		static void StartData(XmlWriter writer, string stName, string stHandleUnknown, ref bool bPPXAddDataWritten)
		{
			// The flag is shared by ref across all helpers of one owner element, so only the first
			// call opens addData. Each caller closes the data element it started, and the owner
			// closes addData when the flag is set.
			if (!bPPXAddDataWritten)
			{
				writer.WriteStartElement("addData");
				bPPXAddDataWritten = true;
			}
			writer.WriteStartElement("data");
			writer.WriteAttributeString("name", stName);
			writer.WriteAttributeString("handleUnknown", stHandleUnknown);
		}
	}
}
