namespace ELREVIA.Installer.WPF.Messages;

/// <summary>Asks for the repair of the installation of the running task (ObservableTask.value).</summary>
public sealed record RepairInstallationMessage;
