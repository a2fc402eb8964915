/*
 * Writes a union data type as a union element. Its member variables come from the resolved
 * signature, followed by one shared addData element for attributes, build property, plain-text
 * declaration, object id and customer data. Documentation is written last, after addData closes.
 * If the signature cannot be found or created, an error is reported and nothing is written.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml;

using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DUTObject;
using PELTELOR.ElreVia.PLCopenXML.Properties;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.PLCopenXML {
	class UnionPLCopenXMLExportObject : AbstractPLCopenXMLExportObject {

		private IDUTObject _dutObject;

		internal UnionPLCopenXMLExportObject(IPLCopenXMLExportObject parent, int nProjectHandle, Guid objectGuid, IDUTObject dutObject)
            : base(parent, nProjectHandle, objectGuid) {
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
			get { return PLCopenXMLObjectType.Union; }
		}

		/// <summary>
		/// Can this element be exportet without a parent element.
		/// </summary>
		public override bool RequiresParentObject {
			get { return false; }
		}

		internal override void Export(XmlWriter writer, IPLCopenXMLExportSettings settings, IPLCopenXMLExportReporter reporter) {
			var signature = FindSignature(ObjectGuid);
			var buildProperty = _dutObject.MetaObject.GetProperty(GUID_BUILDPROPERTY) as IBuildProperty;
			if (signature == null && IsExcludedFromBuild(_dutObject.MetaObject)) {
				signature = CreateSignature(_dutObject.MetaObject);
			}
			if (signature == null) {
				reporter.ReportError(ProjectHandle, ObjectGuid, Resources.ExportError_SignatureMissing);
				return;
			}

			writer.WriteStartElement("union");
			writer.WriteAttributeString("name", Name);

			LList<IVariable> variables = new LList<IVariable>();
            
			// Declarations whose original name contains a double underscore are left out. For
			// example, a member named a__b would be skipped, while ab is exported.
			foreach (IVariable declaration in signature.All) {
				if (declaration.OrgName.Contains("__"))
                    continue;
                variables.Add(declaration);
			}

			ExportVariables(writer, ProjectHandle, ObjectGuid, variables, reporter);

			// From here, each helper opens addData on first use through the shared flag, and the
			// block below closes it once.
			bool bPPXAddDataWritten = false;
			ExportAttributes(writer, signature, ref bPPXAddDataWritten);

			ExportBuildProperty(writer, buildProperty, ref bPPXAddDataWritten);

			if (settings.ExportDeclarationsAsPlainText) {
				ExportInterfaceAsPlainText(writer, _dutObject.Interface, ref bPPXAddDataWritten);
			}

			if (settings.ExportFolderStructure) {
				ExportObjectId(writer, _dutObject.MetaObject.ObjectGuid, ref bPPXAddDataWritten);
			}

			ExportCustomerAddData(writer, ref bPPXAddDataWritten, _dutObject, PLCopenXMLObjectType.Union, reporter);

			if (bPPXAddDataWritten) {
				writer.WriteEndElement();
			}

			// Documentation is written only for ISignature3 signatures with a non-empty comment.
			// It is placed outside addData, just before the union element ends.
			if (signature is ISignature3 && !string.IsNullOrEmpty(((ISignature3)signature).Comment)) {
				ExportDocumentation(writer, ((ISignature3)signature).Comment);
			}

			writer.WriteEndElement();
		}
	}
}
