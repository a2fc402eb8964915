/*
 * Registers a command that resolves a product from the shared product-id options and prints the
 * patch ids suitable for it, one per line. It then exits with success or failure depending on
 * whether an installation can be created for that product. ProductIdBuilder both adds the options
 * to this command and later builds the id from the parse result, so the same builder instance has
 * to serve both steps. The builder's complete option only changes which patch-id listing method is
 * used; the creation check runs in both cases.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Runtime.InteropServices;

using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services.Repositories;

using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class CanCreateInstallationCommand : Command
    {
        public CanCreateInstallationCommand(IServiceProvider services)
            : base(Constants.CanCreateInstallationSwitch, Resources.OperationMessage_CanCreateInstallation)
        {
            // The builder is tied to this command's switch name. The options it adds below are the
            // ones its Build and CompleteOption read back at invocation time.
            var builder = new ProductIdBuilder(services, Constants.CanCreateInstallationSwitch);

            builder.AddStandardOptions(this);
            builder.AddComplianceOptions(this);

            Handler = CommandHandler.Create(async (ParseResult parse, IConsole console) =>
            {
                // The flag is read before the product lookup, which can take time behind a
                // progress indicator, and is used only after it.
                var complete = parse.HasOption(builder.CompleteOption);
                var productId = builder.Build(parse);
                var product = await console.AddProgressIndicator(
                    services.GetProductSearchProvider().GetService().GetProduct(productId));

                console.SuppressContinuousOutput();
                if (complete)
                {
                    var repo = services.GetSetupRepositoryProvider().GetReadOnlyService();

                    // Ids are joined with Environment.NewLine and written with no trailing
                    // newline. Two ids therefore print as "a" newline "b".
                    console.Out.Write(
                        string.Join(Environment.NewLine,
                            product.GetSuitablePatchIds(repo)));
                }
                else
                {
                    // This branch matches the one above except that it calls
                    // GetSuitablePatchIdsOrEmpty on a freshly obtained read-only repository.
                    console.Out.Write(
                        string.Join(Environment.NewLine,
                            product.GetSuitablePatchIdsOrEmpty(services.GetSetupRepositoryProvider().GetReadOnlyService())));
                }

                // The check runs after the patch ids are printed, so the listing appears even when
                // the command then reports failure.
                var canCreate = await product.CanCreateInstallation(services.GetInstallerServicesProvider().GetService());

                console.ResetTerminalForeground();

                // The process exit code carries the answer: Success when an installation can be
                // created, Failed otherwise.
                return canCreate ? ReturnValues.Success : ReturnValues.Failed;
            });
        }
    }
}
