/*
 * Models a property accessor that owns a body and builds the text the compiler sees for it.
 * GetLanguageModelImplementation reaches the parent PropertyObject through the meta object's
 * parent guid and starts from the body snippet. If the property names a watch variable, it adds an
 * assignment copying the property into it. Getters get an implicit block assigning the property to
 * the accessor name, unless newer compilers treat the body as a bare expression. Setters get only
 * the watch assignment, placed first.
 */
using System;
using System.Linq;

using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.VarDeclObject;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.LanguageModelUtilities;

using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core;


namespace PELTELOR.ElreVia.PropertyObject
{
	[TypeGuid("{792f2eb6-721e-4e64-ba20-bc98351056db}")]
	[StorageVersion("3.3.0.0")]
	public class PropertyAccessorObject :
			AbstractPropertyAccessorObject,
			IPropertyAccessorObject
	{
		private IImplementationObject _implementation = null;
		[DefaultSerialization("Implementation")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		public override IImplementationObject Implementation
		{
			get
			{
				return _implementation;
			}
			set 
			{
				_implementation = value;
				// Each assignment, null included, runs UpdateImplementation after storing the
				// value.
				UpdateImplementation();
			}
		}

		public override IEmbeddedObject[] EmbeddedObjects
		{
			get 
			{ 
				// Both declaration and body are embedded, unlike the interface-only accessor.
				return new IEmbeddedObject[] { Interface, Implementation };
			}
		}

		/// <summary>
		/// Get guid of type.
		/// </summary>
		public static Guid TypeGuid
		{
			get
			{
				TypeGuidAttribute attr = (TypeGuidAttribute)typeof(PropertyAccessorObject).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0];
				return attr.Guid;
			}
		}

		/// <summary>
		/// Implementationteil wird generiert, falls zugeweisende (zu getsende) variable als watchvariable
		/// definiert ist.
		/// Watch and ForceValues ist ein compiler-version von 3.5.13 m vorhanden
		/// </summary>
		/// <returns></returns>
		public override string GetLanguageModelImplementation()
		{
			#region AP: Returns the PropertyAccessorObject as it would be seen by the compiler in the impelmentation part (enriched by the automatically added get-code)

			//elements needened for the implementation
			//property
			//property.Implementation
			//property.Interface-> Type

			if (_metaObject == null)
			{
				return null;
			}
			if (_metaObject.ParentObjectGuid == Guid.Empty)
			{
				return null;
			}
			IMetaObject metaObj = APEnvironment.ObjectMgr.GetObjectToRead(_metaObject.ProjectHandle, _metaObject.ParentObjectGuid);
			System.Diagnostics.Debug.Assert(metaObj != null);
			PropertyObject property = metaObj.Object as PropertyObject;
			if (property == null)
			{
				return null;
			}
			// Implementation must be set by now; its snippet is the text every branch below
			// extends.
			string retval = Implementation.GetImplementationSnippet();
			bool isFirstVarWatchvariable = false;
			// A null name means the property has no watch variable, and no watch assignment is
			// built.
			string watchVarGet = property.GetWatchVariable(out isFirstVarWatchvariable);
			string getSetImplementation = string.Empty;
			bool isReference;
			string getterName;
			// Reference-typed properties are copied with REF= instead of :=; for the watch
			// assignment this applies only on compiler 3.5.13 or later.
			if (property.GetTypeDefinition(out getterName) != null)
			{
				isReference = property.GetTypeDefinition(out getterName).Class == TypeClass.Reference;
			}
			else
			{
				isReference = false;
			}
			if (watchVarGet!=null)
			{
				if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 13) & isReference)
				{
					// Watch variable W on property P gives W REF= P; followed by CR LF.
					getSetImplementation += watchVarGet + " REF= " + metaObj.Name+";\r\n";
				}
				else
				{
					getSetImplementation += watchVarGet + " := " + metaObj.Name + ";\r\n";//from the struct of AddWatchVariableFlags
				}		
			}
			 
			if (IsGetAccessor)//get Accessor
			{
				#region AP: returns a statement/expression
                //AP: Performance optimization for ELREVIA 3.5.19.1: PARSE CODE 
                IParser parser = null;
                if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 19, 2))
                {
                    IScanner scan = APEnvironment.LMServiceProvider.CreatorService.CreateScanner(retval, true, false, false, false);
                    parser = APEnvironment.LMServiceProvider.CreatorService.CreateParser(scan);
                }
                else
                {
                    parser = APEnvironment.LMServiceProvider.CreatorService.CreateParser(retval);
                }
				// issingleExpr becomes true when the precompile service reports any error-severity
				// message for the parsed statement, and stays false if that service isn't
				// available.
				ISequenceStatement st = parser.ParseStatement(); 
		        bool issingleExpr = false;
		        ILMPreCompileService3 service = APEnvironment.LMServiceProvider.PreCompileService as ILMPreCompileService3;
		        if (service!=null)
		        {
			        issingleExpr = (service.GetExprementMessages(st)).Any(x => Severity.Error == x.Severity);
		        }
		        // Only with compiler 3.5.17 or later is such a body returned as is, with no watch
		        // assignment and no implicit block.
		        if (issingleExpr.Equals(true) && APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3,5,17,0))//expressions need not a return label position
		        {
			        return retval;//return nearly unchanged implementation statement without statement separator WITHOUT implicit on / off
		        }
		        #endregion

				retval += "{implicit on}\r\n";
				if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 1, 0))//Statements may have two return positions (jump/label and toEnd) if the property has already been implemented
				{
					retval += "{returnlabelposition}\r\n";
				}
				// Getter text order: body, implicit on, return label marker when supported, {p 0},
				// watch assignment, getter assignment, implicit off.
				retval += "{p 0}";
				retval += getSetImplementation;
				if (isReference)
				{
					// Accessor name G on property P gives G REF= P for references, else G := P.
					retval += GetLanguageModelName() + " REF= " + metaObj.Name;
				}
				else
				{
					retval += GetLanguageModelName() + " := " + metaObj.Name;
				}
				retval += ";\r\n{implicit off}\r\n";
			}
			else if (watchVarGet!=null)
			{
				string assignmentWatchvariableString = "{implicit on}\r\n";//Hint: Withnout implicit on / OFF the compiler can acknowledge the watchvar, but no generated statements must refer to variables of overriden POUs / static members are not visible
				assignmentWatchvariableString += getSetImplementation;
				assignmentWatchvariableString += "{implicit off}\r\n";
				// Setters get the watch assignment, wrapped in its own implicit on/off pair, in
				// front of the body; with no watch variable the body is returned unchanged.
				retval = retval.Insert(0, assignmentWatchvariableString);
			}
			return retval;
			#endregion
		}


		public override PELTELOR.ElreVia.Core.Objects.IObjectFactory ObjectFactory
		{
			get
			{
				Guid factoryId = TypeGuidAttribute.FromType(_bGet ? typeof(GetAccessorFactory) : typeof(SetAccessorFactory)).Guid;
				return APEnvironment.ObjectMgr.ObjectFactoryManager.GetFactory(factoryId);
			}
		}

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
			get
			{
				string st = APEnvironment.Engine.OEMCustomization.GetStringValue("LanguageModelManager", "AllowDefinesInInterface");
				bool ret;
				// TryParse leaves ret false when the option is missing or not a boolean, so only a
				// value such as True or true enables defines.
				bool.TryParse(st, out ret);
				return ret;
			}
		}

		#endregion
	}
}
