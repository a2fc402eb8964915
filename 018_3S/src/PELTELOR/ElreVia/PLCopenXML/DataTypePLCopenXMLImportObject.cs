/*
 * Turns one XML data type element into a DUT object in the project. Import uses a ready plain-text
 * interface when GetInterfaceAsPlainText returns one. Otherwise it assembles a TYPE ... END_TYPE
 * declaration from the baseType element, enum value documentation, the initial value,
 * documentation, an EXTENDS clause and addData attributes. Either way the text becomes the new
 * DUT's interface, customer addData is applied, and the object is added under the parent together
 * with its build property. The name read in the constructor serves as both the TYPE header name
 * and the object name.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DUTObject;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.VarDeclObject;
using ELREVIA.PLCopenXMLCommon;

namespace PELTELOR.ElreVia.PLCopenXML
{
	internal class DataTypePLCopenXMLImportObject : AbstractPLCopenXMLImportObject
	{
		#region Конструктор

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="DataTypePLCopenXMLImportObject"/>.
		/// </summary>
		/// <param name="parent">Родительский элемент импорта в иерархии импорта.</param>
		/// <param name="rootElement">Xml-элемент импорта.</param>
		/// <exception cref="XmlSchemaException" />
		internal DataTypePLCopenXMLImportObject(IPLCopenXMLImportObject parent, XmlElement rootElement) : base(parent, rootElement)
		{
			// The name is required, so an element without it is rejected at construction, before
			// any Import, and Name always holds the attribute's value.
			if (!rootElement.HasAttribute("name"))
			{
				throw new XmlSchemaException(Properties.Resources.ImportError_DataType_NameMissing);
			}
			_stName = rootElement.GetAttribute("name");
		}

		#endregion

		#region Реализация IPLCopenXMLImportObject

		public override IPLCopenXMLImportObject[] Children
		{
			get
			{
				// У типа DUT не может быть дочерних объектов
				return null;
			}
		}

		public override PLCopenXMLObjectType Type
		{
			get { return PLCopenXMLObjectType.DataType; }
		}

		public override string Name
		{
			get { return _stName; }
		}

		#endregion

		#region Переопределения AbstractPLCopenXMLImportObject

		/// <summary>
		/// Returns whatever AddObject returns for the new object. A missing baseType on the
		/// assembled path reports an error, creates nothing and returns Guid.Empty.
		/// </summary>
		public override Guid Import(int nProjectHandle, Guid parentObjectGuid, IPLCopenXMLImportReporter reporter)
		{
			var interfaceText = GetInterfaceAsPlainText(RootElement, true);
			if (interfaceText == null)
			{
				// Анализ объявления типа начинается с синтаксиса, который разработан в PLCOpen: http://www.plcopen.org/pages/tc1_xml_schema_and_examples_rev01/Project/types.html#dataType
				XmlElement baseType = RootElement["baseType"];
				if (baseType == null)
				{
					reporter.ReportError(Properties.Resources.ImportError_DataType_BaseTypeMissing);

					return Guid.Empty;
				}

				// Maps each enum value name to its documentation text, ignoring case, so a
				// repeated name keeps the last text read. The map goes to ReadPPXDataType together
				// with the base type.
				var enumValueDocumentations = new LDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (XmlElement parentElement in TextObjectHelper.GetPPXDataElements(RootElement, "/enumvaluedocumentation"))
				{
					foreach (XmlNode node in parentElement.ChildNodes)
					{
						if (node is XmlElement && node.Name == "EnumValue")
						{
							XmlElement enumValueName = node["Name"];
							XmlElement enumValueDocumentation = node["Documentation"];
							if (enumValueName != null && enumValueDocumentation != null)
							{
								enumValueDocumentations[enumValueName.InnerXml] = TextObjectHelper.ReadPPXFormattedText(enumValueDocumentation);
							}
						}
					}
				}
				
				var stDeclaration = ReadPPXDataType(baseType, enumValueDocumentations, reporter);

				// initialValue
				XmlElement initialValue = RootElement["initialValue"];
				// A structure declaration ends with END_STRUCT and gets no initializer or
				// semicolon, so an initialValue there is dropped with a warning. Other
				// declarations get " := value;" or just ";"; for example, INT with an initial
				// value read as 5 becomes "INT := 5;".
				if (stDeclaration.TrimEnd().EndsWith("END_STRUCT"))
				{
					if (initialValue != null)
					{
						reporter.ReportWarning(Properties.Resources.ImportWarning_DataType_InitialValueIgnored);	
					}
				}
				else if (initialValue != null)
				{
					stDeclaration += " := " + ReadPPXValue(initialValue, reporter) + ";";
				}
				else
				{
					stDeclaration += ";";
				}

				var interfaceBuilder = new LStringBuilder();

				// documentation
				if (RootElement["documentation"] != null)
				{
					string stDocumentation = TextObjectHelper.ReadPPXFormattedText(RootElement["documentation"]);
					// GetDocumentation may return null, in which case nothing is written before
					// the header.
					stDocumentation = GetDocumentation(stDocumentation, false);
					if (stDocumentation != null)
					{
						interfaceBuilder.Append(stDocumentation);
					}
				}

                // datatypeinheritance
                string baseStruct = string.Empty;
                // The break leaves only the inner loop, so each data element contributes its first
                // Extends and a later element overwrites an earlier one. With none, baseStruct
                // stays empty and the header has no EXTENDS.
                foreach (XmlElement parentElement in TextObjectHelper.GetPPXDataElements(RootElement, "/datatypeinheritance"))
                {
                    foreach (XmlNode node in parentElement.ChildNodes)
                    {
						if (node is XmlElement && node.Name == "Extends")
						{
							baseStruct = " EXTENDS " + node.InnerXml;
							break;
						}
					}
				}

				// addData
				IEnumerable<string> attributes = GetAttributesFromAddData(RootElement);
				if (attributes != null)
				{
					foreach (var attribute in attributes)
					{
						interfaceBuilder.AppendLine(attribute);
					}
				}

                // Documentation and attribute lines come before the header. For example, Name
                // MyStruct extending Base gives "TYPE MyStruct EXTENDS Base :", then the
                // declaration, then END_TYPE.
                interfaceBuilder.AppendLine("TYPE " + Name + baseStruct + " :");
				interfaceBuilder.AppendLine(stDeclaration);
				interfaceBuilder.AppendLine("END_TYPE");
				interfaceText = interfaceBuilder.ToString();
			}
			// The build property is read on both paths, whether the interface text was given or
			// assembled.
			IBuildProperty buildProperty = GetBuildProperty(RootElement, true, reporter);


			// Создаем объект
			IDUTObject newObj = APEnvironment.CreateDUTObject();
			((ITextVarDeclObject)newObj.Interface).TextDocument = interfaceText;

			// customerData
			ReadCustomerAddData(RootElement["addData"], newObj, PLCopenXMLObjectType.DataType, reporter);

			// Добавляем объект в проект
			return AddObject(nProjectHandle, parentObjectGuid, Name, newObj, new IObjectProperty[] { buildProperty }, reporter);
		}

		#endregion

		#region Свойства

		/// <summary>
		/// Возвращает фабрику объектов текущего импорта.
		/// </summary>
		protected override IObjectFactory ObjectFactory
		{
			get { return s_objectFactory; }
		}
		/// <summary>
		/// Shared by every instance of this class and resolved once, when the static field is
		/// initialized.
		/// </summary>
		private static IObjectFactory s_objectFactory = APEnvironment.ObjectMgr.ObjectFactoryManager.GetFactory(new Guid("{661FEE33-9787-4975-9672-A21A5E4D3FB2}"));

		#endregion

		#region Поля

		/// <summary>
		/// Имя типа.
		/// </summary>
		private string _stName;

		#endregion
	}
}
