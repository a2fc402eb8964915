using System;
using System.Xml;
using System.Xml.Schema;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DUTObject;
using PELTELOR.ElreVia.VarDeclObject;

namespace PELTELOR.ElreVia.PLCopenXML
{
	
	/// <summary>
	/// Imports a union element as a DUT object; unlike data types, the structured form is read as a
	/// member variable list wrapped in UNION ... END_UNION.
	/// </summary>
	internal class UnionPLCopenXMLImportObject: AbstractPLCopenXMLImportObject
	{
		#region Конструктор

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="UnionPLCopenXMLImportObject"/>.
		/// </summary>
		/// <param name="parent">Родительский элемент импорта в иерархии импорта.</param>
		/// <param name="rootElement">Xml-элемент импорта.</param>
		/// <exception cref="XmlSchemaException" />
		internal UnionPLCopenXMLImportObject(IPLCopenXMLImportObject parent, XmlElement rootElement) : base(parent, rootElement)
		{
			// The name is required because it is written into the generated TYPE header and used
			// as the object name.
			if (!rootElement.HasAttribute("name"))
			{
				throw new XmlSchemaException(Properties.Resources.ImportError_Union_NameMissing);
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
			// Reports the data type kind, while customer data is read with the union kind below.
			get { return PLCopenXMLObjectType.DataType; }
		}

		public override string Name
		{
			get { return _stName; }
		}

		#endregion

		#region Переопределения AbstractPLCopenXMLImportObject

		public override Guid Import(int nProjectHandle, Guid parentObjectGuid, IPLCopenXMLImportReporter reporter)
		{
			// Сначала пытаемся разобрать объявление типа как текст в ST-синтаксисе
			var interfaceText = GetInterfaceAsPlainText(RootElement, true);
			if (interfaceText == null)
			{
				IData[] variables = null;
				// The header and footer passed here bracket the member list, giving "TYPE Name :",
				// "UNION", the members, "END_UNION" and "END_TYPE"; the parsed variables are not
				// used afterwards.
				interfaceText = ReadPPXVarListPlain(RootElement, "TYPE " + Name + " :\n\rUNION", "END_UNION\n\rEND_TYPE", out variables, reporter);
			}

			IBuildProperty buildProperty = GetBuildProperty(RootElement, true, reporter);

			// Создаем объект
			IDUTObject newObj = APEnvironment.CreateDUTObject();
			((ITextVarDeclObject)newObj.Interface).TextDocument = interfaceText;

			// customerData
			ReadCustomerAddData(RootElement["addData"], newObj, PLCopenXMLObjectType.Union, reporter);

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
		/// Same factory GUID as data types, since a union is created as a DUT object too.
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
