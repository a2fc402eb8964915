/*
 * Repository and collection types specialised to setup keys and versions.
 */
namespace Deployment.Repository.Setup;

public interface ISetupRepository : IRepository<SetupKey, SetupVersion>
{
}

public interface ISetupRepositoryCollection : IRepositoryCollection<ISetupRepository, SetupKey, SetupVersion>
{
}
