/*
 * Provides the process entry point. It builds a generic host whose service provider feeds every
 * command, creates the root command with all subcommands, and parses and invokes the arguments.
 * Host setup adds an optional JSON settings file next to the executable and drops every service
 * registration related to ScriptEngine. It then registers wrapped setup and package repository
 * providers before adding the installer services. Exceptions during invocation print their message
 * and set exit code 1. Any other unhandled exception prints its message through the AppDomain
 * hook.
 */
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using ELREVIA.Installer;
using ELREVIA.Installer.Services;

namespace ELREVIA.ValreFen.CLI
{
    public static class Program
    {
        [ExcludeFromCodeCoverage]
        public static async Task<int> Main(params string[] args)
        {
            // Catches exceptions outside the command pipeline, such as those from host building,
            // and prints only the message.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                    Console.Error.WriteLine(ex.Message);
            };

            var host = CreateHostBuilder(args).Build();
            var root = CreateRootCommand(host);
            
            // Help, parse-error reporting and the exception handler are the only middleware. A
            // failure inside a handler is reduced to its message on stderr.
            var parser = new CommandLineBuilder(root)
                .UseHelp()
                .UseParseErrorReporting()
                .UseExceptionHandler((ex, context) =>
                {
                    Console.Error.WriteLine(ex.Message);
                    context.ExitCode = 1;
                })
                .Build();

            // The returned value is the process exit code: the handler's value, 1 from the
            // exception handler, or the parser's own code on parse errors.
            var result = await parser.InvokeAsync(args).ConfigureAwait(false);
            return result;
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration(builder =>
                {
                    // The file sits beside the entry assembly. When that location is unknown, the
                    // directory becomes empty and the bare file name resolves against the working
                    // directory. The file is optional, so a missing one is not an error.
                    var configFilePath = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location) ?? String.Empty,
                        "scsettings.internal.json");
                    builder.AddJsonFile(configFilePath, optional: true, reloadOnChange: true);
                })
                .ConfigureServices((_, services) =>
                {
                    // Iterates over a snapshot, because removing from the collection while
                    // enumerating it directly would throw.
                    foreach (var sd in services.ToArray())
                    {
                        // Matches by substring on the service type's full name or on the
                        // implementation type's short name. Registrations built from a factory or
                        // an instance have no implementation type and are judged by service type
                        // alone.
                        if (sd.ServiceType.ToString().Contains("ScriptEngine") ||
                            sd.ImplementationType?.Name.Contains("ScriptEngine") == true)
                        {
                            services.Remove(sd);
                        }
                    }

                    // Each provider is created and wrapped once, on first resolution, and then
                    // shared as a singleton.
                    services.AddSingleton<ISetupRepositoryProvider>(provider =>
                    {
                        var originalProvider = new ELREVIA.Installer.Services.Repositories.SetupRepositoryProvider();
                        return new SetupRepositoryProviderWrapper(originalProvider);
                    });

                    services.AddSingleton<IPackageRepositoryProvider>(provider =>
                    {
                        var originalProvider = new ELREVIA.Installer.Services.Repositories.PackageRepositoryProvider();
                        return new PackageRepositoryProviderWrapper(originalProvider);
                    });
                    services.AddInstallerServices();
                });

        internal static RootCommand CreateRootCommand(IHost host)
        {
            var rootCommand = new RootCommand();
            // The static provider is set before any command is constructed, including those built
            // without the host services.
            ServiceContainer.ServiceProvider = host.Services;

            // Commands built from host.Services take their dependencies from that provider; the
            // rest have parameterless constructors.
            rootCommand.AddCommand(new CanCreateInstallationCommand(host.Services));
            rootCommand.AddCommand(new CreateFixedInstallationCommand(host.Services));
            rootCommand.AddCommand(new DiscoverAddOnUpdatesCommand(host.Services));
            rootCommand.AddCommand(new DiscoverSetupUpdatesCommand(host.Services));
            rootCommand.AddCommand(new GetInstallationsCommand(host.Services));
            rootCommand.AddCommand(new CreateSuitableInstallationCommand());
            rootCommand.AddCommand(new DiscoverAddOnsCommand());
            rootCommand.AddCommand(new GetAddOnCommand());
            rootCommand.AddCommand(new GetAddOnsCommand());
            rootCommand.AddCommand(new GetInstallationCommand());
            rootCommand.AddCommand(new InstallAddOnCommand());
            rootCommand.AddCommand(new InstallAddOnFromFileCommand());
            rootCommand.AddCommand(new UninstallAddOnCommand());
            rootCommand.AddCommand(new RemoveAllInstallationsCommand());
            rootCommand.AddCommand(new RemoveInstallationCommand());
            rootCommand.AddCommand(new SearchInstallationCommand());
            rootCommand.AddCommand(new StartInstallationCommand());
            rootCommand.AddCommand(new UpdateCommand());
            rootCommand.AddCommand(new CreateInstallationFromFileCommand());
            rootCommand.AddCommand(new CreateInstallationCommand(host.Services));

            return rootCommand;
        }
    }
}
