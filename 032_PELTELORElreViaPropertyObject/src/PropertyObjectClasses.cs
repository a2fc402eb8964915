using System;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.VarDeclObject;

[assembly: PlugInGuid("{C3E5A7B9-2D4F-4A6C-8E0B-1D3F5A7C9E42}")]

namespace PELTELOR.ElreVia.PropertyObject
{
	/// <summary>
	/// A property of a POU. Its declaration reads "PROPERTY [access] Name : Type" followed by its
	/// variables; its get and set accessors are its child objects.
	/// </summary>
	[TypeGuid("{8E0A2C4D-6F1B-4D3E-A5C7-9B1D3F5A7C63}")]
	[StorageVersion("3.3.0.0")]
	public class PropertyObject : GenericObject2, IObject
	{
		private static readonly Regex s_header = new Regex(@"^\s*PROPERTY\s+(?:(PUBLIC|PRIVATE|PROTECTED|INTERNAL)\s+)?(?:(?:FINAL|ABSTRACT)\s+)?\w+\s*:\s*([^\r\n;(]+)", RegexOptions.IgnoreCase);
		private static readonly Regex s_monitoring = new Regex(@"\{\s*attribute\s+'monitoring'\s*:=\s*'variable'\s*\}", RegexOptions.IgnoreCase);
		private static readonly Regex s_firstVar = new Regex(@"\bVAR\b\s+(?:\{[^}]*\}\s*)*(\w+)\s*:", RegexOptions.IgnoreCase);

		[DefaultSerialization("Interface")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		private ITextVarDeclObject _interface;

		public PropertyObject()
		{
		}

		public PropertyObject(ITextVarDeclObject declaration)
		{
			_interface = declaration;
		}

		public ITextVarDeclObject Interface => _interface;

		/// <summary>
		/// The property type from the declaration (null if it has none); stAccess is the access
		/// specifier the accessors are declared with (empty when none is given).
		/// </summary>
		public ICompiledType GetTypeDefinition(out string stAccess)
		{
			Match m = s_header.Match(_interface?.GetDeclarationSnippet() ?? string.Empty);
			stAccess = m.Success ? m.Groups[1].Value.ToUpperInvariant() : string.Empty;
			return m.Success ? APEnvironment.LMServiceProvider.CreatorService.CreateParser(m.Groups[2].Value).ParseType() : null;
		}

		/// <summary>
		/// With {attribute 'monitoring' := 'variable'} the property is monitored through the first
		/// variable it declares: its name, else null.
		/// </summary>
		public string GetWatchVariable(out bool bIsFirstVarWatchvariable)
		{
			string stDeclaration = _interface?.GetDeclarationSnippet() ?? string.Empty;
			Match m = s_firstVar.Match(stDeclaration);
			bIsFirstVarWatchvariable = s_monitoring.IsMatch(stDeclaration) && m.Success;
			return bIsFirstVarWatchvariable ? m.Groups[1].Value : null;
		}

		public IMetaObject MetaObject { get; set; }
		public Guid Namespace => PouNamespace;
		internal static readonly Guid PouNamespace = new Guid("{2A4C6E8F-0B1D-4F3A-9C5E-7A9C1E3A5C84}");
		public IEmbeddedObject[] EmbeddedObjects => new IEmbeddedObject[] { _interface };
		public bool CheckName(string stName) => Regex.IsMatch(stName ?? string.Empty, @"^[A-Za-z_]\w*$");
		public bool AcceptsChildObject(Type childObjectType) => typeof(AbstractPropertyAccessorObject).IsAssignableFrom(childObjectType);
		public bool AcceptsParentObject(IObject parentObject) => true;

		/// <summary>
		/// A property has at most one get and one set accessor.
		/// </summary>
		public int CheckRelationships(IObject parentObject, IObject[] childObjects)
		{
			var accessors = childObjects.OfType<AbstractPropertyAccessorObject>().ToList();
			return accessors.Count(a => a.IsGetAccessor) > 1 || accessors.Count(a => !a.IsGetAccessor) > 1 ? 1 : 0;
		}
	}

	public interface IPropertyAccessorObject : IObject, ILanguageModelProviderBuildPropertiesControl
	{
		bool IsGetAccessor { get; }
		IImplementationObject Implementation { get; set; }
		string GetLanguageModelImplementation();
		string GetLanguageModelInterfaceRaw();
	}

	public interface IInterfacePropertyAccessorObject : IPropertyAccessorObject
	{
	}

	public interface IAbstractFunctionblockPropertyAccessorObject : IInterfacePropertyAccessorObject
	{
	}

	/// <summary>
	/// The get or set accessor of a property: a method named __get/__set plus the property name,
	/// with its own declaration (Interface) and, depending on the kind, a body.
	/// </summary>
	public abstract class AbstractPropertyAccessorObject : GenericObject2, IObject
	{
		protected IMetaObject _metaObject;

		[DefaultSerialization("IsGet")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Copy)]
		protected internal bool _bGet;

		[DefaultSerialization("Interface")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		private ITextVarDeclObject _interface = new TextVarDeclObject();

		public ITextVarDeclObject Interface
		{
			get { return _interface; }
			set { _interface = value; }
		}

		public bool IsGetAccessor => _bGet;

		public abstract IImplementationObject Implementation { get; set; }
		public abstract IEmbeddedObject[] EmbeddedObjects { get; }
		public abstract string GetLanguageModelImplementation();
		public abstract IObjectFactory ObjectFactory { get; }

		/// <summary>
		/// Called when the body object is replaced; the embedded objects are read from the
		/// current body, so nothing is cached that needs renewing.
		/// </summary>
		protected void UpdateImplementation()
		{
		}

		/// <summary>
		/// The name the compiler knows the accessor by: __get or __set and the property name.
		/// </summary>
		public string GetLanguageModelName()
		{
			return (_bGet ? "__get" : "__set") + GetProperty(out _)?.MetaObject?.Name;
		}

		private PropertyObject GetProperty(out IMetaObject propertyMetaObject)
		{
			propertyMetaObject = null;
			if (_metaObject == null || _metaObject.ParentObjectGuid == Guid.Empty)
				return null;
			propertyMetaObject = APEnvironment.ObjectMgr.GetObjectToRead(_metaObject.ProjectHandle, _metaObject.ParentObjectGuid);
			return propertyMetaObject.Object as PropertyObject;
		}

		/// <summary>
		/// The set accessor's method header: the value comes in as an input named like the
		/// property.
		/// </summary>
		public virtual string GetLanguageModelInterfaceRaw()
		{
			return GetLanguageModelInterfaceRaw(false);
		}

		/// <summary>
		/// The accessor's method header for the compiler: a getter returns the property type, a
		/// setter takes it as input; bInterface leaves out the local variables of a body.
		/// </summary>
		public string GetLanguageModelInterfaceRaw(bool bInterface)
		{
			IMetaObject propertyMetaObject;
			PropertyObject property = GetProperty(out propertyMetaObject);
			if (property == null)
				return null;
			string stAccess;
			ICompiledType type = property.GetTypeDefinition(out stAccess);
			string stType = type == null ? "INT" : type.ToString();
			string stHeader = "METHOD " + (stAccess.Length > 0 ? stAccess + " " : string.Empty) + GetLanguageModelName();
			string stDeclaration = bInterface ? string.Empty : Interface.GetDeclarationSnippet();
			if (_bGet)
				return stHeader + " : " + stType + "\r\n" + stDeclaration;
			return stHeader + "\r\nVAR_INPUT\r\n\t" + propertyMetaObject.Name + " : " + stType + ";\r\nEND_VAR\r\n" + stDeclaration;
		}

		public IMetaObject MetaObject
		{
			get { return _metaObject; }
			set { _metaObject = value; }
		}

		public Guid Namespace => PropertyObject.PouNamespace;
		public bool CheckName(string stName) => stName == "Get" || stName == "Set";
		public bool AcceptsChildObject(Type childObjectType) => false;
		public bool AcceptsParentObject(IObject parentObject) => parentObject is PropertyObject;
		public int CheckRelationships(IObject parentObject, IObject[] childObjects) => parentObject is PropertyObject ? 0 : 1;
	}

	/// <summary>
	/// Creates an accessor of one kind; an accessor with a body gets an empty body from the
	/// installed implementation factory.
	/// </summary>
	public abstract class AbstractAccessorFactory : IObjectFactory
	{
		protected abstract AbstractPropertyAccessorObject CreateAccessor();

		public IObject Create()
		{
			AbstractPropertyAccessorObject accessor = CreateAccessor();
			if (accessor is PropertyAccessorObject)
				accessor.Implementation = APEnvironment.CreateImplementationObjectFactories()?.FirstOrDefault()?.Create();
			return accessor;
		}
	}

	[TypeGuid("{A1C3E5F7-1B2D-4E6F-8A0C-2E4A6C8E0A17}")]
	public class GetAccessorFactory : AbstractAccessorFactory
	{
		protected override AbstractPropertyAccessorObject CreateAccessor() => new PropertyAccessorObject { _bGet = true };
	}

	[TypeGuid("{B2D4F6A8-2C3E-4F7A-9B1D-3F5B7D9F1B28}")]
	public class SetAccessorFactory : AbstractAccessorFactory
	{
		protected override AbstractPropertyAccessorObject CreateAccessor() => new PropertyAccessorObject { _bGet = false };
	}

	[TypeGuid("{C3E5A7B9-3D4F-4A8B-8C2E-4A6C8E0A2C39}")]
	public class InterfaceGetAccessorFactory : AbstractAccessorFactory
	{
		protected override AbstractPropertyAccessorObject CreateAccessor() => new InterfacePropertyAccessorObject { _bGet = true };
	}

	[TypeGuid("{D4F6B8CA-4E5A-4B9C-9D3F-5B7D9F1B3D4A}")]
	public class InterfaceSetAccessorFactory : AbstractAccessorFactory
	{
		protected override AbstractPropertyAccessorObject CreateAccessor() => new InterfacePropertyAccessorObject { _bGet = false };
	}

	[TypeGuid("{E5A7C9DB-5F6B-4CAD-8E4A-6C8E0A2C4E5B}")]
	public class AbstractFunctionblockPropertyGetAccessorFactory : AbstractAccessorFactory
	{
		protected override AbstractPropertyAccessorObject CreateAccessor() => new AbstractFunctionblockPropertyAccessorObject { _bGet = true };
	}

	[TypeGuid("{F6B8DAEC-6A7C-4DBE-9F5B-7D9F1B3D5F6C}")]
	public class AbstractFunctionblockPropertySetAccessorFactory : AbstractAccessorFactory
	{
		protected override AbstractPropertyAccessorObject CreateAccessor() => new AbstractFunctionblockPropertyAccessorObject { _bGet = false };
	}
}
