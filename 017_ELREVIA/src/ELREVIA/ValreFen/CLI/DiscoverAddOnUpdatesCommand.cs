/*
 * Reports, for each add-on of an installation, which newer versions exist in the main repository
 * and in the private repository for one channel. The handler finds the installation from the
 * channel, channel file and location options. GetInfoAsync then builds one text line per
 * repository that has a newer version, and the text goes to WriteAllText together with the
 * optional output file. A validator built on BoolWithinCollection governs how the channel file and
 * channel options may be combined.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Text;
using System.Threading.Tasks;

using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;

using Deployment.Repository;

using ValreFen.CLI;
using ValreFen.CLI.Binding;
using ELREVIA.Installer.Services.Repositories;
using Deployment.Repository.Versioning;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class DiscoverAddOnUpdatesCommand : Command
    {
        public DiscoverAddOnUpdatesCommand(IServiceProvider services)
            : base(Constants.DiscoverAddOnUpdatesSwitch, Resources.OperationMessage_DiscoverAddOnUpdates)
        {
            var channelFileOption = new Option<FileInfo?>(Constants.ChannelFileOption, () => null,
                Resources.DiscoverAddOn_Description_OptionChannelFile);
            var channelOption = new Option<string?>(Constants.ChannelOption, () => null,
                Resources.DiscoverAddOn_Description_OptionChannel);

            // The default is null! despite the non-nullable option type; the handler receives the
            // value as a nullable DirectoryInfo.
            var locationOption = new Option<DirectoryInfo>(Constants.AdditionalFolderOption, () => null!,
                Resources.DiscoverAddOn_Description_OptionLocation);

            var outputFileOption = new Option<FileInfo?>(Constants.OutputFileOption, () => null,
                Resources.DiscoverAddOn_Description_OptionOutputFile);

            // Each of the two channel options is checked only when it parsed without error and has
            // a value. It is rejected when its flag, A for the channel file and B for the channel,
            // is set in the BoolWithinCollection result. The message names the offending option
            // and lists both, and the channel file is checked first.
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

            // Parameters bind to options by name, so outputfile matches --outputfile, channelFile
            // matches --channelFile and location matches --location.
            Handler = CommandHandler.Create(async (string? channel, FileInfo? channelFile, DirectoryInfo? location,
                FileInfo? outputfile, IConsole console) =>
            {
                var system = services.GetInstallerServicesProvider().GetService().GetSystemCapabilities();

                var installation = await this
                    .GetInstallation(console, channelFile, channel, location, system).ToTask();
                // Returns Failed and writes nothing when no installation could be found from the
                // given options.
                if (installation == null)
                    return ReturnValues.Failed;

                console.SuppressContinuousOutput();
                var info = await GetInfoAsync(installation, channel, system);
                await console.WriteAllText(outputfile, info.ToString());
                return ReturnValues.Success;
            });
        }

        /// <summary>
        /// Runs two repository queries per installed add-on, in add-on order, and appends up to two
        /// lines for each. It returns an empty builder when nothing newer exists anywhere.
        /// </summary>
        private async Task<StringBuilder> GetInfoAsync(Installation installation, string? channel, OperatingSystem system)
        {
            var channelProvider = new ChannelProvider(installation, Resources.SharedApp_UpdateChannel, Constants.ChannelOption);
            // An explicit channel wins. Otherwise the channel is read from the installation
            // through the channel provider.
            var channelName = string.IsNullOrEmpty(channel) ? await channelProvider.GetChannelAsync(system).ToTask().ConfigureAwait(false) : channel;
            var support = installation.GetAddOnSupport(system);
            var constraints = (SearchConstraints)support.Constraints;
            var privateRepo = support.Repositories.Private;
            var builder = new StringBuilder();
            foreach (var addOn in installation.AddOns)
            {
                // A candidate must match the channel variant and the add-on key id in both the key
                // and the version. It must also belong to this installation's numeric product, and
                // its version must be above zero and above the installed one. For example, with
                // 1.2.0 installed and 1.1.0, 1.3.0 and 2.0.0 in the repository, latest holds 1.3.0
                // and 2.0.0, and 2.0.0 is reported.
                var latest = await support.Repositories.Elrevia.Versions(new { }, constraints)
                    .Where(id => id.Variant?.Value == channelName
                                 && id.Key.Id == addOn.AddOnKey.Id
                                 && id.Version.Id == addOn.AddOnKey.Id
                                 && id.Version.Product?.Value == installation.NumericId
                                 && SemanticVersion.Zero < id.Version.Value
                                 && id.Version.Value > addOn.AddOnVersion.Value)
                    .Select(id => id.Version.Value)
                    .ToArray().ToTask().ConfigureAwait(false);
                // A line is written only when a match exists. Max picks the highest version
                // regardless of the order the repository returns them in.
                if (latest.Length > 0)
                    builder.AppendLine($"AddOn {addOn.AddOnKey.Value} from Repository: {latest.Max()} is available.");

                // This is the same filter run against the private repository. Its result is
                // reported separately as "Local", so one add-on can produce two lines.
                var localLatest = await privateRepo.Versions(new { }, constraints)
                    .Where(id => id.Variant?.Value == channelName
                                 && id.Key.Id == addOn.AddOnKey.Id
                                 && id.Version.Id == addOn.AddOnKey.Id
                                 && id.Version.Product?.Value == installation.NumericId
                                 && SemanticVersion.Zero < id.Version.Value
                                 && id.Version.Value > addOn.AddOnVersion.Value)
                    .Select(id => id.Version.Value).ToArray().ToTask().ConfigureAwait(false);

                if (localLatest.Length > 0)
                    builder.AppendLine(
                        $"AddOn {addOn.AddOnKey.Value} from Local: {localLatest.Max()} is available.");
            }

            return builder;
        }
    }
}
