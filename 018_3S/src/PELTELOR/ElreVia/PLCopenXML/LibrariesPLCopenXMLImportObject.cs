/*
 * Imports a library manager element. Each Library child becomes a managed library item, or a
 * placeholder item when its name starts with '#', in a library manager object under the parent,
 * which is created when none is there. Import reads each library's required Name and Namespace,
 * optional flags, placeholder settings and literal parameters. AddLibrary checks a read copy for
 * duplicates and then adds the item to a modifiable copy. Afterwards Import applies customer
 * addData and LibraryParameters lists to the manager, or creates a manager if none is found.
 * Missing or malformed attributes throw XmlSchemaException, and requested features the objects
 * cannot hold throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Xml.Schema;
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.PLCopenXML
{
	[SuppressMessage("Major Code Smell", "S1200:Classes should not be coupled to too many other classes (Single Responsibility Principle)")]
	internal class LibrariesPLCopenXMLImportObject : AbstractPLCopenXMLImportObject
    {
		/// <summary>
		/// Display name taken from resources, returned by Name and given to every library manager
		/// object this class creates.
		/// </summary>
		private static string s_stName;
		/// <summary>
		/// Default resolver for placeholders. A ResolverGuid equal to this value does not require
		/// the item to be able to store a resolver.
		/// </summary>
		private static readonly Guid GUID_PLACEHOLDERRESOLUTION;
		private static IObjectFactory s_objectFactory;

        /// <summary>
        /// Runs once before first use and sets the shared factory, default resolver and name.
        /// </summary>
        static LibrariesPLCopenXMLImportObject()
		{
            s_objectFactory = APEnvironment.ObjectMgr.ObjectFactoryManager.GetFactory(new Guid("{0D8EDE18-D6B2-4ca1-B541-41D7623886A8}"));
            GUID_PLACEHOLDERRESOLUTION = new Guid("{b303f5ce-75ff-4668-a777-7da8debb449c}");

            s_stName = Properties.Resources.LibManObjectName;
		}
		
		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="LibrariesPLCopenXMLImportObject" />.
		/// </summary>
		/// <param name="parent">Родительский элемент импорта в иерархии импорта.</param>
		/// <param name="rootElement">Xml-элемент импорта.</param>
		internal LibrariesPLCopenXMLImportObject(IPLCopenXMLImportObject parent, XmlElement rootElement) : base(parent, rootElement)
		{
		}

		/// <summary>
		/// Список дочерних элементов импорта.
		/// </summary>
		public override IPLCopenXMLImportObject[] Children
		{
			get
			{
				// Менеджер библиотек не может иметь дочерних объектов
				return null;
			}
		}
		
		public override PLCopenXMLObjectType Type
		{
			get { return PLCopenXMLObjectType.LibMan; }
		}

		public override string Name
		{
			get { return s_stName; }
		}
		
		[SuppressMessage("Critical Code Smell", "S3776:Cognitive Complexity of methods should not be too high")]
		public override Guid Import(int nProjectHandle, Guid parentObjectGuid, IPLCopenXMLImportReporter reporter)
		{
			// добавляем отдельные библиотеки в менеджер библиотек
			foreach (XmlNode childNode in RootElement.ChildNodes)
			{
				// Only element nodes named Library are handled; text, comments and other elements
				// are skipped.
				if (childNode.Name == "Library" && childNode.NodeType == XmlNodeType.Element)
				{
					XmlElement childElement = (XmlElement)childNode;

					// Name and Namespace are required. A missing one stops the whole import with
					// XmlSchemaException, while libraries added in earlier iterations stay in the
					// manager.
					if (!childElement.HasAttribute("Name"))
					{
						throw new XmlSchemaException(Properties.Resources.ImportError_Library_NameMissing);
					}
					string name = childElement.GetAttribute("Name");

					if (!childElement.HasAttribute("Namespace"))
					{
						throw new XmlSchemaException(Properties.Resources.ImportError_Library_NamespaceMissing);
					}
					string nameSpace = childElement.GetAttribute("Namespace");

					// Each optional flag is false when absent. XmlConvert.ToBoolean accepts true,
					// false, 1 and 0, and any other text lands in the catch and is reported as a
					// malformed attribute.
					bool hideWhenReferencedAsDependency = false;
		            try
		            {
						if (childElement.HasAttribute("HideWhenReferencedAsDependency"))
						{
							hideWhenReferencedAsDependency = XmlConvert.ToBoolean(childElement.GetAttribute("HideWhenReferencedAsDependency"));
						}
		            }
		            catch
		            {
						throw new XmlSchemaException(Properties.Resources.ImportError_Library_HideWhenReferencedAsDependencyMalformed);
					}

					bool publishSymbolsInContainer = false;
            		try
                	{
						if (childElement.HasAttribute("PublishSymbolsInContainer"))
						{
							publishSymbolsInContainer = XmlConvert.ToBoolean(childElement.GetAttribute("PublishSymbolsInContainer"));
						}
					}
	                catch
	                {
						throw new XmlSchemaException(Properties.Resources.ImportError_Library_PublishSymbolsInContainerMalformed);	
					}

					bool systemLibrary = false;
					try
					{
						if (childElement.HasAttribute("SystemLibrary"))
						{
							systemLibrary = XmlConvert.ToBoolean(childElement.GetAttribute("SystemLibrary"));
						}
					}
					catch
					{
						throw new XmlSchemaException(Properties.Resources.ImportError_Library_SystemLibraryMalformed);
					}

					bool linkAll = false;
					try
					{
						if (childElement.HasAttribute("LinkAllContent"))
						{
							linkAll = XmlConvert.ToBoolean(childElement.GetAttribute("LinkAllContent"));
						}
					}
					catch
					{
						throw new XmlSchemaException(Properties.Resources.ImportError_Library_LinkAllContentMalformed);
					}

					// A leading '#' marks a placeholder, for which DefaultResolution becomes
					// required and ResolverGuid optional. For a normal library both keep their
					// defaults, null and the default resolver, and AddLibrary's managed branch
					// does not use them.
					bool isPlaceholder = name.StartsWith("#");
					string defaultResolution = null;
					Guid resolverGuid = GUID_PLACEHOLDERRESOLUTION;
					if (isPlaceholder)
					{
						if (!childElement.HasAttribute("DefaultResolution"))
						{
							throw new XmlSchemaException(Properties.Resources.ImportError_Library_DefaultResolutionMissing);
						}

						defaultResolution = childElement.GetAttribute("DefaultResolution");

						try
						{
							if (childElement.HasAttribute("ResolverGuid"))
							{
								// The Guid constructor throws on text that is not in a GUID
								// format, and that failure is reported as a malformed
								// ResolverGuid.
								resolverGuid = new Guid(childElement.GetAttribute("ResolverGuid"));
							}
						}
						catch
						{
							throw new XmlSchemaException(Properties.Resources.ImportError_Library_ResolverGuidMalformed);
						}
					}

                    // Created fresh for each library, so parameters never carry over from one
                    // library to the next.
                    LDictionary<string, IExpression> libraryParameters = new LDictionary<string, IExpression>();
                    
					ImportLibraryParameters(childElement, libraryParameters);

					// Each call looks up the manager again and adds at most one item, returning
					// early when a matching item already exists.
					AddLibrary(nProjectHandle, parentObjectGuid, name, nameSpace, hideWhenReferencedAsDependency, publishSymbolsInContainer, systemLibrary, defaultResolution, resolverGuid, linkAll, libraryParameters);
				}
			}

			// Возвращаем Guid.Empty, так как в это время мы не знаем какой GUID будет у объекта
			// и следовательно не сможем запомнить GUID импортируемого объекта для последующих импортов.
			// Но на самом деле наверно возвращать надо Guid объекта LIBRARIES
			Guid libGuid = Guid.Empty;
			// Here the manager is matched by ILibManObject11 and parent, whereas AddLibrary tests
			// for ILibManObject. The first match gets addData and parameter lists and is passed to
			// SetObject in finally, even if reading throws.
			foreach (var obj in APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle))
			{
				IMetaObjectStub metaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, obj);
				if (typeof(ILibManObject11).IsAssignableFrom(metaObjectStub.ObjectType) &&
				    metaObjectStub.ParentObjectGuid == parentObjectGuid)
				{
					IMetaObject o = null;
					try
					{
						o = APEnvironment.ObjectMgr.GetObjectToModify(metaObjectStub.ProjectHandle, metaObjectStub.ObjectGuid);
						ReadCustomerAddData(RootElement["addData"], o.Object, PLCopenXMLObjectType.LibMan, reporter);

						ReadParameterLists((ILibManObject11)o.Object);
					}
					finally
					{
						APEnvironment.ObjectMgr.SetObject(o);
					}

					libGuid = obj;
					break;
				}
			}

			// Reached when no manager implementing ILibManObject11 sits under the parent, for
			// example when the element has no Library children. A new manager is then created to
			// carry the addData.
			if (libGuid == Guid.Empty)
			{
				ILibManObject libMan = APEnvironment.CreateLibManObject();

				ReadCustomerAddData(RootElement["addData"], libMan, PLCopenXMLObjectType.LibMan, reporter);

				libGuid = APEnvironment.ObjectMgr.AddObject(nProjectHandle, parentObjectGuid, Guid.NewGuid(), libMan, s_stName);
			}

			return Guid.Empty;
		}

		/// <summary>
		/// Reads Parameter children of a Parameters element and leaves the dictionary unchanged
		/// when there is none. Each non-empty Value is scanned and parsed as a single operand. Only
		/// literal expressions are stored, keyed by Name, so a repeated name overwrites the earlier
		/// one. Empty or non-literal values are skipped without a report, while a missing Name
		/// throws.
		/// </summary>
		private static void ImportLibraryParameters(XmlElement childElement, IDictionary<string, IExpression> parameters)
		{
			if (childElement["Parameters"] == null)
			{
				return;
			}

			foreach (XmlNode parameterNode in childElement["Parameters"].ChildNodes)
			{
				if (parameterNode.Name == "Parameter" && parameterNode.NodeType == XmlNodeType.Element)
				{
					XmlElement parameterElement = (XmlElement) parameterNode;

					if (!parameterElement.HasAttribute("Name"))
					{
						throw new XmlSchemaException("ImportError_Parameter_NameMissing");
					}
					string paramName = parameterElement.GetAttribute("Name");
					string paramValue = parameterElement.GetAttribute("Value");
					if (!string.IsNullOrEmpty(paramValue))
					{
						var scanner = APEnvironment.LanguageModelMgr.CreateScanner(paramValue, false, false, false, false);
						var parser = APEnvironment.LanguageModelMgr.CreateParser(scanner);
						IExpression expression = parser.ParseOperand();

						if (expression is ILiteralExpression)
						{
							parameters[paramName] = expression;
						}
					}
				}
			}
		}

		/// <summary>
		/// Создает объект library, создает LibManItem и включает его в текущий LIBMAN папки для библиотек.
		/// </summary>
		private static void AddLibrary(int nProjectHandle, Guid parentObjectGuid, string stName, string stNamespace, bool bHideWhenReferencedAsDependency, bool bPublishSymbolsInContainer, bool bSystemLibrary, string stDefaultResolution, Guid resolverGuid, bool bLinkAll, IDictionary<string, IExpression> parameters)
		{
			// сначала проверяем существует ли LIBMAN в папке для библиотек. Если нет, создаем его
			Guid libGuid = Guid.Empty;
			// The first ILibManObject under the parent is used. If there is none, one is created
			// and added, so later calls in the same import find it.
			foreach (var obj in APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle))
			{
				IMetaObjectStub metaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, obj);
				if (typeof(ILibManObject).IsAssignableFrom(metaObjectStub.ObjectType) &&
					metaObjectStub.ParentObjectGuid == parentObjectGuid)
				{
					libGuid = obj;
					break;
				}
			}

			if (libGuid == Guid.Empty)
			{
				ILibManObject libMan = APEnvironment.CreateLibManObject();
				libGuid = APEnvironment.ObjectMgr.AddObject(nProjectHandle, parentObjectGuid, Guid.NewGuid(), libMan, s_stName);
			}

			// затем создаем ILibManItem
			if (stName.StartsWith("#"))
			{
				// это placeholder
				// проверим, содержит ли LIBMAN уже такой же placeholder, и добавляем его только если в LIBMAN нет аналогичного по имени и резолвингу placeholder'а
				IMetaObject o = APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, libGuid);
				ILibManObject libMan = o?.Object as ILibManObject;
				if (libMan != null)
				{
					// The duplicate check runs on a read copy. A placeholder whose name matches
					// stName without the '#', ignoring case, ends the call when its resolver
					// equals resolverGuid or when it cannot report one. For example, "#Util"
					// matches an existing placeholder "util".
					foreach (ILibManItem lmi in libMan.GetAllLibraries(false))
					{
						if (lmi is IPlaceholderLibManItem plhd && string.Compare(plhd.PlaceholderName, stName.Substring(1), StringComparison.OrdinalIgnoreCase) == 0)
						{
							if (!(plhd is IPlaceholderLibManItem2 ex2) || ex2.ResolverGuid == resolverGuid)
							    return;
						}
					}
				}

				try
				{
					// From here the manager is held for modification, and finally calls SetObject
					// whenever it is, also when a NotSupportedException is thrown below.
					o = APEnvironment.ObjectMgr.GetObjectToModify(nProjectHandle, libGuid);

					// LIBMAN должен поддерживать ILibManObject3, чтобы принять placeholder, ошибку нельзя переводить, пока это не произойдет
					if (!(o.Object is ILibManObject3 extLibMan))
					{
						throw new NotSupportedException("This operation requires ILibManObject3.");
					}
					
					// добавляем placeholder
					if (extLibMan.CreatePlaceholderLibManItem(stName.Substring(1), stDefaultResolution) is IPlaceholderLibManItem plcHldObj)
					{
						// If the created item is not an IPlaceholderLibManItem, nothing is added
						// and the call returns without a report.
						plcHldObj.Namespace = stNamespace;

						// Set extended attributes if supported
						if (plcHldObj is IExtendedLibManItemAttributes extItemAttrib)
						{
							extItemAttrib.HideWhenReferencedAsDependency = bHideWhenReferencedAsDependency;
							extItemAttrib.PublishSymbolsInContainer = bPublishSymbolsInContainer;
						}
						else if (bHideWhenReferencedAsDependency || bPublishSymbolsInContainer)
						{
							// We have to set at least one of the attributes introduced with ILibManItem2 (item shall be hidden or variables published), but can not becasue is not supported
							throw new NotSupportedException("Setting 'HideWhenReferencedAsDependency' or 'PublishSymbolsInContainer' requires at least IExtendedLibManItemAttributes.");
						}

						// Each optional feature follows one rule: it is set when the item supports
						// the interface, and otherwise an exception is thrown only if the
						// requested value differs from its default. Items without these interfaces
						// still import when all flags are false and the resolver is the default.
						if (plcHldObj is IExtendedLibManItemAttributes2 extItemAttrib2)
						{
							extItemAttrib2.SystemLibrary = bSystemLibrary;
						}
						else if (bSystemLibrary)
						{
							throw new NotSupportedException("Adding a placeholder as system library requires at least IExtendedLibManItemAttributes2.");
						}

						if (plcHldObj is IPlaceholderLibManItem2 placeholderItem2)
						{
							placeholderItem2.ResolverGuid = resolverGuid;
						}
						else if (resolverGuid != GUID_PLACEHOLDERRESOLUTION)
						{
							throw new NotSupportedException("Specifying a resolver GUID requires at least IPlaceholderLibManItem2.");
						}

						if (plcHldObj is IExtendedLibManItemAttributes3 exlmita3)
						{
							exlmita3.LinkAllContent = bLinkAll;
						}
						else if (bLinkAll)
						{
							throw new NotSupportedException("Link all requires at least IExtendedLibManAttributes3.");
						}

						// Parameter values go into the manager being modified, keyed by the new
						// item's name, and are filled before the item is added.
						Dictionary<string, IExpression> libParams = (extLibMan as ILibManObject11)?.GetParameterValues(plcHldObj.Name);
						// A manager without parameter support still accepts an empty or null
						// parameter set; only a non-empty one throws.
						if (libParams != null && parameters != null)
						{
							foreach (var param in parameters)
							{
								libParams[param.Key] = param.Value;
							}
						}
						else if (parameters != null && parameters.Count > 0)
						{
							throw new NotSupportedException("Parameters require at least ILibManItem3.");
						}

						// The item is added only after every attribute and parameter has been
						// applied.
						extLibMan.Add(plcHldObj);
					}
				}
				finally
				{
					if (o != null && o.IsToModify)
					{
						APEnvironment.ObjectMgr.SetObject(o);
					}
				}
			}
			else
			{
				// это обычная манагед библиотека
				IMetaObject o = APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, libGuid);
				ILibManObject libMan = o?.Object as ILibManObject;
				if (libMan != null)
				{
					// Managed libraries are matched by full name, ignoring case, and an existing
					// match ends the call with no change.
					foreach (ILibManItem lmi in libMan.GetAllLibraries(false))
					{
						if (string.Compare(lmi.Name, stName, StringComparison.OrdinalIgnoreCase) == 0)
						{
							return;
						}
					}
				}

				try
				{
					o = APEnvironment.ObjectMgr.GetObjectToModify(nProjectHandle, libGuid);

					// LIBMAN должен поддерживать ILibManObject2, чтобы принять новый манагед ILibManItem, ошибку нельзя переводить, пока это не произойдет
					if (!(o.Object is ILibManObject2 extLibMan))
					{
						throw new NotSupportedException("This operation requires ILibManObject2.");
					}

					// добавляем манагед библиотеку с заданным именем
					ILibManItem libManItem = extLibMan.CreateManagedLibManItem(stName);
					libManItem.Namespace = stNamespace;

					// Set extended attributes if supported
					if (libManItem is IExtendedLibManItemAttributes extItemAttrib)
					{
						extItemAttrib.HideWhenReferencedAsDependency = bHideWhenReferencedAsDependency;
						extItemAttrib.PublishSymbolsInContainer = bPublishSymbolsInContainer;
					}
					else if (bHideWhenReferencedAsDependency || bPublishSymbolsInContainer)
					{
						// We have to set at least one of the attributes introduced with ILibManItem2 (item shall be hidden or variables published), but can not becasue is not supported
						throw new NotSupportedException("Setting 'HideWhenReferencedAsDependency' or 'PublishSymbolsInContainer' requires at least IExtendedLibManItemAttributes.");
					}

					// The same optional-feature checks as for placeholders, except that no
					// resolver GUID is set here.
					if (libManItem is IExtendedLibManItemAttributes2 extItemAttrib2)
					{
						extItemAttrib2.SystemLibrary = bSystemLibrary;
					}
					else if (bSystemLibrary)
					{
						throw new NotSupportedException("Adding a library as system library requires at least IExtendedLibManItemAttributes2.");
					}

					if (libManItem is IExtendedLibManItemAttributes3 extItemAttrib3)
					{
						extItemAttrib3.LinkAllContent = bLinkAll;
					}
					else if (bLinkAll)
					{
						throw new NotSupportedException("Link all requires at least IExtendedLibManAttributes3.");
					}

					// The parameter table is keyed by the Name the created item reports.
					Dictionary<string, IExpression> libParams = (extLibMan as ILibManObject11)?.GetParameterValues(libManItem.Name);
					if (libParams != null && parameters != null)
					{
						foreach (var param in parameters)
						{
							libParams[param.Key] = param.Value;
						}
					}
					else if (parameters != null && parameters.Count > 0)
					{
						throw new NotSupportedException("Parameters require at least ILibManItem3.");
					}
					
					extLibMan.Add(libManItem);
				}
				finally
				{
					if (o != null && o.IsToModify)
					{
						APEnvironment.ObjectMgr.SetObject(o);
					}
				}
			}
		}

		/// <summary>
		/// Возвращает фабрику объектов текущего импорта.
		/// </summary>
		protected override IObjectFactory ObjectFactory
		{
			get { return s_objectFactory; }
		}

		public override bool AcceptsParentObject(IObject obj)
		{
			if (obj == null)
			{
				// Подразумевается, что родительский объект может быть создан
				return true;
			}
			// Менеджер библиотек может быть вложен только в объект приложения
			if (obj is IApplicationObject)
			{
				return true;
			}

			return false;
		}

		#region Парсинг PPX

		/// <summary>
		/// For each ParameterList child of LibraryParameters, the LibraryId is required and selects
		/// the manager's parameter dictionary for that library. Values are written into that
		/// dictionary with the same literal-only rule used for per-library parameters. Runs only
		/// from Import, after the Library children have been added.
		/// </summary>
		private void ReadParameterLists(ILibManObject11 lmo11)
		{
			XmlElement parameterListElement = RootElement["LibraryParameters"];
			if (parameterListElement == null)
			{
				return;
			}

			foreach (XmlNode childNode in parameterListElement.ChildNodes)
			{
				if (XmlNodeType.Element != childNode.NodeType || "ParameterList" != childNode.Name)
				{
					continue;
				}
				XmlElement childElement = childNode as XmlElement;
				if (!childElement.HasAttribute("LibraryId"))
				{
					throw new XmlSchemaException("ImportError_ParameterList_LibraryIdMissing");
				}
				string stLibraryId = childElement.GetAttribute("LibraryId");
				Dictionary<string, IExpression> dict = lmo11.GetParameterValues(stLibraryId);
				ImportLibraryParameters(childElement, dict);
			}
		}

		#endregion
	}
}
