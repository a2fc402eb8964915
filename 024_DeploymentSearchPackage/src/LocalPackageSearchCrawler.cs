using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.APPlugInAnalyzer;
using Deployment.Common;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.Internal;
using Deployment.Search.Package.SearchCriteria;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Deployment.Search.Package
{
	public class LocalPackageSearchCrawler : LocalSearchCrawlerBase<IPackageRepository, IPackageRepositoryCollection, PackageKey, SemanticVersion, PackageSearchCriteria, PackageSearchPayload, PackageSearchDbContext, PackageSearchDbContextProvider>
	{
		public LocalPackageSearchCrawler
			(
				IPackageRepositoryCollection repositoryCollection,
				IOptions<LocalSearchCrawlerOptions> options,
				PackageSearchDbContextProvider dbContextProvider,
				IEnvironment environment,
				IUpdateScheduler updateScheduler = null
			)
				: base(repositoryCollection, options, dbContextProvider, environment, updateScheduler, "package")
		{

		}

		protected override IArtifactHandler<PackageKey, SemanticVersion> ArtifactHandler => PackageHandler.Bare;

		protected override async Task<PackageSearchPayload> GetPayloadAsync(IPackageRepository repository, PackageKey key, SemanticVersion version, string etag, CancellationToken cancellationToken)
		{
			// A null download means no content for this key and version, and no payload is
			// produced.
			using (var download = await repository.GetContentAsync(key, version, etag, null, cancellationToken))
			{
				if (download == null)
				{
					return null;
				}

				var packageHandler = repository.PackageHandler;

				var manifest = packageHandler.GetPackageManifest(download);

				return new PackageSearchPayload
				{
					ETag = download.ETag,
					PackageManifest = manifest,
					PlugInBundle = ExtractPackageAndAnalyzePlugIns(repository, download, manifest),
					Tags = packageHandler.GetTags(download)
				};

			}
		}

		private static PlugInBundle ExtractPackageAndAnalyzePlugIns(IPackageRepository repository, RepositoryContentDownload download, Repository.Package.Metadata.PackageManifest manifest)
		{
			IFileSystem fileSystem = repository.Environment.FileSystem;
			ILogger logger = repository.Environment.Logger;

			// Extract files to temporary directory ...
			string tempDirectory = fileSystem.Path.Combine(fileSystem.Path.GetTempPath(), "LocalPackageSearchService", Guid.NewGuid().ToString());

			PlugInAnalyzer analyzer = new PlugInAnalyzer(new PlugInAnalyzerEnvironment(fileSystem), logger);

			var packageDescription = $"{manifest.Key.Id} ({manifest.Name.Neutral}), {manifest.Version}";

			try
			{	
				IEnumerable<string> plugInFiles;

				using (var contentResult = repository.PackageHandler.OpenPackage(download))
				{ 
					using (var archive = new ZipArchive(contentResult.Stream))
					{
						// Entries with an empty Name are directory records; their folders are
						// created on demand from file entries below.
						foreach (var entry in archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)))
						{
							// Some guards against silly archives:
							// - Make sure that the platform's path separators are used
							// - Don't allow for paths pointing outside the temp directory (zip slip protection)
							var fullPath = entry.FullName.Replace('\\', '/').Replace('/', System.IO.Path.DirectorySeparatorChar).TrimStart(System.IO.Path.DirectorySeparatorChar);

							string destination = System.IO.Path.GetFullPath(fileSystem.Path.Join(tempDirectory, fullPath));

							// The prefix check drops any entry whose resolved path escapes
							// tempDirectory, e.g. "../x.dll" resolves beside the folder and is
							// skipped with a warning rather than failing the package.
							if (!destination.StartsWith(tempDirectory + System.IO.Path.DirectorySeparatorChar))
							{
								if (logger != null)
								{
									logger.LogWarning($"Warning while extracting package {packageDescription}: '{fullPath}' could not be extracted due to zip slip protection");
								}

								continue;
							}

							var parentDirectory = fileSystem.Path.GetDirectoryName(destination);
							fileSystem.Directory.CreateDirectory(parentDirectory);
						
							using (var srcStream = entry.Open())
							using (var dstStream = fileSystem.FileStream.New(destination, System.IO.FileMode.CreateNew)) // Note: This will not overwrite existing files. This is by design so that databank extraction to the same directory will not overwrite any files.
							{
								srcStream.CopyTo(dstStream);
							}
						}
					}
				}
				
				// Analyze plug-ins in temporary directory ...
				plugInFiles = fileSystem.Directory.GetFiles(tempDirectory, "*.plugin.dll", System.IO.SearchOption.AllDirectories);

				return analyzer.AnalyzePlugInBundle(plugInFiles);
			}
			catch (Exception ex)
			{
				if (logger != null)
				{
					logger.LogError("Error while extracting package " + packageDescription + ": " + ex.Message);
				}
				// Any failure in extraction or analysis is logged and returns null, so the payload
				// is still built with manifest and tags but without a plug-in bundle.
				return null;
			}
			finally
			{
				// Create a special thread that tries to clean up the temporary folder for a couple of times 
				// (the search DB file sometimes locks the folder for a while, so we must be patient)
				PatientlyDeleteDirectory(tempDirectory, fileSystem, logger, packageDescription);
			}
		}

		[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage] // We cannot test this for obvious reasons (Sleep for minutes, wait for os...)
		private static void PatientlyDeleteDirectory(string path, IFileSystem fileSystem, ILogger logger, String packageDescription)
		{
			// Fire-and-forget: the caller returns immediately and a blocked deletion never delays
			// indexing.
			Task.Run(() =>
			{
				Exception ex = null;

				// Up to 60 attempts one minute apart, about an hour in total; the first success
				// ends the task.
				for (int i = 0; i < 60; i++)
				{
					try
					{
						fileSystem.SafeDirectoryDelete(path);
						return;
					}
					catch (Exception ex2)
					{
						ex = ex2;
						System.Threading.Thread.Sleep(60 * 1000);
					}
				}

				// Only reached after all attempts failed, so ex always holds the last exception;
				// the fallback is defensive.
				ex = ex ?? new System.IO.IOException("Cannot delete directory '" + path + "'.");

				if (logger != null)
				{
					logger.LogWarning($"Could not delete temporary directory {path} after analyzing package {packageDescription}: {ex.Message}");
				}
			});
		}
	}
}
