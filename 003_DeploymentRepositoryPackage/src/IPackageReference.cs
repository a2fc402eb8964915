using Deployment.Repository.Versioning;

namespace Deployment.Repository.Package
{
    /// <summary>A package as it is shown: its name and version.</summary>
    public interface IPackageReference
    {
        string Name { get; }
        SemanticVersion Version { get; }
    }
}
