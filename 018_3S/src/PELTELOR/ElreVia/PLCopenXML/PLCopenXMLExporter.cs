/*
 * Turns project objects into a PLCopen TC6 project document and reads such a document back into
 * project objects. Export wraps each GUID in an export object chosen by the object's kind. It then
 * writes a fixed frame: file and content headers, DUT-typed objects under types/dataTypes,
 * POU-typed ones under types/pous, an empty instances/configurations, and each other object in its
 * own addData data block. Import collects import objects for dataType elements and for union and
 * Libraries elements inside named data blocks, and only then imports each one under a single
 * parent.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using ELREVIA.PLCopenXMLCommon;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DUTObject;
using PELTELOR.ElreVia.InterfaceObject;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.POUObject;
using PELTELOR.ElreVia.VarDeclObject;

namespace PELTELOR.ElreVia.PLCopenXML
{
	/// <summary>
	/// The export driver: makes the export object of each project object and writes them as a PLCopen TC6
	/// "project" document: data types and POUs under "types", unions, interfaces and libraries as vendor data.
	/// </summary>
	internal static class PLCopenXMLExporter
	{
		/// <summary>
		/// Namespace of the root project element; the importer matches by local name and does not
		/// check it.
		/// </summary>
		internal const string TC6_NAMESPACE = "http://www.plcopen.org/xml/tc6_0200";

		/// <summary>The export object for the object, or null for an object PLCopenXML does not carry.</summary>
		internal static AbstractPLCopenXMLExportObject CreateExportObject(IPLCopenXMLExportObject parent, int nProjectHandle, Guid objectGuid)
		{
			IObject obj = APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, objectGuid).Object;
			// Cases are tried top to bottom, so the union test must come before the plain DUT
			// case, which takes every remaining DUT; any other object kind gives null and Export
			// drops it.
			switch (obj)
			{
				case IDUTObject dut when IsUnion(dut):
					return new UnionPLCopenXMLExportObject(parent, nProjectHandle, objectGuid, dut);
				case IDUTObject dut:
					return new DataTypePLCopenXMLExportObject(parent, nProjectHandle, objectGuid, dut);
				case IInterfaceObject itf:
					return new InterfacePLCopenXMLExportObject(parent, nProjectHandle, objectGuid, itf);
				case IPOUObject pou:
					return new POUPLCopenXMLExportObject(parent, nProjectHandle, objectGuid, pou);
				case ILibManObject libMan:
					return new LibrariesPLCopenXMLExportObject(parent, nProjectHandle, objectGuid, libMan);
				default:
					return null;
			}
		}

		/// <summary>
		/// A declaration counts as a union when any line begins, after white space, with the whole
		/// word UNION in any case: a line "  union" matches, "UNIONS" does not, and a declaration
		/// that is not text is tested as an empty string.
		/// </summary>
		static bool IsUnion(IDUTObject dut)
			=> System.Text.RegularExpressions.Regex.IsMatch((dut.Interface as ITextVarDeclObject)?.TextDocument ?? string.Empty, @"^\s*UNION\b", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

		/// <summary>Writes the objects (with their children) to the file.</summary>
		internal static void Export(int nProjectHandle, Guid[] objectGuids, string stFileName, IPLCopenXMLExportSettings settings, IPLCopenXMLExportReporter reporter)
		{
			// Objects without an export object are dropped here; the rest keep the order of the
			// given GUIDs within each section.
			var objects = objectGuids.Select(g => CreateExportObject(null, nProjectHandle, g)).Where(o => o != null).ToList();
			// Entitizing newlines keeps line breaks in attribute values from turning into spaces
			// when the file is read back.
			using (XmlWriter writer = XmlWriter.Create(stFileName, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), NewLineHandling = NewLineHandling.Entitize }))
			{
				writer.WriteStartElement("project", TC6_NAMESPACE);
				writer.WriteStartElement("fileHeader");
				writer.WriteAttributeString("companyName", string.Empty);
				writer.WriteAttributeString("productName", "ELREVIA");
				writer.WriteAttributeString("productVersion", typeof(PLCopenXMLExporter).Assembly.GetName().Version.ToString());
				writer.WriteAttributeString("creationDateTime", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local));
				writer.WriteEndElement();
				writer.WriteStartElement("contentHeader");
				writer.WriteAttributeString("name", APEnvironment.ObjectMgr.GetWorkingFolder(nProjectHandle) ?? string.Empty);
				writer.WriteEndElement();
				// dataTypes and pous are written even when empty.
				writer.WriteStartElement("types");
				writer.WriteStartElement("dataTypes");
				foreach (var o in objects.Where(o => o.Type == PLCopenXMLObjectType.DUT))
					o.Export(writer, settings, reporter);
				writer.WriteEndElement();
				writer.WriteStartElement("pous");
				foreach (var o in objects.Where(o => o.Type == PLCopenXMLObjectType.POU))
					o.Export(writer, settings, reporter);
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteStartElement("instances");
				writer.WriteElementString("configurations", string.Empty);
				writer.WriteEndElement();
				// addData is opened just before the first object that is neither DUT nor POU, and
				// it is closed only if it was opened, so a file without such objects has no
				// addData.
				bool bAddData = false;
				foreach (var o in objects.Where(o => o.Type != PLCopenXMLObjectType.DUT && o.Type != PLCopenXMLObjectType.POU))
				{
					if (!bAddData)
					{
						writer.WriteStartElement("addData");
						bAddData = true;
					}
					writer.WriteStartElement("data");
					// The block name is the vendor namespace plus the lowercased type; for
					// example, Union gives "/union" and Libraries "/libraries", the two names Read
					// accepts.
					writer.WriteAttributeString("name", TextObjectHelper.PPX_NAMESPACE + "/" + o.Type.ToString().ToLowerInvariant());
					writer.WriteAttributeString("handleUnknown", "implementation");
					o.Export(writer, settings, reporter);
					writer.WriteEndElement();
				}
				if (bAddData)
					writer.WriteEndElement();
				writer.WriteEndElement();
			}
		}
	}

	/// <summary>
	/// The import driver: makes the import object of each data type, union and library list of a PLCopen TC6
	/// document and imports them under the parent object; the GUIDs of the created objects are returned.
	/// </summary>
	internal static class PLCopenXMLImporter
	{
		internal static Guid[] Import(int nProjectHandle, Guid parentObjectGuid, string stFileName, IPLCopenXMLImportReporter reporter)
		{
			var doc = new XmlDocument();
			// Load throws on malformed XML, so nothing is added; otherwise every element becomes
			// an import object before the first import runs.
			doc.Load(stFileName);
			var objects = doc.DocumentElement.ChildNodes.OfType<XmlElement>().SelectMany(Read).ToList();
			// All objects go under the same parent in document order; imports that return
			// Guid.Empty are left out, so the result can be shorter than the list.
			return objects.Select(o => o.Import(nProjectHandle, parentObjectGuid, reporter)).Where(g => g != Guid.Empty).ToArray();
		}

		static System.Collections.Generic.IEnumerable<AbstractPLCopenXMLImportObject> Read(XmlElement element)
		{
			// Matching by local name ignores prefixes and namespaces. The three container names
			// are searched recursively, so project/types/dataTypes/dataType yields one data type,
			// while pous, headers and data blocks with other names yield nothing.
			switch (element.LocalName)
			{
				case "types":
				case "dataTypes":
				case "addData":
					return element.ChildNodes.OfType<XmlElement>().SelectMany(Read);
				case "dataType":
					return new[] { new DataTypePLCopenXMLImportObject(null, element) };
				case "data":
					switch (element.GetAttribute("name"))
					{
						case TextObjectHelper.PPX_NAMESPACE + "/union":
							return element.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "union").Select(e => new UnionPLCopenXMLImportObject(null, e));
						case TextObjectHelper.PPX_NAMESPACE + "/libraries":
							return element.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Libraries").Select(e => new LibrariesPLCopenXMLImportObject(null, e));
					}
					break;
			}
			return Enumerable.Empty<AbstractPLCopenXMLImportObject>();
		}
	}
}
