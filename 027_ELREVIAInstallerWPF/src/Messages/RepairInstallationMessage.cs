namespace ELREVIA.Installer.WPF.Messages;

/// <summary>Asks for the repair of the installation of the running task (ObservableTask.value); the card whose task it is repairs it.</summary>
public sealed record RepairInstallationMessage;
