/*
 * Supplies the localizable texts of a transition object by handing its embedded implementation
 * object to the localization manager's helper.
 */
using System;
using System.Collections.Generic;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.ProjectLocalization;

namespace PELTELOR.ElreVia.TransitionObject
{
	/// <summary>
	/// Implements a localization factory
	/// </summary>
	[TypeGuid("{1FB28493-4E21-4AB9-BA05-C04A762A3C85}")]
	public class TransitionObjectLocalizationFactory : ILocalizationFactory
	{
		#region ILocalizationFactory Members

		public string Name
		{
			get { return "Transition Object Localization Factory"; }
		}

		public IList<ILocalizableText> GetLocalizableTexts(IObject obj, LocalizationEventArgs args)
		{
			// Always returns a list: it stays empty when there is no localization manager or the
			// object is not a transition object.
			LList<ILocalizableText> alst = new LList<ILocalizableText>();
			if(APEnvironment.LocalizationManagerOrNull != null)
			{
				ITransitionObject transitionObject = obj as ITransitionObject;
				if(transitionObject != null)
					alst.AddRange(APEnvironment.LocalizationManagerOrNull.Helper.GetLocalizableTextsForEmbeddedObjects(args, new IEmbeddedObject[]{transitionObject.Implementation}));
			}

			return alst;
		}

		public bool AcceptsObjectType(Type objectType)
		{
			// Any type implementing ITransitionObject is accepted, including the concrete
			// TransitionObject.
			return typeof(ITransitionObject).IsAssignableFrom(objectType);
		}

		#endregion
	}
}
