/*
 * Keeps one project's objects in memory and in a working folder. Load reads a project stream,
 * which may be password-, dongle- or certificate-encrypted or checksummed, into an in-memory zip
 * archive. It records the archive's entries, builds a MetaObject per object and a
 * parent-to-children table, and loads object bodies lazily at idle time or all at once in
 * FinishLoad. Edits go through GetObjectToModify, which hands out a clone, and SetObject, which
 * writes the clone into per-object .meta/.object files in the working folder; during compound
 * actions, undo or redo those writes wait until the undo handlers call
 * ProcessPendingObjectsToSave. Save merges the working files with the untouched zip entries into a
 * new archive and wraps it in whichever protection mode is currently set, while an optional
 * project source and a ProjectRecovery can supply or override entries.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Security;

namespace PELTELOR.ElreVia.ObjectManager
{
    /// <summary>
    /// Working files named "&lt;guid&gt;.meta", "&lt;guid&gt;.object" and "&lt;name&gt;.auxiliary"
    /// in _stWorkingFolder take precedence over same-named entries in _knownEntries, so readers go
    /// through CreateEntryInputStream rather than the archive directly. _metaObjects is the master
    /// table; _relationships, _lazyLoadingObjects and _allObjectsCache must be kept in step with it
    /// whenever an object is added or removed.
    /// </summary>
    internal class Project
    {
        /// <summary>
        /// Each 16-byte GUID is written as a plain header in front of a protected project and
        /// compared in Load to pick the decoding path. The password and dongle markers are also
        /// written again inside the encrypted payload, so a successful decrypt can be told apart
        /// from garbage. The checksum marker is handed to SecurityMgr for both reading and writing.
        /// </summary>
        private static readonly byte[] ENCRYPTION_MAGIC = new Guid("{00A80513-758B-4e0b-9EDE-5AA029530F3A}").ToByteArray();
        private static readonly byte[] DONGLE_MAGIC = new Guid("{A18D0139-2E39-4019-9AF6-5202425B6D87}").ToByteArray();
        private static readonly byte[] CERT_ENCRYPTION_MAGIC = new Guid("{101AA415-9A03-4F2D-8A39-5E1303921998}").ToByteArray();
        private static readonly byte[] CHECKSUM_MAGIC = new Guid("{33ED8923-BD14-4B93-8DA9-5D9108C53235}").ToByteArray();

        /// <summary>
        /// Supplies the random IV and salt for every password- or dongle-encrypted save, so two
        /// saves of identical content give different bytes.
        /// </summary>
        private static readonly RandomNumberGenerator RNG = new RNGCryptoServiceProvider();
        /// <summary>
        /// Scratch buffer of 1048576 bytes (1 MiB) used by the encrypt and decrypt copy loops. It
        /// is static, so every Project instance reuses the same array.
        /// </summary>
        private static readonly byte[] s_buffer = new byte[1048576];

        // our TransitionObjectData is strongly based on Project class, because
        // it is designed to perform the save/restore steps on the project (and
        // nothing else).
        private class TransitionObjectData : ITransactionObjectData
        {
            /// <summary>
            /// The project whose entries are snapshotted and later written back; set once in the
            /// constructor and never null.
            /// </summary>
            private Project _project;

            /// <summary>
            /// Maps an object guid to the temp file holding its snapshotted meta data;
            /// _objectDataFiles holds the matching object data. Both are filled together at the end
            /// of Store, so their key sets stay equal.
            /// </summary>
            private LDictionary<Guid, string> _metaDataFiles = new LDictionary<Guid, string>();
            private LDictionary<Guid, string> _objectDataFiles = new LDictionary<Guid, string>();

            /// <summary>
            /// A null project is rejected here because every other member dereferences _project
            /// without checking.
            /// </summary>
            internal TransitionObjectData(Project project)
            {
                if (project == null)
                    throw new ArgumentNullException("project");
                _project = project;
            }

            /// <summary>
            /// Copies an object's current persisted streams into two temp files, at most once per
            /// guid. A second call for the same guid returns at once, so the first snapshot, the
            /// state before the transaction, is the one RestoreAll brings back. Because
            /// CreateEntryInputStream is used, a working-folder file wins over the archive entry.
            /// If no meta stream exists, the object is treated as absent and nothing is recorded.
            /// </summary>
            public void Store(Guid objectGuid)
            {
                if (_metaDataFiles.ContainsKey(objectGuid))
                    return;

                Stream inputMetaStream = _project.CreateEntryInputStream(objectGuid.ToString(), EXT_META);
                if (inputMetaStream == null)    // no such object
                    return;

                // Local copy buffer, separate from the shared static s_buffer.
                const int bufferSize = 1024768;
                byte[] buffer = new byte[bufferSize];

                string stMetaData = Path.GetTempFileName();
                // The meta input stream is closed in the finally block even when writing the temp
                // file throws, because it was opened outside any using statement.
                try
                {
                    using (Stream sMetaData = AuthFile.Create(stMetaData))
                    {
                        int n;
                        while ((n = inputMetaStream.Read(buffer, 0, buffer.Length)) > 0)
                            sMetaData.Write(buffer, 0, n);
                    }
                }
                finally
                {
                    inputMetaStream.Close();
                }

                string stObjectData = Path.GetTempFileName();
                // The object stream is read the same way from working folder or archive and copied
                // into a second temp file.
                using (Stream inputObjectStream = _project.CreateEntryInputStream(objectGuid.ToString(), EXT_OBJECT))
                {
                    using (Stream sObjectData = AuthFile.Create(stObjectData))
                    {
                        int n;
                        while ((n = inputObjectStream.Read(buffer, 0, buffer.Length)) > 0)
                            sObjectData.Write(buffer, 0, n);
                    }
                }

                // The paths are recorded only after both copies have finished, so an exception in
                // either copy leaves no half-filled entry in the maps.
                _metaDataFiles[objectGuid] = stMetaData;
                _objectDataFiles[objectGuid] = stObjectData;
            }

            /// <summary>
            /// Writes every snapshot back into its live MetaObject. The meta data is deserialized
            /// into a throwaway MetaObject and its properties are copied over, and the object body
            /// is deserialized and set. ObjectSet and ObjectModified are then raised so that
            /// listeners refresh. Objects removed since the snapshot are skipped, and all temp
            /// files are deleted afterwards.
            /// </summary>
            public void RestoreAll()
            {
                foreach (Guid objectGuid in _metaDataFiles.Keys)
                {
                    // only restore if it still exists in the structured view.  Object has been deleted by the user if not.
                    if (!_project.ExistsObject(objectGuid))
                        continue;
                    string stMetaData = _metaDataFiles[objectGuid];
                    string stObjectData = _objectDataFiles[objectGuid];
                    using (Stream mdStream = AuthFile.OpenRead(stMetaData))
                    {
                        using (Stream odStream = AuthFile.OpenRead(stObjectData))
                        {
                            // Both readers are told whether shared data storage exists; the
                            // storage-aware IArchiveReader2 calls are used only when storage is
                            // present and the reader supports them, with the plain Fill and Load
                            // otherwise.
                            IArchiveReader mdReader = Common.CreateArchiveReader(mdStream, _project._sharedDataStorage != null, true);
                            IArchiveReader odReader = Common.CreateArchiveReader(odStream, _project._sharedDataStorage != null, true);
                            MetaObject target = _project.GetByGuid(objectGuid);
                            // Filling a fresh MetaObject and then copying into target keeps the
                            // same target instance, so references other code holds to the live
                            // MetaObject remain valid.
                            MetaObject tmp = new MetaObject(_project.Handle);
                            if (_project._sharedDataStorage != null && mdReader is IArchiveReader2)
                                ((IArchiveReader2)mdReader).Fill(tmp, _project._sharedDataStorage);
                            else
                                mdReader.Fill(tmp);
                            target.CopyPropertiesFrom(tmp);
                            IObject obj;
                            if (_project._sharedDataStorage != null && odReader is IArchiveReader2)
                                obj = (IObject)((IArchiveReader2)odReader).Load(_project._sharedDataStorage);
                            else
                                obj = (IObject)odReader.Load();
                            // The snapshot timestamp is not passed; -1 is handed to SetObject.
                            target.SetObject(obj, true, -1);

                            // raise ObjectSet and ObjectModified event
                            ObjectSetEventArgs eSet = new ObjectSetEventArgs(target, true, target.TimeStamp, true, this);
                            APEnvironment.ObjectMgr.RaiseObjectSet(eSet);
                            ObjectModifiedEventArgs eModified = new ObjectModifiedEventArgs(target.ProjectHandle, target.ObjectGuid, this);
                            APEnvironment.ObjectMgr.RaiseObjectModified(eModified);
                        }
                    }
                }
                // The snapshots are consumed; after this call a new Store for the same guid takes
                // a fresh copy.
                DeleteTempFiles();
            }

            /// <summary>
            /// Committing keeps the current state, so only the snapshots have to be discarded.
            /// </summary>
            public void CommitAll()
            {
                DeleteTempFiles();
            }

            /// <summary>
            /// Deletes every snapshot file, ignoring individual failures so one locked file does
            /// not stop the rest, and then empties both maps so that Store snapshots again on its
            /// next call.
            /// </summary>
            private void DeleteTempFiles()
            {
                foreach (string stPath in _metaDataFiles.Values)
                {
                    try
                    {
                        AuthFile.Delete(stPath);
                    }
                    catch
                    {
                        // ignore it
                    }
                }
                foreach (string stPath in _objectDataFiles.Values)
                {
                    try
                    {
                        AuthFile.Delete(stPath);
                    }
                    catch
                    {
                        // ignore it
                    }
                }
                _metaDataFiles.Clear();
                _objectDataFiles.Clear();
            }
        } //TransitionObjectData

        /// <summary>
        /// Staging extensions: SaveMetaObject and ProcessPendingObjectsToSave serialize into
        /// "&lt;guid&gt;.tempmeta" and "&lt;guid&gt;.tempobject" first and copy them over the real
        /// files only when no undo is required.
        /// </summary>
        private static readonly string EXT_TEMPOBJECT = "tempobject";
        private static readonly string EXT_TEMPMETA = "tempmeta";

        /// <summary>
        /// Entry extensions without the dot; GetWorkingFilePath and GetZipEntryPath add it.
        /// "deleted" names an empty marker file that RemoveObject creates and SaveWithoutEncryption
        /// scans for.
        /// </summary>
        internal const string EXT_OBJECT = "object";
        internal const string EXT_META = "meta";
        internal const string EXT_AUXILIARY = "auxiliary";
        internal const string EXT_DELETED = "deleted";

        /// <summary>
        /// Tells CreateStreamFromKnownEntry where a KnownEntry's bytes live: in _zipArchive or in
        /// the ProjectRecovery.
        /// </summary>
        internal enum EntryTypes
        {
            ZipArchiveEntry,
            ProjectRecovery,
        }

        /// <summary>
        /// Outcome of SaveToStream: the data was written, the caller should retry after adopting
        /// the environment profile, or the caller must undo the change because it cannot be stored.
        /// </summary>
        private enum SaveToStreamResult
        {
            SavedSuccessfully,
            RetryWithUpgradedStorageProfile,
            UndoOperation,
        }

        /// <summary>
        /// Base names of the two auxiliary entries that hold the shared data storage tables; on
        /// disk and in the archive they appear as "&lt;name&gt;.auxiliary", lower-cased in
        /// _knownEntries keys.
        /// </summary>
        private static readonly string SHARED_DATA_STORAGE_STRING_TABLE = "__shared_data_storage_string_table__";
        private static readonly string SHARED_DATA_STORAGE_SCHEMA_TABLE = "__shared_data_storage_schema_table__";

        private int _nProjectHandle;
        private string _stWorkingFolder;
        /// <summary>
        /// Non-null means password mode. The password, _dongleEncryption, _x509CircleOfTrust and
        /// _bUseIntegrityCheck are switched together by the Enable and Disable methods so that one
        /// mode is active at a time, and Save tests them in that order.
        /// </summary>
        private string _stEncryptionPassword;
        private bool _bUseIntegrityCheck;
        private DongleEncryption _dongleEncryption;
        private IList<X509Certificate2> _x509CircleOfTrust;
        private System.IO.Compression.ZipArchive _zipArchive;
        /// <summary>
        /// Entries that can be read on demand, keyed by the lower-cased file name with extension,
        /// for example "&lt;guid&gt;.meta" or "profile7.auxiliary". Values record whether the bytes
        /// come from the archive or the recovery.
        /// </summary>
        private readonly LDictionary<string, KnownEntry> _knownEntries = new LDictionary<string, KnownEntry>();
        /// <summary>
        /// Archive entries whose extension is none of object, meta or auxiliary; they are kept only
        /// so that SaveWithoutEncryption can copy them unchanged into the next archive.
        /// </summary>
        private readonly LDictionary<string, KnownEntry> _unknownEntries = new LDictionary<string, KnownEntry>();
        /// <summary>
        /// Master table of every object in the project keyed by object guid; GetByGuid throws for
        /// guids absent here.
        /// </summary>
        private LDictionary<Guid, MetaObject> _metaObjects = new LDictionary<Guid, MetaObject>();
        /// <summary>
        /// Clones handed out by GetObjectToModify, at most one per guid; SaveMetaObject and
        /// PrepareSetObject remove the entry again.
        /// </summary>
        private LDictionary<Guid, MetaObject> _modifiableMetaObjects = new LDictionary<Guid, MetaObject>();
        /// <summary>
        /// Parent guid to ordered list of child guids; root objects are listed under Guid.Empty.
        /// MoveObject keeps the list order used for indexed inserts.
        /// </summary>
        private LDictionary<Guid, LList<Guid>> _relationships = new LDictionary<Guid, LList<Guid>>();
        /// <summary>
        /// Used as a set of auxiliary names, the values are always empty strings. StringDictionary
        /// stores keys lower-cased, so lookups ignore case and GetAuxiliaryFileEntries returns
        /// lower-case names.
        /// </summary>
        private StringDictionary _auxiliaryFiles = new StringDictionary();
        /// <summary>
        /// Guids whose bodies still wait to be loaded; LazyLoadNextObject always takes and removes
        /// the first element.
        /// </summary>
        private LList<Guid> _lazyLoadingObjects = new LList<Guid>();
        private LDictionary<Guid, StructuredView> _structuredViews = new LDictionary<Guid, StructuredView>();
        private UndoManager _undoMgr;
        /// <summary>
        /// Last dirty state reported through RaiseProjectDirtyChanged, so TrackDirtyFlag raises
        /// only on a change.
        /// </summary>
        private bool _bOldDirty;
        /// <summary>
        /// Set while LoadObject runs so that OnIdle does no background work re-entrantly during a
        /// load.
        /// </summary>
        private bool _bSuppressIdle;
        private LastChange _lastChange = new LastChange();
        private bool _bObjectModificationRecording;
        private UndoSetObjectNotificationHandler _undoSetObjectNotificationHandler;
        private ProjectCompressionLevel _compressionLevel;
        private ISharedDataStorage _sharedDataStorage;
        /// <summary>
        /// Shared with each SaveArchiveReporter created in SaveToStream so that a loss of data
        /// already reported for an object is tracked across saves.
        /// </summary>
        private LDictionary<Guid, object> _lossOfDataAlreadyReported = new LDictionary<Guid, object>();
        /// <summary>
        /// Array returned by GetAllObjects; every change to _metaObjects's key set resets it to
        /// null so the next call rebuilds it.
        /// </summary>
        private Guid[] _allObjectsCache;
        /// <summary>
        /// Contains the GUIDs of objects whose changes have not been saved yet.
        /// Lazily instantiated.
        /// </summary>
        private LDictionary<Guid, object> _pendingObjectsToSave;
        /// <summary>
        /// Counts committed saves per object guid; GetModificationCounter returns 0 for guids never
        /// saved.
        /// </summary>
        private LDictionary<Guid, int> _modificationCounters = new LDictionary<Guid, int>();
        /// <summary>
        /// Single pending guid for the unknown-data warning that OnIdle raises; a later failed load
        /// overwrites an earlier one before idle runs.
        /// </summary>
        private Guid _raiseUnknownDataWarningForObjectGuid = Guid.Empty;
        /// <summary>
        /// This dictionary contains all object guids that should not be saved during the project save operation.
        /// This includes the object guids of all children if a parent has not been saved.
        /// object is a dummy value as this dictionary mimics a hash set. 
        /// </summary>
        private LDictionary<Guid, object> _objectsToSkipDuringSave = new LDictionary<Guid, object>();
        /// <summary>
        /// Profile the project is stored in; replaced when a save adopts a new profile, when
        /// PROFILE7 is loaded, or by ForceUpgradeStorageProfile.
        /// </summary>
        private ProfileInformation _profileInformation;
        private ProjectStructure _projectStructure;
        /// <summary>
        /// Optional supplier of objects; OnIdle disposes it and sets this to null once it reports
        /// no untaken objects.
        /// </summary>
        private IProjectSource _projectSource;

        internal TransactionContext TransactionContext { get; set; }

        /// <summary>
        /// Uses the environment's current profile name and profile as the project's storage
        /// profile.
        /// </summary>
        public Project(int nProjectHandle, string stWorkingFolder, bool bNewProject)
            : this(nProjectHandle, stWorkingFolder, bNewProject, new ProfileInformation(APEnvironment.ProfileName, APEnvironment.Profile))
        {
        }

        /// <summary>
        /// A new project gets fresh shared data storage right away; a loaded project receives one
        /// from LoadSharedStorage or, failing that, from SaveToStream on the first new-format save.
        /// The OnIdle subscription made here lasts until Close removes it.
        /// </summary>
        public Project(int nProjectHandle, string stWorkingFolder, bool bNewProject, ProfileInformation profileInformation)
        {
            if (stWorkingFolder == null)
                throw new ArgumentNullException("stWorkingFolder");
            if (profileInformation == null)
                throw new ArgumentNullException("profileInformation");

            _nProjectHandle = nProjectHandle;
            _stWorkingFolder = stWorkingFolder;

            // create UndoManager...
            _undoMgr = new UndoManager(this);

            // register for idle process...
            Application.Idle += OnIdle;

            _profileInformation = profileInformation;

            if (bNewProject)
                _sharedDataStorage = Common.CreateSharedDataStorage();
        }

        //Der normale Ctor, wird aufgerufen wenn ein neues Project erzeugt wird
        public Project(int nProjectHandle, string stWorkingFolder, bool bNewProject, ProfileInformation profileInformation, IProjectSource projectSource)
            : this(nProjectHandle, stWorkingFolder, bNewProject, profileInformation)
        {
            // Temporary and Persistent are mutually exclusive: LoadObjectFromProjectSource treats
            // Temporary objects as never taken over while Persistent ones are saved into the
            // working folder.
            if (projectSource == null)
                throw new ArgumentNullException("projectSource");
            if (projectSource.Flags.HasFlag(ProjectSourceFlags.Temporary)
                && projectSource.Flags.HasFlag(ProjectSourceFlags.Persistent))
                throw new ArgumentException("Cannot combine ProjectSourceFlags Temporary and Persistent", "projectSource");
            _projectSource = projectSource;
            // From now on the source can push objects into this project through
            // ProjectSourceObjectTakeOverRequired.
            projectSource.ObjectTakeOverRequired += ProjectSourceObjectTakeOverRequired;
        }

        //Wenn ein projectSource existiert wird das hier aufgerufen
        internal void LoadFromProjectSource()
        {
            // Builds the project from _projectSource instead of an archive. The order matters:
            // meta objects from the source come first, then the recovery's shared storage and
            // recovery files, which overwrite same-guid entries, and last the relationship table,
            // where orphans are removed and marked taken in the source.
            Debug.Assert(_projectSource != null);
            IProgressCallback progress = APEnvironment.Engine.StartLengthyOperation();

            try
            {
                NotifyNextTask(progress, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "LoadingObjects"), _knownEntries.Count, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "UnitObjects"));

                // Each queue item pairs a source node with the structured view guid chosen for its
                // root's type; every descendant inherits its root's view guid.
                LQueue<Tuple<IProjectSourceNode, Guid>> nodequeue = new LQueue<Tuple<IProjectSourceNode, Guid>>();

                // Objekte im Projectsource auf MetaObjects umwandeln
                foreach (IProjectSourceNode currentNode in _projectSource.RootObjects)
                {
                    Guid structuredViewGuid = APEnvironment.StructuredViewDeterminator.GetStructuredViewGuidForRootObjectType(currentNode.ObjectType);
                    nodequeue.Enqueue(Tuple.Create(currentNode, structuredViewGuid));
                }

                LoadObjectsFromProjectSource(progress, nodequeue);

                if (ProjectRecovery != null)
                {
                    using (Stream stringTableStream = ProjectRecovery.GetStreamSharedStorageString())
                    using (Stream schemaTableStream = ProjectRecovery.GetStreamSharedStorageSchema())
                    {
                        LoadSharedStorage(stringTableStream, schemaTableStream);
                    }

                    // Recovery files are applied after the source objects, so a recovered .meta
                    // with the same guid replaces the MetaObject built from the source.
                    ProjectRecovery.IterateWorkingFolder(fileName =>
                        LoadAndAddElementFromProjectRecovery(fileName));
                }

                NotifyNextTask(progress, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "BuildingRelationshipTable"), _metaObjects.Count, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "UnitObjects"));
                // true asks the orphan cleanup to mark removed objects as taken in the project
                // source as well.
                BuildRelationshipTableAndRemoveObjectsWithNonExistingParent(true);

            }
            finally
            {
                if (progress != null)
                    progress.Finish();
            }
        }

        /// <summary>
        /// Breadth-first walk of the source tree that turns each node into a MetaObject. Children
        /// are queued only when their parent is processed, so skipping a node deleted in the
        /// recovery also skips its whole subtree. Progress can throw CancelledByUserException
        /// between nodes.
        /// </summary>
        private void LoadObjectsFromProjectSource(IProgressCallback callback, LQueue<Tuple<IProjectSourceNode, Guid>> nodequeue)
        {
            while (nodequeue.Count > 0)
            {
                //neues Object holen
                var currentTuple = nodequeue.Dequeue();
                IProjectSourceNode currentNode = currentTuple.Item1;
                Guid structuredViewGuid = currentTuple.Item2;
                if (ProjectRecovery != null && ProjectRecovery.IsDeletedObject(currentNode.ObjectGuid))
                    continue;
                // new MetaObject from meta information...
                MetaObject metaObject = new MetaObject(_nProjectHandle, currentNode, structuredViewGuid);
                // and store it...
                _metaObjects[metaObject.ObjectGuid] = metaObject;
                // Only a Lazy source queues bodies for background loading; otherwise a body is
                // fetched from the source the first time LoadObject finds no object stream for it.
                if (_projectSource.Flags.HasFlag(ProjectSourceFlags.Lazy))
                    _lazyLoadingObjects.Add(metaObject.ObjectGuid);
                // all sub objects...
                foreach (var child in currentNode.ChildNodes)
                {
                    nodequeue.Enqueue(Tuple.Create(child, structuredViewGuid));

                }

                // report progress...
                NotifyTaskProgress(callback, metaObject.Name);

                // Invalidated on each pass because _metaObjects just gained a key.
                _allObjectsCache = null;
            }
        }

        /// <summary>
        /// First appends every object's guid to its parent's child list, in the enumeration order
        /// of _metaObjects, with roots under Guid.Empty. It then removes each object whose
        /// non-empty parent guid is absent from the table, without relationship checks. Example: A
        /// is a root, B has parent A, C has parent X, which is absent; the table becomes
        /// {Empty:[A], A:[B], X:[C]} and then C is removed.
        /// </summary>
        private void BuildRelationshipTableAndRemoveObjectsWithNonExistingParent(bool bMarkAsTaken)
        {
            // build relationship table...
            foreach (MetaObject metaObject in _metaObjects.Values)
            {
                LList<Guid> childObjects;
                _relationships.TryGetValue(metaObject.ParentObjectGuid, out childObjects);
                if (childObjects == null)
                {
                    childObjects = new LList<Guid>();
                    _relationships[metaObject.ParentObjectGuid] = childObjects;
                }
                childObjects.Add(metaObject.ObjectGuid);
            }

            // remove objects with invalid parent object guid from meta object table...
            var invalid = new LList<Guid>();
            foreach (MetaObject metaObject in _metaObjects.Values)
            {
                // The orphans are collected first and removed afterwards, because RemoveObject
                // changes _metaObjects and removing inside this loop would break the enumeration.
                if (metaObject.ParentObjectGuid != Guid.Empty && !_metaObjects.ContainsKey(metaObject.ParentObjectGuid))
                    invalid.Add(metaObject.ObjectGuid);
            }
            foreach (Guid invalidObjectGuid in invalid)
            {
                // RemoveObject also writes a .deleted marker into the working folder and deletes
                // any working files for the guid.
                RemoveObject(invalidObjectGuid, false/*bCheckRelationships*/, false/*bSimulate*/);
                if (bMarkAsTaken && _projectSource != null)
                    _projectSource[invalidObjectGuid].MarkAsTaken();
            }
        }

        /// <summary>
        /// Handles one recovery file by its extension. A .meta is read at once and replaces any
        /// MetaObject with the same guid. An .object is registered as a known entry so its body is
        /// read from the recovery later. An .auxiliary is registered only when the recovery
        /// confirms it exists. The key is the lower-cased fileName as passed in.
        /// </summary>
        private void LoadAndAddElementFromProjectRecovery(string fileName)
        {
            string stExtension = LongPath.GetExtension(fileName);
            string stProjectRecoveryKey = fileName.ToLowerInvariant();

            if (stExtension != null && stExtension.StartsWith("."))
                stExtension = stExtension.Substring(1);

            if (String.Compare(stExtension, EXT_META, StringComparison.OrdinalIgnoreCase) == 0)
            {
                using (Stream stream = CreateStreamFromKnownEntry(
                    new KnownEntry(fileName, EntryTypes.ProjectRecovery)))
                {
                    MetaObject metaObject = LoadMetaObject(stream);
                    _metaObjects[metaObject.ObjectGuid] = metaObject;
                    // _projectSource is dereferenced without a null check; LoadFromProjectSource,
                    // which calls this method, asserts it is set.
                    if (_projectSource.Flags.HasFlag(ProjectSourceFlags.Lazy))
                        _lazyLoadingObjects.Add(metaObject.ObjectGuid);
                }
            }
            
            else if (String.Compare(stExtension, EXT_OBJECT, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _knownEntries[stProjectRecoveryKey] = new KnownEntry(fileName, EntryTypes.ProjectRecovery);
            }

            else if (String.Compare(stExtension, EXT_AUXILIARY, StringComparison.OrdinalIgnoreCase) == 0)
            {
                string stAuxiliaryName = Path.GetFileNameWithoutExtension(fileName);
                if (ProjectRecovery.ExistsAuxiliary(fileName))
                {
                    _auxiliaryFiles[stAuxiliaryName] = string.Empty;
                    _knownEntries[stProjectRecoveryKey] = new KnownEntry(fileName, EntryTypes.ProjectRecovery);
                }
            }
        }

        /// <summary>
        /// Reacts when the source wants to hand a node over. If the matching MetaObject has no body
        /// loaded yet, the node's object becomes its body, is persisted for a Persistent source,
        /// and the node is marked taken. If a body is already loaded, nothing is done. If no
        /// MetaObject exists but the recovery lists the guid as deleted, the node is marked taken
        /// so it is dropped.
        /// </summary>
        private void ProjectSourceObjectTakeOverRequired(object sender, ObjectTakeOverRequiredEventArgs e)
        {
            IProjectSourceNode takenNode = e.Node;
            MetaObject metaObject;
            _metaObjects.TryGetValue(takenNode.ObjectGuid, out metaObject);
            if (metaObject != null)
            {
                if (metaObject.CurrentObjectReference == null)
                {
                    // object has been loaded (while still sitting in the project source) => set this new object into the metaobject and remove it from
                    // the project source
                    IObject obj = takenNode.GetObject();
                    metaObject.SetObject(obj, false, -1);
                    if (_projectSource != null && _projectSource.Flags.HasFlag(ProjectSourceFlags.Persistent))
                    {
                        bool b;
                        // Passing the current TimeStamp instead of -1 keeps the object's timestamp
                        // unchanged while still writing its working files.
                        SaveMetaObject(metaObject, true, metaObject.TimeStamp, out b);
                    }
                    takenNode.MarkAsTaken();
                    return;
                }
            }
            else if (ProjectRecovery != null && ProjectRecovery.IsDeletedObject(takenNode.ObjectGuid))
            {
                //In the case of a ProjectRecovery the deleted files are not physically deleted when
                //next compact is executed. These files are therefor also handled as knownEntries, but should
                //not be saved to the projectfile only to the ProjectRecovery. So we mark them as taken to
                //prevent them of beeing safed to the projectfile
                takenNode.MarkAsTaken();
            }
        }


        #region Properties

        public int Handle
        {
            get { return _nProjectHandle; }
        }

        public string WorkingFolder
        {
            get { return _stWorkingFolder; }
        }

        public IUndoManager UndoManager
        {
            get { return _undoMgr; }
        }

        /// <summary>
        /// Time of the last committed change or removal, as tracked by _lastChange.Update in
        /// SaveMetaObject and RemoveObject.
        /// </summary>
        public DateTime GetLastChange()
        {
            return _lastChange.Time;
        }

        internal int GetModCount()
        {
            return _lastChange.ModCount;
        }

        public int ObjectCount
        {
            get { return _metaObjects.Count; }
        }

        #endregion

        #region I/O

        /// <summary>
        /// Peeks at the first 16 bytes and rewinds, so the stream must support Position. The header
        /// selects the decoder: password, dongle, certificate, then checksum; a checksum header is
        /// honoured only while the OEM setting leaves integrity enabled. After the objects are
        /// registered, the stored profile is read from the auxiliary entries.
        /// </summary>
        public void Load(Stream stream, string stStreamName)
        {
            long lPosition = stream.Position;
            byte[] magic = new byte[ENCRYPTION_MAGIC.Length];
            stream.Read(magic, 0, magic.Length);
            stream.Position = lPosition;
            if (ArrayHelper.Equals(magic, ENCRYPTION_MAGIC))
                LoadWithPasswordEncryption(stream, stStreamName);
            else if (ArrayHelper.Equals(magic, DONGLE_MAGIC))
                LoadWithDongleEncryption(stream, stStreamName);
            else if (ArrayHelper.Equals(magic, CERT_ENCRYPTION_MAGIC))
                LoadWithX509Encryption(stream, stStreamName);
            else if (ArrayHelper.Equals(magic, CHECKSUM_MAGIC) && !IsProjectFileIntegrityDisabled())
                LoadWithIntegrityCheck(stream, stStreamName);
            else
                LoadWithoutEncryption(stream, stStreamName);

            // PROFILE7 holds a complete serialized ProfileInformation that replaces the field
            // (null if the loaded object has another type). The older PROFILE entry is only filled
            // into the instance the constructor created. PROFILE7 is preferred when both exist.
            if (ExistsAuxiliaryFileEntry("PROFILE7"))
            {
                using (ChunkedMemoryStream mem = new ChunkedMemoryStream())
                {
                    GetAuxiliaryFileEntry("PROFILE7", mem);
                    mem.Position = 0;
                    IArchiveReader reader = APEnvironment.CreateBinaryArchiveReader();
                    Debug.Assert(reader != null);
                    reader.Initialize(mem);
                    _profileInformation = reader.Load() as ProfileInformation;
                }
            }
            else if (ExistsAuxiliaryFileEntry("PROFILE"))
            {
                using (ChunkedMemoryStream mem = new ChunkedMemoryStream())
                {
                    GetAuxiliaryFileEntry("PROFILE", mem);
                    mem.Position = 0;
                    IArchiveReader reader = APEnvironment.CreateBinaryArchiveReader();
                    Debug.Assert(reader != null);
                    reader.Initialize(mem);
                    reader.Fill(_profileInformation);
                }
            }
        }

        /// <summary>
        /// Expected layout: plain marker (16 bytes), IV (16), salt (16), then AES ciphertext of the
        /// marker followed by the zip bytes. The password comes from a prompt event; null means the
        /// user cancelled. A wrong password yields a decrypted marker that does not match, which is
        /// turned into WrongEncryptionPasswordException.
        /// </summary>
        private void LoadWithPasswordEncryption(Stream stream, string stStreamName)
        {
            _stEncryptionPassword = APEnvironment.ObjectMgr.RaisePromptEncryptionPassword(stream, stStreamName, WorkingFolder);
            if (_stEncryptionPassword == null)
                throw new CancelledByUserException();
            // The outer marker is read again only to move the stream past it; Load has already
            // checked it.
            byte[] magic = new byte[ENCRYPTION_MAGIC.Length];
            stream.Read(magic, 0, magic.Length);
            byte[] vector = new byte[16];
            byte[] salt = new byte[16];
            stream.Read(vector, 0, vector.Length);
            stream.Read(salt, 0, salt.Length);

            // The same password and the salt from the header reproduce the key used at save time;
            // the IV is taken from the header as stored.
            SymmetricAlgorithm alg = CreateRijndael(_stEncryptionPassword, salt);
            alg.IV = vector;

            Exception previousException = null;
            try
            {
                using (ChunkedMemoryStream decryptedStream = new ChunkedMemoryStream())
                {
                    using (CryptoStream crypto = new CryptoStream(stream, alg.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        crypto.Read(magic, 0, magic.Length);
                        if (!ArrayHelper.Equals(magic, ENCRYPTION_MAGIC))
                        {
                            // Kept in a variable because any exception thrown while the using
                            // blocks unwind, for example from disposing the CryptoStream over
                            // wrongly decrypted data, would replace this one; the catch below
                            // throws it again so the caller sees the wrong-password error.
                            previousException = new WrongEncryptionPasswordException(stStreamName);
                            throw previousException;
                        }

                        int read;
                        // The whole plaintext is buffered in memory first, since
                        // LoadWithoutEncryption copies it into the zip archive's backing stream
                        // anyway.
                        while ((read = crypto.Read(s_buffer, 0, s_buffer.Length)) != 0)
                            decryptedStream.Write(s_buffer, 0, read);
                        decryptedStream.Position = 0;
                        LoadWithoutEncryption(decryptedStream, stStreamName);
                    }
                }
            }
            catch
            {
                // replace the unexpected cryptography exception by a decent exception
                // telling the user about the wrong password
                if (previousException != null)
                    throw previousException;
                else
                    throw;
            }
        }

        /// <summary>
        /// Layout as for passwords, but with the serialized dongle data between salt and
        /// ciphertext. DongleEncryption.Read consumes that data and leaves SecretData null when the
        /// key material is unavailable, which, like a wrong decrypted marker, raises
        /// DongleRequiredException.
        /// </summary>
        private void LoadWithDongleEncryption(Stream stream, string stStreamName)
        {
            _dongleEncryption = new DongleEncryption();
            byte[] magic = new byte[DONGLE_MAGIC.Length];
            stream.Read(magic, 0, magic.Length);
            byte[] vector = new byte[16];
            byte[] salt = new byte[16];
            stream.Read(vector, 0, vector.Length);
            stream.Read(salt, 0, salt.Length);

            _dongleEncryption.Read(stream);
            if (_dongleEncryption.SecretData == null)
                throw new DongleRequiredException(stStreamName, _dongleEncryption);

            // The dongle's secret bytes replace the password as key material; salt and IV come
            // from the header.
            SymmetricAlgorithm alg = CreateRijndael(_dongleEncryption.SecretData, salt);
            alg.IV = vector;

            using (ChunkedMemoryStream decryptedStream = new ChunkedMemoryStream())
            {
                using (CryptoStream crypto = new CryptoStream(stream, alg.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    // check magic bytes and throw custom exception if not OK
                    crypto.Read(magic, 0, magic.Length);
                    if (!ArrayHelper.Equals(magic, DONGLE_MAGIC))
                        throw new DongleRequiredException(stStreamName, _dongleEncryption);

                    int read;
                    while ((read = crypto.Read(s_buffer, 0, s_buffer.Length)) != 0)
                        decryptedStream.Write(s_buffer, 0, read);
                    decryptedStream.Position = 0;
                    LoadWithoutEncryption(decryptedStream, stStreamName);
                }
            }
        }

        /// <summary>
        /// Requires that certificate-based project encryption is supported and that the current
        /// user carries a crypto thumbprint whose certificate can be found; each failure raises
        /// X509UsageException with a localized message. SecurityMgr decrypts the stream and returns
        /// the circle of trust, which is stored so that Save encrypts again for the same
        /// certificates.
        /// </summary>
        private void LoadWithX509Encryption(Stream stream, string stStreamName)
        {
            if (!APEnvironment.SecurityMgr.X509CertificateProvider.IsUseCaseSupported(X509UseCase.StoreWindowsProjectSource))
                throw new X509UsageException(X509UseCase.StoreWindowsProjectSource, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "ErrorX509CryptoNotSupported"));
            if (!(APEnvironment.SecurityMgr.CurrentUser is IX509CurrentUser2) || string.IsNullOrEmpty(((IX509CurrentUser2)APEnvironment.SecurityMgr.CurrentUser).CryptoThumbprint))
                throw new X509UsageException(X509UseCase.StoreWindowsProjectSource, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "ErrorNoX509CertificateFound"));

            IList<string> conflictCertNames;
            var cert = APEnvironment.SecurityMgr.X509CertificateProvider.GetCertForThumbprint(X509UseCase.StoreWindowsProjectSource, ((IX509CurrentUser2)APEnvironment.SecurityMgr.CurrentUser).CryptoThumbprint);
            if (cert == null)
                throw new X509UsageException(X509UseCase.StoreWindowsProjectSource, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "ErrorNoX509CertificateFound"));
            Stream cryptoStream = APEnvironment.SecurityMgr.LoadEncryptedStream(cert, stream, stStreamName, out _x509CircleOfTrust, out conflictCertNames);
            LoadWithoutEncryption(cryptoStream, stStreamName);
        }

        /// <summary>
        /// Fills a new array of nCount bytes from the shared cryptographic RNG; used with nCount 16
        /// for IVs and salts.
        /// </summary>
        private static byte[] GenerateRandomBytes(int nCount)
        {
            byte[] vector = new byte[nCount];
            RNG.GetBytes(vector);
            return vector;
        }

        /// <summary>
        /// Derives a 32-byte key (KeySize 256 / 8) with PasswordDeriveBytes over SHA256 and 1000
        /// iterations and sets PKCS7 padding. The IV is left for callers to set. Equal password and
        /// salt always give the same key, which is why the salt travels in the file header.
        /// </summary>
        private static SymmetricAlgorithm CreateRijndael(string stPassword, byte[] salt)
        {
            PasswordDeriveBytes derived = new PasswordDeriveBytes(stPassword, salt, "SHA256", 1000);
            Rijndael alg = Rijndael.Create();
            alg.KeySize = 256;
            alg.Key = derived.GetBytes(alg.KeySize / 8);
            alg.Padding = PaddingMode.PKCS7;
            return alg;
        }

        /// <summary>
        /// Same derivation as the password overload, but from the dongle's secret bytes.
        /// </summary>
        private static SymmetricAlgorithm CreateRijndael(byte[] secretData, byte[] salt)
        {
            PasswordDeriveBytes derived = new PasswordDeriveBytes(secretData, salt, "SHA256", 1000);
            Rijndael alg = Rijndael.Create();
            alg.KeySize = 256;
            alg.Key = derived.GetBytes(alg.KeySize / 8);
            alg.Padding = PaddingMode.PKCS7;
            return alg;
        }

        /// <summary>
        /// Copies the plain zip bytes into memory and opens them as _zipArchive. Every entry is
        /// filed as known or unknown, with recovery files layered over the archive entries, and
        /// then the shared data storage is loaded. A MetaObject is created and queued for lazy
        /// loading for each .meta that has a matching .object, and each auxiliary name is recorded.
        /// Finally the relationship table is built. A second call on the same instance throws.
        /// </summary>
        private void LoadWithoutEncryption(Stream stream, string stStreamName)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            if (stStreamName == null)
                throw new ArgumentNullException("stStreamName");

            IProgressCallback progress = APEnvironment.Engine.StartLengthyOperation();

            try
            {
                NotifyNextTask(progress, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "CopyingProjectFile"), -1, null);
                // Not disposed here: _zipArchive keeps reading entries from this stream, and
                // disposing the archive in Close also disposes it.
                ChunkedMemoryStream mem = new ChunkedMemoryStream();

                CopyStream(stream, mem);
                mem.Position = 0;

                NotifyNextTask(progress, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "ReadingProjectFileContents"), -1, null);

                if (_zipArchive != null)
                    throw new InvalidOperationException("This project has already been loaded.");
                try
                {
                    _zipArchive = new System.IO.Compression.ZipArchive(mem);
                }
                catch (InvalidDataException)
                {
                    // A corrupt archive is reported as IOException with a localized message
                    // instead of InvalidDataException.
                    throw new IOException(APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "ZipFileCorrupted"));
                }

                // zipEntry.Name is the file name without folder. Object entries the recovery lists
                // as deleted are left out, auxiliary entries are kept only if the recovery still
                // has them, and other names are kept as unknown entries.
                foreach (var zipEntry in _zipArchive.Entries)
                {
                    // compare case-insensitively...
                    AddToKnownOrUnknownEntry(
                        new KnownEntry(zipEntry.Name, EntryTypes.ZipArchiveEntry),
                        s => ProjectRecovery == null || !ProjectRecovery.IsDeletedObject(s),
                        s => ProjectRecovery == null || ProjectRecovery.ExistsAuxiliary(s),
                        true);
                }

                if (ProjectRecovery != null)
                {
                    // Recovery files are added after the archive entries, so a recovery file with
                    // the same lower-cased name replaces the archive entry. Unknown recovery files
                    // are not kept.
                    ProjectRecovery.IterateWorkingFolder(fileName =>
                        AddToKnownOrUnknownEntry(
                            new KnownEntry(fileName, EntryTypes.ProjectRecovery),
                            null,
                            s => ProjectRecovery.ExistsAuxiliary(s),
                            false));
                }

                // Lower-cased to match the keys built in AddToKnownOrUnknownEntry, for example
                // "__shared_data_storage_schema_table__.auxiliary".
                string stSchemaTableMetaSDS = (SHARED_DATA_STORAGE_SCHEMA_TABLE + ".auxiliary").ToLowerInvariant(); // calculated here to increase file search performance
                if (ProjectRecovery != null)
                {
                    using (Stream stringTableStream = ProjectRecovery.GetStreamSharedStorageString())
                    using (Stream schemaTableStream = ProjectRecovery.GetStreamSharedStorageSchema())
                    {
                        LoadSharedStorage(stringTableStream, schemaTableStream);
                    }
                }
                else if (_knownEntries.ContainsKey(stSchemaTableMetaSDS))
                {
                    string stStringTableMetaSDS = (SHARED_DATA_STORAGE_STRING_TABLE + ".auxiliary").ToLowerInvariant();
                    if (!_knownEntries.ContainsKey(stStringTableMetaSDS))
                        throw new ProjectLoadException("Incomplete Shared Data Stroage");
                    // The stored Name is used because GetEntry needs the entry name as written in
                    // the archive, not the lower-cased key.
                    using (Stream stringTableStream = _zipArchive.GetEntry(_knownEntries[stStringTableMetaSDS].Name).Open())
                    using (Stream schemaTableStream = _zipArchive.GetEntry(_knownEntries[stSchemaTableMetaSDS].Name).Open())
                    {
                        LoadSharedStorage(stringTableStream, schemaTableStream);
                    }
                }
                NotifyNextTask(progress, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "LoadingObjects"), _knownEntries.Count, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "UnitObjects"));
                foreach (KnownEntry knownEntry in _knownEntries.Values)
                {
                    string stName = knownEntry.Name;
                    string stExtension = Path.GetExtension(stName);
                    string stTitle = Path.GetFileNameWithoutExtension(stName);
                    if (stExtension != null && stExtension.StartsWith("."))
                        stExtension = stExtension.Substring(1);
                    if (stExtension != null && String.Compare(stExtension, EXT_META, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // For "abc.meta" this looks up "abc.object"; a meta entry without its
                        // object entry is skipped and no MetaObject is created.
                        string stObjectEntry = Path.ChangeExtension(stName, EXT_OBJECT).ToLowerInvariant();
                        if (!_knownEntries.ContainsKey(stObjectEntry)) // incomplete, ignore object
                            continue;
                        using (Stream stream2 = CreateStreamFromKnownEntry(knownEntry))
                        {
                            // The object's display name replaces the file title in the progress
                            // text.
                            stTitle = LoadMetaObjectAndQueueObject(stream2);
                        }
                    }
                    else if (stExtension != null && String.Compare(stExtension, EXT_AUXILIARY, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string stAuxiliaryName = Path.GetFileNameWithoutExtension(stName);
                        _auxiliaryFiles[stAuxiliaryName] = string.Empty;
                    }
                    NotifyTaskProgress(progress, stTitle);
                }
                NotifyNextTask(progress, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "BuildingRelationshipTable"), _metaObjects.Count, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "UnitObjects"));

                // false: when loading from an archive there is no project source whose nodes must
                // be marked taken.
                BuildRelationshipTableAndRemoveObjectsWithNonExistingParent(false);

            }
            finally
            {
                if (progress != null)
                    progress.Finish();
            }
        }

        /// <summary>
        /// Keys the entry by its lower-cased file name, for example "ABC.Meta" becomes "abc.meta",
        /// and strips the dot from the extension. A name without a dot gives an empty extension,
        /// which matches none of the known kinds and so ends up as unknown when handleUnknownEntry
        /// is set.
        /// </summary>
        private void AddToKnownOrUnknownEntry(KnownEntry entry, Func<string, bool> allowObject, Func<string, bool> allowAuxiliary, bool handleUnknownEntry)
        {
            string stExtension = Path.GetExtension(entry.Name);
            string stName = Path.GetFileName(entry.Name).ToLowerInvariant();

            // with extension
            if (stExtension != null)
            {
                if (stExtension.StartsWith("."))
                    stExtension = stExtension.Substring(1);

                AddToKnownOrUnknownEntriesWithExtension(entry, allowObject, allowAuxiliary, stExtension, stName, handleUnknownEntry);
            }
            // without extension
            else
            {
                if (handleUnknownEntry) //Do not add unknown entries from ProjectRecovery to _knownEntries, because they will also be saved eventually.
                    _unknownEntries[stName] = entry;
            }
        }

        /// <summary>
        /// Meta and object entries are kept when allowObject is null or approves the key, auxiliary
        /// entries likewise with allowAuxiliary, and anything else goes to _unknownEntries only if
        /// handleUnknownEntry is set. Later calls with the same key overwrite earlier ones.
        /// </summary>
        private void AddToKnownOrUnknownEntriesWithExtension(KnownEntry entry, Func<string, bool> allowObject, Func<string, bool> allowAuxiliary, string stExtension, string normalizedEntryName, bool handleUnknownEntry)
        {
            // meta data or object data
            if (String.Compare(stExtension, EXT_OBJECT, StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(stExtension, EXT_META, StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (allowObject == null || allowObject(normalizedEntryName))
                {
                    _knownEntries[normalizedEntryName] = entry;
                }

            }
            // auxiliary file
            else if (String.Compare(stExtension, EXT_AUXILIARY, StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (allowAuxiliary == null || allowAuxiliary(normalizedEntryName))
                {
                    _knownEntries[normalizedEntryName] = entry;
                }
            }
            else if (handleUnknownEntry) //Do not add unknown entries from ProjectRecovery to _knownEntries, because they will also be saved eventually.
            {
                _unknownEntries[normalizedEntryName] = entry;
            }
        }

        /// <summary>
        /// Copies both tables into memory and rewinds them before loading, then replaces any
        /// existing storage, including the empty one a new-project constructor created.
        /// </summary>
        private void LoadSharedStorage(Stream stringTableStream, Stream schemaTableStream)
        {
            using (ChunkedMemoryStream unzippedStringTable = new ChunkedMemoryStream())
            using (ChunkedMemoryStream unzippedSchemaTable = new ChunkedMemoryStream())
            {
                CopyStream(stringTableStream, unzippedStringTable);
                unzippedStringTable.Position = 0;
                CopyStream(schemaTableStream, unzippedSchemaTable);
                unzippedSchemaTable.Position = 0;

                _sharedDataStorage = Common.CreateSharedDataStorage();
                _sharedDataStorage.Load(unzippedStringTable, unzippedSchemaTable);
            }
        }

        /// <summary>
        /// Deserializes only the meta data; the object body is loaded later through LoadObject. The
        /// storage-aware Fill is used when shared storage exists and the reader supports it.
        /// </summary>
        private MetaObject LoadMetaObject(Stream metaObjectStream)
        {
            Debug.Assert(metaObjectStream != null);
            IArchiveReader reader = Common.CreateArchiveReader(metaObjectStream, _sharedDataStorage != null, false);

            Debug.Assert(reader != null);
            MetaObject metaObject = new MetaObject(_nProjectHandle);
            if (_sharedDataStorage != null && reader is IArchiveReader2)
                ((IArchiveReader2)reader).Fill(metaObject, _sharedDataStorage);
            else
                reader.Fill(metaObject);
            return metaObject;
        }

        /// <summary>
        /// Queues the body for lazy loading regardless of source flags and resets the GetAllObjects
        /// cache; the returned name is used as progress text.
        /// </summary>
        private string LoadMetaObjectAndQueueObject(Stream metaObjectStream)
        {
            MetaObject metaObject = LoadMetaObject(metaObjectStream);
            _metaObjects[metaObject.ObjectGuid] = metaObject;
            _allObjectsCache = null;
            _lazyLoadingObjects.Add(metaObject.ObjectGuid);

            return metaObject.Name;
        }

        /// <summary>
        /// The converter fills this project through its handle. Any exception it throws is wrapped
        /// in ProjectConversionFailedException, and any result other than Success is reported the
        /// same way with a flag telling whether the password was wrong. The initial
        /// ErrorWrongFormat is never the value checked, since a throwing Import leaves through the
        /// catch.
        /// </summary>
        public void Import(IProjectConverter converter, Stream stream, string stStreamName)
        {
            if (converter == null)
                throw new ArgumentNullException("converter");
            if (stream == null)
                throw new ArgumentNullException("stream");
            if (stStreamName == null)
                throw new ArgumentNullException("stStreamName");

            ProjectConversionResult result = ProjectConversionResult.ErrorWrongFormat;
            try
            {
                result = converter.Import(Handle, stream, stStreamName);
            }
            catch (Exception ex)
            {
                throw new ProjectConversionFailedException(ex);
            }
            if (result != ProjectConversionResult.Success)
                throw new ProjectConversionFailedException(result == ProjectConversionResult.ErrorWrongPassword);
        }

        /// <summary>
        /// Loads every body still queued for lazy loading, in queue order, with a progress dialog
        /// that cannot be aborted; each LazyLoadNextObject call removes the first queue entry.
        /// Returns immediately when nothing is queued, which is why calling it repeatedly during a
        /// save is cheap.
        /// </summary>
        public void FinishLoad()
        {
            if (_lazyLoadingObjects.Count > 0)
            {
                IProgressCallback progress = APEnvironment.Engine.StartLengthyOperation();
                progress.Abortable = false;
                try
                {
                    NotifyNextTask(progress, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "FinishLoadingObjects"), _lazyLoadingObjects.Count, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "UnitObjects"));
                    while (_lazyLoadingObjects.Count > 0)
                    {
                        // load next object...
                        string stName = LazyLoadNextObject();
                        // report progress...
                        NotifyTaskProgress(progress, stName);
                    }
                }
                finally
                {
                    if (progress != null)
                        progress.Finish();
                }
            }
        }

        /// <summary>
        /// nObjectsRemaining is the queue length; true only when it is 0.
        /// </summary>
        public bool IsLoadFinished(out int nObjectsRemaining)
        {
            nObjectsRemaining = _lazyLoadingObjects.Count;
            return nObjectsRemaining == 0;
        }

        /// <summary>
        /// Indexes _metaObjects directly, so the guid is expected to exist.
        /// </summary>
        public bool IsObjectLoaded(Guid objectGuid)
        {
            return _metaObjects[objectGuid].IsObjectLoaded;
        }

        /// <summary>
        /// Picks the protection mode from the fields in the order password, dongle, certificate,
        /// checksum, plain; the checksum is used only while the OEM setting leaves integrity
        /// enabled. After writing, the primary project's in-memory stream may additionally be
        /// signed.
        /// </summary>
        public void Save(Stream stream, string stStreamName)
        {
            if (_stEncryptionPassword != null)
                SaveWithPasswordEncryption(stream, stStreamName, null, null, null);
            else if (_dongleEncryption != null)
                SaveWithDongleEncryption(stream, stStreamName, null, null, null);
            else if (_x509CircleOfTrust != null)
                SaveWithX509Encryption(stream, stStreamName, null, null, null);
            else if (_bUseIntegrityCheck && !IsProjectFileIntegrityDisabled())
                SaveWithIntegrityCheck(stream, stStreamName, null, null, null);
            else
                SaveWithoutEncryption(stream, stStreamName, null, null, null);
            UpdateX509Signature(stream);
        }

        /// <summary>
        /// Same as the simple overload, but writes for the given profile, reports problems through
        /// reporter, and decides about the checksum from the profile's version constraint instead
        /// of the OEM setting.
        /// </summary>
        public void Save(Stream stream, string stStreamName, Profile profile, string stProfileName, SaveArchiveReporter reporter)
        {
            if (_stEncryptionPassword != null)
                SaveWithPasswordEncryption(stream, stStreamName, profile, stProfileName, reporter);
            else if (_dongleEncryption != null)
                SaveWithDongleEncryption(stream, stStreamName, profile, stProfileName, reporter);
            else if (_x509CircleOfTrust != null)
                SaveWithX509Encryption(stream, stStreamName, profile, stProfileName, reporter);
            else if (_bUseIntegrityCheck && !IsProjectFileIntegrityDisabled(profile))
                SaveWithIntegrityCheck(stream, stStreamName, profile, stProfileName, reporter);
            else
                SaveWithoutEncryption(stream, stStreamName, profile, stProfileName, reporter);
            UpdateX509Signature(stream);
        }

        /// <summary>
        /// Serializes each non-transient, archivable, known object to Stream.Null against profile
        /// and collects the type guid of every TypeNotSerializableException. Other exceptions
        /// propagate. A null profile yields an empty list, and a type failing for several objects
        /// is listed once per object.
        /// </summary>
        public IEnumerable<Guid> GetUnserializableTypes(Profile profile)
        {
            LList<Guid> guids = new LList<Guid>();
            if (profile != null)
            {
                foreach (MetaObject metaObject in _metaObjects.Values)
                {
                    if (IsTransient(metaObject))
                    {
                        continue;
                    }
                    try
                    {
                        Debug.Assert(metaObject != null);
                        IArchivable2 archivable = metaObject.Object as IArchivable2;
                        if (archivable == null || archivable is IUnknownObject)
                        {
                            continue;
                        }

                        SaveToStream(Stream.Null, archivable, metaObject.ObjectGuid, true, profile, null, false);
                    }
                    catch (TypeNotSerializableException ex)
                    {
                        guids.Add(ex.TypeGuid);
                    }
                }
            }
            return guids;
        }

        /// <summary>
        /// Mirrors LoadWithPasswordEncryption: marker, new random IV and salt in plain text, then
        /// the encrypted marker and zip bytes. The plain zip is built completely in memory first,
        /// so a failing save leaves no half-encrypted data behind the header.
        /// </summary>
        private void SaveWithPasswordEncryption(Stream stream, string stStreamName, Profile profile, string stProfileName, SaveArchiveReporter reporter)
        {
            // first save to normal memory stream and exchange menatime...
            using (ChunkedMemoryStream mem = new ChunkedMemoryStream())
            {
                SaveWithoutEncryption(mem, stStreamName, profile, stProfileName, reporter);

                mem.Position = 0;

                byte[] vector = GenerateRandomBytes(16);
                byte[] salt = GenerateRandomBytes(16);
                SymmetricAlgorithm alg = CreateRijndael(_stEncryptionPassword, salt);
                alg.IV = vector;

                // Header written in plain text so Load can recognize the format and recover IV and
                // salt before decrypting.
                stream.Write(ENCRYPTION_MAGIC, 0, ENCRYPTION_MAGIC.Length);
                stream.Write(vector, 0, vector.Length);
                stream.Write(salt, 0, salt.Length);

                using (CryptoStream crypto = new CryptoStream(stream, alg.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // Encrypted copy of the marker that Load compares after decrypting to detect a
                    // wrong password.
                    crypto.Write(ENCRYPTION_MAGIC, 0, ENCRYPTION_MAGIC.Length);

                    int read;
                    while ((read = mem.Read(s_buffer, 0, s_buffer.Length)) != 0)
                        crypto.Write(s_buffer, 0, read);
                    // Disposing the CryptoStream at the end of the using block writes the final
                    // padded block; the ciphertext is incomplete until then.
                    crypto.Flush();
                }
            }
        }

        /// <summary>
        /// Same as the password save, with key material from the dongle and the dongle data written
        /// between salt and ciphertext, where LoadWithDongleEncryption reads it.
        /// </summary>
        private void SaveWithDongleEncryption(Stream stream, string stStreamName, Profile profile, string stProfileName, SaveArchiveReporter reporter)
        {
            // first save to normal memory stream and exchange menatime...
            using (ChunkedMemoryStream mem = new ChunkedMemoryStream())
            {
                SaveWithoutEncryption(mem, stStreamName, profile, stProfileName, reporter);

                mem.Position = 0;

                byte[] vector = GenerateRandomBytes(16);
                byte[] salt = GenerateRandomBytes(16);
                SymmetricAlgorithm alg = CreateRijndael(_dongleEncryption.SecretData, salt);
                alg.IV = vector;

                stream.Write(DONGLE_MAGIC, 0, DONGLE_MAGIC.Length);
                stream.Write(vector, 0, vector.Length);
                stream.Write(salt, 0, salt.Length);
                _dongleEncryption.Write(stream);

                using (CryptoStream crypto = new CryptoStream(stream, alg.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    crypto.Write(DONGLE_MAGIC, 0, DONGLE_MAGIC.Length);

                    int read;
                    while ((read = mem.Read(s_buffer, 0, s_buffer.Length)) != 0)
                        crypto.Write(s_buffer, 0, read);
                    crypto.Flush();
                }
            }
        }

        /// <summary>
        /// The plain zip is built in memory and SecurityMgr encrypts it for the stored circle of
        /// trust into the target stream.
        /// </summary>
        private void SaveWithX509Encryption(Stream stream, string stStreamName, Profile profile, string stProfileName, SaveArchiveReporter reporter)
        {
            // first save to normal memory stream and exchange menatime...
            using (ChunkedMemoryStream mem = new ChunkedMemoryStream())
            {
                SaveWithoutEncryption(mem, stStreamName, profile, stProfileName, reporter);

                mem.Position = 0;
                APEnvironment.SecurityMgr.SaveEncryptedStream(mem, _x509CircleOfTrust, stream);
            }
        }

        /// <summary>
        /// Signs only when the target is a ChunkedMemoryStream and this is the primary project, and
        /// only if signing is enforced, or the user has a signature thumbprint and signing is
        /// supported. The whole saved byte array is signed and the signature written to the file
        /// named by AuthFile.GetSignatureFileName for the project path. Errors are swallowed unless
        /// signing is enforced.
        /// </summary>
        private void UpdateX509Signature(Stream stream)
        {
            // only the primary project saved to memory gets signed
            if (stream is ChunkedMemoryStream && APEnvironment.Engine.Projects.PrimaryProject != null && Handle == APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                IX509CurrentUser2 x509User = APEnvironment.SecurityMgr.CurrentUser as IX509CurrentUser2;
                if (APEnvironment.SecurityMgr.X509CertificateProvider.IsUseCaseEnforced(X509UseCase.SignProjectFile)
                    || (x509User != null && !string.IsNullOrEmpty(x509User.SignatureThumbprint) && APEnvironment.SecurityMgr.X509CertificateProvider.IsUseCaseSupported(X509UseCase.SignProjectFile)))
                {
                    try
                    {
                        DateTime timeStamp = DateTime.Now;
                        X509Certificate2 cert = null;
                        string stProjectPath = APEnvironment.Engine.Projects.GetProjectByHandle(Handle).Path;
                        if (APEnvironment.SecurityMgr.CurrentUser is IX509CurrentUser2)
                            cert = APEnvironment.SecurityMgr.X509CertificateProvider.GetCertForThumbprint(X509UseCase.SignProjectFile, ((IX509CurrentUser2)APEnvironment.SecurityMgr.CurrentUser).SignatureThumbprint);

                        // timeStamp is passed by reference, so SignBytesPkcs7 can replace it; the
                        // value afterwards is the one stored in the signature information.
                        byte[] signature = APEnvironment.SecurityMgr.SignBytesPkcs7(X509UseCase.SignProjectFile, cert, ((ChunkedMemoryStream)stream).ToArray(), stProjectPath, ref timeStamp);
                        if (signature != null)
                            File.WriteAllBytes(AuthFile.GetSignatureFileName(stProjectPath), signature);

                        IX509SignatureInformationProvider signatureInfo = APEnvironment.Engine.Projects.PrimaryProject as IX509SignatureInformationProvider;
                        if (signatureInfo != null)
                        {
                            signatureInfo.TimeStampUtc = timeStamp;
                            signatureInfo.SigningInformation = cert.GetNameInfo(X509NameType.SimpleName, false);
                            signatureInfo.SetCertificates(new X509Certificate2Collection(cert));
                        }
                    }
                    catch
                    {
                        if (APEnvironment.SecurityMgr.X509CertificateProvider.IsUseCaseEnforced(X509UseCase.SignProjectFile))
                            throw;
                    }
                }
            }
        }

        /// <summary>
        /// SecurityMgr strips the checksum header, writes the payload into mem and returns the
        /// stored hash. The project is loaded first and SHA-256 is then computed over the same
        /// bytes; LoadWithoutEncryption copies mem, so mem still holds the payload unchanged. A
        /// mismatch throws ProjectIntegrityException after the objects have been registered. On
        /// success the flag makes the next Save write a checksum again.
        /// </summary>
        private void LoadWithIntegrityCheck(Stream stream, string stStreamName)
        {
            using (ChunkedMemoryStream mem = new ChunkedMemoryStream())
            {
                byte[] hash = APEnvironment.SecurityMgr.LoadChecksumStream(CHECKSUM_MAGIC, stream, mem);
                mem.Position = 0;
                LoadWithoutEncryption(mem, stStreamName);
                using (SHA256Managed hashAlg = new SHA256Managed()) //create incremental hash, needed for large objects
                {
                    mem.Position = 0;
                    byte[] hashAfterLoad = hashAlg.ComputeHash(mem); 

                    if (!ArrayHelper.Equals(hash, hashAfterLoad))
                        throw new ProjectIntegrityException(stStreamName);
                    _bUseIntegrityCheck = true;
                }
            }
        }

        /// <summary>
        /// Builds the plain zip in memory and lets SecurityMgr write it to the target behind
        /// CHECKSUM_MAGIC.
        /// </summary>
        private void SaveWithIntegrityCheck(Stream stream, string stStreamName, Profile profile, string stProfileName, SaveArchiveReporter reporter)
        {
            using (ChunkedMemoryStream mem = new ChunkedMemoryStream())
            {
                SaveWithoutEncryption(mem, stStreamName, profile, stProfileName, reporter);
                APEnvironment.SecurityMgr.SaveChecksumStream(CHECKSUM_MAGIC, mem, stream);
            }
        }

        /// <summary>
        /// Checks whether project file integrity is disabled for this project.
        /// </summary>
        /// <returns>True, if project file integrity is disabled for this project, otherwise False.</returns>
        internal bool IsProjectFileIntegrityDisabled(Profile profile = null)
        {
            if (profile != null)
            {
                // get the version constraint the project would use if it were to be saved with the
                // current settings... It it saved with anything older than 3.5.13, ignore the integrity
                // check requirement
                Guid guidObMan = PlugInGuidAttribute.FromAssembly(GetType().Assembly).Guid;
                VersionConstraint vc = profile.GetVersionConstraint(guidObMan);
                if (vc == null)
                    return true;
                ExactVersionConstraint evc = vc as ExactVersionConstraint;
                return evc == null || evc.Version < new Version(3, 5, 13, 0);
            }

            bool disabled = false;
            if (APEnvironment.Engine.OEMCustomization != null &&
                APEnvironment.Engine.OEMCustomization.HasValue("Security", "DisableProjectFileIntegrity"))
                disabled = APEnvironment.Engine.OEMCustomization.GetBoolValue("Security", "DisableProjectFileIntegrity");
            return disabled;
        }

        internal ProjectRecovery ProjectRecovery { get; set; }

        /// <summary>
        /// Builds the zip in the order: deleted-object purge, a dry-run pass that marks unsaveable
        /// objects and their subtrees, object entries, shared storage tables, PROFILE7, auxiliary
        /// files and unknown entries. If encryption with certificates is enforced but none is
        /// configured, a warning event is raised first; any exception it throws aborts the save
        /// with InvalidOperationException.
        /// </summary>
        private void SaveWithoutEncryption(Stream stream, string stStreamName, Profile profile, string stProfileName, SaveArchiveReporter reporter)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            if (stStreamName == null)
                throw new ArgumentNullException("stStreamName");

            // Determine whether to warn/error about missing security certificate...
            if (APEnvironment.SecurityMgr.X509CertificateProvider.IsUseCaseEnforced(X509UseCase.EncryptProjectFile) && _x509CircleOfTrust == null)
            {
                try
                {
                    X509CertificateWarningEventArgs wea = new X509CertificateWarningEventArgs(X509UseCase.EncryptProjectFile, stStreamName, null, null);
                    APEnvironment.SecurityMgr.RaiseX509CertificateWarning(APEnvironment.ObjectMgr, wea);
                }
                catch
                {
                    throw new InvalidOperationException(APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "ErrorX509EncryptionEnforced"));
                }
            }

            // we print some information about the amount of memory the shared data storage is currently consuming

            ISharedDataStorage2 sdsv2 = _sharedDataStorage as ISharedDataStorage2;
            // Debug output only; the statistics do not influence the save.
            if (sdsv2 != null)
            {
                sdsv2.GetStatistics(out int stringTableEntryCount, out int stringTableCharsCount, out int stringTableEntryCountUnused, out int stringTableCharCountUnused, out int schemaTableItemCount, out int schemaTableItemCountUnused, out bool tablesCompacted);
                System.Diagnostics.Debug.WriteLine("SHARED DATA STORAGE STATISTICS:");
                System.Diagnostics.Debug.WriteLine("Total string table entries:     {0}", stringTableEntryCount);
                System.Diagnostics.Debug.WriteLine("Total string table characters:  {0}", stringTableCharsCount);
                System.Diagnostics.Debug.WriteLine("Unused string table entries:    {0}", stringTableEntryCountUnused);
                System.Diagnostics.Debug.WriteLine("Unused string table characters: {0}", stringTableCharCountUnused);
                System.Diagnostics.Debug.WriteLine("Total schema table entries:     {0}", schemaTableItemCount);
                System.Diagnostics.Debug.WriteLine("Unused schema table entries:    {0}", schemaTableItemCountUnused);
                System.Diagnostics.Debug.WriteLine("Compacted:                      {0}", tablesCompacted);
            }

            // create ZipArchive...
            System.IO.Compression.ZipArchive archive = null;
            IProgressCallback progress = APEnvironment.Engine.StartLengthyOperation();
            try
            {
                // Update mode with leaveOpen true: the caller keeps ownership of the stream, and
                // disposing the archive in the finally block writes the zip directory into it.
                archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Update, true);
                System.IO.Compression.CompressionLevel compressionLevel = System.IO.Compression.CompressionLevel.NoCompression;
                // Maps the project setting onto System.IO.Compression levels; any value not listed
                // keeps NoCompression.
                switch (_compressionLevel)
                {
                    case ProjectCompressionLevel.Disabled:
                        compressionLevel = System.IO.Compression.CompressionLevel.NoCompression;
                        break;
                    case ProjectCompressionLevel.Fast:
                        compressionLevel = System.IO.Compression.CompressionLevel.Fastest;
                        break;
                    case ProjectCompressionLevel.Maximum:
                        compressionLevel = System.IO.Compression.CompressionLevel.Optimal;
                        break;
                }
                

                // remove objects that have been deleted  in the working folder but not yet in the project file...
                if (Directory.Exists(_stWorkingFolder))
                {
                    string[] files = Directory.GetFiles(_stWorkingFolder, "*." + EXT_DELETED);
                    Debug.Assert(files != null);
                    NotifyNextTask(progress, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "RemovingDeletedObjects"), files.Length, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "UnitObjects"));
                    foreach (string file in files)
                    {
                        string stEntry = Path.GetFileNameWithoutExtension(file);
                        Guid guid = new Guid(stEntry);
                        MetaObject meta;
                        _metaObjects.TryGetValue(guid, out meta);
                        if (meta != null)
                        {
                            _metaObjects.Remove(guid);
                            _allObjectsCache = null;
                            NotifyTaskProgress(progress, meta.Name);
                        }
                        else
                        {
                            NotifyTaskProgress(progress, string.Empty);
                        }
                    }
                }

                // 1st pass saves all objects to determine which types cannot be saved (if a special profile is specified)
                bool newStorageProfileStrategy = _sharedDataStorage == null;
                if (newStorageProfileStrategy)
                {
                    _profileInformation = new ProfileInformation(APEnvironment.ProfileName, APEnvironment.Profile);
                }
                if (profile != null || newStorageProfileStrategy)
                {
                    // The skip set is rebuilt on every save. Objects that are not IArchivable2 or
                    // are unknown are skipped with their whole subtree, and so are objects whose
                    // dry run throws, unless neither profile nor reporter is given, in which case
                    // the exception propagates.
                    _objectsToSkipDuringSave.Clear();
                    foreach (MetaObject metaObject in _metaObjects.Values)
                    {
                        if (IsTransient(metaObject))
                        {
                            continue;
                        }
                        try
                        {
                            Debug.Assert(metaObject != null);
                            IArchivable2 archivable = metaObject.Object as IArchivable2;
                            if (archivable == null || archivable is IUnknownObject)
                            {
                                if (reporter != null)
                                {
                                    reporter.SetCurrentObject(_nProjectHandle, metaObject.ObjectGuid);
                                    reporter.Warn(string.Format(APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "ObjectCannotBeSavedInDifferentProfile"), metaObject.Name, stProfileName));
                                }
                                SkipObjectAndChildren(metaObject, _objectsToSkipDuringSave);
                                continue;
                            }

                            // The first such call creates the shared data storage (after loading
                            // all bodies), so _sharedDataStorage is non-null after this pass; that
                            // is why newStorageProfileStrategy was captured beforehand.
                            SaveToStream(Stream.Null, archivable, metaObject.ObjectGuid, true, profile, reporter, false);
                        }
                        catch
                        {
                            if (reporter == null && profile == null)
                                throw;
                            if (reporter != null)
                            {
                                reporter.SetCurrentObject(_nProjectHandle, metaObject.ObjectGuid);
                                reporter.Warn(string.Format(APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "ObjectCannotBeSavedInDifferentProfile"), metaObject.Name, stProfileName));
                            }
                            SkipObjectAndChildren(metaObject, _objectsToSkipDuringSave);
                        }
                    }
                }


                // 2nd pass saves the files...
                NotifyNextTask(progress, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "SavingObjects"), _metaObjects.Count, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "UnitObjects"));
                // Writes a meta and an object entry per object that is neither transient nor in
                // the skip set. A cancellation request from the reporter ends this loop, but the
                // shared storage, profile and auxiliary entries are still written to the archive.
                foreach (MetaObject metaObject in _metaObjects.Values)
                {
                    if (reporter != null)
                    {
                        reporter.SetCurrentObject(metaObject.ProjectHandle, metaObject.ObjectGuid);
                        if (reporter.CancellationRequested)
                            break;
                    }

                    if (IsTransient(metaObject))
                    {
                        // Transient objects are not saved:
                        NotifyTaskProgress(progress, metaObject.Name);
                        continue;
                    }

                    // if the object has been marked to be skipped during the save process, skip it here
                    if (_objectsToSkipDuringSave.ContainsKey(metaObject.ObjectGuid))
                    {
                        NotifyTaskProgress(progress, metaObject.Name);
                        continue;
                    }

                    // Objects are serialized again when saving for a profile, when switching to
                    // the new storage format, or when the source still holds untaken objects.
                    // FinishLoad loads all remaining bodies on its first call and returns
                    // immediately afterwards.
                    if (profile != null || newStorageProfileStrategy || (_projectSource != null && _projectSource.HasUntakenObjects))
                    {
                        FinishLoad();
                        // first try the serialiazation to memory streams (not the default streams!), because
                        // serialialization might fail, and we do not want to overwrite our correct meta objects
                        // with unserializable data!
                        string stMetaPath = GetWorkingFilePath(metaObject.ObjectGuid.ToString(), EXT_META);
                        string stObjectPath = GetWorkingFilePath(metaObject.ObjectGuid.ToString(), EXT_OBJECT);
                        using (ChunkedMemoryStream metaMem = new ChunkedMemoryStream())
                        {
                            using (ChunkedMemoryStream objectMem = new ChunkedMemoryStream())
                            {
                                // Serializing into memory first means a failure throws before any
                                // working file or archive entry for this object is overwritten.
                                SaveToStream(metaMem, metaObject, metaObject.ObjectGuid, true, profile, reporter, false);
                                SaveToStream(objectMem, metaObject.Object, metaObject.ObjectGuid, true, profile, reporter, false);
                                metaMem.Position = 0;
                                objectMem.Position = 0;
                                // For a foreign profile, the converted bytes go straight into the
                                // archive and the working files keep the project's own format, so
                                // the in-memory project remains in its current profile.
                                if (profile != null)
                                {
                                    using (Stream metaStreamOutput = archive.CreateEntry(GetZipEntryPath(metaObject.ObjectGuid.ToString(), EXT_META), compressionLevel).Open())
                                    {
                                        CopyStream(metaMem, metaStreamOutput);
                                    }
                                    using (Stream objectStreamOutput = archive.CreateEntry(GetZipEntryPath(metaObject.ObjectGuid.ToString(), EXT_OBJECT), compressionLevel).Open())
                                    {
                                        CopyStream(objectMem, objectStreamOutput);
                                    }
                                    NotifyTaskProgress(progress, metaObject.Name);
                                    continue;
                                }
                                // Otherwise the fresh bytes replace the working files and are then
                                // copied into the archive by the common code below, which reads
                                // them back.
                                using (Stream metaStream = AuthFile.Create(stMetaPath))
                                {
                                    CopyStream(metaMem, metaStream);
                                }
                                using (Stream objectStream = AuthFile.Create(stObjectPath))
                                {
                                    CopyStream(objectMem, objectStream);
                                }
                            }
                        }
                    }

                    // save meta stream...
                    // Performance Critical
                    using (Stream metaStreamInput = CreateEntryInputStream(metaObject.ObjectGuid.ToString(), EXT_META))
                    {
                        Debug.Assert(metaStreamInput != null);
                        // Guid.ToString yields lower-case hex digits with hyphens, so entry names
                        // look like "<guid>.meta".
                        string stEntry = GetZipEntryPath(metaObject.ObjectGuid.ToString(), EXT_META);
                        using (Stream metaStreamOutput = archive.CreateEntry(stEntry, compressionLevel).Open())
                        {
                            CopyStream(metaStreamInput, metaStreamOutput);
                        }
                    }

                    // save object stream...
                    // Performance Critical
                    using (Stream objectStreamInput = CreateEntryInputStream(metaObject.ObjectGuid.ToString(), EXT_OBJECT))
                    {
                        Debug.Assert(objectStreamInput != null);
                        string stEntry = GetZipEntryPath(metaObject.ObjectGuid.ToString(), EXT_OBJECT);
                        using (Stream objectStreamOutput = archive.CreateEntry(stEntry, compressionLevel).Open())
                        {
                            CopyStream(objectStreamInput, objectStreamOutput);
                        }
                    }

                    // notify progress...
                    NotifyTaskProgress(progress, metaObject.Name);
                }

                // save shared data storage...
                if (_sharedDataStorage != null)
                {
                    // The tables are written to working files and registered as auxiliary names so
                    // that the auxiliary loop below copies them into the archive like any other
                    // auxiliary file.
                    string string_table_fileName = GetWorkingFilePath(SHARED_DATA_STORAGE_STRING_TABLE, EXT_AUXILIARY);
                    string schema_table_fileName = GetWorkingFilePath(SHARED_DATA_STORAGE_SCHEMA_TABLE, EXT_AUXILIARY);
                    using (Stream stringTableStream = AuthFile.Create(string_table_fileName))
                    using (Stream schemaTableStream = AuthFile.Create(schema_table_fileName))
                    {
                        _sharedDataStorage.Save(stringTableStream, schemaTableStream);
                    }
                    _auxiliaryFiles[SHARED_DATA_STORAGE_STRING_TABLE] = string.Empty;
                    _auxiliaryFiles[SHARED_DATA_STORAGE_SCHEMA_TABLE] = string.Empty;
                }

                // save profile information as special auxiliary file...
                if (profile != null)
                {
                    _profileInformation = new ProfileInformation(stProfileName, profile);
                }
                using (var fileStream = AuthFile.Create(GetWorkingFilePath("PROFILE7", EXT_AUXILIARY)))
                {
                    var writer = APEnvironment.CreateBinaryArchiveWriter();
                    Debug.Assert(writer != null);
                    writer.Initialize(fileStream, Encoding.Unicode);
                    writer.Save(_profileInformation);
                    _auxiliaryFiles["PROFILE7"] = string.Empty;
                }

                // fetch all auxiliary file names...
                string[] auxNames = GetAuxiliaryFileEntries();
                Debug.Assert(auxNames != null);
                NotifyNextTask(progress, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "SavingAuxiliaryFiles"), auxNames.Length, APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "UnitObjects"));
                foreach (string auxName in auxNames)
                {
                    // save auxiliary stream...
                    using (Stream auxStreamInput = CreateEntryInputStream(auxName, EXT_AUXILIARY))
                    {
                        if (auxStreamInput != null)
                        {
                            string stEntry = GetZipEntryPath(auxName, EXT_AUXILIARY);
                            using (Stream auxStreamOutput = archive.CreateEntry(stEntry, compressionLevel).Open())
                            {
                                CopyStream(auxStreamInput, auxStreamOutput);
                            }
                        }
                    }

                    // notify progress...
                    NotifyTaskProgress(progress, auxName);
                }

                //Save unknown Files
                foreach (KnownEntry entry in _unknownEntries.Values)
                {
                    // Unknown entries are copied under their original archive names, keeping the
                    // case they had when loaded.
                    using (Stream stringTableStream = CreateStreamFromKnownEntry(entry))
                    {
                        Debug.Assert(stringTableStream != null);
                        using (Stream objectStream = archive.CreateEntry(entry.Name, compressionLevel).Open())
                        {
                            CopyStream(stringTableStream, objectStream);
                        }
                    }
                }
            }
            finally
            {
                if (archive != null)
                    archive.Dispose();

                if (progress != null)
                    progress.Finish();
            }
        }

        /// <summary>
        /// Adds the object and, recursively through SubObjectGuids, all its descendants to
        /// objectsToSkip; recursion depth equals the subtree height. A null metaObject adds
        /// nothing, but GetByGuid throws for a child guid that is not in the table.
        /// </summary>
        private void SkipObjectAndChildren(MetaObject metaObject, LDictionary<Guid, object> objectsToSkip)
        {
            if (metaObject == null)
            {
                return;
            }
            objectsToSkip[metaObject.ObjectGuid] = null;
            foreach (Guid childGuid in metaObject.SubObjectGuids)
            {
                SkipObjectAndChildren(GetByGuid(childGuid), objectsToSkip);
            }
        }

        /// <summary>
        /// Tears the project down: each MetaObject is disposed, ignoring errors, while iterating a
        /// copy of the values so that changes to _metaObjects during Dispose cannot break the loop.
        /// Then the archive, structured views, idle handler, lazy queue and undo history are
        /// released and the working folder is deleted recursively, which discards any unsaved
        /// working files.
        /// </summary>
        public void Close()
        {
            foreach (MetaObject metaObject in new LList<MetaObject>(_metaObjects.Values))
            {
                try
                {
                    // dispose object...
                    metaObject.Dispose();
                }
                catch
                {
                    // ignore any errors here...
                }
            }

            // close file system...
            if (_zipArchive != null)
            {
                _zipArchive.Dispose();
                _zipArchive = null;
            }

            // discard all structured views
            _structuredViews.Clear();

            // unregister for idle process...
            Application.Idle -= OnIdle;

            // discard all pending objects...
            _lazyLoadingObjects.Clear();

            // discard all undo/redo informations...
            _undoMgr.Clear();

            // delete working folder and all contents...
            DeleteWorkingFolder();

            if (_projectSource != null)
                _projectSource.Dispose();
        }

        #endregion

        #region Object Management

        /// <summary>
        /// Returns the cached array itself, so all callers share one instance until the next change
        /// to _metaObjects resets the cache; the order follows the dictionary's key enumeration.
        /// </summary>
        public Guid[] GetAllObjects()
        {
            if (_allObjectsCache == null)
                _allObjectsCache = new LList<Guid>(_metaObjects.Keys).ToArray();
            return _allObjectsCache;
        }

        /// <summary>
        /// Matches names case-insensitively over the whole project, not only within one parent; an
        /// empty result array means no match.
        /// </summary>
        public Guid[] GetAllObjects(string stName)
        {
            if (stName == null)
                throw new ArgumentNullException("stName");

            LList<Guid> list = new LList<Guid>();
            foreach (MetaObject metaObject in _metaObjects.Values)
            {
                if (string.Compare(metaObject.Name, stName, StringComparison.OrdinalIgnoreCase) == 0)
                    list.Add(metaObject.ObjectGuid);
            }
            return list.ToArray();
        }

        /// <summary>
        /// namePath runs from a root down to the object. For each candidate the last element is
        /// compared with its name, then the parent's name with the previous element, and so on; a
        /// match requires the walk to end exactly at a root. Example: ["Dev","App"] matches an
        /// "App" whose parent "Dev" is a root, but not one whose "Dev" lies under another object.
        /// </summary>
        public Guid[] GetAllObjects(string[] namePath)
        {
            if (namePath == null)
                throw new ArgumentNullException("namePath");
            if (namePath.Length == 0)
                return GetAllObjects();

            LList<Guid> list = new LList<Guid>();
            foreach (MetaObject metaObject in _metaObjects.Values)
            {
                MetaObject currentObject = metaObject;
                bool valid = true;
                for (int i = namePath.Length - 1; i >= 0; i--)
                {
                    if (string.Compare(currentObject.Name, namePath[i], StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        valid = false;
                        break;
                    }

                    if (i > 0)
                    {
                        // no more objects to search, but objects left in pathList...
                        if (currentObject.ParentObjectGuid == Guid.Empty)
                        {
                            valid = false;
                            break;
                        }
                        _metaObjects.TryGetValue(currentObject.ParentObjectGuid, out currentObject);
                    }
                }

                // found it!
                if (valid && currentObject.ParentObjectGuid == Guid.Empty)
                    list.Add(metaObject.ObjectGuid);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Walks the parent chain up to a root and reverses the collected names, so a child "App"
        /// under root "Dev" gives ["Dev","App"].
        /// </summary>
        public string[] GetObjectNamePath(Guid objectGuid)
        {
            MetaObject metaObject = GetByGuid(objectGuid);
            Debug.Assert(metaObject != null);

            LList<string> list = new LList<string>();
            list.Add(metaObject.Name);
            while (metaObject.ParentObjectGuid != Guid.Empty)
            {
                metaObject = GetByGuid(metaObject.ParentObjectGuid);
                Debug.Assert(metaObject != null);
                list.Add(metaObject.Name);
            }
            list.Reverse();
            return list.ToArray();
        }

        public bool ExistsObject(Guid objectGuid)
        {
            return _metaObjects.ContainsKey(objectGuid);
        }

        /// <summary>
        /// Returns the shared live MetaObject; changes must go through GetObjectToModify so the
        /// project sees them.
        /// </summary>
        public IMetaObject GetObjectToRead(Guid objectGuid)
        {
            return GetByGuid(objectGuid);
        }

        /// <summary>
        /// nIndex is a position in GetAllObjects's array and is only valid until the object table
        /// changes.
        /// </summary>
        public IMetaObject GetObjectToRead(int nIndex)
        {
            Guid[] guids = GetAllObjects();
            Guid objectGuid = guids[nIndex];
            return GetObjectToRead(objectGuid);
        }

        /// <summary>
        /// Loads the body if needed and hands out a clone registered in _modifiableMetaObjects. A
        /// second request for the same guid throws ObjectAlreadyInUseException until the clone is
        /// released by SetObject or PrepareSetObject.
        /// </summary>
        public IMetaObject GetObjectToModify(Guid objectGuid)
        {
            if (_modifiableMetaObjects.ContainsKey(objectGuid))
                throw new ObjectAlreadyInUseException(Handle, objectGuid, Common.SafeGetFullName(Handle, objectGuid));

            MetaObject metaObject = GetByGuid(objectGuid);
            Debug.Assert(metaObject != null);
            metaObject.EnsureObjectLoaded();
            MetaObject clone = (MetaObject)metaObject.Clone();
            Debug.Assert(clone != null);
            _modifiableMetaObjects[objectGuid] = clone;

            return clone;
        }

        /// <summary>
        /// Returns the argument unchanged when it already is the registered clone, so callers
        /// holding a modifiable object can pass it in again.
        /// </summary>
        public IMetaObject GetObjectToModify(IMetaObject metaObject)
        {
            if (metaObject == null)
                throw new ArgumentNullException("metaObject");
            if (metaObject.ProjectHandle != Handle)
                throw new ArgumentException("The specified meta-object does not belong to this project.");

            if (IsObjectToModify(metaObject))
                return metaObject;

            return GetObjectToModify(metaObject.ObjectGuid);
        }

        /// <summary>
        /// Compares references: an equal-guid clone that is not the one registered counts as
        /// read-only.
        /// </summary>
        public bool IsObjectToModify(IMetaObject metaObject)
        {
            if (metaObject == null)
                throw new ArgumentNullException("metaObject");

            MetaObject myObject;
            _modifiableMetaObjects.TryGetValue(metaObject.ObjectGuid, out myObject);
            return (myObject != null) && (myObject == metaObject);
        }

        public IMetaObjectStub GetMetaObjectStub(Guid objectGuid)
        {
            MetaObject metaObject = GetByGuid(objectGuid);
            Debug.Assert(metaObject != null);
            return metaObject;
        }

        public IMetaObjectStub GetMetaObjectStub(int nIndex)
        {
            Guid[] guids = GetAllObjects();
            Guid objectGuid = guids[nIndex];
            return GetMetaObjectStub(objectGuid);
        }

        /// <summary>
        /// Releases the registered clone without saving it; any other instance, including the live
        /// read object, throws ObjectReadOnlyException.
        /// </summary>
        public void PrepareSetObject(IMetaObject metaObject)
        {
            if (metaObject == null)
                throw new ArgumentNullException("metaObject");

            MetaObject myObject;
            _modifiableMetaObjects.TryGetValue(metaObject.ObjectGuid, out myObject);
            if (metaObject == myObject)
                _modifiableMetaObjects.Remove(metaObject.ObjectGuid);
            else
                throw new ObjectReadOnlyException(Handle, metaObject.ObjectGuid, Common.SafeGetFullName(Handle, metaObject.ObjectGuid));
        }

        /// <summary>
        /// Only the clone registered by GetObjectToModify can be written back; SaveMetaObject
        /// serializes it, copies it into the live MetaObject and releases the registration.
        /// </summary>
        public void SetObject(IMetaObject metaObject, bool bCommit, long nNewTimestamp, out bool bUndone)
        {
            if (metaObject == null)
                throw new ArgumentNullException("metaObject");

            // must be modifiable object...
            MetaObject myObject;
            _modifiableMetaObjects.TryGetValue(metaObject.ObjectGuid, out myObject);
            if (metaObject == myObject)
                SaveMetaObject(metaObject, bCommit, nNewTimestamp, out bUndone);
            else
                throw new ObjectReadOnlyException(Handle, metaObject.ObjectGuid, Common.SafeGetFullName(Handle, metaObject.ObjectGuid));
        }

        /// <summary>
        /// With an empty namespace, names need not be unique and stBaseName is returned unchanged.
        /// Otherwise the checkers may first rewrite the base name, and sibling names in the same
        /// namespace are compared case-insensitively. Example: base "Foo" with siblings "foo" and
        /// "Foo_1" returns "Foo_2". conflictingObjectGuid is the sibling holding the base name, or
        /// Guid.Empty when only a checker objected.
        /// </summary>
        public string GetUniqueName(Guid parentObjectGuid, Guid namespaceGuid, string stBaseName, out Guid conflictingObjectGuid)
        {
            if (stBaseName == null)
                throw new ArgumentNullException("stBaseName");

            conflictingObjectGuid = Guid.Empty;
            if (namespaceGuid == Guid.Empty)
                return stBaseName;

            ChangeBaseNameUsingCheckers(parentObjectGuid, namespaceGuid, ref stBaseName);

            LDictionary<string, Guid> names = new LDictionary<string,Guid>(StringComparer.OrdinalIgnoreCase);
            foreach (MetaObject metaObject in _metaObjects.Values)
            {
                if (metaObject.ParentObjectGuid == parentObjectGuid && metaObject.Namespace == namespaceGuid)
                    names[metaObject.Name] = metaObject.ObjectGuid;
            }
            string errorMessage;
            if (!names.TryGetValue(stBaseName, out conflictingObjectGuid) && CheckNameConflictUsingCheckers(parentObjectGuid, namespaceGuid, null, stBaseName, out errorMessage))
                return stBaseName;

            // conflict => add _n to base name...
            int n = 1;
            string stName;
            do
            {
                stName = string.Format("{0}_{1}", stBaseName, n);
                n++;
            }
            while (names.ContainsKey(stName) || !CheckNameConflictUsingCheckers(parentObjectGuid, namespaceGuid, null, stName, out errorMessage));
            return stName;
        }

        /// <summary>
        /// Every registered checker must accept the name; the first rejection ends the loop and
        /// passes on its error message.
        /// </summary>
        private bool CheckNameConflictUsingCheckers(Guid parentObjectGuid, Guid namespaceGuid, IObject obj, string name, out string errorMessage)
        {
            foreach (IObjectNameConflictChecker conflictChecker in APEnvironment.ObjectNameConflictCheckers)
            {
                if (!conflictChecker.CheckNameConflict(Handle, parentObjectGuid, namespaceGuid, obj, name, out errorMessage))
                    return false;
            }
            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Each checker sees the base name as changed by the previous ones.
        /// </summary>
        private void ChangeBaseNameUsingCheckers(Guid parentObjectGuid, Guid namespaceGuid, ref string baseName)
        {
            foreach (IObjectNameConflictChecker conflictChecker in APEnvironment.ObjectNameConflictCheckers)
            {
                conflictChecker.ChangeBaseName(parentObjectGuid, namespaceGuid, ref baseName);
            }
        }

        /// <summary>
        /// Writes meta data and object body to separate streams with two writers of the same type
        /// and UTF-8 text; for an unknown object only the meta data is written and objectStream
        /// stays empty.
        /// </summary>
        public void ExportObject(Guid objectGuid, Stream metaObjectStream, Stream objectStream, Guid archiveWriterGuid)
        {
            MetaObject metaObject = GetByGuid(objectGuid);

            IArchiveWriter writerMetaObject = APEnvironment.CreateArchiveWriter(archiveWriterGuid);
            IArchiveWriter writerObject = APEnvironment.CreateArchiveWriter(archiveWriterGuid);
            Debug.Assert(writerMetaObject != null);
            Debug.Assert(writerObject != null);

            writerMetaObject.Initialize(metaObjectStream, Encoding.UTF8);
            writerObject.Initialize(objectStream, Encoding.UTF8);

            writerMetaObject.Save(metaObject);
            if (!(metaObject.Object is IUnknownObject))
            {
                writerObject.Save(metaObject.Object);
            }
        }

        /// <summary>
        /// Wraps the object and the target profile in one VersionedExportObject; writers that
        /// support IArchiveWriter2 convert to the profile and report problems, others just save it.
        /// </summary>
        internal void ExportObject(Guid objectGuid, Stream stream, Guid archiveWriterGuid, Profile profile, string stProfileName, IArchiveReporter reporter)
        {
            MetaObject metaObject = GetByGuid(objectGuid);

            IArchiveWriter writer = APEnvironment.CreateArchiveWriter(archiveWriterGuid);
            Debug.Assert(writer != null);

            writer.Initialize(stream, Encoding.UTF8);

            VersionedExportObject exportObj = new VersionedExportObject(metaObject, new ProfileInformation(stProfileName, profile));

            if (writer is IArchiveWriter2)
                ((IArchiveWriter2)writer).Save(exportObj, profile, reporter);
            else
                writer.Save(exportObj);
        }

        /// <summary>
        /// Binary-format export captured as two byte arrays.
        /// </summary>
        public void ExportObject(Guid objectGuid, out byte[] metaObjectData, out byte[] objectData)
        {
            using (ChunkedMemoryStream metaObjectStream = new ChunkedMemoryStream())
            {
                using (ChunkedMemoryStream objectStream = new ChunkedMemoryStream())
                {
                    ExportObject(objectGuid, metaObjectStream, objectStream, APEnvironment.BinaryArchiveWriterTypeGuid);
                    metaObjectData = metaObjectStream.ToArray();
                    objectData = objectStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Clones obj, so later changes by the caller do not reach the project. An index other than
        /// -1 is allowed only for parents with ordered children. MoveObject performs the
        /// relationship checks and may merge the object into an existing one, in which case that
        /// target's guid is returned and the new MetaObject is discarded.
        /// </summary>
        public Guid AddObject(Guid parentObjectGuid, Guid newObjectGuid, IObject obj, string stName, int nIndex, bool bNoChecks, IObjectProperty[] properties, out Guid mergeTarget, out IObject mergeTargetOriginal)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");
            if (parentObjectGuid != Guid.Empty)
            {
                IMetaObjectStub parentStub = GetMetaObjectStub(parentObjectGuid);
                Debug.Assert(parentStub != null);
                if (nIndex != -1 && !Typeof.IOrderedSubObjects.IsAssignableFrom(parentStub.ObjectType))
                    throw new ArgumentException("If you add an object which does not implement IOrderedSubObjects, nIndex must be -1");
            }

            MetaObject metaObject = new MetaObject(_nProjectHandle, newObjectGuid, (IObject)obj.Clone(), stName);

            // The name check runs against the original obj while the clone is what gets stored;
            // both carry the same name and namespace.
            if (!bNoChecks)
            {
                // check namespace (A CONFLICTING NAMESPACE IS PERMITTED!)...
                Exception exConflict = CheckNameConflict(parentObjectGuid, newObjectGuid, obj.Namespace, metaObject.Object, stName);
                if (exConflict != null)
                    throw exConflict;
            }

            // guid must be new...
            if (_metaObjects.ContainsKey(newObjectGuid))
                throw new ObjectNameNotUniqueException(_nProjectHandle, newObjectGuid, stName);

            // add meta properties...
            if (properties != null)
            {
                foreach (IObjectProperty property in properties)
                {
                    if (property != null)
                        metaObject.AddProperty(property, false); // make copies!
                }
            }

            // try to move object...
            try
            {
                // MoveObject already writes the working files, but the object is put into
                // _metaObjects only afterwards, so SaveMetaObject's copy-back step finds no
                // existing object and skips it.
                MoveObject(metaObject, parentObjectGuid, nIndex, bNoChecks, true, out mergeTarget, out mergeTargetOriginal);
                if (mergeTarget != Guid.Empty)
                    return mergeTarget;

                _metaObjects[metaObject.ObjectGuid] = metaObject;
                _allObjectsCache = null;
                return metaObject.ObjectGuid;
            }
            catch (MoveObjectConstraintException)
            {
                // A refused placement is reported as an add failure naming the intended parent.
                throw new AddObjectConstraintException(_nProjectHandle, stName, parentObjectGuid, Common.SafeGetFullName(_nProjectHandle, parentObjectGuid));
            }
        }

        /// <summary>
        /// Checks only when the parent changes or the object is being added. The steps are the name
        /// check, a walk up from the new parent that rejects moving an object below one of its own
        /// children, the relationship checker's view of the new parent, and of the old parent once
        /// the object is gone. If any check fails, the first mergeable root or sibling whose
        /// CreateMerger accepts the object becomes the merge target; otherwise
        /// MoveObjectConstraintException is thrown unless bNoChecks.
        /// </summary>
        public void CheckMoveObject(IObject obj, string stName, Guid objectGuid, Guid oldParentObjectGuid, Guid newParentObjectGuid, int nNewIndex, bool bNoChecks, bool bAddingObject, out IObjectMerger merger, out Guid mergeTarget)
        {
            if ((oldParentObjectGuid != newParentObjectGuid) || bAddingObject) // otherwise nothing to do...
            {
                //Check if there is a namesconflict
                if (!bNoChecks)
                {
                    Exception exConflict = CheckNameConflict(newParentObjectGuid, objectGuid, obj.Namespace, obj, stName);
                    if (exConflict != null)
                        throw exConflict;
                }

                // check for ancestor relationship (move object to one of its childs)...
                if (newParentObjectGuid != Guid.Empty)
                {
                    MetaObject parentMetaObject = GetByGuid(newParentObjectGuid);
                    Debug.Assert(parentMetaObject != null);
                    while (parentMetaObject.ParentObjectGuid != Guid.Empty)
                    {
                        if (parentMetaObject.ParentObjectGuid == objectGuid && !bNoChecks)
                            throw new ChildObjectIsAncestorException(_nProjectHandle, objectGuid, Common.SafeGetFullName(_nProjectHandle, objectGuid));
                        parentMetaObject = GetByGuid(parentMetaObject.ParentObjectGuid);
                        Debug.Assert(parentMetaObject != null);
                    }
                }

                bool bOk = true;
                // check parent/child relationship...
                if (newParentObjectGuid != Guid.Empty)
                {
                    // add to new parent...
                    MetaObject newParentMetaObject = GetByGuid(newParentObjectGuid);
                    Debug.Assert(newParentMetaObject != null);
                    Type t = obj.GetType();
                    Type[] embedded = null;
                    if (obj.EmbeddedObjects != null)
                        embedded = Array.ConvertAll(obj.EmbeddedObjects, eo => eo.GetType());
                    // Ordered parents are asked with the intended index, since their acceptance
                    // can depend on position.
                    if (newParentMetaObject.OrderedSubObjects)
                    {
                        if (!APEnvironment.ObjectMgr.ObjectRelationshipChecker.AcceptsChildObject(_nProjectHandle, (IOrderedSubObjects)newParentMetaObject.Object, t, embedded, nNewIndex))
                            bOk = false;
                    }
                    else
                    {
                        if (!APEnvironment.ObjectMgr.ObjectRelationshipChecker.AcceptsChildObject(_nProjectHandle, newParentMetaObject.Object, t, embedded))
                            bOk = false;
                    }
                    if (!APEnvironment.ObjectMgr.ObjectRelationshipChecker.AcceptsParentObject(_nProjectHandle, obj, newParentMetaObject.Object))
                        bOk = false;
                }
                else if (!APEnvironment.ObjectMgr.ObjectRelationshipChecker.AcceptsParentObject(_nProjectHandle, obj, null))
                {
                    bOk = false;
                }
                // check parent/children after removing from old parent...
                if (oldParentObjectGuid != Guid.Empty)
                {
                    MetaObject oldParentMetaObject = GetByGuid(oldParentObjectGuid);
                    Debug.Assert(oldParentMetaObject != null);
                    Guid[] subObjects = oldParentMetaObject.SubObjectGuids;
                    // The remaining children exclude the moving object, so the array holds one
                    // element fewer than the old parent's current children.
                    IObject[] children = new IObject[subObjects.Length - 1];
                    int i = 0;
                    foreach (Guid subObjectGuid in subObjects)
                    {
                        if (subObjectGuid != objectGuid)
                            children[i++] = GetByGuid(subObjectGuid).Object;
                    }
                    IObject oldGrandParent = null;
                    if (oldParentMetaObject.ParentObjectGuid != Guid.Empty)
                        oldGrandParent = GetByGuid(oldParentMetaObject.ParentObjectGuid).Object;
                    // Any non-zero result from CheckRelationships counts as a violation.
                    if (APEnvironment.ObjectMgr.ObjectRelationshipChecker.CheckRelationships(oldParentMetaObject.Object, oldGrandParent, children) != 0)
                        bOk = false;
                }


                // Merge candidates are looked for only after a failed check; the candidate list
                // never contains the moving object itself.
                if (!bOk)
                {
                    // check if anyone wants to merge...
                    LList<Guid> mergeCandidates = new LList<Guid>();

                    // 1) check root objects...
                    if (newParentObjectGuid == Guid.Empty)
                    {
                        Guid[] guids = GetAllObjects();
                        Debug.Assert(guids != null);
                        foreach (Guid guid in guids)
                        {
                            if (guid == objectGuid)
                                continue;
                            IMetaObjectStub stub = GetMetaObjectStub(guid);
                            Debug.Assert(stub != null);
                            if (stub.ParentObjectGuid == Guid.Empty)
                                mergeCandidates.Add(guid);
                        }
                    }
                    // 2) if new parent is given, check children...
                    else
                    {
                        IMetaObjectStub newParentMetaObject = GetMetaObjectStub(newParentObjectGuid);
                        Debug.Assert(newParentMetaObject != null);
                        mergeCandidates.AddRange(newParentMetaObject.SubObjectGuids);
                        mergeCandidates.Remove(objectGuid);
                    }

                    // search merge target...
                    foreach (Guid candidateGuid in mergeCandidates)
                    {
                        IMetaObjectStub candidateStub = GetMetaObjectStub(candidateGuid);
                        Debug.Assert(candidateStub != null);
                        if (Typeof.IMergeableObject.IsAssignableFrom(candidateStub.ObjectType))
                        {
                            IMetaObject candidateMetaObject = GetObjectToRead(candidateGuid);
                            Debug.Assert(candidateMetaObject != null);
                            merger = ((IMergeableObject)candidateMetaObject.Object).CreateMerger(obj);
                            if (merger != null)
                            {
                                mergeTarget = candidateMetaObject.ObjectGuid;
                                return;
                            }
                        }
                    }
                }

                // With bNoChecks a failed check without merge target is ignored and the move goes
                // ahead.
                if (!bOk && !bNoChecks)
                    throw new MoveObjectConstraintException(_nProjectHandle, objectGuid, oldParentObjectGuid, newParentObjectGuid, Common.SafeGetFullName(_nProjectHandle, objectGuid), Common.SafeGetFullName(_nProjectHandle, oldParentObjectGuid), Common.SafeGetFullName(_nProjectHandle, newParentObjectGuid));
            }

            mergeTarget = Guid.Empty;
            merger = null;
        }

        public void MoveObject(Guid objectGuid, Guid newParentObjectGuid, int nNewIndex, bool bNoChecks, bool bAddingObject, out Guid mergeTarget, out IObject mergeTargetOriginal)
        {
            MetaObject metaObject = GetByGuid(objectGuid);
            Debug.Assert(metaObject != null);
            MoveObject(metaObject, newParentObjectGuid, nNewIndex, bNoChecks, bAddingObject, out mergeTarget, out mergeTargetOriginal);
        }

        /// <summary>
        /// With a merger, a clone of the target's body is returned in mergeTargetOriginal, the
        /// object is merged into the target and nothing is moved. Otherwise the guid is removed
        /// from the old parent's list and inserted into the new one at nNewIndex, or appended when
        /// the index is out of range. Example: [A,B] with index 1 gives [A,X,B], with index 5 gives
        /// [A,B,X]. Then the new parent guid is saved.
        /// </summary>
        public void MoveObject(MetaObject metaObject, Guid newParentObjectGuid, int nNewIndex, bool bNoChecks, bool bAddingObject, out Guid mergeTarget, out IObject mergeTargetOriginal)
        {
            Debug.Assert(metaObject != null);

            IObjectMerger merger;
            CheckMoveObject(metaObject.Object, metaObject.Name, metaObject.ObjectGuid, metaObject.ParentObjectGuid, newParentObjectGuid, nNewIndex, bNoChecks, bAddingObject, out merger, out mergeTarget);
            if (merger != null)
            {
                IMetaObject mergeTargetMetaObject = GetByGuid(mergeTarget);
                Debug.Assert(mergeTargetMetaObject != null);
                mergeTargetOriginal = (IObject)mergeTargetMetaObject.Object.Clone();
                merger.Merge(metaObject.Object, _nProjectHandle, mergeTarget);
                return;
            }
            mergeTargetOriginal = null;

            // pseudo removal from old parent...
            LList<Guid> oldParent;
            _relationships.TryGetValue(metaObject.ParentObjectGuid, out oldParent);
            LList<Guid> newParent;
            _relationships.TryGetValue(newParentObjectGuid, out newParent);
            // Removing first also handles a reorder within the same parent, since the same list is
            // then both oldParent and newParent.
            if (oldParent != null)
            {
                int nRemove = oldParent.IndexOf(metaObject.ObjectGuid);
                if (nRemove >= 0)
                    oldParent.RemoveAt(nRemove);
            }

            // pseudo-add to new parent...
            if (newParent == null)
            {
                newParent = new LList<Guid>();
                _relationships[newParentObjectGuid] = newParent;
            }
            if (!newParent.Contains(metaObject.ObjectGuid))
            {
                if (nNewIndex >= 0 && nNewIndex < newParent.Count)
                    newParent.Insert(nNewIndex, metaObject.ObjectGuid);
                else
                    newParent.Add(metaObject.ObjectGuid);
            }

            // save...
            metaObject.ParentObjectGuid = newParentObjectGuid;
            bool b;
            // Committing writes working files and a new timestamp even though only the parent guid
            // changed.
            SaveMetaObject(metaObject, true/*bCommit*/, -1, out b);

            mergeTarget = Guid.Empty;
        }

        /// <summary>
        /// An unchanged name returns at once; the comparison is case-sensitive, so "foo" to "Foo"
        /// proceeds. The object's own CheckName and the sibling check run next, and the sibling
        /// check ignores the object itself, which allows case-only renames.
        /// </summary>
        public void RenameObject(Guid objectGuid, string stNewName)
        {
            MetaObject metaObject = GetByGuid(objectGuid);
            Debug.Assert(metaObject != null);

            if (stNewName == null)
                throw new ArgumentNullException("stNewName");
            if (stNewName == metaObject.Name)
                return;
            if (!metaObject.Object.CheckName(stNewName))
                throw new ObjectNameInvalidException(_nProjectHandle, objectGuid, stNewName);

            Exception exConflict = CheckNameConflict(metaObject.ParentObjectGuid, objectGuid, metaObject.Namespace, metaObject.Object, stNewName);
            if (exConflict != null)
                throw exConflict;

            metaObject.Name = stNewName;

            // save object...
            bool b;
            SaveMetaObject(metaObject, true/*bCommit*/, -1, out b);
        }

        /// <summary>
        /// With bCheckRelationships, the parent must still accept its remaining children, or
        /// DeleteObjectConstraintException is thrown; bSimulate stops after this check. A real
        /// removal unlinks, disposes and drops the MetaObject, writes a .deleted marker, deletes
        /// its working files and removes it from the lazy queue. Children are left in place and are
        /// not removed with it.
        /// </summary>
        public void RemoveObject(Guid objectGuid, bool bCheckRelationships, bool bSimulate)
        {
            MetaObject metaObject = GetByGuid(objectGuid);
            Debug.Assert(metaObject != null);

            // check parent/children before removing...
            if (bCheckRelationships && metaObject.ParentObjectGuid != Guid.Empty)
            {
                MetaObject parentMetaObject = GetByGuid(metaObject.ParentObjectGuid);
                Debug.Assert(parentMetaObject != null);
                Guid[] subObjects = parentMetaObject.SubObjectGuids;
                IObject[] children = new IObject[subObjects.Length - 1];
                int i = 0;
                foreach (Guid subObjectGuid in subObjects)
                {
                    if (subObjectGuid != objectGuid)
                        children[i++] = GetByGuid(subObjectGuid).Object;
                }
                IObject oldGrandParent = null;
                if (parentMetaObject.ParentObjectGuid != Guid.Empty)
                    oldGrandParent = GetByGuid(parentMetaObject.ParentObjectGuid).Object;
                if (APEnvironment.ObjectMgr.ObjectRelationshipChecker.CheckRelationships(parentMetaObject.Object, oldGrandParent, children) != 0)
                    throw new DeleteObjectConstraintException(_nProjectHandle, objectGuid, metaObject.Name, Common.SafeGetFullName(_nProjectHandle, parentMetaObject?.ObjectGuid ?? Guid.Empty));
            }

            if (!bSimulate)
            {
                // delete relationships...
                LList<Guid> parent;
                _relationships.TryGetValue(metaObject.ParentObjectGuid, out parent);
                if (parent != null)
                    parent.Remove(metaObject.ObjectGuid);

                // close meta object...
                metaObject.Dispose();

                // delete meta object from table...
                _metaObjects.Remove(metaObject.ObjectGuid);

                _allObjectsCache = null;

                // delete files...
                AuthFile.Create(GetWorkingFilePath(metaObject.ObjectGuid.ToString(), EXT_DELETED)).Close();
                DeleteWorkingFile(metaObject.ObjectGuid.ToString(), EXT_META);
                DeleteWorkingFile(metaObject.ObjectGuid.ToString(), EXT_OBJECT);

                // ensure this object is never loaded...
                _lazyLoadingObjects.Remove(metaObject.ObjectGuid);

                // track last change...
                _lastChange.Update();
            }
        }

        #endregion

        #region Auxiliary file Management

        /// <summary>
        /// Returns a new array each call; names come back lower-case because StringDictionary
        /// stores its keys that way.
        /// </summary>
        public string[] GetAuxiliaryFileEntries()
        {
            string[] names = new string[_auxiliaryFiles.Count];
            int i = 0;
            foreach (DictionaryEntry entry in _auxiliaryFiles)
            {
                names[i++] = (string)entry.Key;
            }
            return names;
        }

        public bool ExistsAuxiliaryFileEntry(string stName)
        {
            if (stName == null)
                throw new ArgumentNullException("stName");

            return _auxiliaryFiles.ContainsKey(stName);
        }

        /// <summary>
        /// Streams the auxiliary data into writableStream, reading the working file if present,
        /// otherwise the known entry. An unregistered name, and any failure while copying, is
        /// reported as AuxiliaryFileException.
        /// </summary>
        public void GetAuxiliaryFileEntry(string stName, Stream writableStream)
        {
            if (stName == null)
                throw new ArgumentNullException("stName");
            if (writableStream == null)
                throw new ArgumentNullException("writableStream");

            if (!_auxiliaryFiles.ContainsKey(stName))
                throw new AuxiliaryFileException();

            try
            {
                using (Stream stream = CreateEntryInputStream(stName, EXT_AUXILIARY))
                {
                    Debug.Assert(stream != null);
                    CopyStream(stream, writableStream);
                }
            }
            catch (Exception e)
            {
                throw new AuxiliaryFileException(e);
            }
        }

        /// <summary>
        /// A non-null stream replaces the working file and registers the name only after the copy
        /// succeeds; a null stream deletes the working file and unregisters the name. Both paths
        /// wrap failures in AuxiliaryFileException.
        /// </summary>
        public void PutAuxiliaryFileEntry(string stName, Stream readableStream)
        {
            if (stName == null)
                throw new ArgumentNullException("stName");

            if (readableStream != null)
            {
                try
                {
                    using (Stream stream = AuthFile.Create(GetWorkingFilePath(stName, EXT_AUXILIARY)))
                    {
                        CopyStream(readableStream, stream);
                        _auxiliaryFiles[stName] = string.Empty;
                    }
                }
                catch (Exception e)
                {
                    throw new AuxiliaryFileException(e);
                }
            }
            else
            {
                try
                {
                    DeleteWorkingFile(stName, EXT_AUXILIARY);
                    _auxiliaryFiles.Remove(stName);
                }
                catch (Exception e)
                {
                    throw new AuxiliaryFileException(e);
                }
            }
        }

        #endregion

        #region Structured Views Management

        /// <summary>
        /// Only views created so far by GetStructuredView are listed.
        /// </summary>
        public Guid[] StructuredViews
        {
            get
            {
                // return copy...
                Guid[] guids = new Guid[_structuredViews.Count];
                _structuredViews.Keys.CopyTo(guids, 0);
                return guids;
            }
        }

        /// <summary>
        /// Creates, rebuilds and caches a view on first request for its guid; later calls return
        /// the cached instance until Close clears the cache.
        /// </summary>
        public IStructuredView GetStructuredView(Guid structuredViewGuid)
        {
            StructuredView view;
            _structuredViews.TryGetValue(structuredViewGuid, out view); // null if not exists
            if (view == null)
            {
                view = new StructuredView(structuredViewGuid, _nProjectHandle);
                view.Rebuild();
                _structuredViews[structuredViewGuid] = view;
            }
            return view;
        }

        #endregion

        #region Security Functions

        /// <summary>
        /// Each Enable and Disable method sets one mode and clears the other three, so the next
        /// Save writes the chosen format; the file on disk changes only with that save.
        /// </summary>
        public void EnableEncryption(string stPassword)
        {
            if (stPassword == null)
                throw new ArgumentNullException("stPassword");

            _stEncryptionPassword = stPassword;
            _dongleEncryption = null;
            _x509CircleOfTrust = null;
            _bUseIntegrityCheck = false;
        }

        public void EnableX509Encryption(IList<X509Certificate2> x509CircleOfTrust)
        {
            // An empty list is rejected like a null one, because a certificate-encrypted file
            // needs at least one recipient.
            if ((x509CircleOfTrust == null) || (x509CircleOfTrust.Count == 0))
                throw new ArgumentNullException("x509Certificates");

            _x509CircleOfTrust = x509CircleOfTrust;
            _dongleEncryption = null;
            _stEncryptionPassword = null;
            _bUseIntegrityCheck = false;
        }

        public bool IsIntegrityCheckEnabled
        {
            get { return _bUseIntegrityCheck; }
        }

        /// <summary>
        /// Integrity checking alone does not count as encryption.
        /// </summary>
        public bool IsEncrypted
        {
            get { return ((_stEncryptionPassword != null) || (_dongleEncryption != null) || (_x509CircleOfTrust != null)); }
        }

        public void EnableIntegrityCheck()
        {
            _x509CircleOfTrust = null;
            _dongleEncryption = null;
            _stEncryptionPassword = null;
            _bUseIntegrityCheck = true;
        }

        public IList<X509Certificate2> GetX509Encryption()
        {
            return _x509CircleOfTrust;
        }

        public void DisableEncryption()
        {
            _stEncryptionPassword = null;
            _dongleEncryption = null;
            _x509CircleOfTrust = null;
            _bUseIntegrityCheck = false;
        }

        public string GetEncryptionPassword()
        {
            return _stEncryptionPassword;
        }
        #endregion

        #region Polymorphic Function Calls

        /// <summary>
        /// Forwards only while the object still exists; otherwise returns null, the same value as
        /// an event that raised no exception.
        /// </summary>
        internal Exception RaiseObjectPropertyModifying(int nProjectHandle, Guid objectGuid, IObjectProperty oldProperty, IObjectProperty newProperty)
        {
            // make sure the object has not been removed in the meantime...
            if (ExistsObject(objectGuid))
                return APEnvironment.ObjectMgr.RaiseObjectPropertyModifying(nProjectHandle, objectGuid, oldProperty, newProperty);
            return null;
        }

        internal void RaiseObjectPropertyModified(int nProjectHandle, Guid objectGuid, IObjectProperty oldProperty, IObjectProperty newProperty)
        {
            // make sure the object has not been removed in the meantime...
            if (ExistsObject(objectGuid))
                APEnvironment.ObjectMgr.RaiseObjectPropertyModified(nProjectHandle, objectGuid, oldProperty, newProperty);
        }

        /// <summary>
        /// After notifying listeners, the shared storage tables are compacted, but only when every
        /// object has a body loaded and none is unknown; a single unloaded or unknown object skips
        /// compaction.
        /// </summary>
        internal void RaiseProjectLoadFinished(int nProjectHandle)
        {
            APEnvironment.ObjectMgr.RaiseProjectLoadFinished(nProjectHandle);

            ISharedDataStorage2 sdsv2 = _sharedDataStorage as ISharedDataStorage2;

            if (sdsv2 != null)
            {
                bool foundUnknownObject = false;
                foreach (var metaObject in _metaObjects.Values)
                {
                    if (metaObject.CurrentObjectReference == null || metaObject.CurrentObjectReference is IUnknownObject)
                    {
                        foundUnknownObject = true;
                        break;
                    }
                }
                if (!foundUnknownObject)
                    sdsv2.CompactTables();
            }
        }

        internal void RaiseLossOfDataWarning(LossOfDataWarningEventArgs e)
        {
            APEnvironment.ObjectMgr.RaiseLossOfDataWarning(e);
        }

        internal void RaiseUnserializableDataError(UnserializableDataErrorEventArgs e)
        {
            APEnvironment.ObjectMgr.RaiseUnserializableDataError(e);
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Throws InvalidObjectGuidException instead of returning null, so callers can dereference
        /// the result directly.
        /// </summary>
        private MetaObject GetByGuid(Guid objectGuid)
        {
            MetaObject metaObject;
            _metaObjects.TryGetValue(objectGuid, out metaObject);
            if (metaObject == null)
                throw new InvalidObjectGuidException(Handle, objectGuid);
            return metaObject;
        }

        /// <summary>
        /// Returns true if the provided meta object or one of its parents implements ITransientObject.
        /// </summary>
        /// <param name="metaObject">metaObject under test.</param>
        /// <returns>True if the provided meta object or one of its parents implements ITransientObject.</returns>
        private bool IsTransient(MetaObject metaObject)
        {
            Debug.Assert(metaObject != null);
            try
            {
                if (Typeof.ITransientObject.IsAssignableFrom(metaObject.ObjectType))
                {
                    return true;
                }
                if (metaObject.ParentObjectGuid != Guid.Empty)
                {
                    MetaObject parent = GetByGuid(metaObject.ParentObjectGuid);
                    return IsTransient(parent);
                }
            }
            catch
            {
                // ignore it
            }
            return false;
        }

        /// <summary>
        /// Chooses the writer and, for the new binary format, creates the shared storage on first
        /// use after loading all bodies. When no profile is given but the project has one and
        /// bHandleStorageFormatIssues is set, the project profile is used and problems go through
        /// events. Unserializable data may request a retry with the upgraded profile, an undo, or a
        /// save error; loss of data may request a retry, an undo, or continuation. A profile equal
        /// to the environment's takes the plain path without reporter checks.
        /// </summary>
        private SaveToStreamResult SaveToStream(Stream stream, IArchivable obj, Guid objectGuid, bool bNewBinary, Profile profile, SaveArchiveReporter reporter, bool bHandleStorageFormatIssues)
        {
            IArchiveWriter2 writer = bNewBinary ? APEnvironment.CreateNewBinaryArchiveWriter() : APEnvironment.CreateBinaryArchiveWriter();
            Debug.Assert(writer != null);

            if (bNewBinary && _sharedDataStorage == null)
            {
                // Creating storage only after FinishLoad means every object body has been loaded
                // before any object is written against the new storage.
                FinishLoad();
                _sharedDataStorage = Common.CreateSharedDataStorage();
            }

            writer.Initialize(stream, Encoding.UTF8);

            bool bHandleStorageFormatIssuesNow = false;
            if (profile == null && _profileInformation != null && bHandleStorageFormatIssues)
            {
                // New binary format:
                // => Save to different profile (for transfer objects) is NOT supported => therefore we can ignore any loss of data errors, here!
                // => Which profile to use? -> The specified profile would be the right one (usually not null), however,
                //    if someone specified null profile, we are going to use the current project profile (this is not 100% correct,
                //    but do not use NEW binary format without specifying the profile!!)
                // Old binary format:
                // => Save to a different profile (for transfer objects) is supported => the profile information is important.
                // => Which profile to use? -> In both cases we don't want to loose data => the project profile must be used!
                profile = _profileInformation.Profile;
                bHandleStorageFormatIssuesNow = true;

                if (reporter == null)
                {
                    // in case we encounter an error or a warning while saving with an upgraded profile, report the memory location of the object where this error/warning has appeared
                    // simply report the object guid (as properties can be easily accessed through the object manager, no string is to be created)
                    reporter = new SaveArchiveReporter(_lossOfDataAlreadyReported);
                    reporter.SetCurrentObject(_nProjectHandle, objectGuid);
                }
            }

            try
            {
                // Reporter status is checked only on this branch; when profile is null or equals
                // APEnvironment.Profile the plain save below is used.
                if (profile != null && !profile.Equals(APEnvironment.Profile))
                {
                    if (bNewBinary)
                        writer.Save(obj, _sharedDataStorage, profile, reporter);
                    else
                        writer.Save(obj, profile, reporter);

                    // only check reporter for problems in case we specify "bHandleStorageFormatIssues"!
                    if (!bHandleStorageFormatIssuesNow)
                    {
                        // do nothing
                    }
                    else if (reporter.CancellationRequested)
                    {
                        // cannot serialize to project profile... => raise error...
                        UnserializableDataErrorEventArgs2 ue = new UnserializableDataErrorEventArgs2(_nProjectHandle, objectGuid, obj.GetType());
                        RaiseUnserializableDataError(ue);

                        // A handler must not request both options; that combination is rejected as
                        // InvalidOperationException.
                        if (ue.UpgradeProfile && ue.UndoOperation)
                            throw new InvalidOperationException("Cannot both upgrade profile and undo operation at the same time.");

                        if (ue.UpgradeProfile)
                        {
                            reporter.ResetCancellationRequested();
                            return SaveToStreamResult.RetryWithUpgradedStorageProfile; // retry...
                        }
                        else if (ue.UndoOperation)
                        {
                            reporter.ResetCancellationRequested();
                            return SaveToStreamResult.UndoOperation; // retry in a degraded form...
                        }
                        else
                        {
                            throw new ObjectSaveException(_nProjectHandle, objectGuid, string.Empty, Common.SafeGetFullName(_nProjectHandle, objectGuid));
                        }
                    }
                    else if (reporter.Warning)
                    {
                        LossOfDataWarningEventArgs2 le = new LossOfDataWarningEventArgs2(_nProjectHandle, objectGuid, obj.GetType());
                        RaiseLossOfDataWarning(le);

                        if (le.UpgradeProfile && le.UndoOperation)
                            throw new InvalidOperationException("Cannot both upgrade profile and undo operation at the same time.");

                        if (le.UpgradeProfile)
                        {
                            // profile have been upgraded => retry...
                            reporter.ResetWarning(true);
                            return SaveToStreamResult.RetryWithUpgradedStorageProfile;
                        }
                        else if (le.UndoOperation)
                        {
                            // we must undo something, because we cannot store this properly...
                            reporter.ResetWarning(true);
                            return SaveToStreamResult.UndoOperation; // retry in a degraded form...
                        }
                        else
                        {
                            // user does not want to upgrade profile => continue with saving issue...
                            reporter.ResetWarning(false);
                            // The warning is reset and the data is kept as written, accepting the
                            // reported loss.
                            return SaveToStreamResult.SavedSuccessfully;
                        }
                    }
                }
                else // do not supply any reporter, do not check for reporter status...
                {
                    if (bNewBinary)
                        writer.Save(obj, _sharedDataStorage);
                    else
                        writer.Save(obj);
                }
                return SaveToStreamResult.SavedSuccessfully;
            }
            catch
            {
                // Only when storage problems are being handled is a failed write turned into an
                // event asking for an upgrade or undo; if the handler asks for neither, or
                // handling is off, the original exception propagates.
                if (bHandleStorageFormatIssuesNow)
                {
                    // cannot serialize to project profile... => raise error...
                    UnserializableDataErrorEventArgs2 ue = new UnserializableDataErrorEventArgs2(_nProjectHandle, objectGuid, obj.GetType());
                    RaiseUnserializableDataError(ue);

                    if (ue.UpgradeProfile && ue.UndoOperation)
                        throw new InvalidOperationException("Cannot both upgrade profile and undo operation at the same time.");

                    if (ue.UpgradeProfile)
                    {
                        reporter.ResetCancellationRequested();
                        return SaveToStreamResult.RetryWithUpgradedStorageProfile; // retry...
                    }
                    else if (ue.UndoOperation)
                    {
                        reporter.ResetCancellationRequested();
                        return SaveToStreamResult.UndoOperation; // retry in a degraded form...
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Appends the dot when missing and lower-cases the entry name: GetWorkingFilePath("ABC",
        /// "meta") gives "&lt;working folder&gt;\abc.meta".
        /// </summary>
        internal string GetWorkingFilePath(string stEntry, string stExtension)
        {
            Debug.Assert(stEntry != null);
            Debug.Assert(stExtension != null);

            if (!stExtension.StartsWith("."))
                stExtension = "." + stExtension;
            // entry names are case-insensitive (auxiliary names are kept lower case), also on case-sensitive file systems
            return Path.Combine(_stWorkingFolder, stEntry.ToLowerInvariant() + stExtension);
        }

        /// <summary>
        /// Unlike the working path, the case of stEntry is kept, so callers lower-case it when
        /// using it as a _knownEntries key.
        /// </summary>
        private string GetZipEntryPath(string stEntry, string stExtension)
        {
            Debug.Assert(stEntry != null);
            Debug.Assert(stExtension != null);

            if (!stExtension.StartsWith("."))
                stExtension = "." + stExtension;

            return stEntry + stExtension;
        }

        /// <summary>
        /// Prefers the working-folder file, otherwise the known entry with the lower-cased name;
        /// returns null when neither exists. The caller owns and must dispose the returned stream.
        /// </summary>
        private Stream CreateEntryInputStream(string stEntry, string stExtension)
        {
            string stFile = GetWorkingFilePath(stEntry, stExtension);
            if (AuthFile.Exists(stFile))
                return AuthFile.OpenRead(stFile);
            else
            {
                stFile = GetZipEntryPath(stEntry, stExtension).ToLowerInvariant();
                _knownEntries.TryGetValue(stFile, out KnownEntry knownEntry);
                if (knownEntry != null)
                    return CreateStreamFromKnownEntry(knownEntry);
                return null;
            }
        }

        /// <summary>
        /// Immutable pair of entry name and source kind; the name keeps the original case needed
        /// for archive lookups.
        /// </summary>
        internal class KnownEntry
        {
            public KnownEntry(string name, EntryTypes entryType)
            {
                Name = name;
                EntryType = entryType;
            }

            public string Name { get; }

            public EntryTypes EntryType { get; }
        }

        /// <summary>
        /// Returns null when the backing source is gone, that is after Close disposed the archive
        /// or when no ProjectRecovery is set; an unlisted entry type throws.
        /// </summary>
        private Stream CreateStreamFromKnownEntry(KnownEntry entry)
        {
            switch (entry.EntryType)
            {
                case EntryTypes.ZipArchiveEntry:
                    if (_zipArchive != null)
                        return _zipArchive.GetEntry(entry.Name).Open();
                    break;
                case EntryTypes.ProjectRecovery:
                    if (ProjectRecovery != null)
                        return ProjectRecovery.GetStream(entry.Name);
                    break;
                default:
                    throw new InvalidOperationException("Unknown entry type");
            }
            return null;
        }

        /// <summary>
        /// With bCommit, the change is counted, the timestamp set (-1 means now) and the object
        /// serialized: immediately into temp files copied over .meta/.object, or, inside a compound
        /// action, undo or redo, only recorded for ProcessPendingObjectsToSave. If the save
        /// requires an undo, the live object is reloaded from its last saved files and bUndone is
        /// set. Any exception becomes ObjectSaveException.
        /// </summary>
        private void SaveMetaObject(IMetaObject metaObject, bool bCommit, long nNewTimestamp, out bool bUndone)
        {
            Debug.Assert(metaObject != null);
            bUndone = false;
            try
            {
                if (bCommit)
                {
                    // Only committed objects are saved...
                    if (metaObject.Object is IUnknownObject)
                    {
                        // do not save unknown objects (since we're not allowed to know their details anyway...)...
                        return;
                    }

                    // track change...
                    _lastChange.Update();

                    // update timestamp...
                    if (metaObject is MetaObject)
                    {
                        // DateTime.Now.Ticks counts 100-nanosecond intervals, so the timestamp
                        // grows with local wall-clock time.
                        if (nNewTimestamp == -1)
                            nNewTimestamp = DateTime.Now.Ticks;
                        ((MetaObject)metaObject).TimeStamp = nNewTimestamp;
                    }

                    int nModificationCounter;
                    if (_modificationCounters.TryGetValue(metaObject.ObjectGuid, out nModificationCounter))
                        _modificationCounters[metaObject.ObjectGuid] = nModificationCounter + 1;
                    else
                        _modificationCounters[metaObject.ObjectGuid] = 1;

                    // Transient objects still get a timestamp and a counter increment but are
                    // never written to working files.
                    if (!(metaObject.Object is ITransientObject))
                    {
                        // write in temporary binary files...
                        if (_undoMgr != null && (_undoMgr.InCompoundAction || _undoMgr.InUndo || _undoMgr.InRedo))
                        {
                            // Collect changes instead of storing
                            if (_pendingObjectsToSave == null)
                                _pendingObjectsToSave = new LDictionary<Guid, object>();
                            // While deferred, the working files keep their previous content; the
                            // in-memory copy below still happens, so readers see the change at
                            // once.
                            _pendingObjectsToSave[metaObject.ObjectGuid] = null;
                        }
                        else
                        {
                            string stMetaTemp = GetWorkingFilePath(metaObject.ObjectGuid.ToString(), EXT_TEMPMETA);
                            string stObjectTemp = GetWorkingFilePath(metaObject.ObjectGuid.ToString(), EXT_TEMPOBJECT);

                            // Temp files are written first so that an undo decision leaves the
                            // last saved .meta and .object untouched; the temp files themselves
                            // stay in the working folder.
                            SaveToStream_MaybeUpgradeStorageProfile(stMetaTemp, stObjectTemp, metaObject, true, out bool bUndoOperation);

                            // don't write data, if we have to undo it!
                            if (!bUndoOperation)
                            {
                                // copy to proper file names...
                                string stMeta = GetWorkingFilePath(metaObject.ObjectGuid.ToString(), EXT_META);
                                string stObject = GetWorkingFilePath(metaObject.ObjectGuid.ToString(), EXT_OBJECT);
                                AuthFile.Copy(stMetaTemp, stMeta, true);
                                AuthFile.Copy(stObjectTemp, stObject, true);
                            }
                            else
                            {
                                // Clearing bCommit skips the copy-back step below and selects the
                                // reload branch instead.
                                bCommit = false; // do not update the meta object data!
                                bUndone = true;
                            }
                        }
                    }

                    // ensure it does not exist on disk any more (object might be someting different than a it once was...)
                    DeleteWorkingFile(metaObject.ObjectGuid.ToString(), EXT_DELETED);
                }

                // copy into structures we have to write back...
                if (bCommit && ExistsObject(metaObject.ObjectGuid))
                {
                    MetaObject dest = GetByGuid(metaObject.ObjectGuid);
                    Debug.Assert(dest != null);
                    // When a clone is committed, its body and properties are copied into the live
                    // MetaObject; committing the live instance itself needs no copy.
                    if (dest != metaObject)
                    {
                        dest.SetObject(metaObject.Object, true, nNewTimestamp);
                        dest.CopyPropertiesFrom(metaObject);
                    }
                }
                else if (bUndone && ExistsObject(metaObject.ObjectGuid))
                {
                    // usually this should not happen, since we should never have undone an operation if we hadn't had been able to save to memory in the first place...
                    // ... however, we can never know, let's consider this as a fail-save solution...

                    // reload last saved state of this object again...
                    using (Stream mdStream = CreateEntryInputStream(metaObject.ObjectGuid.ToString(), EXT_META))
                    using (Stream odStream = CreateEntryInputStream(metaObject.ObjectGuid.ToString(), EXT_OBJECT))
                    {
                        IArchiveReader mdReader = Common.CreateArchiveReader(mdStream, _sharedDataStorage != null, true);
                        IArchiveReader odReader = Common.CreateArchiveReader(odStream, _sharedDataStorage != null, true);
                        MetaObject target = GetByGuid(metaObject.ObjectGuid);
                        MetaObject tmp = new MetaObject(_nProjectHandle);
                        if (_sharedDataStorage != null && mdReader is IArchiveReader2)
                            ((IArchiveReader2)mdReader).Fill(tmp, _sharedDataStorage);
                        else
                            mdReader.Fill(tmp);
                        target.CopyPropertiesFrom(tmp);
                        IObject obj;
                        if (_sharedDataStorage != null && odReader is IArchiveReader2)
                            obj = (IObject)((IArchiveReader2)odReader).Load(_sharedDataStorage);
                        else
                            obj = (IObject)odReader.Load();
                        target.SetObject(obj, true, -1);
                    }
                }
                // Saving always ends the clone's registration, so the caller must call
                // GetObjectToModify again for further changes.
                _modifiableMetaObjects.Remove(metaObject.ObjectGuid);
            }
            catch (Exception e)
            {
                // convert any exception to an ObjectSaveException...
                throw new ObjectSaveException(_nProjectHandle, metaObject.ObjectGuid, e.Message, Common.SafeGetFullName(_nProjectHandle, metaObject.ObjectGuid));
            }
        }

        /// <summary>
        /// Makes at most two attempts to write meta data, then the object body, into the given
        /// files. A retry result rebuilds _profileInformation from the environment and clears the
        /// skip set before the second pass. Trace: pass 0 returns RetryWithUpgradedStorageProfile,
        /// pass 1 compares the new project profile with APEnvironment.Profile in SaveToStream to
        /// pick its path. An undo result returns with bUndoOperation set; a retry on the second
        /// pass ends the loop with it false.
        /// </summary>
        private void SaveToStream_MaybeUpgradeStorageProfile(string stMetaPath, string stObjectPath, IMetaObject metaObject, bool bHandleStorageFormatIssues, out bool bUndoOperation)
        {
            bUndoOperation = false;

            for (int i = 0; i < 2; i++)
            {
                if (i == 1)
                {
                    // update only if a new profile has been adopted...
                    _profileInformation = new ProfileInformation(APEnvironment.ProfileName, APEnvironment.Profile);
                    _objectsToSkipDuringSave.Clear();
                }

                using (Stream metaStream = AuthFile.Create(stMetaPath))
                {
                    using (Stream objectStream = AuthFile.Create(stObjectPath))
                    {
                        switch (SaveToStream(metaStream, metaObject, metaObject.ObjectGuid, _sharedDataStorage != null, null, null, bHandleStorageFormatIssues))
                        {
                            //try to save with new profile as proposed by LossOfDataWarningEventArgs
                            case SaveToStreamResult.RetryWithUpgradedStorageProfile:
                                // continue applies to the for loop, so both file streams are
                                // disposed before the next pass recreates them.
                                continue; //retry loop
                            //really save and log the errors instead
                            case SaveToStreamResult.UndoOperation:
                                //Saving Meta has failed - we must undo this operation
                                bUndoOperation = true;
                                return; // we muss undo something...
                            default:
                                switch (SaveToStream(objectStream, metaObject.Object, metaObject.ObjectGuid, _sharedDataStorage != null, null, null, bHandleStorageFormatIssues))
                                {
                                    //try to save with new profile as proposed by LossOfDataWarningEventArgs
                                    case SaveToStreamResult.RetryWithUpgradedStorageProfile:
                                        continue; //retry loop
                                    //really save and log the errors instead
                                    case SaveToStreamResult.UndoOperation:
                                        //saving Meta was successfull but not the object, we must undo this operation
                                        bUndoOperation = true;
                                        return; // we muss undo something...
                                    default:
                                        bUndoOperation = false;
                                        return;
                                }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deleting a file that does not exist is a no-op.
        /// </summary>
        private void DeleteWorkingFile(string stEntry, string stExtension)
        {
            string stFile = GetWorkingFilePath(stEntry, stExtension);
            if (AuthFile.Exists(stFile))
                AuthFile.Delete(stFile);
        }

        /// <summary>
        /// Recursive delete: every working, temp, marker and auxiliary file goes with the folder.
        /// </summary>
        private void DeleteWorkingFolder()
        {
            // delete all contents of working folder...
            if (Directory.Exists(_stWorkingFolder))
                Directory.Delete(_stWorkingFolder, true);
        }

        /// <summary>
        /// Copies from the source's current position to its end, so callers rewind memory streams
        /// first.
        /// </summary>
        private static void CopyStream(Stream sourceStream, Stream destStream)
        {
            Debug.Assert(sourceStream != null);
            Debug.Assert(destStream != null);
            sourceStream.CopyTo(destStream);
        }

        /// <summary>
        /// Returns a copy of the child list in stored order, or an empty array for objects without
        /// children.
        /// </summary>
        internal Guid[] GetSubObjectGuids(Guid objectGuid)
        {
            LList<Guid> list;
            _relationships.TryGetValue(objectGuid, out list);
            if (list != null)
                return list.ToArray();
            else
                return new Guid[0]; // empty...
        }

        /// <summary>
        /// Returns -1 for roots, for a missing parent, and for parents whose type or body does not
        /// support ordered children; otherwise the parent object supplies the index.
        /// </summary>
        internal int GetIndex(Guid objectGuid)
        {
            IMetaObjectStub stub = GetMetaObjectStub(objectGuid);
            Debug.Assert(stub != null);
            Guid parentObjectGuid = stub.ParentObjectGuid;
            if (parentObjectGuid == Guid.Empty)
                return -1;
            if (!ExistsObject(parentObjectGuid))
                return -1;
            if (!GetOrderedSubObjects(parentObjectGuid))
                return -1;
            MetaObject parentMetaObject = GetByGuid(parentObjectGuid);
            Debug.Assert(parentMetaObject != null);
            IOrderedSubObjects ordered = parentMetaObject.Object as IOrderedSubObjects;
            if (ordered == null)
                return -1;
            return ordered.GetChildIndex(objectGuid);
        }

        /// <summary>
        /// Decides by the registered object type, so the body need not be loaded.
        /// </summary>
        internal bool GetOrderedSubObjects(Guid objectGuid)
        {
            IMetaObjectStub stub = GetMetaObjectStub(objectGuid);
            Debug.Assert(stub != null);
            return Typeof.IOrderedSubObjects.IsAssignableFrom(stub.ObjectType);
        }

        /// <summary>
        /// Loads the body of the cached MetaObject when it has none, from its object stream or, if
        /// there is none, from the project source; any failure turns the body into an UnknownObject
        /// carrying the exception and schedules a warning for the next idle. A different instance
        /// of the same object receives the cached body. Objects from a Persistent source are saved
        /// right away, and bRemember is false for Temporary sources.
        /// </summary>
        internal void LoadObject(MetaObject metaObject, out bool bRemember)
        {
            if (metaObject == null)
                throw new ArgumentNullException("metaObject");

            bRemember = true;
            bool bRaiseLoadEvents = true;
            bool bSaveObject = false;

            // Nothing is loaded for a project that is no longer registered with the object
            // manager.
            if (!APEnvironment.ObjectMgr.ExistsProject(metaObject.ProjectHandle))
                return;

            bool bSuppressIdle = _bSuppressIdle;
            // The previous value is saved and restored in finally, so nested loads keep idle
            // suppressed until the outermost one finishes.
            _bSuppressIdle = true;
            try
            {
                MetaObject cache = GetByGuid(metaObject.ObjectGuid);
                Debug.Assert(cache != null);

                // Check whether this is the only instance of the object
                // not existing yet in the metaobject (if reference is not null, object is already loaded and just needs to be copied)
                if (cache == metaObject && cache.CurrentObjectReference == null)
                {
                    // create object from backup file...
                    IObject obj;
                    bool bUnknown;
                    LoadArchiveReporter reporter = new LoadArchiveReporter();
                    try
                    {
                        Stream objectStream = CreateEntryInputStream(metaObject.ObjectGuid.ToString(), EXT_OBJECT);
                        try
                        {
                            if (objectStream != null)
                                obj = LoadObjectFromStream(objectStream, reporter);
                            else
                                obj = LoadObjectFromProjectSource(metaObject.ObjectGuid, out bRemember, out bRaiseLoadEvents, out bSaveObject);
                            bUnknown = false;
                        }
                        finally
                        {
                            if (objectStream != null)
                                objectStream.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        obj = new UnknownObject(e);
                        bUnknown = true;
                    }
                    // raise unknown data warning at next idle...
                    if (reporter.IncompleteDeserializationInfo != null || obj is UnknownObject)
                    {
                        _raiseUnknownDataWarningForObjectGuid = metaObject.ObjectGuid;
                        // Without detailed information from the reporter, a generic Unknown
                        // description is stored so the object is still marked as incompletely
                        // loaded.
                        cache.IncompleteDeserializationInfo = reporter.IncompleteDeserializationInfo ?? IncompleteDeserializationInfo.Unknown();
                    }

                    // set into cache...
                    cache.SetObject(obj, bUnknown, -1);
                }

                // Always set object..
                if (metaObject != cache)
                {
                    metaObject.SetObject(cache.Object, false, -1);
                    metaObject.IncompleteDeserializationInfo = cache.IncompleteDeserializationInfo;
                }

                // save converted object, if loaded from project source...
                if (bSaveObject)
                {
                    bool b;
                    SaveMetaObject(metaObject, true, metaObject.TimeStamp, out b);
                }

                if (bRaiseLoadEvents)
                    APEnvironment.ObjectMgr.RaiseObjectLoaded(metaObject.ProjectHandle, metaObject.ObjectGuid);
            }
            finally
            {
                _bSuppressIdle = bSuppressIdle;
            }
        }

        /// <summary>
        /// With shared storage, readers of version 3 or 2 load against it, version 3 also reporting
        /// incomplete data; an older reader cannot use the storage and yields an empty
        /// UnknownObject. Without storage, version 3 readers report and others load plainly.
        /// </summary>
        private IObject LoadObjectFromStream(Stream stream, LoadArchiveReporter reporter)
        {
            Debug.Assert(stream != null);
            IObject obj;

            IArchiveReader reader = Common.CreateArchiveReader(stream, _sharedDataStorage != null, true);
            Debug.Assert(reader != null);
            if (_sharedDataStorage != null)
            {
                if (reader is IArchiveReader3)
                    obj = (IObject)((IArchiveReader3)reader).Load(_sharedDataStorage, reporter);
                else if (reader is IArchiveReader2)
                    obj = (IObject)((IArchiveReader2)reader).Load(_sharedDataStorage);
                else
                    // an old .ADF, will be overwritten anyway if project saved in new format again
                    obj = new UnknownObject();
            }
            else
            {
                if (reader is IArchiveReader3)
                    obj = (IObject)((IArchiveReader3)reader).Load(reporter);
                else
                    obj = (IObject)reader.Load();
            }
            return obj;
        }

        /// <summary>
        /// Load events are raised only on the first access of an object in a Lazy source. Objects
        /// of a Temporary source are returned without being taken over and with bRemember false.
        /// Other objects are marked taken, and objects of a Persistent source are flagged for
        /// saving.
        /// </summary>
        private IObject LoadObjectFromProjectSource(Guid objectGuid, out bool bRemember, out bool bRaiseLoadEvents, out bool bSaveObject)
        {
            bRemember = true;
            bRaiseLoadEvents = true;
            bSaveObject = false;

            Debug.Assert(_projectSource != null, "projectsource null on LoadObject");
            IProjectSourceNode sourceNode = _projectSource[objectGuid];

            //only raise load events for objects not yet accessed in a lazy project source
            if (sourceNode.Accessed || !_projectSource.Flags.HasFlag(ProjectSourceFlags.Lazy))
                bRaiseLoadEvents = false;

            IObject obj = sourceNode.GetObject();
            //objects of a temporary project source are not taken over
            if (_projectSource.Flags.HasFlag(ProjectSourceFlags.Temporary))
            {
                bRemember = false;
                return obj;
            }
            else
            {
                sourceNode.MarkAsTaken();
            }

            // automatically save loaded object, if the project source is persistent
            if (_projectSource.Flags.HasFlag(ProjectSourceFlags.Persistent))
                bSaveObject = true;

            return obj;

        }

        // idle process (e.g. loading of objects in background...)
        private void OnIdle(object sender, EventArgs e)
        {
            if (_bSuppressIdle)
                return;

            if (APEnvironment.Engine.LengthyOperationIsActive == true)
                return;

            try
            {
                bool bIsActiveFormModal = Form.ActiveForm != null && Form.ActiveForm.Modal;
                if (bIsActiveFormModal == true)
                    return;
            }
            catch
            {
                // Restricted security has not the permission to access this member, but this is not important beacause in this cases
                // there is no danger that editors are loaded anyway
            }

            // in case we have been forced to load an object, warn the user about missing type information
            if (_raiseUnknownDataWarningForObjectGuid != Guid.Empty)
            {
                UnknownDataWarningEventArgs wa = CreateUnknownDataWarningArgs();
                _raiseUnknownDataWarningForObjectGuid = Guid.Empty;
                APEnvironment.ObjectMgr.RaiseUnknownDataWarning(wa);
                // we must ensure that our project still exists => something might have closed our project in the meantime...
                if (!APEnvironment.ObjectMgr.ExistsProject(_nProjectHandle))
                    return;
            }

            DateTime dt = DateTime.Now;
            long nTimeStamp = dt.Ticks;
            // Loads at least one object per idle call, then continues until the budget is used or
            // the queue is empty.
            do
            {
                // perform a small piece of background work
                if (LazyLoadNextObject() == null)
                    break;
                dt = DateTime.Now;
            }
            while (dt.Ticks - nTimeStamp <= 1000000);

            // Bei persistentem Projektsource immer kleine Objekteilmengen nachladen, 
            // ansonsten riskieren wir stundenlangen Speicherplatzverbrauch
            if (_projectSource != null)
            {
                bool remainUntakenObjects = _projectSource.HasUntakenObjects;
                // Only a Persistent source is drained here; the time is measured from the same
                // starting point, so lazy loading above may already have used the whole budget.
                if (_projectSource.Flags.HasFlag(ProjectSourceFlags.Persistent))
                {
                    while (remainUntakenObjects)
                    {
                        dt = DateTime.Now;
                        if (dt.Ticks - nTimeStamp > 1000000)
                            break;
                        remainUntakenObjects = _projectSource.PushOneUntakenObject();
                    }
                }
                
                if (!remainUntakenObjects)
                {
                    //Projektsource entfernen sobald alle Objekte bearbeitet wurden
                    if (_projectSource != null)
                        _projectSource.Dispose();
                    _projectSource = null;
                }
            }
            //Eventuell vorhandene freie CompoundAction muss ausgeführt werden (set_object ändert try_lock flags)
            if (_undoMgr != null)
                _undoMgr.OptimizeMemoryOneStep();
        }

        /// <summary>
        /// Entries from the newer MissingTypeInformation stream are collected first, so legacy
        /// entries for a package and version already covered are not added again.
        /// </summary>
        internal IEnumerable<MissingTypeInformation2> GetMissingTypes()
        {
            List<MissingTypeInformation2> effectiveMissingTypes = new List<MissingTypeInformation2>();

            this.GetMissingTypes(effectiveMissingTypes);

            this.GetMissingTypesLegacy(effectiveMissingTypes);

            return effectiveMissingTypes;
        }

        /// <summary>
        /// Reads the legacy list and adds each type that still cannot be resolved, at most one
        /// entry per package id and version; the type name is left empty and the type version is a
        /// default Version.
        /// </summary>
        private void GetMissingTypesLegacy(List<MissingTypeInformation2> effectiveMissingTypes)
        {
            if (APEnvironment.ObjectMgr.ExistsAuxiliaryFileEntry(_nProjectHandle, "SaveAsNotificationData"))
            {
                foreach (MissingTypeInformation missingType in GetMissingTypesFromAuxStream<MissingTypeInformationListFormatter, MissingTypeInformation>("SaveAsNotificationData"))
                {
                    // depending on whether we *really* need it or want to use it, add it to our list...
                    try
                    {
                        APEnvironment.GetTypeInformation(missingType.MissingTypeGuid);
                    }
                    catch
                    {
                        // if the type still cannot be resolved (hence an exception is thrown), and we do not have an MissingTypeInformation for the same package and version...
                        if (!effectiveMissingTypes.Any(p => p.OwningPackageId == missingType.OwningPackageId && p.OwningPackageVersion == missingType.OwningPackageVersion))
                        {
                            // add it to our list...
                            MissingTypeInformation2 mti2 = new MissingTypeInformation2(missingType.MissingTypeGuid, string.Empty, new Version(), missingType.OwningPackageId, missingType.OwningPackageName, missingType.OwningPackageVersion);
                            effectiveMissingTypes.Add(mti2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the newer list and adds each type that still cannot be resolved, at most once per
        /// missing type guid; a type that now resolves is left out.
        /// </summary>
        private void GetMissingTypes(List<MissingTypeInformation2> effectiveMissingTypes)
        {
            if (APEnvironment.ObjectMgr.ExistsAuxiliaryFileEntry(_nProjectHandle, "MissingTypeInformation"))
            {
                foreach (var missingType in GetMissingTypesFromAuxStream<MissingTypeInformation2ListFormatter, MissingTypeInformation2>("MissingTypeInformation"))
                {
                    // depending on whether we *really* need it or want to use it, add it to our list...
                    try
                    {
                        APEnvironment.GetTypeInformation(missingType.MissingTypeGuid);
                    }
                    catch
                    {
                        // if the type still cannot be resolved (hence an exception is thrown), and we do not have an MissingTypeInformation for the same type...
                        if (effectiveMissingTypes.All(p => p.MissingTypeGuid != missingType.MissingTypeGuid))
                        {
                            // add it to our list...
                            effectiveMissingTypes.Add(missingType);
                        }
                    }
                }
            }
        }

        private UnknownDataWarningEventArgs CreateUnknownDataWarningArgs()
        {
            return new UnknownDataWarningEventArgs(_nProjectHandle, _raiseUnknownDataWarningForObjectGuid);
        }

        /// <summary>
        /// Copies the named auxiliary entry into memory, rewinds it and deserializes it with a new
        /// TFormatter, casting the result to a list of TResult.
        /// </summary>
        private IList<TResult> GetMissingTypesFromAuxStream<TFormatter, TResult>(string auxiliaryName) where TFormatter : IFormatter, new()
        {
            using (MemoryStream mem = new MemoryStream())
            {
                APEnvironment.ObjectMgr.GetAuxiliaryFileEntry(_nProjectHandle, auxiliaryName, mem);
                mem.Position = 0;
                IFormatter formatter = new TFormatter();
                return (IList<TResult>)formatter.Deserialize(mem);
            }
        }

        /// <summary>
        /// Writes every deferred object to its temp files. If none requires an undo, the temp files
        /// are copied over .meta and .object. Otherwise the undo manager undoes the action, the
        /// objects are reloaded from their still unchanged working files, the undo history is
        /// cleared and every editor reloads. A progress dialog appears only after 5000000 ticks,
        /// half a second. An exception while serializing leaves the pending set in place.
        /// </summary>
        private void ProcessPendingObjectsToSave(bool bHandleStorageFormatIssues)
        {
            if (_pendingObjectsToSave == null)
                return;

            IProgressCallback progress = null;
            long nStart = DateTime.Now.Ticks;

            try
            {
                LDictionary<Guid, string[]> paths = new LDictionary<Guid, string[]>();
                bool bUndoCommandRequired = false;
                foreach (Guid objectGuid in _pendingObjectsToSave.Keys)
                {
                    if (progress == null)
                    {
                        // Checked only until the dialog exists, so quick commits show no progress
                        // UI.
                        if (DateTime.Now.Ticks - nStart > 5000000) // after half sec...
                        {
                            progress = APEnvironment.Engine.StartLengthyOperation();
                            if (progress != null)
                            {
                                string stTask = APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "CommittingObjects");
                                string stUnit = APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "UnitObjects");
                                progress.NextTask(stTask, _pendingObjectsToSave.Count, stUnit);
                            }
                        }
                    }

                    // if the object has been removed by the user, the guid is no longer
                    // valid, and it is impossible to retrieve the meta object any more...
                    if (!ExistsObject(objectGuid))
                    {
                        if (progress != null)
                            progress.TaskProgress(string.Empty);
                        continue;
                    }

                    MetaObject metaObject = GetByGuid(objectGuid);
                    Debug.Assert(metaObject != null);
                    if (progress != null)
                        progress.TaskProgress(metaObject.Name);

                    try
                    {
                        // analyze what has been done...
                        string stMetaTemp = GetWorkingFilePath(objectGuid.ToString(), EXT_TEMPMETA);
                        string stObjectTemp = GetWorkingFilePath(objectGuid.ToString(), EXT_TEMPOBJECT);
                        bool bCurrentUndoCommandRequired;
                        string stMeta = GetWorkingFilePath(metaObject.ObjectGuid.ToString(), EXT_META);
                        string stObject = GetWorkingFilePath(metaObject.ObjectGuid.ToString(), EXT_OBJECT);
                        paths[objectGuid] = new string[] { stMetaTemp, stMeta, stObjectTemp, stObject };
                        SaveToStream_MaybeUpgradeStorageProfile(stMetaTemp, stObjectTemp, metaObject, bHandleStorageFormatIssues, out bCurrentUndoCommandRequired);
                        bUndoCommandRequired |= bCurrentUndoCommandRequired; // save some strings and branch instructions...
                    }
                    catch (Exception e)
                    {
                        throw new ObjectSaveException(Handle, objectGuid, e.Message, Common.SafeGetFullName(Handle, objectGuid));
                    }
                }

                if (bUndoCommandRequired)
                {
                    LDictionary<Guid, object> store = _pendingObjectsToSave;
                    try
                    {
                        // Nulling the set during Undo makes the ProcessPendingObjectsToSave call
                        // from HandleUndoMgrActionUndone return immediately instead of processing
                        // these objects again.
                        _pendingObjectsToSave = null;
                        // Performs an "undo" operation => all pending actions must be executed first
                        _undoMgr.Undo();
                    }
                    catch
                    {
                        // ignore it
                    }
                    finally
                    {
                        _pendingObjectsToSave = store;
                    }

                    // finally reload the *old* objects...
                    foreach (KeyValuePair<Guid, string[]> entry in paths)
                    {
                        Guid objectGuid = entry.Key;
                        if (ExistsObject(objectGuid))
                        {
                            // reload last saved state of this object again...
                            using (Stream mdStream = CreateEntryInputStream(objectGuid.ToString(), EXT_META))
                            using (Stream odStream = CreateEntryInputStream(objectGuid.ToString(), EXT_OBJECT))
                            {
                                IArchiveReader mdReader = Common.CreateArchiveReader(mdStream, _sharedDataStorage != null, true);
                                IArchiveReader odReader = Common.CreateArchiveReader(odStream, _sharedDataStorage != null, true);
                                MetaObject target = GetByGuid(objectGuid);
                                MetaObject tmp = new MetaObject(_nProjectHandle);
                                if (_sharedDataStorage != null && mdReader is IArchiveReader2)
                                    ((IArchiveReader2)mdReader).Fill(tmp, _sharedDataStorage);
                                else
                                    mdReader.Fill(tmp);
                                target.CopyPropertiesFrom(tmp);
                                IObject obj;
                                if (_sharedDataStorage != null && odReader is IArchiveReader2)
                                    obj = (IObject)((IArchiveReader2)odReader).Load(_sharedDataStorage);
                                else
                                    obj = (IObject)odReader.Load();
                                target.SetObject(obj, true, -1);
                            }
                        }
                    }
                    // clear undo management...
                    _undoMgr.Clear();

                    // reload all editors to assure consistency!
                    foreach (var editor in APEnvironment.Engine.EditorManager.GetEditors())
                    {
                        editor.Reload();
                    }
                }
                else
                {
                    // otherwise do the object saving...
                    foreach (KeyValuePair<Guid, string[]> entry in paths)
                    {
                        string stMetaTemp = entry.Value[0];
                        string stMeta = entry.Value[1];
                        string stObjectTemp = entry.Value[2];
                        string stObject = entry.Value[3];

                        AuthFile.Copy(stMetaTemp, stMeta, true);
                        AuthFile.Copy(stObjectTemp, stObject, true);
                    }
                }
                _pendingObjectsToSave = null;
            }
            finally
            {
                if (progress != null)
                    progress.Finish();
            }
        }

        #region UndoManager handler

        /// <summary>
        /// Raises RaiseProjectDirtyChanged only when the undo manager's dirty flag differs from the
        /// last value reported.
        /// </summary>
        private void TrackDirtyFlag()
        {
            if (_undoMgr.Dirty != _bOldDirty)
            {
                _bOldDirty = _undoMgr.Dirty;
                APEnvironment.ObjectMgr.RaiseProjectDirtyChanged(_nProjectHandle);
            }
        }

        #endregion

        /// <summary>
        /// Takes the first queued guid, loads its body if needed and returns its name. The guid is
        /// dequeued in finally, even after a swallowed load error, but only while the project still
        /// exists, and emptying the queue raises the load-finished notification. Returns null for
        /// an empty queue, an unknown guid, or a failed load, which ends OnIdle's loop.
        /// </summary>
        private string LazyLoadNextObject()
        {
            if (_lazyLoadingObjects.Count > 0)
            {
                Guid objectGuid = _lazyLoadingObjects[0];
                MetaObject metaObject;
                _metaObjects.TryGetValue(objectGuid, out metaObject);
                if (metaObject != null)
                {
                    try
                    {
                        if (!metaObject.IsObjectLoaded)
                        {
                            bool bRemember;
                            LoadObject(metaObject, out bRemember);
                        }
                        return metaObject.Name;
                    }
                    catch
                    {
                        // ignore it (just continue to get strange effects!)
                    }
                    finally
                    {
                        if (APEnvironment.ObjectMgr.ExistsProject(_nProjectHandle))
                        {
                            if (_lazyLoadingObjects.Count > 0)
                                _lazyLoadingObjects.RemoveAt(0);
                            if (_lazyLoadingObjects.Count == 0)
                                RaiseProjectLoadFinished(_nProjectHandle);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// After updating the dialog, an abort request on an abortable dialog is turned into
        /// CancelledByUserException, unwinding the current load or save.
        /// </summary>
        private void NotifyNextTask(IProgressCallback callback, string stTask, int nItemsTotal, string stItemsUnit)
        {
            if (callback != null)
            {
                callback.NextTask(stTask, nItemsTotal, stItemsUnit);
                if (callback.Abortable && callback.Aborting)
                    throw new CancelledByUserException();
            }
        }

        private void NotifyTaskProgress(IProgressCallback callback, string stItem)
        {
            if (callback != null)
            {
                callback.TaskProgress(stItem);
                if (callback.Abortable && callback.Aborting)
                    throw new CancelledByUserException();
            }
        }

        /// <summary>
        /// Returns rather than throws, so callers choose whether to raise the exception. With an
        /// empty namespace nothing is checked. A sibling in the same namespace with the same name,
        /// compared case-insensitively and excluding objectGuid itself, gives
        /// ObjectNameNotUniqueException2; a checker rejection gives ObjectNameInvalidException,
        /// with the checker's message if it gave one.
        /// </summary>
        private Exception CheckNameConflict(Guid parentObjectGuid, Guid objectGuid, Guid namespaceGuid, IObject obj, string stName)
        {
            if (namespaceGuid != Guid.Empty)
            {
                // must not be in use...
                LList<Guid> siblings;
                _relationships.TryGetValue(parentObjectGuid, out siblings);
                if (siblings != null)
                {
                    foreach (Guid guid in siblings)
                    {
                        MetaObject sibling = GetByGuid(guid);
                        Debug.Assert(sibling != null);
                        if (sibling.Namespace == namespaceGuid && string.Compare(sibling.Name, stName, StringComparison.OrdinalIgnoreCase) == 0 && guid != objectGuid)
                            return new ObjectNameNotUniqueException2(Handle, objectGuid, guid, stName);
                    }
                }
                string errorMessage;
                if (!CheckNameConflictUsingCheckers(parentObjectGuid, namespaceGuid, obj, stName, out errorMessage))
                {
                    if (errorMessage != null)
                        return new ObjectNameInvalidException(Handle, objectGuid, stName, errorMessage);
                    return new ObjectNameInvalidException(Handle, objectGuid, stName);
                }
            }
            return null;
        }

        /// <summary>
        /// These forwarders reach only views already created by GetStructuredView; views created
        /// later rebuild themselves from the current state.
        /// </summary>
        internal void ForeachStructuredViewRaiseObjectAdded(ObjectEventArgs e)
        {
            foreach (StructuredView view in _structuredViews.Values)
                view.HandleObjectAdded(e);
        }

        internal void ForeachStructuredViewRaiseObjectLoaded(ObjectEventArgs e)
        {
            foreach (StructuredView view in _structuredViews.Values)
                view.HandleObjectLoaded(e);
        }

        internal void ForeachStructuredViewRaiseObjectModified(ObjectModifiedEventArgs e)
        {
            foreach (StructuredView view in _structuredViews.Values)
                view.HandleObjectModified(e);
        }

        internal void ForeachStructuredViewRaiseObjectMoved(ObjectMovedEventArgs e)
        {
            foreach (StructuredView view in _structuredViews.Values)
                view.HandleObjectMoved(e);
        }

        internal void ForeachStructuredViewRaiseObjectPropertyModified(ObjectPropertyEventArgs e)
        {
            foreach (StructuredView view in _structuredViews.Values)
                view.HandleObjectPropertyModified(e);
        }

        internal void ForeachStructuredViewRaiseObjectRemoved(ObjectRemovedEventArgs e)
        {
            foreach (StructuredView view in _structuredViews.Values)
                view.HandleObjectRemoved(e);
        }

        internal void ForeachStructuredViewRaiseObjectRenamed(ObjectRenamedEventArgs e)
        {
            foreach (StructuredView view in _structuredViews.Values)
                view.HandleObjectRenamed(e);
        }

        internal void ForeachStructuredViewRaiseObjectAdding(ObjectAddingEventArgs e, ParentInfo parentInfo)
        {
            foreach (StructuredView view in _structuredViews.Values)
                view.HandleObjectAdding(e, parentInfo);
        }

        internal bool ObjectModificationRecording
        {
            get { return _bObjectModificationRecording; }
        }

        internal UndoSetObjectNotificationHandler UndoSetObjectNotificationHandler
        {
            get { return _undoSetObjectNotificationHandler; }
        }

        /// <summary>
        /// Both values are stored together; ObjectModificationRecording and
        /// UndoSetObjectNotificationHandler return them unchanged.
        /// </summary>
        internal void SetObjectModificationRecording(bool bRecording, UndoSetObjectNotificationHandler undoNotificationHandler)
        {
            _bObjectModificationRecording = bRecording;
            _undoSetObjectNotificationHandler = undoNotificationHandler;
        }

        internal ProjectCompressionLevel CompressionLevel
        {
            get
            {
                return _compressionLevel;
            }
            set
            {
                _compressionLevel = value;
            }
        }

        internal ISharedDataStorage SharedDataStorage
        {
            get
            {
                return _sharedDataStorage;
            }
        }

        /// <summary>
        /// Returns false with both outputs null when no profile information is set.
        /// </summary>
        internal bool GetProfile(out Profile profile, out string stProfileName)
        {
            if (_profileInformation != null)
            {
                profile = _profileInformation.Profile;
                stProfileName = _profileInformation.Name;
                return true;
            }
            else
            {
                profile = null;
                stProfileName = null;
                return false;
            }
        }

        /// <summary>
        /// Created on first access with this project and kept for its lifetime.
        /// </summary>
        internal ProjectStructure ProjectStructure
        {
            get
            {
                if (_projectStructure == null)
                    _projectStructure = new ProjectStructure(this);
                return _projectStructure;
            }
        }

        internal int GetModificationCounter(Guid objectGuid)
        {
            int count;
            if (_modificationCounters.TryGetValue(objectGuid, out count))
                return count;

            return 0; // not found...
        }
        #endregion

        #region Dongle Encryption

        /// <summary>
        /// Only the concrete DongleEncryption type carries the secret data used by the save path,
        /// so other implementations are refused; like the other Enable methods it clears the
        /// remaining protection modes.
        /// </summary>
        internal void EnableDongleEncryption(IDongleEncryption dongleEncryption)
        {
            if (dongleEncryption == null)
                throw new ArgumentNullException("dongleEncryption");

            if (!(dongleEncryption is DongleEncryption))
                throw new ArgumentException("You must use CreateDongleEncryption() or GetDongleEncryption() to create an instance of dongleEncryption");

            _dongleEncryption = (DongleEncryption)dongleEncryption;
            _stEncryptionPassword = null;
            _x509CircleOfTrust = null;
            _bUseIntegrityCheck = false;
        }

        /// <summary>
        /// Returns a clone, so callers cannot alter the instance used for encrypting.
        /// </summary>
        internal IDongleEncryption GetDongleEncryption()
        {
            if (_dongleEncryption == null)
                return null;
            else
                return (IDongleEncryption)_dongleEncryption.Clone(); // make a copy so we can not overwrite this...
        }

        #endregion

        #region UndoManager handling

        internal void HandleUndoMgrActionPerformed(UndoEventArgs e)
        {
            TrackDirtyFlag();
        }

        /// <summary>
        /// Undo and redo flush deferred saves with bHandleStorageFormatIssues false, so no upgrade
        /// or undo events are raised during them; the dirty flag is updated first.
        /// </summary>
        internal void HandleUndoMgrActionUndone(UndoEventArgs e)
        {
            TrackDirtyFlag();
            ProcessPendingObjectsToSave(false);
            ProjectStructure.HandleUndoMgrActionUndone(e);
        }

        internal void HandleUndoMgrActionRedone(UndoEventArgs e)
        {
            TrackDirtyFlag();
            ProcessPendingObjectsToSave(false);

            ProjectStructure.HandleUndoMgrActionRedone(e);
        }

        internal void HandleUndoMgrBeforeActionUndo(UndoEventArgs e)
        {
        }

        internal void HandleUndoMgrBeforeActionRedo(UndoEventArgs e)
        {
        }

        internal void HandleUndoMgrBeforeBeginCompoundAction(EventArgs e)
        {
        }

        internal void HandleUndoMgrAfterEndCompoundAction(EventArgs e)
        {
            ProjectStructure.HandleUndoMgrAfterEndCompoundAction(e);

        }

        /// <summary>
        /// The end of a compound action flushes its deferred saves with storage issue handling on,
        /// which may undo the whole action.
        /// </summary>
        internal void HandleUndoMgrAfterEndCompoundAction2(EventArgs e)
        {
            ProcessPendingObjectsToSave(true);
            ProjectStructure.HandleUndoMgrAfterEndCompoundAction2(e);
        }

        internal void HandleUndoMgrActionUndoFailed(UndoEventArgs2 e)
        {
        }

        internal void HandleUndoMgrActionRedoFailed(UndoEventArgs2 ex)
        {
        }

        #endregion

        /// <summary>
        /// Each call returns a new holder with empty snapshots; Store on it captures the state to
        /// restore.
        /// </summary>
        internal ITransactionObjectData CreateTransactionObjectData()
        {
            return new TransitionObjectData(this);
        }

        /// <summary>
        /// Makes the next writes use the current environment profile.
        /// </summary>
        internal void ForceUpgradeStorageProfile()
        {
            _profileInformation = new ProfileInformation(APEnvironment.ProfileName, APEnvironment.Profile);
        }

        /// <summary>
        /// Records the object's parent guid and, for every view created so far in which the
        /// object's node has a folder as parent, that folder's guid.
        /// </summary>
        internal ParentInfo CreateParentInfo(Guid objectGuid)
        {
            IMetaObjectStub stub = this.GetMetaObjectStub(objectGuid);
            Debug.Assert(stub != null);
            ParentInfo parentInfo = new ParentInfo(stub.ParentObjectGuid);
            foreach (Guid structuredViewGuid in this.StructuredViews)
            {
                IStructuredView structuredView = this.GetStructuredView(structuredViewGuid);
                Debug.Assert(structuredView != null);

                ISVNode svNode = structuredView.GetNode(objectGuid);

                if (svNode != null && svNode.Parent != null && svNode.Parent.IsFolder)
                    parentInfo.SetFolderObjectGuid(structuredViewGuid, svNode.Parent.ObjectGuid);
            }

            return parentInfo;
        }
    }
}
