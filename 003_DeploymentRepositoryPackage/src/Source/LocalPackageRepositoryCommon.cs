/*
 * Base for the local repository helpers, holding the storage, id table, metadata store and file
 * system that they share.
 */
using Deployment.Common;
using Deployment.Repository.Versioning;
using Deployment.Storage;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Repository.Package.Source
{
    internal class LocalPackageRepositoryCommon
    {
        protected readonly IStorage _storage;
        protected readonly LocalPackageRepositoryIdTable _idTable;
        protected readonly LocalPackageRepositoryMetadataStore _metadataStore;
        protected readonly IFileSystem _fileSystem;

        protected LocalPackageRepositoryCommon(IStorage storage, LocalPackageRepositoryIdTable idTable, LocalPackageRepositoryMetadataStore metadataStore, IFileSystem fileSystem)
        {
            _storage = storage;
            _idTable = idTable;
            _metadataStore = metadataStore;
            _fileSystem = fileSystem;
        }

        protected async Task AnalyzeFullPackageAsync(string storageKey, CancellationToken cancellationToken)
        {
            // The analyzer passes the reduced archive and the object's ETag to the handler, which
            // stores it in the metadata store under the storage key. The id table is updated only
            // when analysis returns an id, so a failed analysis leaves the id table untouched.
            var packageId = await FullPackageAnalyzer.AnalyzeAsync(_storage, storageKey, _fileSystem, (string etag, TemporaryStream stream) => _metadataStore.UpdateMetadataAsync(storageKey, etag, stream, cancellationToken), cancellationToken);
            if (packageId is not null)
                _idTable.Update(storageKey, packageId);
        }
    }
}
