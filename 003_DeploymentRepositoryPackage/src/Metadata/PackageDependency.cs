/*
 * Defines the dependency kinds a package can declare: a profile dependency given by a path, and
 * minimum or maximum version bounds on a plug-in identified by Guid.
 */
using System;
using Deployment.Repository.Versioning;

namespace Deployment.Repository.Package.Metadata;

public abstract class PackageDependency
{
    protected PackageDependency()
    {
    }
}

public class MinimumProfileDependency : PackageDependency
{
    public string Path { get; set; }

    public MinimumProfileDependency()
    {
    }
}

/// <summary>
/// Holds the plug-in and version shared by both bounds. Only the concrete subclass tells which
/// bound applies.
/// </summary>
public abstract class AbstractPlugInVersionDependency : PackageDependency
{
    public Guid PlugIn { get; set; }
    public SemanticVersion Version { get; set; }
}

public class MinimumPlugInVersionDependency : AbstractPlugInVersionDependency
{
    public MinimumPlugInVersionDependency()
    {
    }
}

public class MaximumPlugInVersionDependency : AbstractPlugInVersionDependency
{
}
