/*
 * Entity classes for what a package's plug-ins expose, as EF Core maps them. A PPlugIn belongs to
 * one PPackage and lists its PTypes. Each PType belongs to one PPlugIn. PTypeInterface pairs one
 * type with one interface through TypeId and InterfaceId, so types and interfaces relate
 * many-to-many. PTag and PPackage.Tags link tags and packages many-to-many.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Deployment.Search.Package.Internal.Entity
{
    /// <summary>
    /// A plug-in that 001 found in the package; lists are stored joined by ';'.
    /// </summary>
    public class PPlugIn
    {
        public int Id { get; set; }
        public string AssemblyName { get; set; }
        public string AssemblyNameLower { get; set; }
        public string Codebase { get; set; }
        /// <summary>
        /// System.Reflection's ProcessorArchitecture enum. The search compares it for equality
        /// only.
        /// </summary>
        public ProcessorArchitecture ProcessorArchitecture { get; set; }
        public string Title { get; set; }
        public string TitleLower { get; set; }
        public string Description { get; set; }
        public string DescriptionLower { get; set; }
        public string Company { get; set; }
        public string CompanyLower { get; set; }
        public string Product { get; set; }
        public string ProductLower { get; set; }
        public string Copyright { get; set; }
        public string CopyrightLower { get; set; }
        public string Trademark { get; set; }
        public string TrademarkLower { get; set; }
        /// <summary>
        /// Nullable. When it is null, the plug-in fails any APLayer criterion, because the search
        /// compares equality.
        /// </summary>
        public int? APLayer { get; set; }
        /// <summary>
        /// Several values joined by ';'. The search wraps both sides in ';' so that it matches
        /// whole entries only.
        /// </summary>
        public string LicenseProtectionData { get; set; }
        public string AlternativeLicenseProtectionData { get; set; }
        public Guid Guid { get; set; }
        /// <summary>
        /// System.Version, matched by equality, not by range.
        /// </summary>
        public Version Version { get; set; }
        /// <summary>
        /// Required makes the package side of the relationship mandatory, so a plug-in row cannot
        /// be saved without its package.
        /// </summary>
        [Required]
        public PPackage Package { get; set; }
        /// <summary>
        /// Types this plug-in declares. A type criterion in the search is met when any one of them
        /// matches.
        /// </summary>
        public ICollection<PType> Types { get; set; }
    }

    public class PType
    {
        public int Id { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Text compared as a LIKE pattern by the plug-in search, just like Name.
        /// </summary>
        public string SystemItf { get; set; }
        [Required]
        public PPlugIn PlugIn { get; set; }
        public ICollection<PTypeInterface> TypeInterfaces { get; set; }
    }

    public class PTypeInterface
    {
        /// <summary>
        /// Foreign keys for the Type and Interface navigations below, found by EF Core's naming
        /// convention.
        /// </summary>
        public int TypeId { get; set; }
        public int InterfaceId { get; set; }
        public PType Type { get; set; }
        public PInterface Interface { get; set; }
    }

    public class PInterface
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public ICollection<PTypeInterface> TypeInterfaces { get; set; }
    }

    public class PTag
    {
        public int Id { get; set; }
        /// <summary>
        /// The tag text. TagSearchEvaluator matches it with LIKE.
        /// </summary>
        public string String { get; set; }
        /// <summary>
        /// Inverse of PPackage.Tags, which makes the relationship many-to-many.
        /// </summary>
        public ICollection<PPackage> Packages { get; set; }
    }
}
