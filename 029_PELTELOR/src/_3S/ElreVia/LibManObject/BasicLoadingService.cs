/*
 * Loads the libraries listed by a project's library-manager objects, then recursively loads the
 * libraries of each library project reached that way. It also adds managed or placeholder
 * libraries to a project's library manager. LoadAllLibrariesForProject raises before and after
 * events on the shared LibraryLoader around one pass. That pass runs inside a single undo compound
 * action, can drive a progress callback, and collects failures, which are reported and can trigger
 * a warning whose text comes from OEM customization. The recursive pass carries a
 * LibraryLoadingContext whose set of processed project handles ensures each project is visited
 * once. Library-manager objects are changed through GetObjectToModify followed by SetObject, and
 * newer compiler versions then resolve unbound placeholders.
 */
namespace PELTELOR.ElreVia.LibManObject {
	using PELTELOR.ElreVia.Core;
	using PELTELOR.ElreVia.Core.Device;
	using PELTELOR.ElreVia.Core.LanguageModel;
	using PELTELOR.ElreVia.Core.Objects;
	using PELTELOR.ElreVia.Utilities;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;

	[SuppressMessage("Major Code Smell", "S1200:Classes should not be coupled to too many other classes (Single Responsibility Principle)", Justification = "No further refactoring useful at the moment")]
	public class BasicLoadingService {
		/// <summary>
		/// Supplies the table that maps library file paths to project handles, resolution contexts,
		/// the before and after events, and placeholder resolution.
		/// </summary>
		private readonly LibraryLoader _libraryLoader;

		public BasicLoadingService(LibraryLoader libraryLoader) {
			this._libraryLoader = libraryLoader;
		}

		/// <summary>
		/// Records the root library-manager project and object on the item, loads it through the
		/// newest interface it implements, then recurses into the library's own project. Failures
		/// are returned as an exception rather than thrown; null means success.
		/// </summary>
		private Exception LoadLibrary(LibraryLoadingContext llContext, ILibManItem lmi, int nRLMProjectHandle, Guid rlmObjectGuid) {
			try {
				AbstractLibManItem libManItem = lmi as AbstractLibManItem;
				if (libManItem != null) {
					libManItem.RootLibManProjectHandle = nRLMProjectHandle;
					libManItem.RootLibManObjectGuid = rlmObjectGuid;
				}

				// ILibManItem4 is tried first so the pass's shared resolution context is used.
				// ILibManItem2 returns its failure, and a plain Load failure is thrown and turned
				// into a return value by the catch.
				ILibManItem4 libManItem4 = lmi as ILibManItem4;
				if (libManItem4 != null) {
					Exception result = libManItem4.TryLoad(llContext.LibraryResolutionContext);
					if (result != null)
						return result;
				} else {
					ILibManItem2 libManItem2 = lmi as ILibManItem2;
					if (libManItem2 != null) {
						Exception result = libManItem2.TryLoad();
						if (result != null)
							return result;
					} else {
						lmi.Load();
					}
				}

				// A missing file reference gives a null path. That counts as success with nothing
				// further to recurse into.
				string stLibraryFileName = lmi.FileReference?.GetAbsolutePath(false);
				stLibraryFileName = Common.CanonicalizePath(stLibraryFileName);
				if (stLibraryFileName == null)
					return null;

				// Any exception from this lookup or from the nested pass is returned as this
				// item's failure.
				int nLibraryProjectHandle = this._libraryLoader.LibrariesPerApplicationTable.ProjectHandles[stLibraryFileName];
				// The same root handle and guid are passed on, so nested libraries stay attributed
				// to the top-level library-manager item.
				LoadAllLibraries(llContext, nLibraryProjectHandle, nRLMProjectHandle, rlmObjectGuid);
			} catch (Exception ex) {
				return ex;
			}
			return null;
		}

		/// <summary>
		/// Starts a recursive pass. When progress is requested, it opens a non-abortable lengthy
		/// operation whose second task is sized by the count of cached dependencies. Returns the
		/// unavailable libraries collected during the pass.
		/// </summary>
		private IList<UnavailableLibrary> LoadAllLibraries(ILibraryResolutionContext ctx, int nProjectHandle, bool bShowProgress) {
			LDictionary<int, int> libsLoaded = new LDictionary<int, int>();
			LList<UnavailableLibrary> unavailableLibraries = new LList<UnavailableLibrary>();
			IProgressCallback progressCb = null;
			try {
				// The finally block ends this compound action even if loading throws, so begin and
				// end stay paired.
				APEnvironment.ObjectMgr.GetUndoManager(nProjectHandle).BeginCompoundAction("");
				if (bShowProgress) {
					progressCb = APEnvironment.Engine.StartLengthyOperation();
					System.Diagnostics.Debug.Assert(progressCb != null);
					progressCb.Abortable = false;

					progressCb.NextTask(APEnvironment.Engine.ResourceManager.GetString(typeof(PELTELOR.ElreVia.LibManObject.Strings), "SearchingDependencies"), -1, string.Empty);
					IEnumerable<string> stLibraryNames = ManagedLibraryDependency.GetCachedDependencies(ctx, nProjectHandle);
					System.Diagnostics.Debug.Assert(stLibraryNames != null);
					progressCb.NextTask(APEnvironment.Engine.ResourceManager.GetString(typeof(PELTELOR.ElreVia.LibManObject.Strings), "LoadingLibraries"), stLibraryNames.Count(), string.Empty);
				}

				LibraryLoadingContext llContext = new LibraryLoadingContext(ctx, libsLoaded, unavailableLibraries, (bShowProgress ? progressCb : null));
				// Passing -1 and Guid.Empty means no root is known yet, so each top-level
				// library-manager object becomes its own root.
				LoadAllLibraries(llContext, nProjectHandle, -1, Guid.Empty);

			} finally {
				APEnvironment.ObjectMgr.GetUndoManager(nProjectHandle).EndCompoundAction();
				if (progressCb != null)
					progressCb.Finish();
			}

			return unavailableLibraries;
		}

		/// <summary>
		/// Returns at once for an already processed handle, which stops cycles and repeated loads
		/// of shared library projects. Each new project advances progress by one step.
		/// </summary>
		private void LoadAllLibraries(LibraryLoadingContext llContext, int nProjectHandle, int nRootLibManProjectHandle, Guid rootLibManObjectGuid) {
			System.Diagnostics.Debug.Assert(llContext.ProcessedProjectHandles != null);
			if (llContext.ProcessedProjectHandles.ContainsKey(nProjectHandle))
				return;
			llContext.ProcessedProjectHandles.Add(nProjectHandle, nProjectHandle);

			IProject proj = APEnvironment.Engine.Projects.GetProjectByHandle(nProjectHandle);
			System.Diagnostics.Debug.Assert(proj != null);
			llContext.ProgressCallback?.TaskProgress(proj.Id);

			IList<Guid> objectGuids = MetaObjectSearchingService.GetAllLibManObjects(nProjectHandle);
			System.Diagnostics.Debug.Assert(objectGuids != null);
			foreach (Guid objectGuid in objectGuids) {
				int nRLMProjHandle;
				Guid rlmObjectGuid;
				// Example: at top level the root is -1, so library-manager object G in project 5
				// becomes root (5, G). Every library loaded below it inherits (5, G).
				if (nRootLibManProjectHandle < 0 || rootLibManObjectGuid == Guid.Empty) {
					nRLMProjHandle = nProjectHandle;
					rlmObjectGuid = objectGuid;
				} else {
					nRLMProjHandle = nRootLibManProjectHandle;
					rlmObjectGuid = rootLibManObjectGuid;
				}

				IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, objectGuid);
				System.Diagnostics.Debug.Assert(mo != null);
				ILibManObject lmo = mo.Object as ILibManObject;
				System.Diagnostics.Debug.Assert(lmo != null);
				List<ILibManItem> libManItems = new List<ILibManItem>();
				libManItems.AddRange(lmo.GetAllLibraries(false));

				// From compiler version 3.5.8, inherited pool libraries are loaded as well. From
				// 3.5.12, that list includes unbound placeholders.
				if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 8)) {
					if (lmo is ILibManObject8 lmo8) {
						bool bIncludeUnboundPlaceholders = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 12);
						libManItems.AddRange(lmo8.GetAllInheritedPoolLibraries(bIncludeUnboundPlaceholders));
					}
				}

				foreach (ILibManItem lmi in libManItems) {
					LoadSingleLibrary(llContext, nProjectHandle, objectGuid, nRLMProjHandle, rlmObjectGuid, lmi);
				}
			}
		}

		/// <summary>
		/// Records a failure only for a required item. An item flagged optional is still treated as
		/// required if it is a placeholder with non-empty ResolutionInfo (see IsOptional).
		/// </summary>
		private void LoadSingleLibrary(LibraryLoadingContext llContext, int nProjectHandle, Guid objectGuid, int nRLMProjectHandle, Guid rlmObjectGuid, ILibManItem lmi) {
			bool bOptional = ExtendedLibManItemAttributes.CreateFromItem(lmi).Optional;

			Exception ex = LoadLibrary(llContext, lmi, nRLMProjectHandle, rlmObjectGuid);
			if (ex != null && bOptional) {
				bOptional = IsOptional(lmi);
			}

			if (ex != null && !bOptional) {
				UnavailableLibrary unavailableLibrary = new UnavailableLibrary(lmi.Name, ex, nProjectHandle, objectGuid, lmi.Id);
				llContext.UnavailableLibraries.Add(unavailableLibrary);
			}
		}

		/// <summary>
		/// Runs the whole sequence: before event, a fresh resolution context, a pass with progress,
		/// a language-model update unless background loading is enabled, failure reporting, then
		/// the after event.
		/// </summary>
		internal void LoadAllLibrariesForProject(int nProjectHandle) {
			this._libraryLoader.RaiseBeforeLoadingAllLibraries(nProjectHandle);
			ILibraryResolutionContext libraryResolutionContext = this._libraryLoader.CreateResolutionContext();
			IList<UnavailableLibrary> unavailableLibraries = LoadAllLibraries(libraryResolutionContext, nProjectHandle, true);
			if (!LoadAndSaveOptionsHelper.EnableBackgroundLoading) {
				this._libraryLoader.LanguageModelProvider.UpdateLanguageModelOfAllLibraryManagers();
			}

			// Each failure is reported on its own. The warning box appears only when OEM
			// customization supplies non-empty text.
			if (unavailableLibraries != null && unavailableLibraries.Count > 0) {
				foreach (UnavailableLibrary item in unavailableLibraries) {
					LibraryLoader.ReportUnavailableLibrary(item);
				}

				string stMsgBoxText = string.Empty;
				if (APEnvironment.Engine.OEMCustomization.HasValue("LibManObject", "OneOrMoreLibrariesFailedToLoadMessage")) {
					stMsgBoxText = APEnvironment.Engine.OEMCustomization.GetStringValue("LibManObject", "OneOrMoreLibrariesFailedToLoadMessage");
				}

				if (!string.IsNullOrEmpty(stMsgBoxText)) {
					APEnvironment.MessageService.Warning(stMsgBoxText, "OneOrMoreLibrariesFailedToLoad");
				}
			}

			this._libraryLoader.RaiseAfterLoadingAllLibraries(nProjectHandle);
		}

		/// <summary>
		/// Makes sure a managed library is in the top-level library manager (empty application
		/// guid) or the application's one, creating that manager if it is missing. Throws when the
		/// library is neither present nor installed. If the library is already present, only its
		/// LinkAllContent flag is brought in line with the parameters.
		/// </summary>
		internal void LoadLibrary(string stDisplayName, int nProjectHandle, Guid applicationObjectGuid, ELoadLibraryParameters eLLParameters) {
			// Masking the bit makes the result independent of the other parameter bits.
			bool bLinkAllContent = (ELoadLibraryParameters.LinkAllLibraryContent == (eLLParameters & ELoadLibraryParameters.LinkAllLibraryContent));
			Guid lmoGuid = (applicationObjectGuid == Guid.Empty) ? ProjectStructureHelper.GetTopLevelLibMan(nProjectHandle) : ProjectStructureHelper.GetApplicationLibMan(nProjectHandle, applicationObjectGuid);
			if (lmoGuid == Guid.Empty) {
				lmoGuid = ProjectStructureHelper.CreateAndAddNewLibManObjectToApp(nProjectHandle, applicationObjectGuid);
			}

			ILibManItem lmi = ProjectStructureHelper.FindLibraryInLibMan(nProjectHandle, lmoGuid, stDisplayName, false);
			if (lmi == null) {
				IManagedLibraryRepository mlr;
				IManagedLibrary ml = APEnvironment.ManagedLibraryMgr.FindLibrary(stDisplayName, out mlr);
				if (ml == null) {
					throw new ManagedLibraryNotInstalledException(stDisplayName);
				}

				InsertLibraryToLibMan(stDisplayName, nProjectHandle, eLLParameters, lmoGuid, ml, bLinkAllContent);
			} else {
				AbstractLibManItem lmiAbs = lmi as AbstractLibManItem;
				if (lmiAbs != null && bLinkAllContent != lmiAbs.LinkAllContent)
					SetLinkAllContentFlag(nProjectHandle, lmoGuid, lmi, bLinkAllContent);
			}
		}

		/// <summary>
		/// Changes the item inside a writable copy of the library-manager object. SetObject runs
		/// whenever that object was obtained, even if setting the flag throws.
		/// </summary>
		private static void SetLinkAllContentFlag(int nProjectHandle, Guid lmoGuid, ILibManItem lmi,
			bool bLinkAllContent) {
			IMetaObject mo = null;
			try {
				mo = APEnvironment.ObjectMgr.GetObjectToModify(nProjectHandle, lmoGuid);
				System.Diagnostics.Debug.Assert(mo != null);

				ILibManObject lmo = mo.Object as ILibManObject;
				System.Diagnostics.Debug.Assert(lmo != null);

				AbstractLibManItem foundLib = lmo.Find(lmi.Id) as AbstractLibManItem;
				foundLib.LinkAllContent = bLinkAllContent;
			} finally {
				if (mo != null)
					APEnvironment.ObjectMgr.SetObject(mo, true, null);
			}
		}

		/// <summary>
		/// Creates the item by name through ILibManObject2 when available, otherwise from the
		/// managed library. It then sets the system-library and link-all flags, adds the item, and
		/// commits the object in finally.
		/// </summary>
		private static void InsertLibraryToLibMan(string stDisplayName, int nProjectHandle, ELoadLibraryParameters eLLParameters, Guid lmoGuid,
			IManagedLibrary library, bool bLinkAllContent) {
			ILibManItem lmi;
			IMetaObject mo = null;
			try {
				mo = APEnvironment.ObjectMgr.GetObjectToModify(nProjectHandle, lmoGuid);
				System.Diagnostics.Debug.Assert(mo != null);

				ILibManObject lmo = mo.Object as ILibManObject;
				System.Diagnostics.Debug.Assert(lmo != null);
				ILibManObject2 lmo2 = lmo as ILibManObject2;
				if (lmo2 != null)
					lmi = lmo2.CreateManagedLibManItem(stDisplayName, -1);
				else
					lmi = lmo.CreateManagedLibManItem(library);
				AbstractLibManItem lmiAbs = lmi as AbstractLibManItem;
				if (lmiAbs != null) {
					lmiAbs.SystemLibrary = (ELoadLibraryParameters.SystemLibrary == (eLLParameters & ELoadLibraryParameters.SystemLibrary));
					lmiAbs.LinkAllContent = bLinkAllContent;
				}
				ProjectStructureHelper.AddLibManItemToLibManObject(lmi, lmo, eLLParameters);
			} finally {
				if (mo != null)
				{
					APEnvironment.ObjectMgr.SetObject(mo, true, null);

					// V3.5.13: Resolve unbound placeholders unhappened while moving the managed library 
					// from placeholders to dependencies.
					if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 13)) 
					{
						// The item is looked up again after SetObject so that the committed item
						// is used for placeholder resolution.
						lmi = ProjectStructureHelper.FindLibraryInLibMan(nProjectHandle, lmoGuid, stDisplayName, false);
						if (lmi != null)
							APEnvironment.UnboundPlaceholderService.ResolveUnboundPlaceholdersRecursively(nProjectHandle, lmoGuid, lmi, null);
					}
				}
			}
		}

		/// <summary>
		/// Returns the display name of the placeholder's effective resolution. An existing
		/// placeholder that already has a resolution returns early without changes. Otherwise a new
		/// placeholder is created, configured, added and loaded.
		/// </summary>
		internal string LoadPlaceholderLibraryInternal(string stPlaceholderName, string stDefaultResolution, int nProjectHandle, Guid applicationObjectGuid, Guid resolverGuid, ELoadLibraryParameters eLLParameters) {
			bool bSystemLibrary = ELoadLibraryParameters.SystemLibrary == (eLLParameters & ELoadLibraryParameters.SystemLibrary);
			Guid lmoGuid = (applicationObjectGuid == Guid.Empty) ? ProjectStructureHelper.GetTopLevelLibMan(nProjectHandle) : ProjectStructureHelper.GetApplicationLibMan(nProjectHandle, applicationObjectGuid);
			if (lmoGuid == Guid.Empty) {
				lmoGuid = ProjectStructureHelper.CreateAndAddNewLibManObjectToApp(nProjectHandle, applicationObjectGuid);
			}

			IPlaceholderLibManItem lmi = FindPlaceholderLibraryInLibman(stPlaceholderName, nProjectHandle, resolverGuid, lmoGuid);
			if (lmi != null && lmi.EffectiveResolution != null) {
				return lmi.EffectiveResolution.DisplayName;
			}

			IMetaObject mo = null;
			// An existing placeholder without an effective resolution skips this block, and null
			// is returned.
			if (lmi == null) {
				try {
					mo = APEnvironment.ObjectMgr.GetObjectToModify(nProjectHandle, lmoGuid);
					System.Diagnostics.Debug.Assert(mo != null);

					ILibManObject3 lmo = mo.Object as ILibManObject3;
					if (lmo == null) {
						throw new NotSupportedException("This method requires ILibManObject3.");
					}

					lmi = lmo.CreatePlaceholderLibManItem(stPlaceholderName, stDefaultResolution, -1) as IPlaceholderLibManItem;
					if (lmi != null) {
						SetItemResolverGuid(resolverGuid, lmi);
						SetItemSystemLibrary(bSystemLibrary, lmi);
						lmi.DefaultResolution = stDefaultResolution;
						ProjectStructureHelper.AddLibManItemToLibManObject(lmi, lmo, eLLParameters);
						LoadLibrary(eLLParameters, lmi);
						return lmi.EffectiveResolution?.DisplayName;
					}
				}
				finally {
					// This runs even after the return inside try, so the object is committed
					// before the caller receives the name.
					ResolvePlaceholder(stPlaceholderName, nProjectHandle, resolverGuid, mo, lmoGuid);
				}
			}

			return null;
		}

		/// <summary>
		/// SystemLibrary can only be set through IExtendedLibManItemAttributes2. Asking for true
		/// without that interface throws, while false is simply ignored.
		/// </summary>
		private static void SetItemSystemLibrary(bool bSystemLibrary, IPlaceholderLibManItem lmi)
		{
			IExtendedLibManItemAttributes2 lmiAbs = lmi as IExtendedLibManItemAttributes2;
			if (lmiAbs != null)
			{
				lmiAbs.SystemLibrary = bSystemLibrary;
			}
			else if (bSystemLibrary)
			{
				throw new NotSupportedException("Adding a placeholder as system library requires at least IPlaceholderLibManItem2.");
			}
		}

		/// <summary>
		/// A non-empty resolver guid requires IPlaceholderLibManItem2. Guid.Empty is silently
		/// skipped when the item lacks it.
		/// </summary>
		private static void SetItemResolverGuid(Guid resolverGuid, IPlaceholderLibManItem lmi)
		{
			IPlaceholderLibManItem2 placeholderItemV2 = lmi as IPlaceholderLibManItem2;
			if (placeholderItemV2 != null)
			{
				placeholderItemV2.ResolverGuid = resolverGuid;
			}
			else if (resolverGuid != Guid.Empty)
			{
				throw new NotSupportedException("Specifying a resolver GUID requires at least IPlaceholderLibManItem2.");
			}
		}

		/// <summary>
		/// Items that are not AbstractLibManItem are loaded with exceptions swallowed. Others use
		/// TryLoad, whose result is ignored, and then get LinkAllContent from the parameters.
		/// </summary>
		private static void LoadLibrary(ELoadLibraryParameters eLLParameters, IPlaceholderLibManItem lmi)
		{
			AbstractLibManItem lmiAbs = lmi as AbstractLibManItem;
			if (lmiAbs == null) {
				try {
					lmi.Load();
				} catch {
				}
				return;
			}

			lmiAbs.TryLoad();
			lmiAbs.LinkAllContent = (ELoadLibraryParameters.LinkAllLibraryContent == (eLLParameters & ELoadLibraryParameters.LinkAllLibraryContent));
		}

		/// <summary>
		/// Commits the object only if it was obtained. From 3.5.12, it finds the placeholder again
		/// and resolves unbound placeholders through the loader.
		/// </summary>
		private void ResolvePlaceholder(string stPlaceholderName, int nProjectHandle, Guid resolverGuid, IMetaObject mo, Guid lmoGuid)
		{
			if (mo != null)
			{
				APEnvironment.ObjectMgr.SetObject(mo, true, null);

				// Resolve unbound placeholders unhappened while moving the library from
				// placeholders to dependencies.
				if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 12))
				{
					IPlaceholderLibManItem lmi = Common.FindPlaceholderLibraryInLibMan(nProjectHandle, lmoGuid, stPlaceholderName, resolverGuid);
					if (lmi != null)
						_libraryLoader.ResolveUnboundPlaceholdersRecursively(nProjectHandle, lmoGuid, lmi, null);
				}
			}
		}

		/// <summary>
		/// Loads a found placeholder so its EffectiveResolution can be read, ignoring any load
		/// failure.
		/// </summary>
		private static IPlaceholderLibManItem FindPlaceholderLibraryInLibman(string stPlaceholderName, int nProjectHandle,
			Guid resolverGuid, Guid lmoGuid) {
			IPlaceholderLibManItem lmi =
				Common.FindPlaceholderLibraryInLibMan(nProjectHandle, lmoGuid, stPlaceholderName, resolverGuid);
			if (lmi != null) {
				AbstractLibManItem lmiAbs = lmi as AbstractLibManItem;
				if (lmiAbs != null)
					lmiAbs.TryLoad();
				else {
					try {
						lmi.Load();
					} catch {
					}
				}
			}

			return lmi;
		}

		/// <summary>
		/// Example: an optional placeholder with ResolutionInfo "x" returns false, while an
		/// optional plain library item returns true.
		/// </summary>
		internal static bool IsOptional(ILibManItem lmi) {
			ExtendedLibManItemAttributes extAttributes = ExtendedLibManItemAttributes.CreateFromItem(lmi);
			if (!extAttributes.Optional) {
				return false;
			}

			IPlaceholderLibManItem4 ph4 = lmi as IPlaceholderLibManItem4;
			return ph4 == null || string.IsNullOrEmpty(ph4.ResolutionInfo);
		}

		/// <summary>
		/// Per-pass state shared by all recursive calls. The dictionary serves as a set, with each
		/// project handle as both key and value.
		/// </summary>
		private class LibraryLoadingContext
		{
			internal LibraryLoadingContext(ILibraryResolutionContext libraryResolutionContext,
				IDictionary<int, int> processedProjectHandles, IList<UnavailableLibrary> unavailableLibraries,
				IProgressCallback progressCallback)
			{
				LibraryResolutionContext = libraryResolutionContext;
				ProcessedProjectHandles = processedProjectHandles;
				UnavailableLibraries = unavailableLibraries;
				ProgressCallback = progressCallback;
			}

			internal ILibraryResolutionContext LibraryResolutionContext { get; }

			internal IDictionary<int, int> ProcessedProjectHandles { get; }

			internal IList<UnavailableLibrary> UnavailableLibraries { get; }
			internal IProgressCallback ProgressCallback { get; }
		}
	}
}
