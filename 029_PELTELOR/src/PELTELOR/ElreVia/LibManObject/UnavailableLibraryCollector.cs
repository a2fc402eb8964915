/*
 * Finds libraries in the primary project that cannot be loaded and reports them, doing one small
 * step per call to UpdateLibManObjectMessageCategory. A state machine first waits until every
 * project providing a language model has loaded. It then snapshots all library manager objects and
 * tries to load one library item per call. At the end it replaces the reported messages only when
 * the set of unavailable libraries differs from the last report.
 */
using System;
using System.Linq;
using ELREVIA.Compiler;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core;


namespace PELTELOR.ElreVia.LibManObject
{
    internal class UnavailableLibraryCollector
    {
        /// <summary>
        /// Set from the last completed report, compared with the current set so that an unchanged
        /// result leaves the messages alone.
        /// </summary>
        private LHashSet<UnavailableLibrary> _previouslyUnavailableLibraries = new LHashSet<UnavailableLibrary>();
        private LHashSet<UnavailableLibrary> _currentlyUnavailableLibraries = new LHashSet<UnavailableLibrary>();

        private enum State
        {
            WaitForAllProjectsToLoad,
            CollectListOfAllLibs,
            CheckLibsInList,
            OutputMessages,
            Done,
        }
        /// <summary>
        /// Starts at WaitForAllProjectsToLoad, the enum's default value.
        /// </summary>
        private State _state;
        
        // temp data
        private ILibraryResolutionContext _ctx;
        /// <summary>
        /// Iteration cursor: _lmoIdx is the next object to take from the snapshot, _libManObject is
        /// the current one (null once exhausted), and _lmiIdx is the next item in its _libManItems.
        /// </summary>
        private ILibManObject[] _libManObjects;
        private ILibManObject _libManObject;
        private int _lmoIdx;
        private ILibManItem5[] _libManItems;
        private int _lmiIdx;

        internal void UpdateLibManObjectMessageCategory()
        {
            var primaryProject = APEnvironment.Engine.Projects.PrimaryProject;
            // Without a primary project no state advances until one exists.
            if (primaryProject == null)
            {
                return;
            }
            
            switch (_state)
            {
                case State.WaitForAllProjectsToLoad:
                    if (!AreAllProjectsLoaded())
                    {
                        break;
                    }
                    
                    _state = State.CollectListOfAllLibs;
                    break;
                
                case State.CollectListOfAllLibs:
                    ResetTempData();
                    // The snapshot is fixed for this cycle, so library managers added later are
                    // seen only after Reset.
                    _libManObjects = APEnvironment.ObjectMgr.GetAllObjects(primaryProject.Handle)
                        .Select(objectGuid => APEnvironment.ObjectMgr.GetMetaObjectStub(primaryProject.Handle, objectGuid))
                        .Where(mos => typeof(ILibManObject).IsAssignableFrom(mos.ObjectType))
                        .Select(mos => APEnvironment.ObjectMgr.GetObjectToRead(mos.ProjectHandle, mos.ObjectGuid))
                        .Select(mo => mo.Object)
                        .OfType<ILibManObject>()
                        .ToArray();
                    _ctx = APEnvironment.LibraryLoader.CreateResolutionContext();
                    // Primes the cursor; with no library managers it stays null and the next call
                    // moves straight to OutputMessages.
                    ProgressToNextLibMan();
                    _state = State.CheckLibsInList;
                    break;
                
                case State.CheckLibsInList:
                    ProcessOneLib();
                    break;
                
                case State.OutputMessages:
                    ResetTempData();
                    // Example: a last report of {A} and a current set of {A} leaves messages
                    // untouched. A current set of {A, B} or {} clears the category and reports the
                    // new set, so an empty set removes all messages.
                    if (_currentlyUnavailableLibraries.SetEquals(_previouslyUnavailableLibraries))
                    {
                        _state = State.Done;
                    }
                    else
                    {
                        _previouslyUnavailableLibraries = _currentlyUnavailableLibraries;
                        APEnvironment.MessageStorage.ClearMessages(LibManObjectMessageCategory.Singleton);
                        foreach (var unavailableLibrary in _currentlyUnavailableLibraries)
                        {
                            LibraryLoader.ReportUnavailableLibrary(unavailableLibrary);
                        }

                        _state = State.Done;
                    }
                    break;
                
                case State.Done:
                    break;
                
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void ProcessOneLib()
        {
            var item = GetNextLibManItem();
            if (item == null)
            {
                _state = State.OutputMessages;
                return;
            }

            // A failed load is also checked against BasicLoadingService, but only when the item's
            // own Optional attribute is false.
            var isOptional = ExtendedLibManItemAttributes.CreateFromItem(item).Optional;
            
            var err = item.TryLoad(_ctx);
            if (err != null && !isOptional)
            {
                isOptional = BasicLoadingService.IsOptional(item);
            }
            
            // Loads that succeed, and failures of optional items by either test, leave no record.
            if (err != null && !isOptional && _libManObject != null)
            {
                var reason = new UnavailableLibrary(item.Name, err, 
                    _libManObject.MetaObject.ProjectHandle, _libManObject.MetaObject.ObjectGuid, item.Id);
                _currentlyUnavailableLibraries.Add(reason);
            }
        }

        private ILibManItem5 GetNextLibManItem()
        {
            // Skips library managers that have no items within the same call, and returns null
            // only when every manager is exhausted.
            while (_libManObject != null)
            {
                if (_lmiIdx < _libManItems.Length)
                {
                    return _libManItems[_lmiIdx++];
                }
                
                ProgressToNextLibMan();
            }

            return null;
        }

        private static bool AreAllProjectsLoaded()
        {
            var projects = APEnvironment.Engine.Projects.Projects;
            foreach(var project in projects)
            {
                // Only projects carrying ProvidesLanguageModel are waited for.
                if (project.Attributes.Contains(ProjectAttributes.ProvidesLanguageModel) &&
                    !APEnvironment.ObjectMgr.IsLoadProjectFinished(project.Handle, out _))
                {
                    return false;
                }
            }
            return true;
        }

        private void ProgressToNextLibMan() 
        {
            if (_lmoIdx < _libManObjects.Length)
            {
                _libManObject = _libManObjects[_lmoIdx++];
                // Only items implementing ILibManItem5 are checked; other items are skipped.
                _libManItems = _libManObject.GetAllLibraries(true)
                    .OfType<ILibManItem5>().ToArray();
                _lmiIdx = 0;
            }
            else
            {
                _libManObject = null;
            }
        }

        internal void Reset()
        {
            _state = State.WaitForAllProjectsToLoad;
            // A new set is created instead of clearing this one, because after a report
            // _previouslyUnavailableLibraries refers to this same instance, and clearing would
            // erase the remembered report.
            _currentlyUnavailableLibraries = new LHashSet<UnavailableLibrary>();
            ResetTempData();
        }

        private void ResetTempData()
        {
            _ctx = null;
            _libManObjects = null;
            _libManObject = null;
            _libManItems = null;
            _lmoIdx = 0;
            _lmiIdx = 0;
        }
    }
}
