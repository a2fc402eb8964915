/*
 * Models property accessors that have a declaration but no body: Implementation is always null and
 * drops writes, the implementation text is null, and only Interface is embedded. On compilers
 * 3.5.10 and later the declaration text comes from the base class with its flag set. On older
 * compilers a getter header is built here from the parent PropertyObject's type. The factory is
 * found by the TypeGuid of a get or set factory type chosen by _bGet, and the
 * abstract-function-block subclass changes only that factory pair.
 */
using System;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.VarDeclObject;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.LanguageModelUtilities;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.PropertyObject
{
	[TypeGuid("{28747452-a93d-4b34-8d05-d2c6018edd7d}")]
	[StorageVersion("3.3.0.0")]
	public class InterfacePropertyAccessorObject :
			AbstractPropertyAccessorObject,
			IInterfacePropertyAccessorObject
	{

		#region IInterfacePropertyAccessorObject Members

		public override PELTELOR.ElreVia.ImplementationObject.IImplementationObject Implementation
		{
			get
			{
				return null;
			}
			set
			{
				//nothing todo
			}
		}

		public override string GetLanguageModelImplementation()
		{
			return null;
		}

		public override PELTELOR.ElreVia.Core.Objects.IEmbeddedObject[] EmbeddedObjects
		{
			get 
			{ 
				return new IEmbeddedObject[] { Interface };
			}
		}

		/// <summary>
		/// Get guid of type.
		/// </summary>
		public static Guid TypeGuid
		{
			get
			{
				// Index 0 relies on the TypeGuid attribute declared on this class; the fixed
				// typeof gives this class's GUID even when reached through the subclass name.
				TypeGuidAttribute attr = (TypeGuidAttribute)typeof(InterfacePropertyAccessorObject).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0];
				return attr.Guid;
			}
		}

		/// <summary>
		/// Interface fragment, only usable by Interface object
		/// </summary>
		/// <returns></returns>
		public override string GetLanguageModelInterfaceRaw()
		{
			if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 10))
			{
				return base.GetLanguageModelInterfaceRaw(true);
			}
			else
			{
				// Without a meta object or a parent guid the owning property can't be found, so
				// there is no declaration.
				if (_metaObject == null)
				{
					return null;
				}
				if (_metaObject.ParentObjectGuid == Guid.Empty)
				{
					return null;
				}
				PELTELOR.ElreVia.Core.Objects.IMetaObject set_metaObject = APEnvironment.ObjectMgr.GetObjectToRead(_metaObject.ProjectHandle, _metaObject.ParentObjectGuid);
				System.Diagnostics.Debug.Assert(set_metaObject != null);
				PropertyObject property = set_metaObject.Object as PropertyObject;
				if (property == null)
				{
					return null;
				}
				string getterName = string.Empty;
				// The getter name returned alongside the type goes before the accessor name in the
				// header.
				PELTELOR.ElreVia.Core.LanguageModel.ICompiledType get_propType = property.GetTypeDefinition(out getterName);
				// No type definition falls back to INT; a reference type is written as REFERENCE
				// TO followed by its base type.
				string propTypeName = get_propType == null ? "INT" : get_propType.ToString();
				if (get_propType!=null && get_propType.Class==TypeClass.Reference)
				{
					propTypeName = "REFERENCE TO " + get_propType.BaseType.ToString();
				}
				if (IsGetAccessor)//get acessor
				{
					// Yields METHOD, getter name, accessor name, colon and type, an empty VAR
					// block, then the Interface declaration snippet, each on a tab-indented line.
					return string.Format("\r\n\t\t\t\tMETHOD {3} {0} : {1}\r\n\t\t\t\tVAR\r\n\t\t\t\tEND_VAR\r\n\t\t\t\t{2}\r\n\t\t\t\t",
					 GetLanguageModelName(), propTypeName, Interface.GetDeclarationSnippet(), getterName);
				}
				else // set accessor
				{
					// Set accessors on older compilers take the base text from the overload
					// without the flag.
					return base.GetLanguageModelInterfaceRaw();
				}
			}
		}


		public override PELTELOR.ElreVia.Core.Objects.IObjectFactory ObjectFactory
		{
			get
			{
				Guid factoryId = TypeGuidAttribute.FromType(_bGet ? typeof(InterfaceGetAccessorFactory) : typeof(InterfaceSetAccessorFactory)).Guid;
				return APEnvironment.ObjectMgr.ObjectFactoryManager.GetFactory(factoryId);
			}
		}

		#endregion

		#region ILanguageModelProviderBuildPropertiesControl Members

		public bool ShowPropertiesDialog
		{
			get { return true; }
		}

		public bool ExcludeFromBuildEnabled
		{
			get { return true; }
		}

		public bool ExternalEnabled
		{
			get { return true; }
		}

		public bool EnableSystemCallEnabled
		{
			get { return true; }
		}

		public bool LinkAlwaysEnabled
		{
			get { return true; }
		}

		public bool CompilerDefinesEnabled
		{
			get { return true; }
		}

		#endregion
	}

	[TypeGuid("{1804C174-C13B-4DA4-AF35-7BAE0F2085D7}")]
	[StorageVersion("3.5.13.0")]
	public class AbstractFunctionblockPropertyAccessorObject : InterfacePropertyAccessorObject,
		IAbstractFunctionblockPropertyAccessorObject
	{
		#region IAbstractFunctionblockPropertyAccessorObject Members

		public override PELTELOR.ElreVia.Core.Objects.IObjectFactory ObjectFactory
		{
			get
			{
				Guid factoryId = TypeGuidAttribute.FromType(_bGet ? typeof(AbstractFunctionblockPropertyGetAccessorFactory) : typeof(AbstractFunctionblockPropertySetAccessorFactory)).Guid;
				return APEnvironment.ObjectMgr.ObjectFactoryManager.GetFactory(factoryId);
			}
		}

		#endregion
	}
}
