/*
 * Creates a fixed installation from exactly one identifying option, chosen among product id,
 * version, channel, channel file, plugin list and plugin file. It also resolves a destination, a
 * name, a plugin set and start arguments, and hands them to the installation factory. The
 * constructor declares the options, attaches two validators and then registers the options. At
 * invocation, the options are bound into FixedInstallationArgs and drive the handler in order: id,
 * location, name, plugins, add-on info, factory creation, and finally Create with the start
 * arguments. A missing location ends the run with Failed before anything is created. Exceptions
 * are left to the exception handler that Program configures.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Reflection;

using ELREVIA.Installer;
using ELREVIA.Installer.Models;

using ValreFen.CLI;
using ValreFen.CLI.Binding;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class CreateFixedInstallationCommand : Command
    {
        /// <summary>
        /// This is the binding target for the handler. Each property is filled from the option
        /// whose name matches it, for example ProductId from --productId, ChannelFile from
        /// --channelFile and DestinationFolder from --destinationFolder. Renaming a property or an
        /// option constant breaks that match silently and leaves the property null.
        /// </summary>
        public sealed class FixedInstallationArgs
        {
            public string? ProductId { get; set; }
            public string? Version { get; set; }
            public string? Channel { get; set; }
            public FileInfo? ChannelFile { get; set; }
            public string? Plugins { get; set; }
            public FileInfo? PluginFile { get; set; }
            public DirectoryInfo? DestinationFolder  { get; set; }
            public string? InstallationName  { get; set; }
            public string? StartArgs { get; set; }
            /// <summary>
            /// Bit is null when --bit is omitted. The second validator rejects any value other than
            /// 32 or 64.
            /// </summary>
            public int? Bit { get; set; }
            /// <summary>
            /// Interactive is consulted only when no product id, version or bit is given. It
            /// decides between a console prompt and the system capabilities.
            /// </summary>
            public bool Interactive { get; set; }
        };

        public CreateFixedInstallationCommand(IServiceProvider services)
            : base(Constants.CreateFixedInstallationSwitch, Resources.OperationMessage_CreateFixedInstallation)
        {
            var productIdOption = new Option<string?>(Constants.ProductIdOption, () => null,
                Resources.SharedCommandLine_Description_OptionProductId);

            var versionOption = new Option<string?>(Constants.SetupVersionOption, () => null,
                Resources.CreateFixed_Description_OptionVersion);

            var channelOption = new Option<string?>(Constants.ChannelOption, () => null,
                Resources.CreateFixed_Description_OptionChannel);

            var channelFileOption = new Option<FileInfo?>(Constants.ChannelFileOption, () => null,
                Resources.CreateFixed_Description_OptionChannelFile);

            var pluginsOption = new Option<string?>(Constants.PluginsOption, () => null,
                Resources.CreateFixed_Description_OptionPlugins);

            var pluginFileOption = new Option<FileInfo?>(Constants.PluginFileOption, () => null,
                Resources.CreateFixed_Description_OptionPluginFile);

            var destinationFolderOption = new Option<DirectoryInfo?>(Constants.DestinationFolderOption,
                () => null, Resources.SharedCommandLine_Description_OptionDestination);

            var installationNameOption = new Option<string?>(Constants.InstallationNameOption, () => null,
                Resources.SharedCommandLine_Description_OptionInstallationName);

            // Unlike the other options, this one defaults to an empty string rather than null. The
            // handler turns the empty string back into null before calling Create.
            var startArgsOption = new Option<string>(Constants.StartArgsOption, () => string.Empty,
                Resources.SharedCommandLine_Description_OptionStartArgs);

            var bitOption = new Option<int?>(Constants.BitOption, () => null,
                Resources.CreateFixed_Description_OptionBitness);

            var interactiveOption = new Option<bool>(Constants.InteractiveOption, () => false,
                Resources.CreateFixed_Description_OptionInteractive);
            
            #region Command Validations
            // Counts the identifying options that parsed without error and carry a non-null value;
            // exactly one must remain. The plugin list and plugin file are part of this count. For
            // example, --channel x combined with --pluginFile p.txt gives a count of 2 and fails
            // with the redundant-arguments message, while giving none of the six gives the
            // not-enough-arguments message. Because of this rule, product id and version are never
            // both set in the handler.
            AddValidator((commandResult) =>
            {
                int count = 0;
                var result = commandResult.FindResultFor(productIdOption);
                if (result.ErrorMessage == null && result.GetValueOrDefault<object?>() != null)
                    count += 1;
                result = commandResult.FindResultFor(versionOption);
                if (result.ErrorMessage == null && result.GetValueOrDefault<object?>() != null)
                    count += 1;
                result = commandResult.FindResultFor(channelOption);
                if (result.ErrorMessage == null && result.GetValueOrDefault<object?>() != null)
                    count += 1;
                result = commandResult.FindResultFor(channelFileOption);
                if (result.ErrorMessage == null && result.GetValueOrDefault<object?>() != null)
                    count += 1;
                result = commandResult.FindResultFor(pluginsOption);
                if (result.ErrorMessage == null && result.GetValueOrDefault<object?>() != null)
                    count += 1;
                result = commandResult.FindResultFor(pluginFileOption);
                if (result.ErrorMessage == null && result.GetValueOrDefault<object?>() != null)
                    count += 1;

                if (count == 0)
                    { commandResult.ErrorMessage = Resources.CreateFixed_Error_NotEnoughArgs; return; }
                if (count > 1)
                    { commandResult.ErrorMessage = Resources.CreateFixed_Error_RedundantArgs; return; }

                return;
            });
            
            // A value that fails to parse as an int and a parsed value outside {32, 64} produce
            // the same message. For example, --bit 16 is rejected, while leaving --bit out passes
            // as null.
            AddValidator(v =>
            {
                var result = v.FindResultFor(bitOption);
                if (result.ErrorMessage != null)
                    { v.ErrorMessage = Resources.FixedCommandLine_errorbit; return; }

                var value = result.GetValueOrDefault<int?>();
                if (value is null or 32 or 64)
                    return;

                v.ErrorMessage = Resources.FixedCommandLine_errorbit;
            });
            #endregion
            
            AddOption(productIdOption);
            AddOption(versionOption);
            AddOption(channelOption);
            AddOption(channelFileOption);
            AddOption(pluginsOption);
            AddOption(pluginFileOption);
            AddOption(destinationFolderOption);
            AddOption(installationNameOption);
            AddOption(startArgsOption);
            AddOption(bitOption);
            AddOption(interactiveOption);

            // Runs only after both validators pass, so exactly one identifying option is set and
            // Bit is null, 32 or 64.
            Handler = CommandHandler.Create(async (FixedInstallationArgs args, IConsole console) =>
            {
                var factory = services.GetInstallationFactory();
                // The same system capabilities are reused three times: as the final platform
                // fallback, to read plugin info, and to resolve the id.
                var system = services.GetInstallerServicesProvider().GetService().GetSystemCapabilities();

                // A product id or version takes precedence. Otherwise the channel's platform comes
                // from --bit, then an interactive prompt, and finally the system's capabilities.
                var id = new Func<ProductId>(() =>
                {
                    if (args.ProductId != null || args.Version != null)
                    {
                        // A version string is wrapped in PatchId the same way a product id is.
                        // With the validator, exactly one of the two is non-null here.
                        return new PatchId(args.ProductId ?? args.Version!);
                    }
                    else
                    {
                        // The channel text comes from --channel or else from the whole content of
                        // the channel file. .Result blocks on the read because this lambda is
                        // synchronous.
                        var channel = new ChannelId(args.Channel ?? args.ChannelFile?.ReadAllText().Result);
                        if (args.Bit.HasValue)
                            return channel.On(args.Bit.Value);

                        if (args.Interactive)
                        {
                            // Offers two choices whose values are the platform numbers as text.
                            var prompt = new PromptSettings("Select target platform for installation.",
                                "Platform", 1)
                            {
                                Options =
                                {
                                    {1, "32", "Fixed installation with 32 bit target platform."},
                                    {2, "64", "Fixed installation with 64 bit target platform."}
                                }
                            }.Initialize();

                            var bits = console.PromptList(prompt);
                            // The selected value is parsed with int.Parse, so it has to be numeric
                            // text such as "32" or "64". Anything else throws here.
                            return channel.On(int.Parse(bits));
                        }

                        // ReSharper disable once SuspiciousTypeConversion.Global
                        return channel.On(system);
                    }
                })();

                // Location stays null unless a custom folder is given or one of the artifact paths
                // resolves.
                var location = default(InstallationLocation);
                if (args.DestinationFolder == null)
                {
                    var repositories = new []
                    {
                        SetupArtifactsPath.Settings,
                        SetupArtifactsPath.Programdata,
                        SetupArtifactsPath.Registry,
                        SetupArtifactsPath.Users,
                        SetupArtifactsPath.Applications
                    };

                    // Tries the five artifact paths in the order listed and keeps the first that
                    // resolves. If Settings fails but Programdata resolves, that folder is used
                    // and the remaining paths are skipped.
                    foreach (var flags in repositories)
                    {
                        if (InstallationPathResolver.TryResolve(flags, out var additional))
                        {
                            location = InstallationLocation.FromAdditionalFolder(additional);
                            break;
                        }
                    }
                }
                else
                {
                    location = InstallationLocation.FromCustomFolder(args.DestinationFolder);
                }

                // Returns Failed without creating anything when no location could be determined.
                if (location is null)
                {
                    console.Error.WriteLine("Not able to resolve an installation location.");
                    return ReturnValues.Failed;
                }

                // An empty name counts as missing. The name then falls back to the entry
                // assembly's name and finally to "default".
                var name = (string.IsNullOrEmpty(args.InstallationName) ? null : args.InstallationName)
                            ?? Assembly.GetEntryAssembly()?.GetName().Name
                            ?? "default";

                var pluginSet = new PluginSet();

                // The inline list wins over the plugin file. Each number parsed from it is added
                // to Installed. With neither option given, the set stays empty.
                if (!string.IsNullOrEmpty(args.Plugins))
                {
                    foreach (var ch in args.Plugins.ParseAsInts())
                        pluginSet.Installed.Add(ch);
                }
                else if (args.PluginFile != null)
                {
                    pluginSet = PluginSet.Parse(await args.PluginFile.ReadAllText());
                }

                // The plugin set is turned into add-on information for the current system before
                // the factory receives it.
                var addons = await pluginSet.ReadInfo(system);
                
                // The id built above is resolved against the system capabilities here. The options
                // callback fixes the priority to Internal and applies the computed name.
                var installation = await factory.CreateAsync(id.Resolve(system),
                    location, addons, options =>
                {
                    options.Priority = Priority.Internal;
                    options.Name = name;
                });

                var startArgs = string.IsNullOrEmpty(args.StartArgs) ? null : args.StartArgs;

                // Create's outcome is not inspected. The handler returns Success whenever no
                // exception leaves this call.
                installation.Create(startArgs);

                return ReturnValues.Success;
            });
        }
    }
}
