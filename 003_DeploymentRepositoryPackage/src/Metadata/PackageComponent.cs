/*
 * Describes a package component: an integer Id, a localized name and description, the required
 * compiler version, and collections of its items and dependencies.
 */
using System.Collections.Generic;
using Deployment.Repository.Metadata;

namespace Deployment.Repository.Package.Metadata;

public class PackageComponent
{
    public int Id { get; set; }
    public LocalizedStringTable Name { get; set; }
    public LocalizedStringTable Description { get; set; }
    public System.Version RequiredCompilerVersion { get; set; }
    public ICollection<PackageItem> Items { get; set; }
    public ICollection<PackageDependency> Dependencies { get; set; }
}
