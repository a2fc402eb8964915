/*
 * Writes an interface object as an Interface element. Its methods and properties are written as
 * nested child groups, followed by inheritance, attributes, build property, plain-text declaration
 * and documentation, all written directly and not wrapped in addData. The signature lookup and
 * fallback work the same way as for other exported objects: a missing signature reports an error
 * and writes nothing. Only customer data uses the addData flag mechanism, with a local flag and a
 * matching close.
 */
using System;
using System.Xml;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.InterfaceObject;
using PELTELOR.ElreVia.PLCopenXML.Properties;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.PLCopenXML {
	class InterfacePLCopenXMLExportObject : AbstractPLCopenXMLExportObject {

		private IPLCopenXMLExportObject[] _children;
		private IInterfaceObject _interfaceObject;

		internal InterfacePLCopenXMLExportObject(IPLCopenXMLExportObject parent, int nProjectHandle, Guid objectGuid, IInterfaceObject interfaceObject)
            : base(parent, nProjectHandle, objectGuid) {
			// Child export objects are built once, when this object is constructed. Children then
			// returns the same array for each later export.
			_children = CreateChildObjects(nProjectHandle, objectGuid);
			_interfaceObject = interfaceObject;
		}

		public override IPLCopenXMLExportObject[] Children {
			get { return _children; }
		}

		public override PLCopenXMLObjectType Type {
			get { return PLCopenXMLObjectType.Interface; }
		}

		public override bool RequiresParentObject {
			get { return false; }
		}

		internal override void Export(XmlWriter writer, IPLCopenXMLExportSettings settings, IPLCopenXMLExportReporter reporter) {
			var signature = FindSignature(ObjectGuid);
			var buildProperty = _interfaceObject.MetaObject.GetProperty(GUID_BUILDPROPERTY) as IBuildProperty;
			if (signature == null && IsExcludedFromBuild(_interfaceObject.MetaObject)) {
				signature = CreateSignature(_interfaceObject.MetaObject);
			}
			if (signature == null) {
				reporter.ReportError(ProjectHandle, ObjectGuid, Resources.ExportError_SignatureMissing);
				return;
			}

			writer.WriteStartElement("Interface");
			writer.WriteAttributeString("name", Name);
			// When the folder structure is exported, the meta object's GUID is written as an
			// ObjectId attribute on the element itself rather than inside addData.
			if (settings.ExportFolderStructure) {
				writer.WriteAttributeString("ObjectId", _interfaceObject.MetaObject.ObjectGuid.ToString());
			}

			ExportChildren(writer, "Methods", PLCopenXMLObjectType.Method, settings, reporter);
			ExportChildren(writer, "Properties", PLCopenXMLObjectType.Property, settings, reporter);

			// Unlike for data types, Inheritance here is a direct child of the Interface element.
			if (signature is ISignature2 && ((ISignature2)signature).BaseExpression != null) {
				writer.WriteStartElement("Inheritance");
				writer.WriteElementString("Extends", ((IExpression)((ISignature2)signature).BaseExpression).ToString());
				writer.WriteEndElement();
			}

			ExportAttributesNoAddData(writer, signature);

			ExportBuildProperty(writer, buildProperty);

			if (settings.ExportDeclarationsAsPlainText) {
				ExportInterfaceAsPlainText(writer, _interfaceObject.Interface);
			}

			if (signature is ISignature3 && !string.IsNullOrEmpty(((ISignature3)signature).Comment)) {
				ExportDocumentation(writer, ((ISignature3)signature).Comment);
			}

			// Customer data is the only part that may open addData. This local flag tells whether
			// it did, so the matching end element is written only in that case.
			bool bNeedPluginExtensions = false;
			ExportCustomerAddData(writer, ref bNeedPluginExtensions, _interfaceObject, PLCopenXMLObjectType.Interface, reporter);
			if (bNeedPluginExtensions) {
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}
	}
}
