/*
 * Creates transition objects for the object framework. Its single batch argument is the type guid
 * string of an implementation object factory. The wizard page supplies that guid through
 * CreateBatchArgumentsFromWizardPage, and Create(string[]) turns it back into a factory whose
 * product becomes the new object's implementation. ObjectCreated passes the creation notice on to
 * factories implementing IImplementationObjectFactory3. Parent acceptance is left to Common.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.POUObject;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.TransitionObject
{
	#region object factory
	[TypeGuid("{49F5A79E-8F4C-4bb7-9D1E-B78C0AA7A4F8}")]
	public class TransitionObjectFactory : IObjectFactory2, IObjectFactory
	{
		#region IObjectFactory Members
		
		/// <summary>
		/// One page per factory instance, reused by every Create and ObjectCreated call, so each
		/// reads the user's current selections.
		/// </summary>
		ActionWizardPage _wizardPage = new ActionWizardPage();

		public Control ObjectNameControl
			{ get { return _wizardPage.ObjectNameControl; } }

		public Icon LargeIcon
			{ get { return this.SmallIcon; } }

		public String Description
			{ get { return Strings.GetString("TransitionObject.Description"); } }

		public Guid Namespace
			{ get { return TransitionObject.NamespaceGuid; } }

		public String ObjectBaseName
			{ get { return "TRANS"; } }

		public PELTELOR.ElreVia.Core.Objects.IObject Create(string[] batchArguments)
		{
			this.CheckBatchArguments(batchArguments);
			// The argument must parse as a Guid; otherwise the Guid constructor throws a
			// FormatException.
			IImplementationObjectFactory factory = APEnvironment.CreateImplementationObjectFactory(new Guid(batchArguments[0]));
			TransitionObject obj = new TransitionObject();
			obj.Implementation = factory.Create();
			return obj;
		}

		/// <summary>
		/// Creates an <see cref="IObject"/> of the type implemented by the inheriting factory associated the wizard page
		/// </summary>
		/// <returns>The created object</returns>
		/// <seealso cref="IObjectFactory.Create"/>
		public IObject Create()
		{
			// Wizard creation goes through the same batch-argument path as batch creation, so both
			// build the object the same way.
			return Create(CreateBatchArgumentsFromWizardPage(_wizardPage));
		}

		public void ObjectCreated(int nProjectHandle, Guid guidObject)
		{
			this.ObjectCreated(nProjectHandle, guidObject, CreateBatchArgumentsFromWizardPage(_wizardPage));
		}

		public String Name
			{ get { return Strings.GetString("TransitionObject.Name"); } }

		public Icon SmallIcon
			{ get { return Strings.GetIcon("TransitionSmall.ico"); } }

		public Control WizardPage
			{ get { return _wizardPage; } }

		public bool AcceptsParentObject(PELTELOR.ElreVia.Core.Objects.IObject parentObject)
		{
			return Common.AcceptsParentObject(parentObject);
		}

		public Type ObjectType
			{ get { return typeof(TransitionObject); } }

		public Type[] EmbeddedObjectTypes
			{ get { return new System.Type[] { typeof(IImplementationObject) }; } }

		#endregion

		public string[] CreateBatchArgumentsFromWizardPage(Control wizardPage)
		{
			if(wizardPage == null) throw new ArgumentNullException("wizardPage");
			ActionWizardPage implementationLNGPage = (ActionWizardPage)wizardPage;
			// Common.TypeGuidFromPublicObject throws ArgumentNullException when no language is
			// selected, and ArgumentException when the factory type has no TypeGuid attribute.
			return new string[] { 
				Common.TypeGuidFromPublicObject(implementationLNGPage.ImplementationObjectFactory).ToString()
				};
		}
		public void AssignBatchArgumentsToWizardPage(Control wizardPage, string[] arguments)
		{
			if(wizardPage == null) throw new ArgumentNullException("wizardPage");
			this.CheckBatchArguments(arguments);
			ActionWizardPage implementationLNGPage = (ActionWizardPage)wizardPage;
			// The entry is built only to get TypeGuidString in the same string form FindLanguage
			// compares with; a guid matching no listed factory selects the first item.
			ImplObjectFactoryEntry entry = new ImplObjectFactoryEntry(APEnvironment.CreateImplementationObjectFactory(new Guid(arguments[0])));
			implementationLNGPage.SelectLanguage(entry.TypeGuidString);
		}

		public void ObjectCreated(int nProjectHandle, Guid guidObject, string[] stsArguments)
		{
			// nothing else to do, since we don't provide a default-ImplementationObject (like ST-editor).
			// But in case the IImplemenationObject-factory is of type IImplementationObjectFactory3,
			// we need to be notified about the new object factory.
			IImplementationObjectFactory factory = string.IsNullOrEmpty(stsArguments[0]) || new Guid(stsArguments[0]) == Guid.Empty ? null : APEnvironment.CreateImplementationObjectFactory(new Guid(stsArguments[0]));
			if(factory is IImplementationObjectFactory3)
				((IImplementationObjectFactory3)factory).ObjectCreated(nProjectHandle, guidObject);
		}
		#region Helper Methods
		void CheckBatchArguments(string[] stsArguments)
		{
			if(stsArguments == null) throw new System.ArgumentNullException("stsArguments");
			// At least one argument is required; any further ones are ignored by every caller
			// here.
			if(stsArguments.Length < 1)
				throw new PELTELOR.ElreVia.Core.Commands.BatchTooFewArgumentsException(new string[0], stsArguments.Length, 1);
		}

		#endregion
    }
    #endregion
}
