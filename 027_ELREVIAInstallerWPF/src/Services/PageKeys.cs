namespace ELREVIA.Installer.WPF.Services;

/// <summary>The keys of the pages the navigator configures itself (the installation wizard's pages).</summary>
public static class PageKeys
{
    public const string Default = Navigation.MainWindow;
    public const string ElreviaInstallationProgressMetadata = Navigation.InstallationWizardMetaData;
    public const string ElreviaInstallationProgressConfirmation = "installation-wizard-confirmation";
    public const string ElreviaInstallationProgressProgress = Navigation.InstallationProgress;
    public const string ElreviaInstallationProgressSummary = Navigation.InstallationWizardCompleted;
}
