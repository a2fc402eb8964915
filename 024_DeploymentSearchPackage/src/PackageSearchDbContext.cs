/*
 * Maps deployment packages into an Entity Framework Core search index and rebuilds a package's
 * rows whenever it is stored again. PutRootEntity is the write path: it finds the existing row
 * through FindRootEntity, deletes it while keeping its ids, saves any interface names the plug-in
 * bundle introduces, and then builds a new graph of localized strings, plug-ins, types,
 * type-interface links and tags before saving. Interfaces and tags are shared rows looked up by
 * name, so they are written before the package that points to them. CleanUp later drops interfaces
 * that no type links to, and reads go through the search evaluators and the model configuration
 * below.
 */
using ELREVIA.APPlugInAnalyzer;
using Deployment.Repository.Metadata;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Internal;
using Deployment.Search.Package.Internal;
using Deployment.Search.Package.Internal.Converter;
using Deployment.Search.Package.Internal.Entity;
using Deployment.Search.Package.Internal.SearchEvaluator;
using Deployment.Search.Package.SearchCriteria;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Deployment.Search.Package
{
    public class PackageSearchDbContext : SearchDbContextBase<PackageKey,
        SemanticVersion,
        PackageSearchCriteria,
        PackageSearchPayload,
        PPackage>
    {
        public PackageSearchDbContext(DbContextOptions options) : base(options) { }

        protected override IQueryable<PPackage> RootEntities => Packages;

        /// <summary>
        /// Rebuilds the artifact id from a stored row, carrying both key parts as stored, so either
        /// may be null if the row was written with only one of them.
        /// </summary>
        protected override Repository.ArtifactId<PackageKey, SemanticVersion> CreateArtifactId(PPackage rootEntity)
        {
            return new PackageId(new PackageKey
            {
                Id = rootEntity.PackageId,
                Id2 = rootEntity.PackageId2
            }, rootEntity.Version);
        }

        /// <summary>
        /// Matches on repository, version and either key part. The &amp;&amp; pairs bind before ||,
        /// so a row qualifies when its PackageId equals the key's Id or its PackageId2 equals the
        /// key's Id2, and a null column never matches. If several rows qualify, the first one the
        /// query yields is returned; none gives null.
        /// </summary>
        protected override PPackage FindRootEntity(string repositoryName, Repository.ArtifactId<PackageKey, SemanticVersion> artifact)
        {
            return Packages
                .Where(p => p.RepositoryName == repositoryName)
                .Where(p => p.PackageId != null && p.PackageId == artifact.Key.Id || p.PackageId2 != null && p.PackageId2 == artifact.Key.Id2)
                .Where(p => p.Version.Equals(artifact.Version))
                .FirstOrDefault();
        }

        protected override void PutRootEntity(string repositoryName, Repository.ArtifactId<PackageKey, SemanticVersion> artifact, PackageSearchPayload payload)
        {
            var dbPackage = FindRootEntity(repositoryName, artifact);
            Guid? persistedId = null;
            string persistedId2 = null;
            // The package is replaced rather than updated: the old row is deleted and saved first,
            // but its ids are kept so a caller that sends only one key part does not lose the
            // other. For example, a stored row with PackageId G and a new key with Id null and Id2
            // "Foo" yields a new row with PackageId G and PackageId2 "Foo".
            if (dbPackage != null)
            {
                persistedId = dbPackage.PackageId;
                persistedId2 = dbPackage.PackageId2;
                Remove(dbPackage);
                SaveChanges();
            }

            // Must run before CreatePlugIns: type-interface links find their interface by querying
            // the database, so any new interface names have to be saved first.
            CreateMissingInterfaces(payload.PlugInBundle);

            // Each Lower column is the invariant lower-cased copy of its source value, and a null
            // source leaves it null.
            var pPackage = new PPackage
            {
                RepositoryName = repositoryName,
                PackageId = artifact.Key.Id ?? persistedId,
                PackageId2 = artifact.Key.Id2 ?? persistedId2,
                PackageId2Lower = (artifact.Key.Id2 ?? persistedId2)?.ToLowerInvariant(),
                Version = artifact.Version,
                ETag = payload.ETag,
                ETagLower = payload.ETag?.ToLowerInvariant(),
                RequiredInstallerVersion = payload.PackageManifest.RequiredInstallerVersion
            };
            // Child collections are created with the new package as their parent. A missing string
            // table leaves the collection null, while a missing bundle or tag list gives an empty
            // one.
            pPackage.Name = CreateLocalizedStrings<PName>(pPackage, payload.PackageManifest.Name);
            pPackage.Vendor = CreateLocalizedStrings<PVendor>(pPackage, payload.PackageManifest.Vendor);
            pPackage.Copyright = CreateLocalizedStrings<PCopyright>(pPackage, payload.PackageManifest.Copyright);
            pPackage.Description = CreateLocalizedStrings<PDescription>(pPackage, payload.PackageManifest.Description);
            pPackage.PlugIns = CreatePlugIns(pPackage, payload.PlugInBundle);
            pPackage.Tags = CreateOrGetTags(pPackage, payload.Tags);

            dbPackage = pPackage;
            Add(dbPackage);
            SaveChanges();
        }

        /// <summary>
        /// Yields one evaluator per searchable part of a package, each built around this context.
        /// The sequence is lazy, so evaluators are created only as the caller enumerates it.
        /// </summary>
        protected override IEnumerable<ISearchEvaluator<PackageSearchCriteria, PPackage>>
            GetSearchEvaluators()
        {
            yield return new IdSearchEvaluator(this);
            yield return new VersionSearchEvaluator(this);
            yield return new RequiredInstallerVersionSearchEvaluator(this);
            yield return new ETagSearchEvaluator(this);
            yield return new NameSearchEvaluator(this);
            yield return new VendorSearchEvaluator(this);
            yield return new CopyrightSearchEvaluator(this);
            yield return new DescriptionSearchEvaluator(this);
            yield return new PlugInSearchEvaluator(this);
            yield return new TagSearchEvaluator(this);
        }

        public DbSet<PCopyright> Copyrights { get; set; }
        public DbSet<PDescription> Descriptions { get; set; }
        public DbSet<PInterface> Interfaces { get; set; }
        public DbSet<PName> Names { get; set; }
        public DbSet<PPackage> Packages { get; set; }
        public DbSet<PPlugIn> PlugIns { get; set; }
        public DbSet<PType> Types { get; set; }
        public DbSet<PTypeInterface> TypeInterfaces { get; set; }
        public DbSet<PVendor> Vendors { get; set; }
        public DbSet<PTag> Tags { get; set; }

        /// <summary>
        /// Configures the many-to-many between types and interfaces through the explicit
        /// PTypeInterface join row, and adds value converters so culture and version properties can
        /// be stored as columns.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The key is the pair of foreign keys, so one type can link to a given interface only
            // once; CreateTypeInterfaces removes duplicate names for this reason.
            modelBuilder.Entity<PTypeInterface>()
                .HasKey(ti => new { TypeId = ti.TypeId, InterfaceId = ti.InterfaceId });

            modelBuilder.Entity<PTypeInterface>()
                .HasOne(ti => ti.Type)
                .WithMany(t => t.TypeInterfaces)
                .HasForeignKey(ti => ti.TypeId);

            modelBuilder.Entity<PTypeInterface>()
                .HasOne(ti => ti.Interface)
                .WithMany(i => i.TypeInterfaces)
                .HasForeignKey(ti => ti.InterfaceId);

            modelBuilder.Entity<PCopyright>()
                .Property(c => c.Language)
                .HasConversion(CultureInfoValueConverter.Instance);

            modelBuilder.Entity<PDescription>()
                .Property(d => d.Language)
                .HasConversion(CultureInfoValueConverter.Instance);

            modelBuilder.Entity<PName>()
                .Property(n => n.Language)
                .HasConversion(CultureInfoValueConverter.Instance);

            modelBuilder.Entity<PPackage>()
                .Property(pi => pi.Version)
                .HasConversion(SemanticVersionValueConverter.Instance);

            modelBuilder.Entity<PPackage>()
                .Property(pi => pi.RequiredInstallerVersion)
                .HasConversion(SemanticVersionValueConverter.Instance);

            modelBuilder.Entity<PPlugIn>()
                .Property(pi => pi.Version)
                .HasConversion(VersionValueConverter.Instance);

            modelBuilder.Entity<PVendor>()
                .Property(v => v.Language)
                .HasConversion(CultureInfoValueConverter.Instance);
        }

        /// <summary>
        /// Marks interfaces that no type links to any more, such as those left behind when
        /// PutRootEntity deleted the last package using them. This only stages the removal and
        /// saves nothing.
        /// </summary>
        protected override void CleanUp()
        {
            var deletableItfs = Interfaces
                .Where(i => !i.TypeInterfaces.Any());
            Interfaces.RemoveRange(deletableItfs);
        }

        /// <summary>
        /// Collects every interface name used across all types of all plug-ins, creates rows only
        /// for names not yet stored, and saves them in one batch. A null bundle saves nothing.
        /// </summary>
        private void CreateMissingInterfaces(PlugInBundle plugInBundle)
        {
            if (plugInBundle == null)
            {
                return;
            }

            var missingItfs = new Dictionary<string, PInterface>();
            foreach (var itfName in plugInBundle.PlugInComponents
                .SelectMany(p => p.TypeInfos)
                .SelectMany(t => t.ItfTypes)
                .Distinct())
            {
                if (!missingItfs.ContainsKey(itfName))
                {
                    var itf = FindInterface(itfName);
                    if (itf == null)
                    {
                        itf = new PInterface
                        {
                            Name = itfName
                        };
                        missingItfs[itfName] = itf;
                    }
                }
            }
            AddRange(missingItfs.Values);
            SaveChanges();
        }

        /// <summary>
        /// Produces one row per language defined in the table, each holding that language's text. A
        /// null table gives null rather than an empty list.
        /// </summary>
        private ICollection<T> CreateLocalizedStrings<T>(PPackage package, LocalizedStringTable stringTable)
            where T : class, ILocalizedString, new()
        {
            if (stringTable == null)
            {
                return null;
            }
            return stringTable.GetDefinedLanguages()
                .Select(lang => CreateLocalizedString<T>(package, lang, stringTable.GetLocalized(lang)))
                .ToList();
        }

        private T CreateLocalizedString<T>(PPackage package, CultureInfo language, string text) where T : class, ILocalizedString, new()
        {
            return new T
            {
                Language = language,
                String = text,
                StringLower = text?.ToLowerInvariant(),
                Package = package
            };
        }

        private ICollection<PPlugIn> CreatePlugIns(PPackage package, PlugInBundle plugInBundle)
        {
            if (plugInBundle == null)
            {
                return Array.Empty<PPlugIn>();
            }

            return plugInBundle.PlugInComponents
                .Select(pic => CreatePlugIn(package, pic))
                .ToList();
        }

        private PPlugIn CreatePlugIn(PPackage package, PlugInComponent plugInComponent)
        {
            // Joins with semicolons, so ["A", "B"] becomes "A;B" and an empty list becomes an
            // empty string, while null stays null.
            string JoinOrNull(ICollection<string> strings)
            {
                return strings != null ? string.Join(";", strings) : null;
            }

            var result = new PPlugIn
            {
                AssemblyName = plugInComponent.AssemblyName,
                AssemblyNameLower = plugInComponent.AssemblyName?.ToLowerInvariant(),
                Codebase = plugInComponent.Codebase,
                ProcessorArchitecture = plugInComponent.ProcessorArchitecture,
                Title = plugInComponent.Title,
                TitleLower = plugInComponent.Title?.ToLowerInvariant(),
                Description = plugInComponent.Description,
                DescriptionLower = plugInComponent.Description?.ToLowerInvariant(),
                Company = plugInComponent.Company,
                CompanyLower = plugInComponent.Company?.ToLowerInvariant(),
                Product = plugInComponent.Product,
                ProductLower = plugInComponent.Product?.ToLowerInvariant(),
                Copyright = plugInComponent.Copyright,
                CopyrightLower = plugInComponent.Copyright?.ToLowerInvariant(),
                Trademark = plugInComponent.Trademark,
                TrademarkLower = plugInComponent.Trademark?.ToLowerInvariant(),
                APLayer = plugInComponent.APLayer,
                LicenseProtectionData = JoinOrNull(plugInComponent.LicenseProtectionData),
                AlternativeLicenseProtectionData = JoinOrNull(plugInComponent.AlternativeLicenseProtectionData),
                Guid = plugInComponent.Guid,
                Version = plugInComponent.Version,
                Package = package
            };
            result.Types = CreateTypes(result, plugInComponent.TypeInfos);
            return result;
        }

        private ICollection<PType> CreateTypes(PPlugIn plugIn, IEnumerable<TypeInformation> typeInformations)
        {
            return typeInformations
                .Select(ti => CreateType(plugIn, ti))
                .ToList();
        }

        private PType CreateType(PPlugIn plugIn, TypeInformation typeInformation)
        {
            var result = new PType
            {
                Guid = typeInformation.TypeGuid,
                Name = typeInformation.TypeName,
                SystemItf = typeInformation.SystemItf,
                PlugIn = plugIn
            };
            result.TypeInterfaces = CreateTypeInterfaces(result, typeInformation.ItfTypes);
            return result;
        }

        /// <summary>
        /// Removes repeated interface names first: listing "IFoo" twice would otherwise create two
        /// links with the same type and interface, which the composite key forbids.
        /// </summary>
        private ICollection<PTypeInterface> CreateTypeInterfaces(PType type, IEnumerable<string> itfTypes)
        {
            return itfTypes.Distinct()
                .Select(it => CreateTypeInterface(type, it))
                .ToList();
        }

        /// <summary>
        /// The interface is looked up, not created. This relies on CreateMissingInterfaces having
        /// saved every name beforehand; otherwise Interface is null.
        /// </summary>
        private PTypeInterface CreateTypeInterface(PType type, string itfType)
        {
            return new PTypeInterface
            {
                Type = type,
                Interface = FindInterface(itfType)
            };
        }

        /// <summary>
        /// Queries the stored rows by exact name. Entities that were only added to the context and
        /// not yet saved are not found by this query.
        /// </summary>
        private PInterface FindInterface(string itfType)
        {
            return Interfaces.FirstOrDefault(i => i.Name == itfType);
        }

        /// <summary>
        /// Tags are shared between packages and kept in lower case. Input is lower-cased and
        /// deduplicated, so ["Beta", "beta"] gives one tag "beta". An existing tag row is reused,
        /// and a new one is added and saved before the package refers to it.
        /// </summary>
        private ICollection<PTag> CreateOrGetTags(PPackage dbPackage, ICollection<string> tags)
        {
            if (tags == null || tags.Count == 0)
            {
                return Array.Empty<PTag>();
            }

            var result = new List<PTag>();
            foreach (var tag in tags.Select(t => t.ToLowerInvariant()).Distinct())
            {
                // SingleOrDefault throws if more than one stored tag has this string.
                var pTag = Tags.SingleOrDefault(t => t.String == tag);
                if (pTag == null)
                {
                    pTag = new PTag { String = tag, Packages = new List<PPackage>() };
                    Tags.Add(pTag);
                }
                result.Add(pTag);
            }
            SaveChanges();

            return result;
        }
    }
}
