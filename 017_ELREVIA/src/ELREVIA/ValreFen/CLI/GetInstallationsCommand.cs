/*
 * Lists every installation found in the factory's known directories as indented JSON, written to
 * an output file or to the console. The handler calls WriteInstallationsJson, which chains GetAll
 * and GetData. Both are lazy iterators, so the directory search and the mapping run while
 * JsonConvert serializes. The minimal flag leaves out add-on details; every other field is the
 * same in both shapes.
 */
using System.Collections.Generic;
#pragma warning disable S4136
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Deployment.Repository.Versioning;

using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;

using Newtonsoft.Json;

using ValreFen.CLI;
using ValreFen.CLI.Data;
using ValreFen.CLI.Extensions;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class GetInstallationsCommand : Command
    {
        /// <summary>
        /// The provider is kept because GetAll runs at invocation time, long after the constructor
        /// has returned.
        /// </summary>
        private readonly IServiceProvider _services;

        public GetInstallationsCommand(IServiceProvider services)
            : base(Constants.GetInstallationsSwitch, Resources.OperationMessage_GetInstallations)
        {
            _services = services;

            var minimalOption = new Option<bool>(Constants.MinimalOption, () => false,
                Resources.GetInstallations_Description_OptionMinimal);
            var outputFileOption = new Option<FileInfo?>(Constants.OutputFileOption, () => null,
                Resources.GetInstallations_Description_OptionOutputFile);

            AddOption(minimalOption);
            AddOption(outputFileOption);

            // The handler returns no code, so the exit code is the invocation default unless
            // Program's exception handler sets 1.
            Handler = CommandHandler.Create(async (bool minimal, FileInfo? outputfile, IConsole console) =>
            {
                console.SuppressContinuousOutput();
                await WriteInstallationsJson(minimal, outputfile, console);
            });
        }

        private Task WriteInstallationsJson(bool minimal, FileInfo? outputfile, IConsole console)
        {
            // Nothing is enumerated here; data is a deferred sequence consumed during
            // SerializeObject.
            var data = GetData(GetAll(), minimal);
            return console.WriteAllText(outputfile, JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        /// <summary>
        /// Fetches the factory on the first MoveNext and yields installations in the order
        /// FindInKnownDirectories returns them.
        /// </summary>
        private IEnumerable<Installation> GetAll()
        {
            var factory = _services.GetInstallationFactory();
            foreach (var installation in factory.FindInKnownDirectories())
                yield return installation;
        }

        /// <summary>
        /// Maps each installation to an InstallationData. Uninstaller stays null when the
        /// installation has none. Version is an anonymous object with five properties that
        /// serializes as a nested JSON object.
        /// </summary>
        private static IEnumerable<InstallationData> GetData(IEnumerable<Installation> installations, bool minimal)
        {
            foreach (var i in installations)
            {
                if (minimal)
                {
                    // The minimal shape never sets AddOns, which saves enumerating and converting
                    // each add-on.
                    yield return new InstallationData()
                    {
                        Location = i.Id.Location,
                        Error = i.Error,
                        IsCompatible = i.IsCompatible,
                        Product = new UniqueIdData()
                        {
                            Id = i.ProductId.ToString(),
                            Repo = i.RepositoryId.ToString(),
                            Type = i.ProductId.GetType().Name
                        },
                        Uninstaller = i.Uninstaller != null 
                            ? new(i.Uninstaller.FilePath, i.Uninstaller.FileName, i.Uninstaller.FileDescription, i.Uninstaller.FileType, i.Uninstaller.LegalCopyright, i.Uninstaller.ProductVersion, i.Uninstaller.ProductName)
                            : null,
                        Version = new
                        {
                            i.Version.Value,
                            i.Version.Product,
                            i.Version.Variant,
                            i.Version.DownloadDirectory,
                            i.Version.RemoteTarget
                        }
                    };
                }
                else
                {
                    yield return new InstallationData()
                    {
                        Location = i.Id.Location,
                        AddOns = i.AddOns.Select(a => new AddOnData()
                        {
                            Category = a.AddOnCategory,
                            Hash = a.AddOnHash.ToString(),
                            Id = a.AddOnKey.Value.ToString(),
                            IsOutdated = a.IsOutdated,
                            Name = a.AddOnName.Value,
                            Vendor = a.AddOnVendor.Value,
                            Version = a.AddOnVersion.Value.ToString()
                        }),
                        Error = i.Error,
                        IsCompatible = i.IsCompatible,
                        Product = new UniqueIdData()
                        {
                            Id = i.ProductId.ToString(),
                            Repo = i.RepositoryId.ToString(),
                            Type = i.ProductId.GetType().Name
                        },
                        Uninstaller = i.Uninstaller != null 
                            ? new(i.Uninstaller.FilePath, i.Uninstaller.FileName, i.Uninstaller.FileDescription, i.Uninstaller.FileType, i.Uninstaller.LegalCopyright, i.Uninstaller.ProductVersion, i.Uninstaller.ProductName)
                            : null,
                        Version = new
                        {
                            i.Version.Value,
                            i.Version.Product,
                            i.Version.Variant,
                            i.Version.DownloadDirectory,
                            i.Version.RemoteTarget
                        }
                    };
                }
            }
        }
    }
}
