/*
 * Provides the monitoring page for the properties dialog. It accepts only object types that
 * implement ITransitionObject and creates a new TransitionMonitoringPropertiesControl for each
 * request. Name, description and icon come from the Strings resources.
 */
using System;
using System.Drawing;
using PELTELOR.ElreVia.Core.Views;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Components;


namespace PELTELOR.ElreVia.TransitionObject 
{
	/// <summary>
	/// <p>Description: Creator for control in Properties Dialog.</p>
	/// </summary>
	[TypeGuid("{320FD8FA-2BC2-45DB-9A48-E71329940E23}")]
	public class TransitionMonitoringPropertiesFactory : IPropertiesEditorViewFactory
	{		
		#region IPropertiesEditorViewFactory Members
		/// <summary>
		/// The stub argument is ignored. The new control is bound to its object only when
		/// Initialize receives the editor.
		/// </summary>
		public IPropertiesEditorView Create(IMetaObjectStub mos)
		{
			return new TransitionMonitoringPropertiesControl();
		}

		public bool AcceptsObjectType(System.Type objectType, System.Type[] embeddedObjectTypes)
		{
			// Embedded object types play no part. A null type is rejected, as is any type not
			// assignable to ITransitionObject.
			return (objectType != null && typeof(ITransitionObject).IsAssignableFrom(objectType));
		}

		public string Description 
		{
			get { return Strings.GetString("TransitionPropertiesControlFactory.Description");}
		}

		public string Name 
		{
			get { return Strings.GetString("TransitionPropertiesControlFactory.Name");}
		}

		public Icon LargeIcon 
		{
			// There is no separate large icon: both sizes return the same small icon resource.
			get { return SmallIcon; }
		}

		public Icon SmallIcon 
		{
			get { return Strings.GetIcon("TransitionSmall.ico"); }
		}
		#endregion
	}
}
