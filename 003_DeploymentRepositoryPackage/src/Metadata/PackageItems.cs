/*
 * Declares the package item kinds, which carry no data; components hold them, and PlugIn items
 * affect whether a package counts as 64-bit compatible.
 */
namespace Deployment.Repository.Package.Metadata
{
    /// <summary>
    /// A base type for all package items.
    /// </summary>
    public abstract class PackageItem
    {
        protected PackageItem() { }
    }

    public class VisualizationStyle : PackageItem
    {
        public VisualizationStyle() { }
    }

    public class VisualizationExtensions : PackageItem
    {
        public VisualizationExtensions() { }
    }

    public class PlugIn : PackageItem
    {
        public PlugIn() { }
    }
}
