/*
 * Carries out a create-installation action. If the requested name is already taken, the action's
 * own target is reused. Otherwise InstallationManagerFactory creates the installation, copies
 * projects and connection settings from a same-named installation the user kept, and registers an
 * undo that deletes it. Then the provider's post-creation step runs, and messages for connection
 * profiles and target files go out, carrying the task Guid and !Simulate.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services;

internal sealed class CreateInstallationActionRunner : InstallationActionRunnerBase<CreateInstallationAction>
{
   /// <summary>
   /// Asks for another name while the current one is taken, proposing the name plus " (2)", or "
   /// (3)" if it ends in "(2)": "Plant" gives "Plant (2)", and a taken "Plant (2)" gives "Plant (2)
   /// (3)". A blank answer stops the loop with the clash kept; a free name ends it with null. The
   /// final name only becomes the task's Name, and the clash, if any, is returned.
   /// </summary>
   private async Task<Installation?> TryGetInstallayionWithName(InstallationManagerFactory? imf, string? installationName, ObservableTask observable)
   {
      if (imf is null || installationName is null || installationName == "")
         return default;

      Installation? existingInstallation;
      while ((existingInstallation = imf.Installations.FirstOrDefault(i => i.Name == installationName)) != null)
      {
         var suffix = installationName.EndsWith("(2)") ? "(3)" : "(2)";
         var suffixedInstallationName = $"{installationName} {suffix}";
         var name = await _messenger.ShowInputDialogAsync(
             "InstallationWizard.AskInstallationNameTitle",
             "InstallationWizard.AskInstallationNameQuestion",
             Installation: existingInstallation,
             InitialValue: suffixedInstallationName);
         if (string.IsNullOrWhiteSpace(name))
            break;

         installationName = name;
      }

      observable.Name = $"{installationName}";
      return existingInstallation;
   }

   protected override string TaskName => "Installationen Erstellen";

   protected override async Task<bool> RunInternal(CreateInstallationAction cia, ObservableTask observable)
   {
      if (cia is null || cia.model is null)
      {
         return Fail(observable, "Invalid create installation action.");
      }
      var imf = App.Services.GetService<InstallationManagerFactory>();
      // Null when the settings are not of type Settings or hold no provider.
      IInstallationProvider GetProvider(Installation i) => (i.Settings as Settings)?.InstallationProvider;
      // Project installations use the system version the project asks for when it names one,
      // otherwise the one it was saved with; other installations use the chosen product id.
      IProductId targetProductId() => cia.model.CreateInstallationInitModel.IsProjectInstallation
            ? ((cia.model.CreateInstallationInitModel.SysVersionForProject != null) ? new PatchId(cia.model.CreateInstallationInitModel.SysVersionForProject)
               : new PatchId(cia.model.CreateInstallationInitModel.ProjectSysVersion!))
            : cia.model.CreateInstallationInitModel.ProductId!;
      Installation? targetInstallation;
      // A taken name requires the action to supply its own target, or the run fails; a missing
      // factory counts as not taken.
      if ((imf?.Installations.Any(i => i.Name == cia.model.CreateInstallationInitModel.InstallationName)) ?? false)
      {
         targetInstallation = cia.TargetInstallation;
         if (targetInstallation is null)
            return Fail(observable, $"Installation {cia.model.CreateInstallationInitModel.InstallationName} already exists.");
      }
      else
      {
         var productId = targetProductId();
         // Nothing is created when simulating or without a factory; the target then stays null, so
         // the undo, the provider step and the target-files message are all skipped.
         if (imf is not null && !cia.Simulate)
         {
            var allowEmptyAddressPort = cia.model.CreateInstallationInitModel.AddToProfiles.Any();
            var existingInstallation = await TryGetInstallayionWithName(imf, cia.model.CreateInstallationInitModel.InstallationName, observable);
            // The settings predicate holds when ComPort or Port is non-zero or Address is not a
            // parseable IP address. The gateway selector picks the kept same-named installation
            // or, with UseAsGateway, installations whose product id string equals the new one's.
            targetInstallation = (await imf.CreateInstallation(cia.model.CreateInstallationInitModel.InstallationName, productId, 
               settings: settings => settings.ComPort != 0 || !IPAddress.TryParse(settings.Address, out var _) || settings.Port != 0, 
               allowEmptyAddressPort: allowEmptyAddressPort,
               useAsGatewaySelector: i => (existingInstallation is not null && i.Name == existingInstallation.Name) || (cia.model.CreateInstallationInitModel.UseAsGateway && i.ProductId.ToString() == productId.ToString()), 
               customizeFilesCode: (ii) =>
               {
                  if (!cia.Simulate && ii.Settings is Settings settings)
                     settings.InstallationProvider = cia.InstallationProvider;
               }, cancellationToken: observable.TokenSource.Token, addOns: cia.model.CreateInstallationInitModel.AddOns));

            // Projects are copied concurrently, each inside RaisePropertyChangedAsync on the kept
            // installation for ListProjects; COM port, port and address follow only when both
            // settings are of type Settings.
            if (existingInstallation != null)
            {
               await Task.WhenAll(existingInstallation.ListProjects().Select(async p =>
               {
                  await existingInstallation.RaisePropertyChangedAsync(nameof(Installation.ListProjects), () => targetInstallation.CopyProject(p.ProjectPath, p.TargetToolset.Directory, false));
               }));

               if (existingInstallation.Settings is Settings settings)
               {
                  if (targetInstallation.Settings is Settings s)
                  {
                     s.ComPort = settings.ComPort;
                     s.Port = settings.Port;
                     s.Address = settings.Address;
                  }
               }
            }

            using var messageScope = ObservableTask.CreateScope(observable.Guid);
            _messenger.Send(new ViewModels.ManageAddOnsMessage(targetInstallation, withoutModal: true));
            // The undo deletes the created installation, ignoring the result, and refreshes the
            // installations page unless the task is silent.
            await observable.AddUndo(async () =>
               {
                  using var messageScope = ObservableTask.CreateScope(observable.Guid);
                  _ = imf is not null ? await imf.RemoveInstallation(targetInstallation) : false;
                  if (observable.Silent == false)
                     _messenger.Send(new Messages.RefreshUiMessage(Messages.UiPage.Installations));
               }, UndoWording: new ResourceString(nameof(TaskName), "UndoCreateInstallationWording", DefaultValue: "delete the Installation:"), UndoReference: $"{targetInstallation.Name}");
         }
         else
            targetInstallation = default;

         if (imf is not null && cia.Simulate == false)
         {
            // The provider's post-creation result is discarded and cannot fail the run.
            if (targetInstallation?.Settings is Settings settings && settings.InstallationProvider is not null)
               _ = await settings.InstallationProvider.AfterInstallationCreatedAsync(targetInstallation, observable.TokenSource.Token);
         }
      }

      // Sent even when simulating or when the name was already taken.
      if (cia.model.CreateInstallationInitModel.AddToProfiles.Any())
         _messenger.Send(new AddConnectionsMessage(new AddConnectionsViewModel(imf), cia.model.CreateInstallationInitModel, observable.Guid, !cia.Simulate));
      if (targetInstallation is not null && cia.model.CreateInstallationInitModel.WithTarget == true)
      {
         var provider = GetProvider(targetInstallation);
         _messenger.Send(new AddTargetFilesMessage(cia.model.CreateInstallationInitModel.Targets, provider, !cia.Simulate, observable.Guid));
      }
      return true;
   }
}
