/*
 * Holds the state of the new-installation page. The platform, setup and version lists are
 * selection lists that share one UI dispatcher. CompleteVersions rebuilds the version list from
 * _setupArtifacts for the selected setup. StartTask publishes a task together with a progress
 * object that mirrors the task's description, and AddState shows a failed task the same way.
 * Success logs a failed condition and passes its value through.
 */
using System.ComponentModel;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed partial class NewInstallationViewModel
{
    /// <summary>
    /// Static, so every instance and the collections below share one ApplicationDispatcher.
    /// </summary>
    private static readonly IDispatcher UiDispatcher = new ApplicationDispatcher();
    private readonly SelectionCollection<Architecture> _platforms = new(UiDispatcher);
    private readonly SelectionCollection<IProductKey> _setups = new(UiDispatcher);
    private readonly SelectionCollection<IProductId> _versions = new(UiDispatcher);
    private readonly ViewModelCollection<Installation> _installations = new(UiDispatcher);
    private readonly Installation _sharedInstallation;
    private readonly ISetupRepositoryProvider _setupRepository;
    private readonly IPackageRepositoryProvider _addOnRepository;
    private readonly ISettingsProvider _settingsProvider;
    private readonly IInstallationTarget _installationTarget;
    private readonly INavigator _navigator;
    private readonly IMessenger _messenger;
    private readonly IDispatcher _currentDispatcherWrapper;
    private readonly IDialogService _dialogService;
    private readonly Dictionary<IProductId, IReadOnlyList<int>> _addOnsInInstallationOrder = new();
    /// <summary>
    /// Starts empty, so CompleteVersions yields no versions until artifacts are set.
    /// </summary>
    private IReadOnlyList<SetupArtifact> _setupArtifacts = [];
    /// <summary>
    /// Null until StartTask first runs, despite the non-null type.
    /// </summary>
    private ObservableTask _currentTask = null!;
    private TaskProgress _currentTaskProgress = new();
    private string _installationName;
    private string _addOnConfigurationFile = null!;
    /// <summary>The page this one was opened from.</summary>
    private string _previousView;
    private bool _areAddOnsLoading;

    /// <summary>True while the add-ons of the setup versions are read.</summary>
    public bool AreAddOnsLoading => _areAddOnsLoading;

    private IEnumerable<Installation> _installedProducts => _installations;

    /// <summary>
    /// Raises the change notification for AreAddOnsLoading; the argument is ignored.
    /// </summary>
    private void onAreAddOnsLoadingChanged(object? _) => OnPropertyChanged(nameof(AreAddOnsLoading));

    /// <summary>
    /// Returns the number of entries in setups.
    /// </summary>
    private static int BitCount(SelectionCollection<IProductKey> setups) => setups.Count;

    /// <summary>Lists the versions of the selected setup, newest last, and selects the newest.</summary>
    private void CompleteVersions()
    {
        _versions.Clear();
        // Add keys by VersionString, so two artifacts with the same version string are listed
        // once; with no setup selected, only artifacts whose KeyString is null would match.
        _versions.Add(_setupArtifacts.Where(s => s.ProductId.KeyString == _setups.Selected?.KeyString).Select(s => (IProductId)s.PatchId), x => x.VersionString);
        // On an empty list, LastOrDefault gives the default value, which is assigned as the
        // selection.
        _versions.Selected = _versions.Keys.LastOrDefault()!;
    }

    /// <summary>Shows <paramref name="task"/> as the task started from here.</summary>
    private void StartTask(ObservableTask task)
    {
        _currentTask = task;
        // A new progress object is made on each call; the handler copies the description on every
        // property change of the task, whichever property changed.
        _currentTaskProgress = new TaskProgress { State = task.Description };
        task.PropertyChanged += (_, e) => _currentTaskProgress.State = task.Description;
        // Both notifications are raised so the view rebinds to the new task and its progress.
        OnPropertyChanged(nameof(CurrentTask));
        OnPropertyChanged(nameof(CurrentTaskProgress));
    }

    /// <summary>Shows a finished (failed) task as the task started from here.</summary>
    private void AddState(ObservableTask task) => StartTask(task);

    /// <summary>True when <paramref name="assert"/> holds; otherwise logs <paramref name="message"/>.</summary>
    private bool Success(bool assert, string message)
    {
        // Logs only on failure, at warning level; the value is returned unchanged so callers can
        // use the call inside a condition.
        if (!assert)
            _logger.LogWarning(message);
        return assert;
    }
}
