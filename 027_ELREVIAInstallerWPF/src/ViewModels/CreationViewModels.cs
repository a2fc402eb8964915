using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>The add-on manager is to open for <paramref name="Installation"/> (<paramref name="withoutModal"/>: as a page, not a dialog).</summary>
public sealed record ManageAddOnsMessage(Installation? Installation, bool withoutModal);

/// <summary>Adds the connections of new installations to device profiles, over the installations of <paramref name="installationManager"/>.</summary>
public sealed class AddConnectionsViewModel(InstallationManagerFactory? installationManager) : ViewModelBase
{
    public InstallationManagerFactory? InstallationManager => installationManager;
}

/// <summary>The connection of a new installation is to be added to device profiles (<paramref name="Apply"/> false: only checked).</summary>
public sealed record AddConnectionsMessage(AddConnectionsViewModel ViewModel, CreateInstallationInitModel Model, Guid TaskGuid, bool Apply);

/// <summary>Target files are to be added to a new installation (<paramref name="Apply"/> false: only checked).</summary>
public sealed record AddTargetFilesMessage(IReadOnlyList<string> Targets, IInstallationProvider? Provider, bool Apply, Guid TaskGuid);
