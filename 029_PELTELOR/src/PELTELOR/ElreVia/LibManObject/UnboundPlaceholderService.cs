/*
 * Binds placeholder library references that have no resolution by choosing one matching installed
 * library and storing it as a placeholder redirection in the library manager object. Candidates
 * are found through the placeholder name stored in installed libraries' project info. When none
 * match, the title and company of the placeholder's default resolution are used instead, keeping
 * the newest exact version per library. Resolution walks a library manager's items and then their
 * dependencies level by level, remembering names already handled. From the start of an environment
 * update's Initialization stage, requests are queued. They are replayed inside one undo compound
 * action when that stage ends.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ELREVIA.Compiler;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.VersionCompatibilityManager;


namespace PELTELOR.ElreVia.LibManObject
{
    [TypeGuid("{984D56BD-B49C-4930-962E-F6A9415B19B2}")]
    [SystemInterface("PELTELOR.ElreVia.LibManObject.IUnboundPlaceholderService")]
    [SuppressMessage("Major Code Smell", "S1200:Classes should not be coupled to too many other classes (Single Responsibility Principle)",
        Justification = "Only slightly above, acceptable")]
    public class UnboundPlaceholderService : IUnboundPlaceholderService, ISystemInstanceRequiresInitialization
    {
        /// <summary>
        /// Only Finalization lets requests run directly while a queue exists. Synchronization is
        /// also the value restored after every stage ends.
        /// </summary>
        internal UpdateEnvironmentStage UpdateStage { get; private set; } = UpdateEnvironmentStage.Synchronization;
        /// <summary>
        /// Non-null from the start of Initialization until its end is handled; while set, it
        /// switches ResolveUnboundPlaceholdersRecursively into queueing.
        /// </summary>
        private IList<PlaceholderResolutionItem> _delayedPlaceholders;

        /// <summary>
        /// Without a version compatibility manager no stage events arrive, the queue is never
        /// created, and resolution always runs immediately.
        /// </summary>
        public void OnAllSystemInstancesAvailable()
        {
            if (APEnvironment.VersionCompatibilityManager4OrNull != null)
            {
                APEnvironment.VersionCompatibilityManager4OrNull.BeginUpdateEnvironmentStage += 
                    VersionCompatibilityMgrOrNull_BeginUpdateEnvironmentStage;
                APEnvironment.VersionCompatibilityManager4OrNull.EndUpdateEnvironmentStage += 
                    VersionCompatibilityMgrOrNull_EndUpdateEnvironmentStage;
            }
        }

        void IUnboundPlaceholderService.ResolveUnboundPlaceholdersRecursively(int projectHandle, Guid objectGuid, ILibManItem lmi, IList<string> filter)
        {
            // The list is copied into a set for lookups; null stays null and means no filter.
            ResolveUnboundPlaceholdersRecursively(
                projectHandle, objectGuid, lmi, filter == null? null: new HashSet<string>(filter));
        }

        /// <summary>
        /// Title and company are searched only when no installed library declares this placeholder
        /// name.
        /// </summary>
        public IEnumerable<string> FindNewestCandidatesForPlaceholder(IPlaceholderLibManItem4 placeholder)
        {
            var candidates = new Dictionary<string, Version>();
            FindNewestCandidatesForPlaceholderUsingPlaceholderName(placeholder.PlaceholderName, candidates);
            if (!candidates.Any())
            {
                FindNewestCandidatesForPlaceholderUsingTitleAndCompany(placeholder, candidates);
            }
            return CreateLibraryIdWithCandidateVersions(candidates);
        }

        public IEnumerable<string> FindNewestCandidatesForPlaceholderUsingNameOnly(string placeholderName)
        {
            var candidates = new Dictionary<string, Version>();
            FindNewestCandidatesForPlaceholderUsingPlaceholderName(placeholderName, candidates);
            return CreateLibraryIdWithCandidateVersions(candidates);
        }

        private static List<string> CreateLibraryIdWithCandidateVersions(Dictionary<string, Version> candidates)
        {
            var list = new List<string>();
            foreach (var pair in candidates)
            {
                var libIdWithWildcardVersion = pair.Key;
                var version = pair.Value;
                var lib = libIdWithWildcardVersion.Replace("*", version.ToString());
                list.Add(lib);
            }
            list.Sort();
            return list;
        }

        public bool ProposeUnboundPlaceholderResolution(int projectHandle, Guid appObjectGuid, string placeholderName, string proposedResolution)
        {
            // convert into guid of LibMan
            var libManGuid = appObjectGuid == Guid.Empty
                ? ProjectStructureHelper.GetTopLevelLibMan(projectHandle)
                : ProjectStructureHelper.GetApplicationLibMan(projectHandle, appObjectGuid);

            // No library manager found for the application or project means nothing can be
            // redirected.
            if (libManGuid == Guid.Empty)
            {
                return false;
            }

            bool resolved;

            // try to resolve directly
            if (string.IsNullOrEmpty(
                APEnvironment.LibraryLoader.ResolvePlaceholderLibrary(
                    projectHandle, appObjectGuid, placeholderName,
                    proposedResolution, false,
                    APEnvironment.LibraryLoader.DefaultPlaceholderResolverTypeGuid,
                    out _, out _)))
            {
                // A wildcard proposal is first pinned to the display name of a matching installed
                // library. If no library matches, the method returns false before any object is
                // modified.
                if (proposedResolution.Contains("*"))
                {
                    var lib = APEnvironment.ManagedLibraryMgr.FindLibrary(null, proposedResolution, out _); 
                    if (lib != null)
                    {
                        proposedResolution = lib.DisplayName;
                    }
                    else
                    {
                        return false;
                    }
                }
                
                IMetaObject mo = null;
                try
                {
                    // Once the object is taken for modification, the finally block hands it back
                    // through SetObject, even when it is not an ILibManObject5 and false is
                    // returned.
                    mo = APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, libManGuid);
                    if (mo.Object is ILibManObject5 libManObject5)
                    {
                        libManObject5.PlaceholderRedirection.SetRedirectedPlaceholderResolution(
                            placeholderName, proposedResolution);
                    }
                    else
                    {
                        return false;
                    }
                }
                finally
                {
                    if (mo != null)
                    {
                        APEnvironment.ObjectMgr.SetObject(mo, true, null);
                    }
                }

                // Reached only when the placeholder was unbound and a redirection was written; an
                // already resolving placeholder yields false.
                resolved = true;
            }
            else
            {
                resolved = false;
            }

            // Runs whichever branch was taken, so the placeholder item and its dependencies are
            // still walked. The placeholder item is looked up under its name prefixed with "#".
            var placeholderItem = ProjectStructureHelper.FindLibraryInLibMan(projectHandle, libManGuid, "#" + placeholderName, true);
            ResolveUnboundPlaceholdersRecursively(projectHandle, libManGuid, placeholderItem, null);
            return resolved;
        }
        
        internal void FindAndResolveUnboundPlaceholders(IProject project, Guid deviceGuid)
        {
            // Covers every library manager of the PLC that owns the device, grouped as one undo
            // compound action on the primary project.
            var plcGuid = MetaObjectSearchingService.GetParentPlcGuid(project.Handle, deviceGuid);
            var libmanGuids = MetaObjectSearchingService.GetAllLibMansOfDevice(project.Handle, plcGuid);

            IUndoManager undoManager = null;
            if (APEnvironment.Engine.Projects.PrimaryProject != null)
            {
                var primaryHandle = APEnvironment.Engine.Projects.PrimaryProject.Handle;
                undoManager = APEnvironment.ObjectMgr.GetUndoManager(primaryHandle);
                if (undoManager != null)
                {
                    undoManager.BeginCompoundAction("Update environment");
                }
            }

            try
            {
                foreach (var libManGuid in libmanGuids)
                {
                    var moToRead = APEnvironment.ObjectMgr.GetObjectToRead(project.Handle, libManGuid);
                    var lmo5 = moToRead.Object as ILibManObject5;
                    foreach (var item in lmo5.GetAllLibraries(true))
                    {
                        ResolveUnboundPlaceholdersRecursively(
                            project.Handle, libManGuid, item, null);
                    }
                }
            }
            finally
            {
                // Ending the compound action in finally keeps it balanced when a resolution
                // throws.
                if (undoManager != null)
                {
                    undoManager.EndCompoundAction();
                }
            }
        }

        internal void ResolveUnboundPlaceholdersRecursively(int projectHandle, Guid objectGuid, ILibManItem lmi, HashSet<string> filter)
        {
            if (lmi == null)
            {
                return;
            }
            
            var deviceObject = Common.GetParentDeviceObject(projectHandle, objectGuid);
            // Objects under a device that is not installed are skipped; objects without a parent
            // device proceed.
            if (deviceObject != null && !ProjectStructureHelper.IsDeviceInstalled(deviceObject))
            {
                return;
            }
            
            if (UpdateStage != UpdateEnvironmentStage.Finalization && _delayedPlaceholders != null)
            {
                // while using engine.Async(ExecutionMode.DoComplete) (e.g. update environement) ObjectManager.LoadObject results in "Unable to get a transaction..."
                // thats why we need to delay the actual resolution until after EndUpdateEnvironmentStage

                var item = new PlaceholderResolutionItem(projectHandle, objectGuid, lmi, filter);

                // An item equal to one already queued is dropped, so each request is replayed at
                // most once.
                if (!_delayedPlaceholders.Contains(item))
                {
                    _delayedPlaceholders.Add(item);
                    return;
                }
                // Ignore placeholder, resolution is already in progress
                return;
            }

            var moToRead = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, objectGuid);
            // Each direct call starts with an empty processed-name set, so separate calls do not
            // share what they visited.
            ResolveUnboundPlaceholdersRecursively(moToRead, lmi.Id, new HashSet<string>(), filter);
        }

        /// <remarks>
        /// The recursion views the items as a tree. To make holes in child libs non fatal, we keep track of which libs
        /// we have traversed already using its name (otherwise we would get an endless loop).
        /// </remarks>
        private void ResolveUnboundPlaceholdersRecursively(IMetaObject moToRead, long itemId, HashSet<string> processedLibraryNames, HashSet<string> filterForAutoResolveUnbound)
        {
            ResolveUnboundPlaceholdersRecursively(moToRead, new[] { itemId }, processedLibraryNames, filterForAutoResolveUnbound);
        }

        public void ResolveUnboundPlaceholdersRecursively(
            IMetaObject moToRead, long[] itemIds,
            HashSet<string> processedLibraryNames, HashSet<string> filterForAutoResolveUnbound)
        {
            // Each pass handles one level of items, then replaces itemIds with their dependencies'
            // ids. Example: pass one has A and B, whose dependencies are C and A; in pass two A is
            // dropped by name, and only C is handled.
            while (itemIds.Length != 0)
            {
                // convert into library manager
                var lmo = (ILibManObject5)moToRead.Object;

                var items = itemIds.Select(id =>
                {
                    var item = lmo.Find(id);
                    // Unknown ids and names already processed drop out; the loop ends when a level
                    // leaves nothing.
                    if (item == null || processedLibraryNames.Contains(item.Name))
                    {
                        return null;
                    }

                    return item;
                }).Where(item => item != null).ToArray();
                if (items.Length == 0)
                {
                    return; // nothing more to do
                }

                // Only placeholder items are resolved, but every item of the level is marked
                // processed and expanded.
                ResolveUnboundPlaceholders(moToRead, lmo, items.OfType<IPlaceholderLibManItem5>(), filterForAutoResolveUnbound);

                foreach (var item in items)
                {
                    processedLibraryNames.Add(item.Name);
                }

                // update object reference, may have changed since modification of library manager
                moToRead = APEnvironment.ObjectMgr.GetObjectToRead(moToRead.ProjectHandle, moToRead.ObjectGuid);

                // load dependencies
                foreach (var item in items)
                {
                    try
                    {
                        // A failing load is swallowed so that one broken library does not stop the
                        // walk over the remaining items.
                        item.Load();
                    }
                    catch
                    {
                        // ignored intentionally
                    }
                }

                // collect dependency item ids
                itemIds = items.SelectMany(lmi => lmi.GetDependencies()).Select(lmi => lmi.Id).ToArray();
            }
        }

        /// <summary>
        /// First, candidates are decided for all placeholders while only reading. Then the object
        /// is opened for modification once to write every redirection. When no candidate is found,
        /// no modification happens at all.
        /// </summary>
        private void ResolveUnboundPlaceholders(IMetaObject moToRead,
            ILibManObject5 lmo, IEnumerable<IPlaceholderLibManItem4> lmi4s, 
            HashSet<string> filterForAutoResolveUnbound)
        {
            var placeholderWithCandidate = new Dictionary<string, string>();

            foreach (var child4 in lmi4s)
            {
                try
                {
                    if (!IsUnresolvedPlaceholderWithoutRedirection(lmo, child4))
                    {
                        continue;
                    }

                    var placeholderName = child4.PlaceholderName;
                    var resolution = FindCandidateForPlaceholder(child4, filterForAutoResolveUnbound);

                    // A candidate equal to the existing redirection is not written again. A second
                    // item with the same placeholder name makes Add throw, which the empty catch
                    // absorbs, so the first item wins.
                    if (!string.IsNullOrEmpty(resolution)
                        && lmo.PlaceholderRedirection.GetRedirectedPlaceholderResolution(placeholderName) != resolution)
                    {
                        placeholderWithCandidate.Add(placeholderName, resolution);
                    }
                }
                catch
                {
                }
            }

            if (placeholderWithCandidate.Count > 0)
            {
                var moToModify = APEnvironment.ObjectMgr.GetObjectToModify(moToRead.ProjectHandle, moToRead.ObjectGuid);
                try
                {
                    if (moToModify.Object is ILibManObject5 libManObject5)
                    {
                        foreach (var item in placeholderWithCandidate)
                        {
                            libManObject5.PlaceholderRedirection.SetRedirectedPlaceholderResolution(item.Key, item.Value);
                        }
                    }
                }
                finally
                {
                    // SetObject in finally returns the object even when writing a redirection
                    // throws.
                    APEnvironment.ObjectMgr.SetObject(moToModify, true, null);
                }
            }
        }

        /// <summary>
        /// Only a single remaining candidate is used; zero or several, such as "A, 1.0 (X)" and "B,
        /// 2.0 (Y)", leave the placeholder unbound.
        /// </summary>
        private string FindCandidateForPlaceholder(IPlaceholderLibManItem4 lmi4, HashSet<string> filterForAutoResolveUnbound)
        {
            var candidates = FilterCandidatesForUnboundPlaceholder(filterForAutoResolveUnbound, lmi4);
            if (candidates.Count() != 1)
            {
                return null;
            }

            return candidates.First();
        }

        /// <summary>
        /// With a null filter every placeholder gets candidates. With a filter, only listed
        /// placeholder names get any, limited to libraries whose project info sets
        /// AutoResolveUnbound to true. Unlisted names get an empty sequence.
        /// </summary>
        private IEnumerable<string> FilterCandidatesForUnboundPlaceholder(HashSet<string> filterForAutoResolveUnbound, 
            IPlaceholderLibManItem4 placeholder)
        {
            var candidates = Array.Empty<string>() as IEnumerable<string>;
            if (filterForAutoResolveUnbound == null)
            {
                candidates = FindNewestCandidatesForPlaceholder(placeholder);
            }
            else if (filterForAutoResolveUnbound.Contains(placeholder.PlaceholderName))
            {
                candidates = FindNewestCandidatesForPlaceholder(placeholder)
                    ?.Where(displayName => IsSuitableForAutoResolveUnbound(displayName))
                    .ToArray();
            }

            return candidates;
        }

        private static void FindNewestCandidatesForPlaceholderUsingPlaceholderName(string placeholder, Dictionary<string, Version> candidates)
        {
            foreach (var manLib in APEnvironment.ManagedLibraryMgr.GetAllLibraries(true))
            {
                try
                {
                    // An exception while reading one library's project info skips only that
                    // library.
                    if (manLib.ProjectInfo?.GetValue("Placeholder") is string candPlaceholder
                        && candPlaceholder == placeholder)
                    {
                        UpdateBetterCandidate(candidates, manLib);
                    }
                }
                catch
                {
                    // ignored intentionally
                }
            }
        }

        /// <summary>
        /// Check if the given placeholder needs to be resolved.
        /// </summary>
        private static bool IsUnresolvedPlaceholderWithoutRedirection(
            ILibManObject5 lmo, IPlaceholderLibManItem4 placeholder)
        {
            return string.IsNullOrEmpty(
                    Common.ResolvePlaceholderLibrary(
                        null, lmo.MetaObject.ProjectHandle, lmo.MetaObject.ObjectGuid, 
                        placeholder.PlaceholderName, string.Empty, true, placeholder.ResolverGuid, 
                        out _, out _, out _))
                    && !ExtendedLibManItemAttributes.CreateFromItem(placeholder).Optional; // Optional are not auto-resolved
        }

        private static bool IsSuitableForAutoResolveUnbound(string displayName)
        {
            try
            {
                var autoResolveUnboundPar = APEnvironment.ManagedLibraryMgr.FindLibrary(displayName, out _)?.ProjectInfo?.GetValue("AutoResolveUnbound");
                // Only a boolean true counts; a missing library, a missing key, another type or an
                // exception all give false.
                return autoResolveUnboundPar != null && autoResolveUnboundPar is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        /// <remarks>
        /// Also take libs into account without a '#placeholder' label (e.g. CmpChkVersion)
        /// </remarks>
        private static void FindNewestCandidatesForPlaceholderUsingTitleAndCompany(IPlaceholderLibManItem4 placeholder, 
            Dictionary<string, Version> candidates)
        {
            // Without a parsable default resolution there is no title and company to match, so
            // nothing is added.
            if (!Common.ParseDisplayName(placeholder.DefaultResolution, out var title, out _, out var company))
            {
                return;
            }
            
            foreach (var manLib in APEnvironment.ManagedLibraryMgr.GetAllLibraries(true))
            {
                try
                {
                    // Libraries that declare any placeholder name are excluded here, even when
                    // their title and company match.
                    if (manLib.ProjectInfo?.GetValue("Placeholder") == null
                        && manLib.Title == title && manLib.Company == company)
                    {
                        UpdateBetterCandidate(candidates, manLib);
                    }
                }
                catch
                {
                    // ignored intentionally
                }
            }
        }

        private static void UpdateBetterCandidate(Dictionary<string, Version> candidates, IManagedLibrary manLib)
        {
            if (!Common.ParseDisplayName(manLib.DisplayName, out var title, out var version, out var company))
            {
                return;
            }

            if (!(version is ExactVersion exactVersion))
            {
                return;
            }

            var libIdWithWildcardVersion = title + ", * (" + company + ")";
            candidates.TryGetValue(libIdWithWildcardVersion, out var oldVersion);
            if (oldVersion == null || oldVersion < exactVersion.ToVersion())
            {
                candidates[libIdWithWildcardVersion] = exactVersion.ToVersion();
            }
        }

        /// <summary>
        /// Walks every library manager of the primary project without a filter; during an
        /// environment update these requests are queued like any other.
        /// </summary>
        internal void ResolveUnboundPlaceholdersAfterCompilerVersionChange()
        {
            // on basic environment creation, the library manager objects will not be initialized yet
            if (APEnvironment.Engine.Projects.PrimaryProject == null)
            {
                return;
            }

            var handle = APEnvironment.Engine.Projects.PrimaryProject.Handle;
            var libManMetaStubs = APEnvironment.CreateObjectMgrUtilities().GetAllMetaObjectStubs(
                handle, typeof (ILibManObject));
            foreach (IMetaObjectStub libManStub in libManMetaStubs)
            {
                var libManGuid = libManStub.ObjectGuid;
                var libManObject = APEnvironment.ObjectMgr.GetObjectToRead(
                    libManStub.ProjectHandle, libManStub.ObjectGuid)?.Object as ILibManObject;
                // A missing object, or one that is not an ILibManObject, yields an empty list
                // instead of an error.
                var libList = libManObject?.GetAllLibraries(false) ?? new ILibManItem[0];
                foreach (var lib in libList)
                {
                    ResolveUnboundPlaceholdersRecursively(handle, libManGuid, lib, null);
                }
            }
        }

        private void VersionCompatibilityMgrOrNull_BeginUpdateEnvironmentStage(object sender, UpdateEnvironmentEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (e.Stage == UpdateEnvironmentStage.Initialization)
            {
                // A fresh queue is created only when Initialization begins; any earlier queue that
                // was not replayed is discarded.
                _delayedPlaceholders = new LList<PlaceholderResolutionItem>();
            }

            // Every stage start updates UpdateStage, including stages that create no queue.
            UpdateStage = e.Stage;
        }

        private void VersionCompatibilityMgrOrNull_EndUpdateEnvironmentStage(object sender, UpdateEnvironmentEventArgs e)
        {
            if (e != null && e.Stage == UpdateEnvironmentStage.Initialization)
            {
                if (_delayedPlaceholders != null)
                {
                    IUndoManager undoManager = null;
                    if (APEnvironment.Engine.Projects.PrimaryProject != null)
                    {
                        var primaryHandle = APEnvironment.Engine.Projects.PrimaryProject.Handle;
                        undoManager = APEnvironment.ObjectMgr.GetUndoManager(primaryHandle);
                        if (undoManager != null)
                        {
                            undoManager.BeginCompoundAction("Resolve placeholders");
                        }
                    }

                    try
                    {
                        // Processed names are shared per library manager guid across all queued
                        // items, so a library reached from several queued items is handled once
                        // per manager.
                        IDictionary<Guid, HashSet<string>> processedNamesPerMetaObject = new LDictionary<Guid, HashSet<string>>();
                        foreach (var placeholderResolutionItem in _delayedPlaceholders)
                        {
                            var moToRead = APEnvironment.ObjectMgr.GetObjectToRead(
                                placeholderResolutionItem.Handle, placeholderResolutionItem.ObjectGuid);
                            
                            if (!processedNamesPerMetaObject.ContainsKey(placeholderResolutionItem.ObjectGuid))
                            {
                                processedNamesPerMetaObject[placeholderResolutionItem.ObjectGuid] = new HashSet<string>();
                            }

                            ResolveUnboundPlaceholdersRecursively(
                                moToRead, placeholderResolutionItem.Item.Id,
                                processedNamesPerMetaObject[placeholderResolutionItem.ObjectGuid],
                                placeholderResolutionItem.Filter);
                        }
                    }
                    finally
                    {
                        if (undoManager != null)
                        {
                            undoManager.EndCompoundAction();
                        }
                    }
                    
                    // Clearing the queue ends queueing, so later requests resolve immediately.
                    _delayedPlaceholders = null;
                }
               
                // Runs for every Initialization end, also when nothing was queued, as long as a
                // primary project is open at that point.
                if (APEnvironment.Engine.Projects.PrimaryProject != null)
                {
                    APEnvironment.LibraryLoader.CloseUnusedLibraryProjects(APEnvironment.Engine.Projects.PrimaryProject.Handle);
                }
            }

            // Every stage end resets the stage to Synchronization, not only the end of
            // Initialization.
            UpdateStage = UpdateEnvironmentStage.Synchronization;
        }
    }
}
