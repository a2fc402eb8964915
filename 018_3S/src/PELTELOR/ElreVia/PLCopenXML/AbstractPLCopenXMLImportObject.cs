using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ELREVIA.PLCopenXMLCommon;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.PLCopenXML
{
	/// <summary>
	/// One PLCopenXML element to import: reads the PLCopen type, value and variable syntax and the vendor
	/// "addData" blocks into structured text and adds the created object to the project.
	/// </summary>
	internal abstract class AbstractPLCopenXMLImportObject : IPLCopenXMLImportObject
	{
		protected AbstractPLCopenXMLImportObject(IPLCopenXMLImportObject parent, XmlElement rootElement)
		{
			Parent = parent;
			RootElement = rootElement;
		}

		public IPLCopenXMLImportObject Parent { get; }
		protected XmlElement RootElement { get; }
		public abstract IPLCopenXMLImportObject[] Children { get; }
		public abstract PLCopenXMLObjectType Type { get; }
		public abstract string Name { get; }
		protected abstract IObjectFactory ObjectFactory { get; }

		public abstract Guid Import(int nProjectHandle, Guid parentObjectGuid, IPLCopenXMLImportReporter reporter);

		/// <summary>The parent must accept an object of this factory's kind; null is the project root.</summary>
		public virtual bool AcceptsParentObject(IObject obj) => obj == null || !(ObjectFactory is IObjectFactory2 f2) || f2.AcceptsParentObject(obj);

		/// <summary>The declaration exported as plain text, or null when the element has none (or only an empty one when bIgnoreEmpty).</summary>
		protected static string GetInterfaceAsPlainText(XmlElement element, bool bIgnoreEmpty)
		{
			foreach (XmlElement e in TextObjectHelper.GetPPXDataElements(element, "/interfaceasplaintext"))
			{
				string st = TextObjectHelper.ReadPPXFormattedText(e);
				if (!bIgnoreEmpty || !string.IsNullOrWhiteSpace(st))
					return st;
			}
			return null;
		}

		/// <summary>The variables of element/interface-less "variable" children as declaration lines between header and footer.</summary>
		protected string ReadPPXVarListPlain(XmlElement element, string stHeader, string stFooter, out IData[] variables, IPLCopenXMLImportReporter reporter)
		{
			var list = new LList<IData>();
			var sb = new LStringBuilder();
			sb.AppendLine(stHeader);
			foreach (XmlElement v in element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "variable"))
			{
				string stName = v.GetAttribute("name");
				string stType = v["type"] != null ? ReadPPXDataType(v["type"], null, reporter) : string.Empty;
				string stInit = v["initialValue"] != null ? " := " + ReadPPXValue(v["initialValue"], reporter) : string.Empty;
				string stAddress = v.HasAttribute("address") ? " AT " + v.GetAttribute("address") : string.Empty;
				foreach (string attribute in GetAttributesFromAddData(v) ?? Enumerable.Empty<string>())
					sb.AppendLine(attribute);
				string stDoc = v["documentation"] != null ? GetDocumentation(TextObjectHelper.ReadPPXFormattedText(v["documentation"]), true) : null;
				sb.AppendLine("\t" + stName + stAddress + " : " + stType + stInit + ";" + (stDoc != null ? " " + stDoc : string.Empty));
				list.Add(new Data(stName, stType, stInit));
			}
			sb.AppendLine(stFooter);
			variables = list.ToArray();
			return sb.ToString();
		}

		/// <summary>The structured text of a PLCopen type element ("baseType", "type") or of its single type child.</summary>
		protected string ReadPPXDataType(XmlElement typeElement, IDictionary<string, string> enumValueDocumentations, IPLCopenXMLImportReporter reporter)
		{
			XmlElement t = typeElement.ChildNodes.OfType<XmlElement>().FirstOrDefault();
			if (t == null)
				return string.Empty;
			switch (t.Name)
			{
				case "derived":
					return t.GetAttribute("name");
				case "string":
				case "wstring":
					return t.Name.ToUpperInvariant() + (t.HasAttribute("length") ? "(" + t.GetAttribute("length") + ")" : string.Empty);
				case "array":
					return "ARRAY [" + string.Join(", ", t.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "dimension").Select(d => d.GetAttribute("lower") + ".." + d.GetAttribute("upper")))
						+ "] OF " + ReadPPXDataType(t["baseType"], null, reporter);
				case "pointer":
					return "POINTER TO " + ReadPPXDataType(t["baseType"], null, reporter);
				case "subrangeSigned":
				case "subrangeUnsigned":
					return ReadPPXDataType(t["baseType"], null, reporter) + "(" + t["range"].GetAttribute("lower") + ".." + t["range"].GetAttribute("upper") + ")";
				case "struct":
					IData[] members;
					return ReadPPXVarListPlain(t, "STRUCT", "END_STRUCT", out members, reporter).TrimEnd();
				case "enum":
					var values = t["values"]?.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "value").Select(e =>
					{
						string stName = e.GetAttribute("name");
						string stValue = stName + (e.HasAttribute("value") ? " := " + e.GetAttribute("value") : string.Empty);
						return enumValueDocumentations != null && enumValueDocumentations.TryGetValue(stName, out string stDoc) ? GetDocumentation(stDoc, false) + stValue : stValue;
					}) ?? Enumerable.Empty<string>();
					return "(\n\t" + string.Join(",\n\t", values) + "\n)" + (t["baseType"] != null ? " " + ReadPPXDataType(t["baseType"], null, reporter) : string.Empty);
				default:
					// The elementary types are named by their element, e.g. <INT/>.
					return t.Name;
			}
		}

		/// <summary>The structured text of a PLCopen value element ("initialValue", "value") or of its single value child.</summary>
		protected string ReadPPXValue(XmlElement valueElement, IPLCopenXMLImportReporter reporter)
		{
			XmlElement v = valueElement.ChildNodes.OfType<XmlElement>().FirstOrDefault();
			if (v == null)
				return string.Empty;
			switch (v.Name)
			{
				case "simpleValue":
					return v.GetAttribute("value");
				case "arrayValue":
					return "[" + string.Join(", ", v.ChildNodes.OfType<XmlElement>().Select(e =>
						e.HasAttribute("repetitionValue") ? e.GetAttribute("repetitionValue") + "(" + ReadPPXValue(e, reporter) + ")" : ReadPPXValue(e, reporter))) + "]";
				case "structValue":
					return "(" + string.Join(", ", v.ChildNodes.OfType<XmlElement>().Select(e => e.GetAttribute("member") + " := " + ReadPPXValue(e, reporter))) + ")";
				default:
					reporter.ReportWarning(v.Name);
					return string.Empty;
			}
		}

		/// <summary>The build property read from the element's "/buildproperties" data; a default one when bCreateDefault and none is given.</summary>
		protected static IBuildProperty GetBuildProperty(XmlElement element, bool bCreateDefault, IPLCopenXMLImportReporter reporter)
		{
			XmlElement props = TextObjectHelper.GetPPXDataElements(element, "/buildproperties").FirstOrDefault();
			if (props == null && !bCreateDefault)
				return null;
			IBuildProperty buildProperty = APEnvironment.CreateBuildProperty();
			if (props != null)
			{
				buildProperty.ExcludeFromBuild = props["ExcludeFromBuild"] != null && XmlConvert.ToBoolean(props["ExcludeFromBuild"].InnerText);
				buildProperty.External = props["External"] != null && XmlConvert.ToBoolean(props["External"].InnerText);
				buildProperty.EnableSystemCall = props["EnableSystemCall"] != null && XmlConvert.ToBoolean(props["EnableSystemCall"].InnerText);
				buildProperty.LinkAlways = props["LinkAlways"] != null && XmlConvert.ToBoolean(props["LinkAlways"].InnerText);
				buildProperty.CompilerDefines = props["CompilerDefines"]?.InnerText ?? string.Empty;
			}
			return buildProperty;
		}

		/// <summary>The documentation as a comment: "// " lines, or one "(* *)" comment when bInline; null for none.</summary>
		protected static string GetDocumentation(string stDocumentation, bool bInline)
		{
			if (string.IsNullOrWhiteSpace(stDocumentation))
				return null;
			if (bInline)
				return "(* " + stDocumentation.Trim() + " *)";
			return string.Concat(stDocumentation.Trim().Replace("\r\n", "\n").Split('\n').Select(l => "// " + l + Environment.NewLine));
		}

		/// <summary>The "{attribute ...}" pragmas of the element's "/attributes" data, or null.</summary>
		protected static IEnumerable<string> GetAttributesFromAddData(XmlElement element)
		{
			var attributes = TextObjectHelper.GetPPXDataElements(element, "/attributes").SelectMany(e => e.ChildNodes.OfType<XmlElement>())
				.Where(e => e.Name == "Attribute").Select(e => "{attribute '" + e.GetAttribute("Name") + "'" + (e.HasAttribute("Value") && e.GetAttribute("Value").Length > 0 ? " := '" + e.GetAttribute("Value") + "'" : string.Empty) + "}").ToList();
			return attributes.Count > 0 ? attributes : null;
		}

		/// <summary>Hands each vendor data block of addData to the property providers that read customer data of this object type.</summary>
		protected static void ReadCustomerAddData(XmlElement addData, IObject obj, PLCopenXMLObjectType type, IPLCopenXMLImportReporter reporter)
		{
			if (addData == null)
				return;
			foreach (IPLCopenXMLCustomerDataProvider provider in APEnvironment.CustomerDataProviders)
			{
				foreach (XmlElement data in addData.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "data" && e.GetAttribute("name") == provider.DataName))
					provider.Import(data, obj, type);
			}
		}

		/// <summary>Adds the object under the parent with the given properties; Guid.Empty (reported) when the parent refuses it.</summary>
		protected Guid AddObject(int nProjectHandle, Guid parentObjectGuid, string stName, IObject obj, IObjectProperty[] properties, IPLCopenXMLImportReporter reporter)
		{
			IObject parent = parentObjectGuid == Guid.Empty ? null : APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, parentObjectGuid).Object;
			if (!AcceptsParentObject(parent))
			{
				reporter.ReportError(string.Format(Properties.Resources.ImportError_ParentRefused, stName));
				return Guid.Empty;
			}
			Guid objectGuid = APEnvironment.ObjectMgr.AddObject(nProjectHandle, parentObjectGuid, Guid.NewGuid(), obj, stName);
			IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToModify(nProjectHandle, objectGuid);
			try
			{
				foreach (IObjectProperty property in properties.Where(p => p != null))
					mo.AddProperty(property);
			}
			finally
			{
				APEnvironment.ObjectMgr.SetObject(mo);
			}
			return objectGuid;
		}

		/// <summary>A variable read from a PLCopen variable list.</summary>
		private class Data : IData
		{
			internal Data(string stName, string stType, string stInitialValue) { Name = stName; Type = stType; InitialValue = stInitialValue; }
			public string Name { get; }
			public string Type { get; }
			public string InitialValue { get; }
		}
	}
}
