/*
 * Defines a transition object whose only content is one embedded implementation object, plus
 * interfaces for its monitoring and duplication-mode properties. The implementation is serialized
 * under the name "Implementation" and marked to be cloned when the object is duplicated. Name
 * checks go through CheckIdentifier, and parent and child relationship checks are handed to
 * Common.
 */
using System;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ImplementationObject;

[assembly: PlugInGuid("{2D6F8A1C-3E5B-4C7D-9A0F-7B1C3D5E9F82}")]

namespace PELTELOR.ElreVia.TransitionObject
{
	public interface ITransitionObject : IObject
	{
		IImplementationObject Implementation { get; }
	}

	public interface ITransitionMonitoringProperty : IObjectProperty
	{
		bool EnableMonitoring { get; set; }
		bool MonitoringByCall { get; set; }
	}

	public interface ITransitionObjectDuplicationModeProperty : IObjectProperty
	{
		bool Deep { get; set; }
	}

	/// <summary>
	/// A transition below a POU: a boolean condition written in the language of its embedded implementation.
	/// </summary>
	[TypeGuid("{A10C6743-D5E8-4B2F-9C31-08E4D7B6F215}")]
	public class TransitionObject : GenericObject2, ITransitionObject
	{
		/// <summary>
		/// Every instance reports this fixed GUID as its Namespace.
		/// </summary>
		public static readonly Guid NamespaceGuid = new Guid("{5D2E7F90-1B4A-4C63-8E57-3F9A0C2D6B18}");

		[DefaultSerialization("Implementation")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		IImplementationObject _implementation;

		public IImplementationObject Implementation
		{
			get { return _implementation; }
			set { _implementation = value; }
		}

		public static bool CheckIdentifier(string stName)
		{
			// Accepts a letter or underscore followed by letters, digits or underscores, and
			// rejects any double underscore: "a_b1" passes, while "1a", "a__b" and null fail.
			return stName != null && Regex.IsMatch(stName, @"^[A-Za-z_][A-Za-z0-9_]*$") && !stName.Contains("__");
		}

		public IMetaObject MetaObject { get; set; }
		public Guid Namespace => NamespaceGuid;
		/// <summary>
		/// Builds a new array on every call, empty while no implementation is set.
		/// </summary>
		public IEmbeddedObject[] EmbeddedObjects => _implementation == null ? new IEmbeddedObject[0] : new IEmbeddedObject[] { _implementation };
		public bool CheckName(string stName) => CheckIdentifier(stName);
		public bool AcceptsChildObject(Type childObjectType) => Common.AcceptsChildObject(childObjectType);
		public bool AcceptsParentObject(IObject parentObject) => Common.AcceptsParentObject(parentObject);
		public int CheckRelationships(IObject parentObject, IObject[] childObjects) => Common.CheckRelationships(parentObject, childObjects);
	}
}
