using System;
using System.IO;

using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// Wrapper class for nodes that have been removed.
	/// This is required if the node needs to be accessed after it's been removed (e.g. for associated undo entries)
	/// </summary>
	internal class RemovedPSNode : AbstractPSNode
	{

		#region Fields

		private Type _objectType;

		private Type[] _embeddedObjectTypes;

		private string _stLocalizedDisplayName;
		private string _stName;

		private string[] _namePath;

		private string _stFullName;

		private string _stDottedFullName;

		private bool _bOrderedSubObjects;
		private int _nIndex;

		private int _nLevel;

		private bool _bIsFolder;

		private Guid _parentObjectGuid;

		private Guid[] _childObjectGuids;

		private IObject _object;

		private bool _bRemovalIsPending;

		#endregion


		#region Constructors

		/// <summary>
		/// Takes a snapshot of every value the node exposes at construction time, so later reads do
		/// not depend on the live node or its removed project entry.
		/// </summary>
		internal RemovedPSNode(ProjectStructure projectStructure, ExistingPSNode node, bool bRemovalIsPending)
		  : base(projectStructure, node.ObjectGuid)
		{

			// Everything below is captured once here; nothing is refreshed afterwards, so these
			// values reflect the tree as it was at the moment of removal.
			_objectType = node.ObjectType;
			_embeddedObjectTypes = node.EmbeddedObjectTypes;

			// Both the localized and the plain name are kept, because GetName can be asked for
			// either after the node is gone.
			_stLocalizedDisplayName = node.GetName(true);
			_stName = node.GetName(false);

			// The name path, full name and dotted full name are copied too, so undo entries can
			// still describe where the node used to sit.
			_namePath = node.GetNamePath();

			_stFullName = node.GetFullName();

			_stDottedFullName = node.GetDottedFullName();

			_bOrderedSubObjects = node.OrderedSubObjects;
			// The index and level are frozen as well, so sorting by hierarchy still places the
			// node where it was before removal.
			_nIndex = node.Index;

			_nLevel = node.GetLevel();

			_bIsFolder = node.IsFolder;

			_parentObjectGuid = node.ParentObjectGuid;

			// The array reference is stored as the node returned it, without a separate copy being
			// made here.
			_childObjectGuids = node.ChildObjectGuids;

			// The object is read with false so that taking the snapshot never marks it for
			// modification.
			_object = node.GetObject(false);

			_bRemovalIsPending = bRemovalIsPending;

		}

		#endregion


		#region Properties

		/// <summary>
		/// Gets the type of the node's object.
		/// </summary>
		public override Type ObjectType => _objectType;

		/// <summary>
		/// Gets the types of the node's embedded objects
		/// </summary>
		public override Type[] EmbeddedObjectTypes => _embeddedObjectTypes;

		/// <summary>
		/// Gets the name of the object.
		/// </summary>
		/// <param name="bResolveLocalizedDisplayName"> If true, the localized display name is returned. </param>
		/// <returns> The name of the object. </returns>
		public override string GetName(bool bResolveLocalizedDisplayName)
		{
			// Passing false returns the internal name; passing true returns the localized display
			// name.
			if (!bResolveLocalizedDisplayName)
			{
				return _stName;
			}

			return _stLocalizedDisplayName;
		}

		/// <summary>
		/// Gets the names of the nodes on the path to this node.
		/// </summary>
		/// <returns> The name path of this node. </returns>
		public override string[] GetNamePath()
		{
			return _namePath;
		}

		/// <summary>
		/// Gets the full name of this node.
		/// </summary>
		/// <returns> The full name of this node. </returns>
		public override string GetFullName()
		{
			return _stFullName;
		}

		/// <summary>
		/// Gets the dotted full name of this node.
		/// </summary>
		/// <returns> The dotted full name of this node. </returns>
		public override string GetDottedFullName()
		{
			return _stDottedFullName;
		}

		/// <summary>
		/// Renames the object.
		/// </summary>
		/// <param name="stNewName"> The new name of the object. </param>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override void Rename(string stNewName)
		{
			// A removed node cannot be renamed, so this throws the same exception as every other
			// mutating member of this class.
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Gets the flag indicating whether the sub-objects are ordered (<see cref="IPSNode.OrderedSubObjects"/>).
		/// </summary>
		public override bool OrderedSubObjects => _bOrderedSubObjects;

		/// <summary>
		/// Gets the node's index among its children.
		/// </summary>
		public override int Index => _nIndex;

		/// <summary>
		/// Determines the depth level of this node.
		/// </summary>
		/// <returns> The level of this node (root node: 0, children of root: 1, etc.). </returns>
		public override int GetLevel()
		{
			return _nLevel;
		}

		/// <summary>
		/// Gets the flag indicating whether this node is a folder.
		/// </summary>
		public override bool IsFolder => _bIsFolder;

		/// <summary>
		/// Gets the GUID of the parent object.
		/// </summary>
		internal override Guid ParentObjectGuid => _parentObjectGuid;

		/// <summary>
		/// Gets the GUIDs of the child objects.
		/// </summary>
		internal override Guid[] ChildObjectGuids => _childObjectGuids;


		/// <summary>
		/// Adds a new child node after appending an object to the project.
		/// </summary>
		/// <param name="objectGuid"> The object's GUID. </param>
		/// <param name="obj"> The object to which the new node belongs. </param>
		/// <param name="stName"> The name of the object to create. </param>
		/// <param name="nIndex"> The index at which the new node is inserted. </param>
		/// <returns>The new node.</returns>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override IPSNode AddNode(Guid objectGuid, IObject obj, string stName, int nIndex)
		{
			// Children cannot be attached to a removed node.
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Adds a new child node without verifying whether an object with this name exists.
		/// </summary>
		/// <param name="objectGuid"> The object's GUID. </param>
		/// <param name="obj"> The object to be added. </param>
		/// <param name="stName"> The name of the object. </param>
		/// <param name="nIndex"> The index of the object. </param>
		/// <returns> The new node. </returns>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override IPSNode AddNodeUnchecked(Guid objectGuid, IObject obj, string stName, int nIndex)
		{
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Gets the object of this node.
		/// </summary>
		/// <param name="bToModify"> If true, the object is marked for modification. </param>
		/// <returns> The object of this node. </returns>
		public override IObject GetObject(bool bToModify)
		{
			// The object can only be read, not taken for modification, because it no longer
			// belongs to the live tree.
			if (bToModify)
			{
				throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
			}

			// This returns the instance captured in the constructor, which may be null if the node
			// returned none at that time.
			return _object;
		}

		/// <summary>
		/// Exports the object represented by this node.
		/// </summary>
		/// <param name="metaObjectData"> The meta info of the object (print, copy, retrieve info). </param>
		/// <param name="objectData"> The object data. </param>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override void Export(out byte[] metaObjectData, out byte[] objectData)
		{
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Exports the object represented by this node.
		/// </summary>
		/// <param name="metaObjectStream">The stream to receive the meta info about the object.</param>
		/// <param name="objectStream">The stream to receive the object.</param>
		/// <param name="archiveWriterGuid">The GUID of the archive writer that should be used for the export or Guid.Empty
		/// for the default archive writer.</param>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override void Export(Stream metaObjectStream, Stream objectStream, Guid archiveWriterGuid)
		{
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Removes the object represented by this node from the project and recursively removes the children.
		/// </summary>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override void Remove()
		{
			// A snapshot cannot be removed a second time; its removal is controlled only through
			// RemovalIsPending.
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Removes the object represented by this node from the project and recursively removes the children.
		/// Does not check whether the parent has specified the current node as child node.
		/// </summary>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override void RemoveWithoutParentCheck()
		{
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Gets a unique object name - if necessary an underline plus a number is added to the given string
		/// </summary>
		/// <param name="namespaceGuid"> The GUID of the namespace in which the name has to be unique. </param>
		/// <param name="stBaseName"> The name that should be used as base for the generated name. </param>
		/// <param name="conflictingObjectGuid"> conflicting object guid, if found, empty otherwise </param>
		/// <returns> The unique name for the namespace-identified root. </returns>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override string GetUniqueName(Guid namespaceGuid, string stBaseName, out Guid conflictingObjectGuid)
		{
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Moves a node from its current node to a new parent node
		/// </summary>
		/// <param name="newParentNode"> The node below which this node is to be moved. </param>
		/// <param name="nNewIndex"> The index position of this node relative to the other children of the new parent node.  </param>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override void Move(IPSNode newParentNode, int nNewIndex)
		{
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Verifies whether the serialized nodes in the stream can be pasted below this node.
		/// </summary>
		/// <param name="stream"> The stream with serialized project structure nodes. </param>
		/// <returns>Always false.</returns>
		public override bool CanPasteFromStream(Stream stream)
		{
			// Paste checks always answer false here, while the PasteFromStream overloads throw
			// instead.
			return false;
		}

		/// <summary>
		/// Verifies whether the serialized nodes in the stream can be pasted below this node.
		/// </summary>
		/// <param name="stream"> The stream with serialized project structure nodes. </param>
		/// <param name="archiveReaderGuid">The GUID of the archive reader that should be used for paste or Guid.Empty
		/// for the default archive reader.</param>
		/// <returns>Always false.</returns>
		public override bool CanPasteFromStream(Stream stream, Guid archiveReaderGuid)
		{
			return false;
		}

		/// <summary>
		/// Verifies whether the deserialized stream can be pasted below this node.
		/// </summary>
		/// <param name="objectStream">An IPSObjectStream.</param>
		/// <returns>Always false.</returns>
		public override bool CanPasteFromStream(IPSObjectStream objectStream)
		{
			return false;
		}

		/// <summary>
		/// Inserts the objects contained in a serialized stream into the project structure at the position behind this node, 
		/// using a default handler for paste conflicts.
		/// </summary>
		/// <param name="stream"> A stream containing serialized nodes </param>
		/// <param name="progressHandler"> The <see cref="EventHandler" /> that is called after each processed object. </param>
		/// <param name="conflictHandler"> The <see cref="EventHandler" /> that is called when object name and/or type conflicts exist. </param>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override void PasteFromStream(Stream stream, EventHandler<PSPasteEventArgs> progressHandler,
		  EventHandler<PSPasteConflictEventArgs> conflictHandler)
		{
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Inserts the objects contained in a serialized stream into the project structure at the position behind this node.
		/// </summary>
		/// <param name="stream"> A stream containing serialized nodes </param>
		/// <param name="archiveReaderGuid">The GUID of the archive reader that should be used for the paste or Guid.Empty
		/// for the default archive reader.</param>
		/// <param name="progressHandler"> The <see cref="EventHandler" /> that is called after each processed object. </param>
		/// <param name="conflictHandler"> The <see cref="EventHandler" /> that is called when object name and/or type conflicts exist. </param>
		/// <param name="skipHandler"> The <see cref="EventHandler" /> that is called when warnings during paste exist. </param>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override void PasteFromStream(Stream stream, Guid archiveReaderGuid,
		  EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler,
		  EventHandler<PSPasteSkipEventArgs> skipHandler)
		{
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Inserts the objects from a deserialized stream into the project structure at the position behind this node.
		/// </summary>
		/// <param name="objectStream">An IPSObjectStream.</param>
		/// <param name="progressHandler"> The <see cref="EventHandler" /> that is called after each processed object. </param>
		/// <param name="conflictHandler"> The <see cref="EventHandler" /> that is called when object name and/or type conflicts exist. </param>
		/// <param name="skipHandler"> The <see cref="EventHandler" /> that is called when warnings during paste exist. </param>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override void PasteFromStream(IPSObjectStream objectStream,
		  EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler,
		  EventHandler<PSPasteSkipEventArgs> skipHandler)
		{
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Inserts the objects from a deserialized stream into the project structure at the position behind this node.
		/// </summary>
		/// <param name="objectStream">An IPSObjectStream.</param>
		/// <param name="progressHandler"> The <see cref="EventHandler" /> that is called after each processed object. </param>
		/// <param name="conflictHandler"> The <see cref="EventHandler" /> that is called when object name and/or type conflicts exist. </param>
		/// <param name="skipHandler"> The <see cref="EventHandler" /> that is called when warnings during paste exist. </param>
		/// <param name="pasteFolderHandling">Specifies how folders are handled during paste.</param>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override void PasteFromStream(IPSObjectStream objectStream,
		  EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler,
		  EventHandler<PSPasteSkipEventArgs> skipHandler, PasteFolderHandling pasteFolderHandling)
		{
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Inserts the objects contained in a serialized stream into the project structure as child object beneath this node.
		/// </summary>
		/// <param name="stream"> A stream containing serialized nodes </param>
		/// <param name="archiveReaderGuid">The GUID of the archive reader that should be used for the paste or Guid.Empty
		/// for the default archive reader.</param>
		/// <param name="progressHandler"> The <see cref="EventHandler" /> that is called after each processed object. </param>
		/// <param name="conflictHandler"> The <see cref="EventHandler" /> that is called when object name and/or type conflicts exist. </param>
		/// <param name="skipHandler"> The <see cref="EventHandler" /> that is called when warnings during paste exist. </param>
		/// <param name="pasteFolderHandling">Specifies how folders are handled during paste.</param>
		/// <exception cref="InvalidObjectGuidException"> Thrown always. </exception>
		public override void PasteFromStream(Stream stream, Guid archiveReaderGuid,
		  EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler,
		  EventHandler<PSPasteSkipEventArgs> skipHandler, PasteFolderHandling pasteFolderHandling)
		{
			throw new InvalidObjectGuidException(ProjectHandle, ObjectGuid);
		}

		/// <summary>
		/// Overriden from <see cref="AbstractPSNode"/>.
		/// </summary>
		internal override bool IsRemoved => !_bRemovalIsPending;

		/// <summary>
		/// Gets or sets whether the node shall be flagged for removal.
		/// (as opposed to being flagged to not be removed).
		/// </summary>
		internal bool RemovalIsPending
		{

			get => _bRemovalIsPending;

			// Setting this flips IsRemoved, since IsRemoved is defined as the inverse of this
			// flag.
			set => _bRemovalIsPending = value;
		}

		#endregion

	}

}
