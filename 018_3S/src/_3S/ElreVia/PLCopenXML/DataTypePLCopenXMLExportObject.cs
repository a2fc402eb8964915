/*
 * Writes one data type object as a PLCopenXML dataType element whose name comes from Name. Export
 * first resolves a signature, then writes the base type and initial value. It then builds a single
 * shared addData element from optional parts: inheritance, enum value documentation, attributes,
 * build property, plain-text declaration, object id and customer data. The bPPXAddDataWritten flag
 * passes through each helper so that whichever part comes first opens addData, and the method
 * closes it once at the end. Documentation comes after addData closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml;

using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DUTObject;
using PELTELOR.ElreVia.PLCopenXML.Properties;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.PLCopenXML {
	class DataTypePLCopenXMLExportObject : AbstractPLCopenXMLExportObject {

		private IDUTObject _dutObject;

		internal DataTypePLCopenXMLExportObject(IPLCopenXMLExportObject parent, int nProjectHandle, Guid objectGuid, IDUTObject dutObject) : base(parent, nProjectHandle, objectGuid) {
			_dutObject = dutObject;
		}

		/// <summary>
		/// Gets the child elements of this element. This element has no children, so null is returned.
		/// </summary>
		public override IPLCopenXMLExportObject[] Children {
			get { return null; }
		}

		/// <summary>
		/// Gets the type of this export object.
		/// </summary>
		public override PLCopenXMLObjectType Type {
			get { return PLCopenXMLObjectType.DUT; }
		}

		/// <summary>
		/// Can this element be exportet without a parent element.
		/// </summary>
		public override bool RequiresParentObject {
			get { return false; }
		}

		internal override void Export(XmlWriter writer, IPLCopenXMLExportSettings settings, IPLCopenXMLExportReporter reporter) {
			// If no signature is found, one is built from the meta object, but only when the
			// object is excluded from build. If a signature is still missing, an error is reported
			// and nothing at all is written for this object, so the output has no dataType element
			// for it.
			var signature = FindSignature(ObjectGuid);
			var buildProperty = _dutObject.MetaObject.GetProperty(GUID_BUILDPROPERTY) as IBuildProperty;
			if (signature == null && IsExcludedFromBuild(_dutObject.MetaObject)) {
				signature = CreateSignature(_dutObject.MetaObject);
			}
			if (signature == null) {
				reporter.ReportError(ProjectHandle, ObjectGuid, Resources.ExportError_SignatureMissing);
				return;
			}

			writer.WriteStartElement("dataType");
			writer.WriteAttributeString("name", Name);

			IExpression initialValueExpr;
			IList<KeyValuePair<string, string>> enumInfo;
			// This call writes the baseType element. It also returns, through out parameters, any
			// initial value expression and the per-member enum documentation pairs used further
			// down.
			ExportPPXDataType(writer, "baseType", ProjectHandle, ObjectGuid, signature, reporter, out initialValueExpr, out enumInfo);

			if (initialValueExpr != null) {
				ExportPPXValue(writer, "initialValue", initialValueExpr);
			}

			bool bPPXAddDataWritten = false;

			// Inheritance is the first possible addData entry, so this branch opens addData
			// directly without checking the flag. The base expression's text is written as the
			// content of Extends.
			if (signature is ISignature2 && ((ISignature2)signature).BaseExpression != null) {
				bPPXAddDataWritten = true;
				writer.WriteStartElement("addData");
				writer.WriteStartElement("data");
				writer.WriteAttributeString("name", "http://www.3s-software.com/plcopenxml/datatypeinheritance");
				writer.WriteAttributeString("handleUnknown", "implementation");
				writer.WriteStartElement("Inheritance");
				writer.WriteElementString("Extends", ((IExpression)((ISignature2)signature).BaseExpression).ToString());
				writer.WriteEndElement();
				writer.WriteEndElement();
			}

			// Each key/value pair becomes one EnumValue element. For example, ("Red", "first
			// colour") gives an EnumValue whose Name is Red and whose Documentation wraps "first
			// colour" in an xhtml element. The whole block is skipped when enumInfo is null or
			// empty.
			if (enumInfo != null && enumInfo.Count > 0) {
				if (!bPPXAddDataWritten) {
					writer.WriteStartElement("addData");
					bPPXAddDataWritten = true;
				}

				writer.WriteStartElement("data");
				writer.WriteAttributeString("name", "http://www.3s-software.com/plcopenxml/enumvaluedocumentation");
				writer.WriteAttributeString("handleUnknown", "implementation");
				writer.WriteStartElement("EnumValueDocumentation");

				foreach (KeyValuePair<string, string> enumValue in enumInfo) {
					writer.WriteStartElement("EnumValue");
					writer.WriteElementString("Name", enumValue.Key);
					writer.WriteStartElement("Documentation");
					writer.WriteStartElement("xhtml", "http://www.w3.org/1999/xhtml");
					writer.WriteString(enumValue.Value);
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
				}

				writer.WriteEndElement();
				writer.WriteEndElement();
			}

			// Each helper from here on takes the flag by reference, opens addData if it is still
			// closed, and sets the flag.
			ExportAttributes(writer, signature, ref bPPXAddDataWritten);

			ExportBuildProperty(writer, buildProperty, ref bPPXAddDataWritten);

			if (settings.ExportDeclarationsAsPlainText) {
				ExportInterfaceAsPlainText(writer, _dutObject.Interface, ref bPPXAddDataWritten);
			}

			if (settings.ExportFolderStructure) {
				ExportObjectId(writer, _dutObject.MetaObject.ObjectGuid, ref bPPXAddDataWritten);
			}

			ExportCustomerAddData(writer, ref bPPXAddDataWritten, _dutObject, PLCopenXMLObjectType.DUT, reporter);

			// This closes the shared addData element, but only if some step above opened it.
			// Without this check the writer would end the dataType element too early.
			if (bPPXAddDataWritten) {
				writer.WriteEndElement();
			}

			// Documentation is written only for ISignature3 signatures with a non-empty comment,
			// after addData and just before the dataType element closes.
			if (signature is ISignature3 && !string.IsNullOrEmpty(((ISignature3)signature).Comment)) {
				ExportDocumentation(writer, ((ISignature3)signature).Comment);
			}

			writer.WriteEndElement();
		}
	}
}
