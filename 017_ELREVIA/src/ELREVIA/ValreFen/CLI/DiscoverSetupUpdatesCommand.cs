/*
 * Reports whether the main or private repository hold more setup versions for an installation's
 * product and channel than the installation's generation count. The options and the validator for
 * combining channel file and channel are the same as in DiscoverAddOnUpdatesCommand. The handler
 * resolves the installation and the channel, queries both repositories, and writes any resulting
 * lines to the output file or the console. A missing installation yields Failed with no output.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Text;
using System.Threading.Tasks;

using ELREVIA.Installer;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Repositories;

using ValreFen.CLI;
using ValreFen.CLI.Binding;
using ELREVIA.Installer.Models;
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class DiscoverSetupUpdatesCommand : Command
    {
        public DiscoverSetupUpdatesCommand(IServiceProvider services)
            : base(Constants.DiscoverSetupUpdatesSwitch, Resources.OperationMessage_DiscoverSetupUpdates)
        {
            var locationOption = new Option<DirectoryInfo>(Constants.AdditionalFolderOption, () => null!,
                Resources.SharedCommandLine_Description_OptionLocation);
            var channelFileOption = new Option<FileInfo?>(Constants.ChannelFileOption, () => null,
                Resources.SharedCommandLine_Description_OptionChannelFile);
            var channelOption = new Option<string?>(Constants.ChannelOption, () => null,
                Resources.SharedCommandLine_Description_OptionChannel);
            var outputFileOption = new Option<FileInfo?>(Constants.OutputFileOption, () => null,
                Resources.DiscoverSetup_Description_OptionOutputFile);

            // This rule matches DiscoverAddOnUpdatesCommand. Each channel option that has a
            // cleanly parsed value is rejected when its flag in the BoolWithinCollection result is
            // set.
            AddValidator((commandResult) =>
            {
                var filter = commandResult.BoolWithinCollection(channelFileOption, channelOption);

                var result = commandResult.FindResultFor(channelFileOption);
                if (result.ErrorMessage == null && result.GetValueOrDefault<object?>() != null && filter.HasFlag(Flags.A))
                    { commandResult.ErrorMessage = string.Format(Resources.CommandLine_Error_OneOfSeveral, Constants.ChannelFileOption,
                        string.Join(", ", Constants.ChannelFileOption, Constants.ChannelOption)); return; }

                result = commandResult.FindResultFor(channelOption);
                if (result.ErrorMessage == null && result.GetValueOrDefault<object?>() != null && filter.HasFlag(Flags.B))
                    { commandResult.ErrorMessage = string.Format(Resources.CommandLine_Error_OneOfSeveral, Constants.ChannelOption,
                        string.Join(", ", Constants.ChannelFileOption, Constants.ChannelOption)); return; }

                return;
            });

            AddOption(channelFileOption);
            AddOption(channelOption);
            AddOption(locationOption);
            AddOption(outputFileOption);

            Handler = CommandHandler.Create(async (string? channel, FileInfo? channelFile, DirectoryInfo? location,
                FileInfo? outputfile, IConsole console) =>
            {
                var system = services.GetInstallerServicesProvider().GetService().GetSystemCapabilities();

                var installation = await this
                    .GetInstallation(console, channelFile, channel, location, system).ToTask();
                if (installation == null)
                    return ReturnValues.Failed;

                var channelProvider = new ChannelProvider(installation, Resources.SharedApp_UpdateChannel, Constants.ChannelOption);
                // An explicit --channel wins. Otherwise the channel is read from the installation.
                var channelName = string.IsNullOrEmpty(channel) ? await channelProvider.GetChannelAsync(system).ToTask().ConfigureAwait(false) : channel;
                var support = installation.GetAddOnSupport(system);

                var constraints = (SearchConstraints)support.Constraints;
                // The query passes an anonymous object with Hotfix = 0 and the support
                // constraints. It keeps versions whose key equals the product id, whose variant
                // equals the channel and whose version id equals the installation's numeric id.
                var latest = await support.Repositories.Elrevia.Versions(new {Hotfix = 0}, constraints)
                    .Where(id => id.Key.Value == support.Installation.ProductId
                                 && id.Variant?.Value == channelName
                                 && id.Version.Id == support.Installation.NumericId)
                    .Select(id => id.Version)
                    .ToArray().ToTask().ConfigureAwait(false);
                var localLatest = await support.Repositories.Private.Versions(new {Hotfix = 0}, constraints)
                    .Where(id => id.Key.Value == support.Installation.ProductId
                                 && id.Variant?.Value == channelName
                                 && id.Version.Id == support.Installation.NumericId)
                    .Select(id => id.Version)
                    .ToArray().ToTask().ConfigureAwait(false);

                var builder = new StringBuilder();
                // Counts are compared, not versions: the report fires when the repository lists
                // more entries than GenerationCount. The entry printed is the last element in the
                // order the repository returned it. For example, with a GenerationCount of 2 and
                // three entries, latest[2] is printed.
                if (latest.Length > support.Installation.GenerationCount)
                    builder.AppendLine($"New Generation from Package-Repository version: {latest[latest.Length - 1]} is available.");

                // The private repository is checked the same way. An installation can therefore
                // get both a package-repository line and a local line.
                if (support.Installation.GenerationCount < localLatest.Length)
                    builder.AppendLine(
                        $"New Setup from Local version: {localLatest[localLatest.Length - 1]} is available.");

                // An empty builder is still written, so no updates yields empty output with
                // Success.
                console.SuppressContinuousOutput();
                await console.WriteAllText(outputfile, builder.ToString());
                return ReturnValues.Success;
            });
        }
    }
}
