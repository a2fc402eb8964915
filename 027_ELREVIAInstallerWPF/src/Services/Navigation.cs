/*
 * Holds the string keys for windows, pages and dialogs, the sub-keys for the three browsing
 * perspectives, and a shared close-dialog command.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using ELREVIA.Installer.WPF.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace ELREVIA.Installer.WPF.Services;

[ExcludeFromCodeCoverage]
public static class Navigation
{
   internal static class Perspectives
   {
      /// <summary>
      /// For browsing installed installations
      /// </summary>
      public const string Installed = "installed";
      /// <summary>
      /// For browsing available installation packages
      /// </summary>
      public const string Browse = "browse";
      /// <summary>
      /// For browsing installation updates
      /// </summary>
      public const string Updates = "updates";
   }

   /// <summary>
   /// These are const, so their values are compiled into every caller; a changed value takes effect
   /// only in code rebuilt against it.
   /// </summary>
   public const string MainWindow = "win-main";
   public const string Installations = "installations";
   public const string InstallationDetail = "installation-detail";
   public const string Settings = "settings";
   public const string NewInstallation = "new-installation";
   public const string ChoiceDialog = "choice-dialog";
   public const string ConfirmationDialog = "confirmation-dialog";
   public const string InstallationWizardMain = "installation-wizard-main";
   public const string InstallationProgress = "installation-progress";
   public const string InstallationWizardCompleted = "installation-wizard-succeded";
   public const string InstallationWizardMetaData = "installation-wizard-metadata";
   public const string InstallationWizardProfileSelection = "installation-wizard-profile-selection";
   public const string About = "about";
   public const string SelectInstallation = "select-installation";
   public const string RunInstallerPlan = "run-installer-plan";
   public const string MessageBox = "message-box";

   /// <summary>
   /// The handler ignores its bool? argument and does nothing, and with no predicate CanExecute is
   /// always true; a single instance is shared.
   /// </summary>
   public static ICommand CloseDialogCommand { get; } = new RelayCommand<bool?>(result => { });
}
