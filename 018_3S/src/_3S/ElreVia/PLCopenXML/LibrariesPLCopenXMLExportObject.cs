/*
 * Writes the project's library references as a Libraries element containing one Library element
 * per item returned by GetAllLibraries(false). Each entry carries its name, namespace and
 * whichever optional attributes the item's extra interfaces provide, plus an inline parameter
 * table when values exist for its name. After the loop, if the library manager implements
 * ILibManObject11, a LibraryParameters section lists parameter tables keyed by library id. Object
 * id and customer data then share one addData element, closed once if opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.PLCopenXML.Properties;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.PLCopenXML {
	class LibrariesPLCopenXMLExportObject : AbstractPLCopenXMLExportObject {

		/// <summary>
		/// Resolver GUID compared against each placeholder's ResolverGuid. A ResolverGuid attribute
		/// is emitted only for placeholders whose GUID differs from this value.
		/// </summary>
		private readonly static Guid GUID_PLACEHOLDERRESOLUTION = new Guid("{b303f5ce-75ff-4668-a777-7da8debb449c}");

		private ILibManObject _libManObject;

		internal LibrariesPLCopenXMLExportObject(IPLCopenXMLExportObject parent, int nProjectHandle, Guid objectGuid, ILibManObject libManObject)
            : base(parent, nProjectHandle, objectGuid) {
			_libManObject = libManObject;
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
			get { return PLCopenXMLObjectType.Libraries; }
		}

		/// <summary>
		/// Can this element be exportet without a parent element.
		/// </summary>
		public override bool RequiresParentObject {
			get { return false; }
		}

		[SuppressMessage("Critical Code Smell", "S3776:Cognitive Complexity of methods should not be too high")]
		internal override void Export(XmlWriter writer, IPLCopenXMLExportSettings settings, IPLCopenXMLExportReporter reporter) {
			writer.WriteStartElement("Libraries");

			foreach (ILibManItem libManItem in _libManObject.GetAllLibraries(false)) {
				writer.WriteStartElement("Library");
				// Placeholders are written as "#name", the form the import reads as a placeholder.
				writer.WriteAttributeString("Name", (libManItem is IPlaceholderLibManItem ? "#" : string.Empty) + libManItem.Name);
				writer.WriteAttributeString("Namespace", libManItem.Namespace);

				// Each extended-attributes interface is checked on its own, so an item
				// implementing several of them receives all of the matching attributes. Boolean
				// values are written with XmlConvert, giving "true" or "false".
				if (libManItem is IExtendedLibManItemAttributes) {
					var extendedLibManItem = (IExtendedLibManItemAttributes)libManItem;
					writer.WriteAttributeString("HideWhenReferencedAsDependency", XmlConvert.ToString(extendedLibManItem.HideWhenReferencedAsDependency));
					writer.WriteAttributeString("PublishSymbolsInContainer", XmlConvert.ToString(extendedLibManItem.PublishSymbolsInContainer));
				}

				if (libManItem is IExtendedLibManItemAttributes2) {
					var extendedLibManItem = (IExtendedLibManItemAttributes2)libManItem;
					writer.WriteAttributeString("SystemLibrary", XmlConvert.ToString(extendedLibManItem.SystemLibrary));
				}

				if (libManItem is IExtendedLibManItemAttributes3) {
					var extendedLibManItem = (IExtendedLibManItemAttributes3)libManItem;
					writer.WriteAttributeString("LinkAllContent", XmlConvert.ToString(extendedLibManItem.LinkAllContent));
				}

				if (libManItem is IPlaceholderLibManItem) {
					writer.WriteAttributeString("DefaultResolution", ((IPlaceholderLibManItem)libManItem).DefaultResolution);
				}

				// Placeholders that use the resolver equal to GUID_PLACEHOLDERRESOLUTION get no
				// ResolverGuid attribute. Only a different resolver is recorded.
				if (libManItem is IPlaceholderLibManItem2 && ((IPlaceholderLibManItem2)libManItem).ResolverGuid != GUID_PLACEHOLDERRESOLUTION) {
					writer.WriteAttributeString("ResolverGuid", ((IPlaceholderLibManItem2)libManItem).ResolverGuid.ToString());
				}

				// Inline values are looked up by the item's Name and are written only when the
				// manager is ILibManObject11 and returns a non-empty dictionary. A null result
				// from the cast or the lookup skips the table.
				var paramValues = (_libManObject as ILibManObject11)?.GetParameterValues(libManItem.Name);
				if (paramValues != null && paramValues.Count > 0) {
					ExportParameterTable(writer, paramValues);
				}

				writer.WriteEndElement();
			}

			// This runs after all Library elements, so LibraryParameters follows them as a sibling
			// inside Libraries.
			ExportParameterTables(writer);

			bool bPPXAddDataWritten = false;
			if (settings.ExportFolderStructure) {
				ExportObjectId(writer, _libManObject.MetaObject.ObjectGuid, ref bPPXAddDataWritten);
			}

			ExportCustomerAddData(writer, ref bPPXAddDataWritten, _libManObject, PLCopenXMLObjectType.Libraries, reporter);

			if (bPPXAddDataWritten) {
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		private void ExportParameterTables(XmlWriter writer) {
			// Managers without ILibManObject11 have no parameter values, and an empty id list also
			// writes nothing. Either way, no empty LibraryParameters element appears.
			if (!(_libManObject is ILibManObject11 lmo11)) {
				return;
			}

			IEnumerable<string> libIds = lmo11.GetAllLibrariesWithParameterValues();
			if (!libIds.Any()) {
				return;
			}

			writer.WriteStartElement("LibraryParameters");

			foreach (string stLibId in libIds) {
				ExportParameterTable(writer, lmo11, stLibId);
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Wraps one library's Parameters table in a ParameterList element tagged with the given
		/// library id.
		/// </summary>
		private void ExportParameterTable(XmlWriter writer, ILibManObject11 lmo11, string stLibraryId) {
			writer.WriteStartElement("ParameterList");
			writer.WriteAttributeString("LibraryId", stLibraryId);

			Dictionary<string, IExpression> parameterValues = lmo11.GetParameterValues(stLibraryId);
			ExportParameterTable(writer, parameterValues);

			writer.WriteEndElement();
		}

		private static void ExportParameterTable(XmlWriter writer, Dictionary<string, IExpression> parameterValues) {
			writer.WriteStartElement("Parameters");

			foreach (KeyValuePair<string, IExpression> paramValue in parameterValues) {
				writer.WriteStartElement("Parameter");
				writer.WriteAttributeString("Name", paramValue.Key);
				// A parameter with a null expression still gets a Parameter element with its Name,
				// but no Value attribute.
				if (paramValue.Value != null) {
					writer.WriteAttributeString("Value", paramValue.Value.ToString());
				}
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}
	}
}
