namespace Deployment.Repository.Inventory;

/// <summary>A repository as it is listed to the user.</summary>
public interface IRepository
{
    string DisplayName { get; }
}
