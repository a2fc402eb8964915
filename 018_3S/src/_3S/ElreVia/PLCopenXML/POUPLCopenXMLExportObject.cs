/*
 * Writes a program organisation unit as a pou element. The order is fixed: pouType attribute,
 * interface, actions and transitions as child groups, then the body if there is an implementation.
 * After these comes one shared addData element, built from methods, properties, the build
 * property, the SIL2 non-safe property, each registered property provider's output, the plain-text
 * declaration, the object id, the check function kind and customer data. The signature lookup,
 * with its excluded-from-build fallback and error report, runs before any XML is written.
 */
using System;
using System.Xml;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.POUObject;
using PELTELOR.ElreVia.PLCopenXML.Properties;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.PLCopenXML {
	class POUPLCopenXMLExportObject : AbstractPLCopenXMLExportObject {

		private IPLCopenXMLExportObject[] _children;
		private IPOUObject _pouObject;

		internal POUPLCopenXMLExportObject(IPLCopenXMLExportObject parent, int nProjectHandle, Guid objectGuid, IPOUObject pouObject)
            : base(parent, nProjectHandle, objectGuid) {
			_children = CreateChildObjects(nProjectHandle, objectGuid);
			_pouObject = pouObject;
		}

		public override IPLCopenXMLExportObject[] Children {
			get { return _children; }
		}

		public override PLCopenXMLObjectType Type {
			get { return PLCopenXMLObjectType.POU; }
		}

		public override bool RequiresParentObject {
			get { return false; }
		}

		internal override void Export(XmlWriter writer, IPLCopenXMLExportSettings settings, IPLCopenXMLExportReporter reporter) {
			var signature = FindSignature(ObjectGuid);
			var buildProperty = _pouObject.MetaObject.GetProperty(GUID_BUILDPROPERTY) as IBuildProperty;
            // Both properties are read before the signature check. The raw SIL2 property is passed
            // on together with the build property.
            var sil2NonSafePRGProperty = _pouObject.MetaObject.GetProperty(GUID_SIL2NONSAFEPRG_PROPERTY);
			if (signature == null && IsExcludedFromBuild(_pouObject.MetaObject)) {
				signature = CreateSignature(_pouObject.MetaObject);
			}
			if (signature == null) {
				reporter.ReportError(ProjectHandle, ObjectGuid, Resources.ExportError_SignatureMissing);
				return;
			}

			writer.WriteStartElement("pou");
			writer.WriteAttributeString("name", Name);
			// Only Function, FunctionBlock and Program map to a pouType attribute. For any other
			// POUType the attribute is omitted.
			switch(signature.POUType) {
				case Operator.Function: writer.WriteAttributeString("pouType", "function"); break;
				case Operator.FunctionBlock: writer.WriteAttributeString("pouType", "functionBlock"); break;
				case Operator.Program: writer.WriteAttributeString("pouType", "program"); break;
			}

			ExportInterface(writer, ProjectHandle, ObjectGuid, _pouObject.Interface, signature, signature.Name, settings, reporter);
			ExportChildren(writer, "actions", PLCopenXMLObjectType.Action, settings, reporter);
			ExportChildren(writer, "transitions", PLCopenXMLObjectType.Transition, settings, reporter);
			if (_pouObject.Implementation != null) {
				ExportBody(writer, ProjectHandle, ObjectGuid, _pouObject.Implementation, reporter);
			}


			// Methods and properties go into addData as data entries named by these URIs, not as
			// ordinary child elements. Each ExportChildrenEx call may open addData and set the
			// shared flag.
			bool bPPXAddDataWritten = false;
			ExportChildrenEx(writer, "http://www.3s-software.com/plcopenxml/method", PLCopenXMLObjectType.Method, settings, reporter, ref bPPXAddDataWritten);
			ExportChildrenEx(writer, "http://www.3s-software.com/plcopenxml/property", PLCopenXMLObjectType.Property, settings, reporter, ref bPPXAddDataWritten);

			ExportBuildProperty(writer, buildProperty, ref bPPXAddDataWritten);

            ExportSIL2NonSafePRGObjectProperty(writer, buildProperty, sil2NonSafePRGProperty, ref bPPXAddDataWritten);

			// Every registered property provider may add its own entries, using the same flag so
			// that addData is opened only once.
			foreach (IPLCopenXMLObjectPropertyProvider pp in APEnvironment.ObjectPropertyProviders) {
				pp.ExportProperties(writer, _pouObject, ref bPPXAddDataWritten);
			}

			if (settings.ExportDeclarationsAsPlainText) {
				ExportInterfaceAsPlainText(writer, _pouObject.Interface, ref bPPXAddDataWritten);
			}

			if (settings.ExportFolderStructure) {
				ExportObjectId(writer, _pouObject.MetaObject.ObjectGuid, ref bPPXAddDataWritten);
			}

			// Objects not implementing IPOUObject3 count as NoCheckFunction and write no check
			// function entry.
			CheckFunctionSelection kindofcheckfunction = (_pouObject as IPOUObject3)?.KindOfCheckFunction ?? CheckFunctionSelection.NoCheckFunction;
			if (kindofcheckfunction != CheckFunctionSelection.NoCheckFunction) {
				ExportCheckFunction(writer, kindofcheckfunction, ref bPPXAddDataWritten);
			}

			ExportCustomerAddData(writer, ref bPPXAddDataWritten, _pouObject, PLCopenXMLObjectType.POU, reporter);

			if (bPPXAddDataWritten) {
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		private void ExportCheckFunction(XmlWriter writer, CheckFunctionSelection chfs, ref bool bPPXAddDataWritten) {
			if (!bPPXAddDataWritten) {
				writer.WriteStartElement("addData");
				bPPXAddDataWritten = true;
			}

			writer.WriteStartElement("data");
			writer.WriteAttributeString("name", "http://www.3s-software.com/plcopenxml/checkfunction");
			// The check function kind is written as its enum name inside CheckFunction, with
			// handleUnknown set to "discard" rather than "implementation".
			writer.WriteAttributeString("handleUnknown", "discard");
			writer.WriteStartElement("CheckFunction");
			writer.WriteValue(chfs.ToString());

			writer.WriteEndElement();
			writer.WriteEndElement();
		}
	}
}
