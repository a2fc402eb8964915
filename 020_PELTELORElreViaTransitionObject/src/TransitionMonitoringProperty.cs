using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core;

namespace PELTELOR.ElreVia.TransitionObject
{
	/// <summary>
	/// An <see cref="PELTELOR.ElreVia.Core.Objects.IObjectProperty"/> that gets stored with a plugin object to store monitoring information.
	/// </summary>
	[TypeGuid("{15B32D66-2B98-4CDD-9006-3C5FA5520AA8}")]
	[StorageVersion("3.5.11.10")]
	public class TransitionMonitoringProperty: GenericObject2, ITransitionMonitoringProperty
	{
		/// <summary>
		/// Each serialization name is the key in stored data, so renaming it changes what is read
		/// and written. Both flags declare false as their storage default.
		/// </summary>
		[DefaultSerialization("EnableMonitoring")]
		[StorageVersion("3.5.11.10")]
		[StorageDefaultValue(false)]
		[DefaultDuplication(DuplicationMethod.Copy)]
		protected bool _bEnableMonitoring;

		/// <summary>
		/// Stored independently of EnableMonitoring. The page disables this box while monitoring is
		/// off but keeps its value.
		/// </summary>
		[DefaultSerialization("MonitoringByCall")]
		[StorageVersion("3.5.11.10")]
		[StorageDefaultValue(false)]
		[DefaultDuplication(DuplicationMethod.Copy)]
		protected bool _bMonitoringByCall;

		public static System.Guid Guid
		{
			get
			{
				// Read from the TypeGuid attribute on this class, the same way as the
				// duplication-mode property. Removing the attribute makes this getter throw.
				return ((TypeGuidAttribute)typeof(TransitionMonitoringProperty).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0]).Guid;
			}
		}

		/// <summary>
		/// Returns a value indicating whether monitoring of the transition sensor is enabled.
		/// </summary>
		public bool EnableMonitoring
		{
			get{return _bEnableMonitoring;}
			set{_bEnableMonitoring = value;}
		}

		/// <summary>
		/// Returns a value indicating whether the transition monitoring component should be wired by Call, than by Monitoring component.
		/// </summary>
		public bool MonitoringByCall
		{
			get{return _bMonitoringByCall;}
			set{_bMonitoringByCall = value;}
		}


		/// <summary>
		/// Create a TransitionMonitoringProperty.
		/// </summary>
		public TransitionMonitoringProperty()
		{
		}
	}
}
