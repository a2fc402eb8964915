/*
 * Extension members that reduce a provider's channel entries to plain repository sequences and
 * give any repository a display name equal to its Name.
 */
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.Services;

public static class RepositoryProviderExtensions
{
    /// <summary>
    /// The provider's list is fetched when the property is read, and only the projection runs
    /// lazily.
    /// </summary>
    extension(ISetupRepositoryProvider provider)
    {
        /// <summary>The configured setup repositories.</summary>
        public IEnumerable<ISetupRepository> LoadedRepositories => provider.GetReadOnlyService().Select(r => r.Repository);
    }

    /// <summary>
    /// For the package provider, reading this property opens the configured folders if they are not
    /// open yet.
    /// </summary>
    extension(IPackageRepositoryProvider provider)
    {
        /// <summary>The configured package (add-on) repositories.</summary>
        public IEnumerable<IPackageRepository> LoadedRepositories => provider.GetReadOnlyService().Select(r => r.Repository);
    }

    extension<TKey, TVersion>(IRepository<TKey, TVersion> repository)
    {
        /// <summary>The name the repository is shown with.</summary>
        public string DisplayName => repository.Name;
    }
}
