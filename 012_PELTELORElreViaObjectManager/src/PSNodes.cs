/*
 * Nodes of a project structure. The abstract base holds the owning structure and object guid,
 * defines equality by project handle and guid, and turns parent and child guids into nodes by
 * looking them up in the structure; names, types and edits are left to subclasses. ExistingPSNode
 * answers these by asking the object manager on every call, and finds its parent and children from
 * the object's node in its structured view. Its paste overloads fill defaults (binary archive
 * reader, no skip handler, PasteFolderHandling.Move), read the stream into an ObjectStream and run
 * a PasteOperation under this node inside a SaveCritical transaction.
 */
using System;
using System.IO;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// Base of the project structure nodes; two nodes are equal when they stand for the same object
	/// of the same project.
	/// </summary>
	internal abstract class AbstractPSNode : IPSNode
	{
		protected readonly ProjectStructure _projectStructure;

		internal AbstractPSNode(ProjectStructure projectStructure, Guid objectGuid)
		{
			_projectStructure = projectStructure ?? throw new ArgumentNullException(nameof(projectStructure));
			ObjectGuid = objectGuid;
		}

		public int ProjectHandle => _projectStructure.ProjectHandle;
		public Guid ObjectGuid { get; private set; }
		/// <summary>
		/// Guid.Empty marks a node without a parent, which gives null; a guid the structure cannot
		/// resolve can also give null.
		/// </summary>
		public IPSNode ParentNode => ParentObjectGuid == Guid.Empty ? null : _projectStructure.GetNode(ParentObjectGuid);

		public IPSNode[] GetNodes()
		{
			LList<IPSNode> nodes = new LList<IPSNode>();
			// Children the structure cannot resolve to a node are left out, so the result can be
			// shorter than ChildObjectGuids.
			foreach (Guid childGuid in ChildObjectGuids)
			{
				IPSNode node = _projectStructure.GetNode(childGuid);
				if (node != null)
					nodes.Add(node);
			}
			return nodes.ToArray();
		}

		public override bool Equals(object obj)
		{
			AbstractPSNode node = obj as AbstractPSNode;
			// The concrete subclass is not compared: any two AbstractPSNode instances with the
			// same handle and guid are equal.
			return node != null && node.ProjectHandle == ProjectHandle && node.ObjectGuid == ObjectGuid;
		}

		public override int GetHashCode()
		{
			// Combines exactly the two values Equals compares, so equal nodes hash alike; for
			// example, handle 3 is XORed with the guid's hash.
			return ProjectHandle ^ ObjectGuid.GetHashCode();
		}

		public abstract Type ObjectType { get; }
		public abstract Type[] EmbeddedObjectTypes { get; }
		public abstract string GetName(bool bResolveLocalizedDisplayName);
		public abstract string[] GetNamePath();
		public abstract string GetFullName();
		public abstract string GetDottedFullName();
		public abstract void Rename(string stNewName);
		public abstract bool OrderedSubObjects { get; }
		public abstract int Index { get; }
		public abstract int GetLevel();
		public abstract bool IsFolder { get; }
		internal abstract Guid ParentObjectGuid { get; }
		internal abstract Guid[] ChildObjectGuids { get; }
		internal abstract bool IsRemoved { get; }
		public abstract IPSNode AddNode(Guid objectGuid, IObject obj, string stName, int nIndex);
		public abstract IPSNode AddNodeUnchecked(Guid objectGuid, IObject obj, string stName, int nIndex);
		public abstract IObject GetObject(bool bToModify);
		public abstract void Export(out byte[] metaObjectData, out byte[] objectData);
		public abstract void Export(Stream metaObjectStream, Stream objectStream, Guid archiveWriterGuid);
		public abstract void Remove();
		public abstract void RemoveWithoutParentCheck();
		public abstract string GetUniqueName(Guid namespaceGuid, string stBaseName, out Guid conflictingObjectGuid);
		public abstract void Move(IPSNode newParentNode, int nNewIndex);
		public abstract bool CanPasteFromStream(Stream stream);
		public abstract bool CanPasteFromStream(Stream stream, Guid archiveReaderGuid);
		public abstract bool CanPasteFromStream(IPSObjectStream objectStream);
		public abstract void PasteFromStream(Stream stream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler);
		public abstract void PasteFromStream(Stream stream, Guid archiveReaderGuid, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler);
		public abstract void PasteFromStream(IPSObjectStream objectStream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler);
		public abstract void PasteFromStream(IPSObjectStream objectStream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler, PasteFolderHandling pasteFolderHandling);
		public abstract void PasteFromStream(Stream stream, Guid archiveReaderGuid, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler, PasteFolderHandling pasteFolderHandling);
	}

	/// <summary>
	/// A node of an object in the project; it mirrors the object's node in its structured view and
	/// reads everything live through the object manager.
	/// </summary>
	internal class ExistingPSNode : AbstractPSNode
	{
		/// <summary>
		/// Archive reader used by the overloads that name no reader guid.
		/// </summary>
		private static readonly Guid GUID_BINARYARCHIVEREADER = new Guid("{FC219EFA-AD09-425e-9F61-DD7D291245D0}");

		internal ExistingPSNode(ProjectStructure projectStructure, Guid objectGuid) : base(projectStructure, objectGuid)
		{
		}

		private ObjectManager ObjectMgr => APEnvironment.ObjectMgr;
		/// <summary>
		/// Fetched anew on each access, so ObjectType, Name and Index always reflect the object
		/// manager's current state.
		/// </summary>
		private IMetaObjectStub Stub => ObjectMgr.GetMetaObjectStub(ProjectHandle, ObjectGuid);

		internal ISVNode GetSVNode()
		{
			// The structured view is chosen by this object's guid and then asked for this object's
			// node; callers below handle a null node.
			return _projectStructure.GetStructuredView(ObjectGuid).GetNode(ObjectGuid);
		}

		public override Type ObjectType => Stub.ObjectType;
		public override Type[] EmbeddedObjectTypes => Stub.EmbeddedObjectTypes;
		public override string GetName(bool bResolveLocalizedDisplayName) => Stub.Name;
		public override string[] GetNamePath() => ObjectMgr.GetProject(ProjectHandle).GetObjectNamePath(ObjectGuid);
		public override string GetFullName() => ObjectMgr.GetFullName(ProjectHandle, ObjectGuid);
		/// <summary>
		/// For example, the name path {"A","B"} gives "A.B".
		/// </summary>
		public override string GetDottedFullName() => string.Join(".", GetNamePath());
		public override void Rename(string stNewName) => ObjectMgr.RenameObject(ProjectHandle, ObjectGuid, stNewName);
		/// <summary>
		/// Tests the stub's type against the interface type, so any type implementing
		/// IOrderedSubObjects counts; IsFolder works the same way.
		/// </summary>
		public override bool OrderedSubObjects => Typeof.IOrderedSubObjects.IsAssignableFrom(ObjectType);
		public override int Index => Stub.Index;
		/// <summary>
		/// Counts ancestors recursively: a node without a parent is 0, its child 1, a grandchild 2.
		/// </summary>
		public override int GetLevel() => ParentNode == null ? 0 : ParentNode.GetLevel() + 1;
		public override bool IsFolder => Typeof.IFolderObject.IsAssignableFrom(ObjectType);
		/// <summary>
		/// True once the object manager no longer reports the object as existing.
		/// </summary>
		internal override bool IsRemoved => !ObjectMgr.ExistsObject(ProjectHandle, ObjectGuid);

		internal override Guid ParentObjectGuid
		{
			get
			{
				ISVNode svNode = GetSVNode();
				// With no view node or no parent in the view, Guid.Empty is returned, which
				// ParentNode turns into null.
				return svNode != null && svNode.Parent != null ? svNode.Parent.ObjectGuid : Guid.Empty;
			}
		}

		internal override Guid[] ChildObjectGuids
		{
			get
			{
				ISVNode svNode = GetSVNode();
				// With no view node the object has no children here, so an empty array is
				// returned.
				return svNode == null ? new Guid[0] : Array.ConvertAll(svNode.Children, n => n.ObjectGuid);
			}
		}

		public override IPSNode AddNode(Guid objectGuid, IObject obj, string stName, int nIndex) => Add(objectGuid, obj, stName, nIndex, false);
		public override IPSNode AddNodeUnchecked(Guid objectGuid, IObject obj, string stName, int nIndex) => Add(objectGuid, obj, stName, nIndex, true);

		private IPSNode Add(Guid objectGuid, IObject obj, string stName, int nIndex, bool bNoChecks)
		{
			// The new object is placed as a child of this node; bNoChecks is true only for
			// AddNodeUnchecked.
			Guid newGuid = ObjectMgr.AddObject(ProjectHandle, ObjectMgr.CreateParentInfoForChildOf(ProjectHandle, ObjectGuid), objectGuid, obj, stName, nIndex, bNoChecks, null);
			// Guid.Empty from AddObject means nothing was added and gives null; otherwise the new
			// node is looked up in the structure.
			return newGuid != Guid.Empty ? _projectStructure.FindNode(newGuid, true) : null;
		}

		/// <summary>
		/// bToModify selects GetObjectToModify over GetObjectToRead.
		/// </summary>
		public override IObject GetObject(bool bToModify) =>
			bToModify ? ObjectMgr.GetObjectToModify(ProjectHandle, ObjectGuid).Object : ObjectMgr.GetObjectToRead(ProjectHandle, ObjectGuid).Object;

		public override void Export(out byte[] metaObjectData, out byte[] objectData) =>
			ObjectMgr.GetProject(ProjectHandle).ExportObject(ObjectGuid, out metaObjectData, out objectData);

		public override void Export(Stream metaObjectStream, Stream objectStream, Guid archiveWriterGuid) =>
			ObjectMgr.GetProject(ProjectHandle).ExportObject(ObjectGuid, metaObjectStream, objectStream, archiveWriterGuid);

		/// <summary>
		/// Remove passes true and RemoveWithoutParentCheck passes false as the object manager's
		/// third argument.
		/// </summary>
		public override void Remove() => ObjectMgr.RemoveObject(ProjectHandle, ObjectGuid, true);
		public override void RemoveWithoutParentCheck() => ObjectMgr.RemoveObject(ProjectHandle, ObjectGuid, false);

		public override string GetUniqueName(Guid namespaceGuid, string stBaseName, out Guid conflictingObjectGuid) =>
			ObjectMgr.GetUniqueName(ProjectHandle, ObjectGuid, namespaceGuid, stBaseName, out conflictingObjectGuid);

		/// <summary>
		/// A null new parent is passed on as Guid.Empty.
		/// </summary>
		public override void Move(IPSNode newParentNode, int nNewIndex) =>
			ObjectMgr.MoveObject(ProjectHandle, ObjectGuid, newParentNode != null ? newParentNode.ObjectGuid : Guid.Empty, nNewIndex);

		/// <summary>
		/// Only checks that the stream reads as copied objects; the stream position is restored.
		/// </summary>
		public override bool CanPasteFromStream(Stream stream) => ObjectStream.CanRead(stream, GUID_BINARYARCHIVEREADER);
		public override bool CanPasteFromStream(Stream stream, Guid archiveReaderGuid) => ObjectStream.CanRead(stream, archiveReaderGuid);
		/// <summary>
		/// Only this module's ObjectStream is accepted; other IPSObjectStream implementations give
		/// false.
		/// </summary>
		public override bool CanPasteFromStream(IPSObjectStream objectStream) => objectStream is ObjectStream;

		/// <summary>
		/// Delegates with the binary reader, no skip handler and PasteFolderHandling.Move.
		/// </summary>
		public override void PasteFromStream(Stream stream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler) =>
			PasteFromStream(stream, GUID_BINARYARCHIVEREADER, progressHandler, conflictHandler, null, PasteFolderHandling.Move);

		public override void PasteFromStream(Stream stream, Guid archiveReaderGuid, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler) =>
			PasteFromStream(stream, archiveReaderGuid, progressHandler, conflictHandler, skipHandler, PasteFolderHandling.Move);

		public override void PasteFromStream(IPSObjectStream objectStream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler) =>
			PasteFromStream(objectStream, progressHandler, conflictHandler, skipHandler, PasteFolderHandling.Move);

		public override void PasteFromStream(Stream stream, Guid archiveReaderGuid, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler, PasteFolderHandling pasteFolderHandling)
		{
			ObjectStream objectStream = new ObjectStream();
			// Read throws InvalidDataException when the stream holds no entries, before anything
			// is pasted.
			objectStream.Read(stream, archiveReaderGuid);
			PasteFromStream(objectStream, progressHandler, conflictHandler, skipHandler, pasteFolderHandling);
		}

		/// <summary>
		/// Pastes the stream's objects as children of this node, in this node's structured view.
		/// </summary>
		public override void PasteFromStream(IPSObjectStream objectStream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler, PasteFolderHandling pasteFolderHandling)
		{
			// A null stream, or any stream that is not an ObjectStream, is refused here before the
			// transaction begins.
			if (!(objectStream is ObjectStream))
				throw new ArgumentNullException("objectStream");
			// The whole paste runs inside this scope, which is disposed when the block ends, even
			// when an exception is thrown.
			using (SaveCritical.Xaction())
			{
				// Each caller handler is wrapped together with the project structure into a
				// structured-view delegate; the paste target is this node's view node in its own
				// structured view.
				PasteOperation operation = new PasteOperation(_projectStructure.GetStructuredView(ObjectGuid), (ObjectStream)objectStream, GetSVNode(),
					new StructuredViewPasteNodeEventHandler(new PasteEventHandlerWrapper(_projectStructure, progressHandler).Call),
					new StructuredViewPasteConflictEventHandler(new PasteConflictEventHandlerWrapper(_projectStructure, conflictHandler).Call),
					new StructuredViewPasteSkipEventHandler(new PasteSkipEventHandlerWrapper(_projectStructure, skipHandler).Call),
					pasteFolderHandling);
				operation.Execute();
			}
		}
	}
}
