#nullable disable
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace Deployment.Search.Package.Internal.Entity
{
    /// <summary>
    /// One language of a package's localized text; StringLower is what searches match.
    /// </summary>
    public interface ILocalizedString
    {
        CultureInfo Language { get; set; }
        string String { get; set; }
        string StringLower { get; set; }
        PPackage Package { get; set; }
    }

    // Required package: the rows go with their package.
    public abstract class PLocalizedString : ILocalizedString
    {
        public int Id { get; set; }
        public CultureInfo Language { get; set; }
        public string String { get; set; }
        public string StringLower { get; set; }
        [Required]
        public PPackage Package { get; set; }
    }

    public class PName : PLocalizedString { }

    public class PVendor : PLocalizedString { }

    public class PCopyright : PLocalizedString { }

    public class PDescription : PLocalizedString { }
}
