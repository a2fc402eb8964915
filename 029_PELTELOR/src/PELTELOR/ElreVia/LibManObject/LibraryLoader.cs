/*
 * Opens, tracks, reloads and closes library projects, and gives callers placeholder resolution and
 * compiled language-model streams. Helpers built in the constructor share this instance.
 * OnAllSystemInstancesAvailable must run before they react to other systems. Loading by path runs
 * through TryLoadLibrary: it canonicalizes the path, skips paths already loaded or already being
 * loaded, lets ProjectLoaderService open the file, records the result in
 * LibrariesPerApplicationTable and hands language-model work to LanguageModelProvider. Repository,
 * dongle and object changes arrive through the internal Handle methods, which reload or unload
 * libraries and then close library projects that are no longer used. Temporary libraries are
 * copied into a fresh temp directory, and they share a reference-counted read-only primary project
 * that is created when no primary project exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Views;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.LibManObject
{
	#region LibraryLoader
	/// <summary>
	/// This system provides the interface ILibraryLoader.
	/// </summary>
	[TypeGuid("{8A5A3F3D-73BE-4abe-9BD2-A75AD0CB8C53}")]
	[SystemInterface("PELTELOR.ElreVia.LibManObject.ILibraryLoader")]
	[SuppressMessage("Major Code Smell",
		"S1200:Classes should not be coupled to too many other classes (Single Responsibility Principle)",
		Justification = "LibraryLoader delegates most of its functionality to specialized classes. The coupling is still high, because of necessary interface implementations")]
	public class LibraryLoader
		: ILibraryLoader16, ILibraryLoader15, ILibraryLoader14, ILibraryLoader13, ILibraryLoader12, ILibraryLoader11, ILibraryLoader10, ILibraryLoader9, ILibraryLoader8, ILibraryLoader7, ILibraryLoader6, ILibraryLoader5, ILibraryLoader4, ILibraryLoader3, ILibraryLoader2, ILibraryLoader, ISystemInstanceRequiresInitialization,
		IDisplayNameParser, IParseTreeStreamProvider
	{
		/// <summary>
		/// Counts temporary libraries loaded while the temporary primary project is the primary
		/// project. UnloadTemporaryLibrary decrements it and closes and deletes that project when
		/// it reaches zero.
		/// </summary>
		private int _nTemporaryPrimaryProjectRefCount = 0;
		/// <summary>
		/// Path of the read-only primary project created by LoadTemporaryLibrary, or null when none
		/// is in use. Both temporary-library methods compare it with the current primary project's
		/// path to decide whether reference counting applies.
		/// </summary>
		private string _stTemporaryPrimaryProjectPath = null;

		#region Private Fields, Constructor
		/// <summary>
		/// Canonical paths whose load is in progress in TryLoadLibrary. If a dependency requests
		/// one of these paths again, the request returns null instead of recursing. UnloadLibrary
		/// and Reset also remove entries.
		/// </summary>
		readonly LHashSet<string> _currentlyLoading = new LHashSet<string>();
		readonly LanguageModelProvider _languageModelProvider;
		readonly LazyLibraryLoader _lazyLibraryLoader;
		readonly DeviceUpdateListener _deviceUpdateListener;
		readonly LibraryLoaderEventWatcher _eventWatcher;
		/// <summary>
		/// Reset by Reset and OnLibrarySetChanged, and refreshed on every application idle.
		/// </summary>
		readonly UnavailableLibraryCollector _unavailableLibsCollector = new UnavailableLibraryCollector();

		/// <summary>
		/// The event watcher receives the language model provider, so it must be created after that
		/// provider. Several helpers receive this instance while properties assigned later in the
		/// constructor are still unset.
		/// </summary>
		public LibraryLoader()
		{
			LibraryDependencies = new LibraryDependencies();
			_languageModelProvider = new LanguageModelProvider(this);
			_lazyLibraryLoader = new LazyLibraryLoader();
			_deviceUpdateListener = new DeviceUpdateListener();
			LibrariesPerApplicationTable = new LibrariesPerApplicationTable(this);
			_eventWatcher = new LibraryLoaderEventWatcher(this, _languageModelProvider);
			BasicLoadingService = new BasicLoadingService(this);
		}
		#endregion

		#region ISystemInstanceRequiresInitialization Implementation
		/// <summary>
		/// LoadLibraryInternal and LoadPlaceholderLibraryInternal delegate to this service for
		/// loading by display name.
		/// </summary>
		public BasicLoadingService BasicLoadingService { get; }

		/// <summary>
		/// Forwards the notification only to the device listener, the lazy loader and the event
		/// watcher, in that order. The other helpers are not notified.
		/// </summary>
		public void OnAllSystemInstancesAvailable()
		{
			_deviceUpdateListener.OnAllSystemInstancesAvailable();
			_lazyLibraryLoader.OnAllSystemInstancesAvailable();
			_eventWatcher.OnAllSystemInstancesAvailable();
		}
		#endregion
		#region Basic Implementations
		/// <summary>
		/// Entries in the table are stored under the canonical path that TryLoadLibrary computes,
		/// so callers should pass paths in that form.
		/// </summary>
		public IFileReference GetFileReference(string stPath)
		{
			return LibrariesPerApplicationTable.GetFileReference(stPath);
		}

		public int GetProjectHandle(string stPath)
		{
			return LibrariesPerApplicationTable.GetProjectHandle(stPath);
		}

		/// <summary>
		/// Opens the specified library in the current application. </summary>
		private void LoadLibrary(IManagedLibrary library, string stPath, string stProjectId, bool loadLMImmediately)
		{
			// Throwing wrapper around TryLoadLibrary. A null result (loaded, already loaded, or
			// load already in progress) throws nothing.
			Exception ex = TryLoadLibrary(library, stPath, stProjectId, loadLMImmediately);
			if (ex != null)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Opens the specified library in the current application. </summary>
		/// <remarks>
		/// Returns the exception which occurred during opening, but does not throw it.
		/// </remarks>
		public Exception TryLoadLibrary(IManagedLibrary library, string stPath, string stProjectId, bool loadLMImmediately)
		{
			try
			{
				if (library == null)
				{
					// Argument errors are returned like every other failure, so callers of
					// TryLoadLibrary only need to inspect the result.
					return new ArgumentNullException(nameof(library));
				}

				if (stPath == null)
				{
					return new ArgumentNullException(nameof(stPath));
				}

				// Canonicalizing makes different spellings of one file share one table entry and
				// one in-progress entry.
				stPath = Common.CanonicalizePath(stPath);

				// A library that is already loaded counts as success. Table registration, dongle
				// watching and language-model handling are not repeated.
				if (LibrariesPerApplicationTable.AlreadyLoaded(stPath))
				{
					return null;
				}

				// avoid circular library project loading:
				if (_currentlyLoading.Contains(stPath))
				{
					// Returning null lets the outer load of the same path finish. For example, if
					// A references B and B references A, the nested request for A ends here.
					return null;
				}

				_currentlyLoading.Add(stPath); // to prevent circular loading due to direct/indirect dependencies
				// The finally removes the path from the in-progress set on success, on a returned
				// exception and on a thrown exception alike.
				try
				{
					// Failures come back as a returned exception. On success the out values give
					// the opened project, its file reference and whether an automatic upgrade
					// happened.
					Exception newEx = ProjectLoaderService.TryLoadLibraryInternal(library, stPath, out bool loadedWithAutoUpgrade,
						out IProject libraryProject, out IFileReference fileReference);

					if (newEx != null)
					{
						return newEx;
					}

					// From here on libraryProject is assumed to be non-null with a valid handle.
					Debug.Assert(libraryProject.Handle >= 0);
					// Without an explicit id, the display name in lower case becomes the project
					// id. For example, "Foo" becomes "foo". LoadTemporaryLibrary passes its
					// prefixed temporary id instead.
					libraryProject.Id = stProjectId ?? library.DisplayName.ToLowerInvariant();
					// The table entry is made before language-model provisioning, so it stays even
					// if provisioning returns an exception.
					LibrariesPerApplicationTable.AddToTable(stPath, libraryProject.Handle, fileReference);

					// start watching for key of the dongle which is required by the library
					if (library is IManagedLibrary5 m5 && m5.RequiredLicenseInfo is ICodeMeterLibraryLicenseInfo2 dongleInfo)
					{
						// FirmCode and ProductCode come from the base license-info interface, and
						// the alternative firm codes from the derived one.
						Common.DongleWatcher.StartWatching(((ICodeMeterLibraryLicenseInfo)dongleInfo).FirmCode, ((ICodeMeterLibraryLicenseInfo)dongleInfo).ProductCode, dongleInfo.AlternativeFirmCodes);
					}
					// handle loading of references of modified language model of library:
					return _languageModelProvider.HandleLanguageModelProvision(library, loadLMImmediately, libraryProject, loadedWithAutoUpgrade);
				}
				finally
				{
					_currentlyLoading.Remove(stPath);
				}
			}
			catch (Exception ex)
			{
				// Catches anything thrown above, including from the finally block, and returns it
				// so that LoadLibrary or another caller decides whether to throw.
				return ex;
			}
		}
		#endregion
		#region Event BeforeLoadingLibraries/AfterLoadingLibraries

		/// <summary>
		/// The add and remove accessors replace this field with the delegate returned by
		/// CombineUnique or Remove.
		/// </summary>
		private WeakMulticastDelegate _ehBeforeLoadingAllLibraries;
		public event LoadLibrariesEventHandler BeforeLoadingAllLibraries
		{
			add { _ehBeforeLoadingAllLibraries = WeakMulticastDelegate.CombineUnique(_ehBeforeLoadingAllLibraries, value); }
			remove { _ehBeforeLoadingAllLibraries = WeakMulticastDelegate.Remove(_ehBeforeLoadingAllLibraries, value); }
		}

		private WeakMulticastDelegate _ehAfterLoadingAllLibraries;
		public event LoadLibrariesEventHandler AfterLoadingAllLibraries
		{
			add { _ehAfterLoadingAllLibraries = WeakMulticastDelegate.CombineUnique(_ehAfterLoadingAllLibraries, value); }
			remove { _ehAfterLoadingAllLibraries = WeakMulticastDelegate.Remove(_ehAfterLoadingAllLibraries, value); }
		}

		/// <summary>
		/// Does nothing when no handler is registered. Handlers receive this loader and
		/// LoadLibrariesEventArgs for the given project handle as an object array.
		/// </summary>
		public void RaiseBeforeLoadingAllLibraries(int nProjectHandle)
		{
			_ehBeforeLoadingAllLibraries?.Invoke(new object[] { this, new LoadLibrariesEventArgs(nProjectHandle) });
		}
		public void RaiseAfterLoadingAllLibraries(int nProjectHandle)
		{
			_ehAfterLoadingAllLibraries?.Invoke(new object[] { this, new LoadLibrariesEventArgs(nProjectHandle) });
		}
		#endregion
		#region Internal Methods/Helpers

		/// <summary>
		/// Turns a library that could not be opened into a message in the LibManObject message
		/// category.
		/// </summary>
		internal static void ReportUnavailableLibrary(UnavailableLibrary lib)
		{
			Debug.Assert(lib != null);

			CouldNotOpenLibraryMessage msg = new CouldNotOpenLibraryMessage(lib, LibManObjectMessageCategory.Singleton);

			APEnvironment.MessageStorage.AddMessage(LibManObjectMessageCategory.Singleton, msg);
		}

		/// <summary>
		/// Unloads every library that the table reports as unused by the given project.
		/// </summary>
		internal void CloseUnusedLibraryProjects(int nProjectHandle)
		{
			foreach (string library in LibrariesPerApplicationTable.GetUnusedLibrariesOfProject(nProjectHandle))
			{
				UnloadLibrary(library);
			}
		}

		/// <summary>
		/// Removes the path from the table, the in-progress set and the dependencies. The path must
		/// be in the canonical form used when the library was loaded.
		/// </summary>
		internal void UnloadLibrary(string stPath)
		{
			LibrariesPerApplicationTable.UnloadLibrary(stPath);
			_currentlyLoading.Remove(stPath);
			LibraryDependencies.RemoveDependency(stPath);
		}

		/// <summary>
		/// Returns the loader to its initial state. Clearing LibrariesLoaded lets the next
		/// OnApplicationIdle process queued library pre-compile contexts again.
		/// </summary>
		internal void Reset()
		{
			LibrariesPerApplicationTable.Clear();
			_currentlyLoading.Clear();
			LibraryDependencies.ClearDependencies();
			_unavailableLibsCollector.Reset();
			Common.DongleWatcher.StopWatchingAll();
			_deviceUpdateListener.CurrentMainDevice = null;
			_languageModelProvider.LibrariesLoaded = false;
		}

		/// <summary>
		/// Acts only when the affected node's type implements ILibManObject, and returns true in
		/// that case. Unused library projects are closed for any action, but the per-application
		/// entry is removed only for Removing.
		/// </summary>
		internal bool HandleChangeInLibManObject(IPSChange change)
		{
			bool libManObjectAffected = false;
			if (change.AffectedNode != null && typeof(ILibManObject).IsAssignableFrom(change.AffectedNode.ObjectType))
			{
				libManObjectAffected = true;
				CloseUnusedLibraryProjects(change.AffectedNode.ProjectHandle);
				// remove entry from table if info about child entry (that is removed) is not needed anymore
				// => entry remains in the table if all libraries of the application have been removed
				// (information about the state of the application must not get lost)
				if (change.Action == PSChangeAction.Removing)
				{
					// A node without a parent is treated as belonging to Guid.Empty.
					Guid appGuid = change.AffectedNode.ParentNode?.ObjectGuid ?? Guid.Empty;
					LibrariesPerApplicationTable.RemoveLibrariesPerApplication(change.AffectedNode.ProjectHandle, appGuid);
				}
			}

			return libManObjectAffected;
		}

		internal void HandleChangeInDeviceObject(IPSChange change)
		{
			_deviceUpdateListener.HandleChangeInDeviceObject(change, this);
		}

		/// <summary>
		/// Runs on every idle call. Pending table changes and the message category are always
		/// processed, while the language-model step runs only until LibrariesLoaded is set.
		/// </summary>
		internal void OnApplicationIdle()
		{
			LibrariesPerApplicationTable.HandlePendingLibraryChanges();
			_unavailableLibsCollector.UpdateLibManObjectMessageCategory();
			if (_languageModelProvider.LibrariesLoaded)
			{
				return;
			}

			// Without a primary project the flag stays false, so the check is retried on the next
			// idle call.
			IProject primaryProject = APEnvironment.Engine.Projects.PrimaryProject;
			if (primaryProject == null)
			{
				return;
			}

			// update library language model when triggered from RS_IdleProcess.
			// (if triggered from 'LoadProject' [OM.2], library set-information is not complete because library objects are loaded during 'UpdateProject' [OM.4])
			if (APEnvironment.ObjectMgr.ExistsProject(primaryProject.Handle)
			    && APEnvironment.ObjectMgr.IsLoadProjectFinished(primaryProject.Handle, out int _))
			{
				// The flag is set before processing, so later idle calls skip this block until
				// Reset clears the flag.
				_languageModelProvider.LibrariesLoaded = true;
				APEnvironment.LanguageModelMgr.ProcessQueuedLibraryPreCompileContexts(false);
			}
		}
		#endregion
		#region Other Users of Libraries: Simple Overloads of LoadLibrary, UnloadLibrary

		/// <summary>
		/// System-library overloads only fix bSystemLibrary to true and forward.
		/// </summary>
		public void LoadSystemLibrary(string stDisplayName, int nProjectHandle, Guid applicationObjectGuid)
		{
			LoadLibrary(stDisplayName, nProjectHandle, applicationObjectGuid, true);
		}

		public void LoadSystemLibrary(string stDisplayName, int nProjectHandle, Guid applicationObjectGuid, bool bLinkAll)
		{
			LoadLibrary(stDisplayName, nProjectHandle, applicationObjectGuid, true, bLinkAll);
		}

		public void LoadLibrary(string stDisplayName, int nProjectHandle, Guid applicationObjectGuid, bool bSystemLibrary)
		{
			LoadLibrary(stDisplayName, nProjectHandle, applicationObjectGuid, bSystemLibrary, false);
		}

		/// <summary>
		/// Both booleans are folded into flags. For example, (true, false) becomes SystemLibrary
		/// alone.
		/// </summary>
		public void LoadLibrary(string stDisplayName, int nProjectHandle, Guid applicationObjectGuid, bool bSystemLibrary, bool bLinkAllContent)
		{
			LoadLibraryInternal(stDisplayName, nProjectHandle, applicationObjectGuid, 
				CreateELoadLibraryParameters(bSystemLibrary, bLinkAllContent)
			);
		}

		internal void LoadLibraryInternal(string stDisplayName, int nProjectHandle,
			Guid applicationObjectGuid, ELoadLibraryParameters eLLParameters)
		{
			BasicLoadingService.LoadLibrary(stDisplayName, nProjectHandle, applicationObjectGuid, eLLParameters);
		}

		/// <summary>
		/// Removes a library item by display name from the top-level library manager when the
		/// application guid is empty, otherwise from that application's manager. Returns silently
		/// if the manager or the item is missing.
		/// </summary>
		public void UnloadSystemLibrary(string stDisplayName, int nProjectHandle, Guid applicationObjectGuid)
		{
			Guid libmanGuid = (applicationObjectGuid == Guid.Empty)
				? ProjectStructureHelper.GetTopLevelLibMan(nProjectHandle)
				: ProjectStructureHelper.GetApplicationLibMan(nProjectHandle, applicationObjectGuid);

			if (libmanGuid == Guid.Empty) return;

			ILibManItem libMan = ProjectStructureHelper.FindLibraryInLibMan(nProjectHandle, libmanGuid, stDisplayName, false);

			if (libMan == null) return;

			IMetaObject meta = null;
			try
			{
				// An object fetched for modification must be handed back with SetObject, which is
				// why that call sits in the finally block.
				meta = APEnvironment.ObjectMgr.GetObjectToModify(nProjectHandle, libmanGuid);
				Debug.Assert(meta != null);
				ILibManObject libman = meta.Object as ILibManObject;
				Debug.Assert(libman != null);

				libman.Remove(libMan);
				
				// After removing a placeholder item, its redirected resolution is cleared only if
				// no remaining placeholder item in the same manager has the same placeholder name.
				// The removed item is no longer counted.
				if (libman is ILibManObject8 libman8)
				{
					if (libMan is IPlaceholderLibManItem placeholderLibMan)
					{
						IPlaceholderRedirection redirection = ((ILibManObject5)libman8).PlaceholderRedirection;
						string placeholderName = placeholderLibMan.PlaceholderName;
						if (redirection != null && redirection.GetRedirectedPlaceholderResolution(placeholderName) != null
							&& !libman.GetAllLibraries(true).OfType<IPlaceholderLibManItem>().Any(plmi => plmi.PlaceholderName == placeholderName)
						)
						{
							redirection.SetRedirectedPlaceholderResolution(placeholderName, null);
						}
					}
				}
			}
			finally
			{
				if (meta != null)
				{
					APEnvironment.ObjectMgr.SetObject(meta, true, null); // Not dirty, libman.Remove(libMan) does it
				}
			}
		}

		/// <summary>
		/// Example: both true gives SystemLibrary | LinkAllContent, and both false gives None.
		/// </summary>
		internal static ELoadLibraryParameters CreateELoadLibraryParameters(bool bSystemLibrary, bool bLinkAllContent)
		{
			ELoadLibraryParameters eLLParameters = ELoadLibraryParameters.None;

			if (bSystemLibrary)
			{
				eLLParameters |= ELoadLibraryParameters.SystemLibrary;
			}

			if (bLinkAllContent)
			{
				eLLParameters |= ELoadLibraryParameters.LinkAllContent;
			}

			return eLLParameters;
		}
		#endregion
		#region Reaction to Changes in Repositories

		/// <summary>
		/// Only paths in an active repository are considered. ReloadLibraryIfNecessary also
		/// requires an open library with the same name and company.
		/// </summary>
		internal void HandleInstalled(ReliableRepositoryEventArgs e)
		{
			// If an installed file in-use corresponds to one of our loaded
			// libraries (which is in an active repository), we need to reload
			// it.
			string path = Common.CanonicalizePath(e.Path);
			// Because of the short-circuit, a reload is tried only for repository paths.
			// HandleRepositoryChange runs whenever the reload was attempted, even if it failed
			// with a warning.
			if (IsLibInActiveRepository(path) && ReloadLibraryIfNecessary(path, e.DisplayName))
			{
				HandleRepositoryChange(path);
			}
		}

		internal void HandleUninstalled(ReliableRepositoryEventArgs e)
		{
			// If an uninstalled file in-use corresponds to one of our loaded
			// libraries (which is in an active repository), we need to close
			// it.
			string path = Common.CanonicalizePath(e.Path);
			// Unloading happens for any path in an active repository, whether or not it was
			// loaded.
			if (IsLibInActiveRepository(path))
			{
				UnloadLibrary(path);
				HandleRepositoryChange(path);
			} // Else it's not in an active repository, so we can ignore it.
		}

		/// <summary>
		/// After a repository change, all library managers' language models are updated, unused
		/// library projects of the primary project are closed, and content-changed events are
		/// raised for the path.
		/// </summary>
		private void HandleRepositoryChange(string path)
		{
			LanguageModelProvider.UpdateLanguageModelOfAllLibraryManagers(true);

			IProject p = APEnvironment.Engine.Projects.PrimaryProject;
			if (p != null)
			{
				CloseUnusedLibraryProjects(p.Handle);
			}

			ProjectStructureHelper.RaiseContentChangedEventsIfNecessary(path);
		}
		#endregion
		#region Reaction to Changes of Dongle State

		internal void HandleDongleChanged(DongleWatcherEventArgs e)
		{
			DongleChangedHandler.HandleDongleChangedStatic(e, _languageModelProvider);
		}
		#endregion
		#region Private Helper Methods

		/// <summary>
		/// True if any repository from GetAllRepositories contains the path.
		/// </summary>
		private bool IsLibInActiveRepository(string path)
		{
			return APEnvironment.ManagedLibraryMgr.GetAllRepositories().Any(repos => ProjectStructureHelper.IsInRepository(path, repos));
		}

		/// <summary>
		/// Returns false when the display name cannot be parsed or no library with that name and
		/// company is open. The parsed version is not used, so installing another version of an
		/// open library still triggers a reload. Returns true once a reload was attempted, even if
		/// it failed.
		/// </summary>
		private bool ReloadLibraryIfNecessary(string path, string displayName)
		{
			Debug.Assert(path != null);

			if (!Common.ParseDisplayName(displayName, out string name, out AbstractVersion version, out string company))
			{
				return false;
			}

			if (!LibrariesPerApplicationTable.LibraryIsOpen(name, company))
			{
				return false;
			}

			try
			{
				// If the library manager does not know the display name, a new ManagedLibrary is
				// built directly from the installed path.
				IManagedLibrary managedLib = APEnvironment.ManagedLibraryMgr.FindLibrary(displayName, out _);
				if (managedLib == null)
				{
					managedLib = new ManagedLibrary(path);
				}
				else if (managedLib is ManagedLibrary impl)
				{
					// ensure signature info is updated in previously created instance
					impl.InvalidateSignatureInfo();
				}

				// Unloading first is required: otherwise TryLoadLibrary would see the path as
				// already loaded and return without reading the new file.
				UnloadLibrary(path);
				LoadLibraryWithGracefulFileAccess(path, managedLib);
			}
			catch (Exception ex)
			{
				APEnvironment.MessageService.Warning(ex.Message, "ReloadLibraryError", ex);
			}

			return true;
		}

		/// <summary>
		/// Retries the load until it succeeds, pumping Windows messages between attempts. Ticks are
		/// 100 ns, so the limit of 50,000,000 is 5 seconds. A failure at 0 s is retried, and the
		/// first attempt starting at or after 5 s rethrows if it fails.
		/// </summary>
		private void LoadLibraryWithGracefulFileAccess(string path, IManagedLibrary managedLib)
		{
			long start = DateTime.UtcNow.Ticks;
			bool hasTimedOut = false;
			do
			{
				// The deadline is checked before each attempt, so one more attempt always follows
				// the deadline.
				if (DateTime.UtcNow.Ticks - start >= 50000000L)
				{
					hasTimedOut = true;
				}

				try
				{
					LoadLibrary(managedLib, path, null, false);

					// A reload message is stored only after a successful load.
					LibraryReloadedMessage msg = new LibraryReloadedMessage(managedLib.DisplayName);
					APEnvironment.MessageStorage.AddMessage(LibManObjectMessageCategory.Singleton, msg);

					// Use `break` instead of `return` because `break` works even for Application.DoEvents(), since application may
					// have exited and thus LibManObject is already disposed.
					break;
				}
				catch
				// Ignore catch All warning here. Since the file exists (i.e. it's not file not existing exception) we
				// don't have any other option than continue to try loading the file again.
				{
					// Before the deadline, exceptions are swallowed and the loop retries.
					if (hasTimedOut)
					{
						throw;
					}
				}

				// This is required so that the message sent from the installation thread can be seen,
				// thus releasing the file lock.
				// Otherwise, this method can end up waiting for the dialog box.
				Application.DoEvents();
			}
			while (true);
		}
		#endregion
		#region IDisplayNameParser Implementation (remoting-suitable)

		/// <summary>
		/// A null display name gives false with all outputs null. The parsed version is returned as
		/// a string (null if none), and any exception during parsing becomes false.
		/// </summary>
		public bool ParseDisplayName(string stDisplayName, out string stTitle, out string stVersion, out string stCompany)
		{
			stTitle = null;
			stVersion = null;
			stCompany = null;
			if (stDisplayName == null)
			{
				return false;
			}
			try
			{
				bool ok = Common.ParseDisplayName(stDisplayName, out stTitle, out AbstractVersion version, out stCompany);
				stVersion = (version != null) ? version.ToString() : null;
				return ok;
			}
			catch
			// Ignore catch All warning here. The component has caught all exception since it's a wrapper method. The IDisplayNameParser
			// has nothing to do with the exceptions. Just return false to indicate it's a failure.
			{
				return false;
			}
		}
		#endregion
		#region ILibraryLoader15 Implementation (Library utility)

		/// <summary>
		/// Defaults to a non-recursive listing without placeholder resolution.
		/// </summary>
		public string[] GetReferencedLibraries(int nProjectHandle, Guid applicationObjectGuid, string stTitle, string stCompany)
		{
			return GetReferencedLibraries(nProjectHandle, applicationObjectGuid, stTitle, stCompany, false, false);
		}

		public string[] GetReferencedLibraries(int nProjectHandle, Guid applicationObjectGuid, string stTitle, string stCompany, bool bRecursive, bool bDoResolution)
		{
			return ProjectStructureHelper.GetReferencedLibraries(nProjectHandle, applicationObjectGuid,
				stTitle, stCompany, bRecursive, bDoResolution);
		}

		/// <summary>
		/// Finds the library manager and creates one for the application if it is missing. If the
		/// old library exists, the user may be asked, its system-library flag is kept and it is
		/// unloaded. The new library is then loaded. Returns false only when the user answers No.
		/// </summary>
		public bool ReplaceLibrary(int nProjectHandle, Guid applicationObjectGuid, string stDisplayNameExisting, string stDisplayNameNew, bool bPromptUser)
		{
			Guid libmanGuid = (applicationObjectGuid == Guid.Empty)
				? ProjectStructureHelper.GetTopLevelLibMan(nProjectHandle)
				: ProjectStructureHelper.GetApplicationLibMan(nProjectHandle, applicationObjectGuid);

			if (libmanGuid == Guid.Empty)
			{
				// If we are adding a library to a new application, e.g.
				//    memcpy.library
				// we do not have a parent node for the LibMan object, i.e. we need
				// to create one and add it.
				libmanGuid = ProjectStructureHelper.CreateAndAddNewLibManObjectToApp(nProjectHandle, applicationObjectGuid);
			}

			ILibManItem libMan = ProjectStructureHelper.FindLibraryInLibMan(nProjectHandle, libmanGuid, stDisplayNameExisting, false);

			// If the old library is not found, the new one is loaded as a system library.
			bool bSystemLibrary = true;
			if (libMan != null)
			{
				// Ask user:
				if (bPromptUser)
				{
					string prompt = APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "PromptReplaceLibrary");
					// "n.a." stands in the prompt for the top-level library manager, which has no
					// application.
					string appDesignation = (applicationObjectGuid == Guid.Empty) ? "n.a." : APEnvironment.ObjectMgr.GetFullName(nProjectHandle, applicationObjectGuid);
					string message = string.Format(prompt, stDisplayNameExisting, stDisplayNameNew, appDesignation);

					if (APEnvironment.MessageService.Prompt(message, PromptChoice.YesNo, PromptResult.Yes,
						"PromptReplaceLibrary", stDisplayNameExisting, stDisplayNameNew, appDesignation) == PromptResult.No)
					{
						return false;
					}
				}
				bSystemLibrary = libMan.SystemLibrary;
				UnloadSystemLibrary(stDisplayNameExisting, nProjectHandle, applicationObjectGuid);
			}
			LoadLibrary(stDisplayNameNew, nProjectHandle, applicationObjectGuid, bSystemLibrary);
			return true;
		}

		/// <summary>
		/// This overload loads without linking all content.
		/// </summary>
		public string LoadPlaceholderLibrary(string stPlaceholderName, string stDefaultResolution, int nProjectHandle, Guid applicationObjectGuid, Guid resolverGuid, bool bSystemLibrary)
		{
			return LoadPlaceholderLibrary(stPlaceholderName, stDefaultResolution, nProjectHandle, applicationObjectGuid, resolverGuid, bSystemLibrary, false);
		}

		public string LoadPlaceholderLibrary(string stPlaceholderName, string stDefaultResolution, int nProjectHandle, Guid applicationObjectGuid, Guid resolverGuid, bool bSystemLibrary, bool bLinkAll)
		{
			return LoadPlaceholderLibraryInternal(stPlaceholderName, stDefaultResolution, nProjectHandle,
				applicationObjectGuid, resolverGuid, CreateELoadLibraryParameters(bSystemLibrary, bLinkAll));
		}

		internal string LoadPlaceholderLibraryInternal(string stPlaceholderName, string stDefaultResolution, int nProjectHandle,
			Guid applicationObjectGuid, Guid resolverGuid, ELoadLibraryParameters eLLParameters)
		{
			return BasicLoadingService.LoadPlaceholderLibraryInternal(stPlaceholderName, stDefaultResolution,
				nProjectHandle, applicationObjectGuid, resolverGuid, eLLParameters);
		}

		/// <summary>
		/// System variants fix bSystemLibrary to true. This overload also leaves bLinkAll false.
		/// </summary>
		public string LoadSystemPlaceholderLibrary(string stPlaceholderName, string stDefaultResolution, int nProjectHandle, Guid applicationObjectGuid, Guid resolverGuid)
		{
			return LoadPlaceholderLibrary(stPlaceholderName, stDefaultResolution, nProjectHandle, applicationObjectGuid, resolverGuid, true, false);
		}

		public string LoadSystemPlaceholderLibrary(string stPlaceholderName, string stDefaultResolution, int nProjectHandle, Guid applicationObjectGuid, Guid resolverGuid, bool bLinkAll)
		{
			return LoadPlaceholderLibrary(stPlaceholderName, stDefaultResolution, nProjectHandle, applicationObjectGuid, resolverGuid, true, bLinkAll);
		}

		/// <summary>
		/// Like UnloadSystemLibrary, but the item is found by placeholder name and resolver guid,
		/// and no placeholder redirection is cleared.
		/// </summary>
		public void UnloadSystemPlaceholderLibrary(string stPlaceholderName, int nProjectHandle, Guid applicationObjectGuid, Guid resolverGuid)
		{
			Guid libmanGuid = (applicationObjectGuid == Guid.Empty)
				? ProjectStructureHelper.GetTopLevelLibMan(nProjectHandle)
				: ProjectStructureHelper.GetApplicationLibMan(nProjectHandle, applicationObjectGuid);

			if (libmanGuid == Guid.Empty) return;

			ILibManItem libMan = Common.FindPlaceholderLibraryInLibMan(nProjectHandle, libmanGuid, stPlaceholderName, resolverGuid);

			if (libMan == null) return;

			IMetaObject meta = null;
			try
			{
				meta = APEnvironment.ObjectMgr.GetObjectToModify(nProjectHandle, libmanGuid);
				Debug.Assert(meta != null);
				ILibManObject libman = meta.Object as ILibManObject;
				Debug.Assert(libman != null);
				libman.Remove(libMan);
			}
			finally
			{
				if (meta != null)
				{
					APEnvironment.ObjectMgr.SetObject(meta, true, null);
				}
			}
		}
		#endregion
		#region ILibraryLoader2..15 Implementations

		/// <summary>
		/// Does nothing without a library manager. Otherwise it resolves unbound placeholders for
		/// all the manager's item ids, starting with an empty visited set, reloads open editors of
		/// that manager, closes unused library projects and updates the project language model from
		/// the manager object.
		/// </summary>
		public void ResolveAllLibraries(int nProjectHandle, Guid applicationObjectGuid)
		{
			Guid libmanGuid = (applicationObjectGuid == Guid.Empty)
				? ProjectStructureHelper.GetTopLevelLibMan(nProjectHandle)
				: ProjectStructureHelper.GetApplicationLibMan(nProjectHandle, applicationObjectGuid);

			if (libmanGuid != Guid.Empty)
			{
				IMetaObject libManAO = APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, libmanGuid);
				var libManItemIds = ((ILibManObject) libManAO.Object).GetAllLibraries(false).Select(lmi => lmi.Id).ToArray();
				APEnvironment.UnboundPlaceholderService.ResolveUnboundPlaceholdersRecursively(
					libManAO, libManItemIds, new HashSet<string>(), null);
				// Editor reload is skipped when there is no frame.
				if (APEnvironment.Engine.Frame != null)
				{
					IEditorView[] views = APEnvironment.Engine.Frame.GetEditorViews(nProjectHandle, libmanGuid);
					foreach (IEditorView view in views)
					{
						view.Editor.Reload();
					}
				}
				CloseUnusedLibraryProjects(nProjectHandle);
				// When updating LM object manager updates project but for OM Lib-Man entry is empty,
				// because it isn't initiated so far we are doing it manually.
				APEnvironment.ProjectLanguageModel.UpdateLanguageModel(libManAO, false);
			}
		}
		#endregion

		#region ILibraryLoader3 Implementation

		/// <summary>
		/// Creates a read-only primary project at &lt;temp&gt;/&lt;new guid&gt;/&lt;new
		/// guid&gt;.project if none is open. It then copies the library into &lt;temp&gt;/&lt;new
		/// guid&gt;/ and loads the copy under the id "&lt;TEMPORARY&gt;:" plus the copy's path.
		/// That id is returned for UnloadTemporaryLibrary.
		/// </summary>
		public string LoadTemporaryLibrary(IManagedLibrary library, string stPath, out IFileReference fr)
		{
			if (APEnvironment.Engine.Projects.PrimaryProject == null)
			{
				_stTemporaryPrimaryProjectPath = Path.Combine(
					Path.GetTempPath(),
					Guid.NewGuid().ToString(),
					Path.ChangeExtension(Guid.NewGuid().ToString(), ".project"));

				APEnvironment.Engine.Projects.CreateProject(
					Path.GetDirectoryName(_stTemporaryPrimaryProjectPath),
					Path.GetFileName(_stTemporaryPrimaryProjectPath),
					new[] { ProjectAttributes.Primary, ProjectAttributes.ProvidesLanguageModel, ProjectAttributes.ReadOnly });
			}

			Debug.Assert(APEnvironment.Engine.Projects.PrimaryProject != null);
			// Only the temporary primary project is reference-counted. A primary project opened
			// elsewhere is never counted or closed by these methods.
			if (APEnvironment.Engine.Projects.PrimaryProject.Path == _stTemporaryPrimaryProjectPath)
			{
				_nTemporaryPrimaryProjectRefCount++;
			}

			string stTempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			string stTempPath = Path.Combine(stTempDir, Path.GetFileName(stPath));

			// The copy is made only if the source file exists.
			if (AuthFile.Exists(stPath))
			{
				Directory.CreateDirectory(stTempDir);
				AuthFile.Copy(stPath, stTempPath, true);
			}

			const string TMP_PREFIX = "<TEMPORARY>:";
			string id = TMP_PREFIX + stTempPath;
			try
			{
				// A library that is not verified is accepted here. Any other exception propagates
				// to the caller.
				LoadLibrary(library, stTempPath, id, true);
			}
			catch (ManagedLibraryNotVerifiedException)
			{
				// Ignore if the library is not verified. Our temporary project was allowed to open it anyway.
			}

			// The file reference comes from the table entry for the temporary copy's path.
			fr = GetFileReference(stTempPath);

			return id;
		}

		/// <summary>
		/// The id must carry the prefix added by LoadTemporaryLibrary. The path after the prefix is
		/// unloaded and its temp directory deleted, and a missing directory is ignored.
		/// </summary>
		public void UnloadTemporaryLibrary(string stTemporaryLibraryId)
		{
			if (stTemporaryLibraryId == null)
			{
				throw new ArgumentNullException(nameof(stTemporaryLibraryId));
			}
			const string TMP_PREFIX = "<TEMPORARY>:";
			if (!stTemporaryLibraryId.StartsWith(TMP_PREFIX))
			{
				throw new ArgumentException("The specified library ID was not created by a call to LoadTemporaryLibrary().");
			}
			string stPath = stTemporaryLibraryId.Substring(TMP_PREFIX.Length);
			UnloadLibrary(stPath);
			try
			{
				AbstractFileBasedManagedLibraryRepository.DeleteDirectory(Path.GetDirectoryName(stPath));
			}
			catch (DirectoryNotFoundException)
			{
				// Ignore this error, since the expected scenario, the same library loaded multiple times, makes the directory not found error expected behavior.
			}

			if (APEnvironment.Engine.Projects.PrimaryProject != null
				&& APEnvironment.Engine.Projects.PrimaryProject.Path == _stTemporaryPrimaryProjectPath)
			{
				_nTemporaryPrimaryProjectRefCount--;

				// At zero or below, the temporary project is closed, its directory deleted and
				// both fields reset, so the next temporary load creates a fresh project.
				if (_nTemporaryPrimaryProjectRefCount <= 0)
				{
					APEnvironment.Engine.Projects.PrimaryProject.Close();
					AbstractFileBasedManagedLibraryRepository.DeleteDirectory(
						Path.GetDirectoryName(_stTemporaryPrimaryProjectPath));
					_stTemporaryPrimaryProjectPath = null;
					_nTemporaryPrimaryProjectRefCount = 0;
				}
			}
		}
		#endregion

		#region ILibraryLoader7 Implementation
		public event EventHandler<LibrarySetChangedEventArgs> LibrarySetChanged;

		/// <summary>
		/// The unavailable-library collector is reset before subscribers are notified.
		/// </summary>
		public virtual void OnLibrarySetChanged(LibrarySetChangedEventArgs e)
		{
			_unavailableLibsCollector.Reset();
			LibrarySetChanged?.Invoke(this, e);
		}
		#endregion
		#region ILibraryLoader8 Implementation

		/// <summary>
		/// Returns null for an unknown handle or on any exception. The newer "__languagemodel2"
		/// entry is used when it exists, otherwise "__languagemodel"; the extension is stripped
		/// before lookup.
		/// </summary>
		public Stream GetLanguageModelStreamOfCompiledLibrary(int projectHandle)
		{
			IProject project = APEnvironment.Engine.Projects.GetProjectByHandle(projectHandle);
			if (project == null)
			{
				return null;
			}

			try
			{
				string fileName = "__languagemodel.auxiliary";
				if (CompiledLibrarySupportsLateLoadingOfParseTree(project.Handle))
				{
					fileName = "__languagemodel2.auxiliary";
				}
				return LanguageModelProvider.GetLmmStream(projectHandle, project.Id,
					Path.GetFileNameWithoutExtension(fileName)
				);
			}
			catch
			// Again, according to other implementations above, if something goes wrong just return null.
			{
				return null;
			}
		}

		/// <summary>
		/// The entry name is the object guid followed by ".ilm", read from the project identified
		/// by the handle and its Id. Any failure gives null.
		/// </summary>
		public Stream GetParseTreeStreamOfCompiledLibraryPOU(int projectHandle, Guid objectGuid)
		{
			IProject project = APEnvironment.Engine.Projects.GetProjectByHandle(projectHandle);
			if (project == null)
			{
				return null;
			}

			try
			{
				return LanguageModelProvider.GetLmmStream(projectHandle, project.Id,
					string.Format("{0}.ilm", objectGuid));
			}
			catch
			// Again, according to other implementations above, if something goes wrong just return null.
			{
				return null;
			}
		}

		/// <summary>
		/// Late loading is supported exactly when the "__languagemodel2" auxiliary entry exists in
		/// the project.
		/// </summary>
		public bool CompiledLibrarySupportsLateLoadingOfParseTree(int projectHandle)
		{
			return APEnvironment.ObjectMgr.ExistsAuxiliaryFileEntry(projectHandle, Path.GetFileNameWithoutExtension(
				"__languagemodel2.auxiliary"));
		}
		#endregion

		#region ILibraryLoader10 Implementation
		/// <summary>
		/// Each call returns a new, independent context.
		/// </summary>
		public ILibraryResolutionContext CreateResolutionContext()
		{
			return new LibraryResolutionContext();
		}

		/// <summary>
		/// Same as the full overload, discarding the result with the preserved asterisk.
		/// </summary>
		public string ResolvePlaceholderLibrary(int projectHandle, Guid appObjectGuid, string placeholderName, string defaultResolution, bool considerRedirection, Guid resolverGuid, out string resolutionInfo, out bool hasBeenRedirected)
			=> ResolvePlaceholderLibrary(projectHandle, appObjectGuid, placeholderName, defaultResolution, considerRedirection, resolverGuid, out resolutionInfo, out hasBeenRedirected, out _);

		/// <summary>
		/// A new resolution service is built per call. Its info, redirection flag and
		/// asterisk-preserving result are read after ResolvePlaceholderLibrary, so they describe
		/// this resolution.
		/// </summary>
		public string ResolvePlaceholderLibrary(int projectHandle, Guid appObjectGuid, string placeholderName, string defaultResolution, bool considerRedirection, Guid resolverGuid, out string resolutionInfo, out bool hasBeenRedirected, out string resultWithPreservedAsterisk)
		{
			var resolver = new PlaceholderResolutionService(projectHandle,
				appObjectGuid, placeholderName, defaultResolution, considerRedirection, resolverGuid);
			string resolution = resolver.ResolvePlaceholderLibrary();
			resolutionInfo = resolver.ResolutionInfo;
			hasBeenRedirected = resolver.HasBeenRedirected;
			resultWithPreservedAsterisk = resolver.ResolutionWithPreservedAsterisk;

			return resolution;
		}

		public bool IsDevicePlaceholder(int projectHandle, Guid appObjectGuid, string placeholderName, Guid resolverGuid)
		{
			return ProjectStructureHelper.IsDevicePlaceholder(projectHandle, appObjectGuid, placeholderName, resolverGuid);
		}

		/// <summary>
		/// Guid of the placeholder resolver type used by default.
		/// </summary>
		public Guid DefaultPlaceholderResolverTypeGuid => PlaceholderResolution.TypeGuid;

		/// <summary>
		///	Dictionary that holds dependencies of loaded libraries.
		/// Caution: This field should only be accessed via LibraryDependencies in order to ensure that normalised file paths are used.
		/// </summary>
		public LibraryDependencies LibraryDependencies { get; }

		/// <summary>
		/// Dictionary that holds all loaded library projects.
		/// Caution: This field should only be accessed via LibrariesPerApplicationTable in order to ensure that normalised file paths are used.
		/// </summary>
		public LibrariesPerApplicationTable LibrariesPerApplicationTable { get; }
		#endregion

		#region ILibraryLoader11 Implementation
		public LanguageModelProvider LanguageModelProvider => _languageModelProvider;
		#endregion

		#region ILibraryLoader13 Implementation

		/// <summary>
		/// The cast selects the interface overload that takes a project handle, object guid, item
		/// and filter.
		/// </summary>
		public void ResolveUnboundPlaceholdersRecursively(int projectHandle, Guid objectGuid, ILibManItem lmi, IList<string> filter)
		{
			((IUnboundPlaceholderService)APEnvironment.UnboundPlaceholderService).ResolveUnboundPlaceholdersRecursively(
				projectHandle, objectGuid, lmi, filter);
		}

		/// <summary>
		/// Forwards the proposal and returns the unbound placeholder service's result unchanged.
		/// </summary>
		public bool ProposeUnboundPlaceholderResolution(int projectHandle, Guid appObjectGuid, string placeholderName, string proposedResolution)
		{
			return APEnvironment.UnboundPlaceholderService
				.ProposeUnboundPlaceholderResolution(projectHandle, appObjectGuid, placeholderName, proposedResolution);
		}
		#endregion
	}
	#endregion
}
