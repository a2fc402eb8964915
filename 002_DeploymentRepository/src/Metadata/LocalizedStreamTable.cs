/*
 * Holds per-culture binary resources read from a zip archive and hands out streams for a requested
 * culture. The constructor resolves each culture's entry path from a LocalizedStringTable and
 * copies the entry through a temporary stream into a byte array. Only the bytes are kept, so the
 * archive is not read after construction. Lookups walk the culture's parent chain and fall back to
 * the invariant culture, as LocalizedStringTable does.
 */
using Deployment.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace Deployment.Repository.Metadata
{
    public class LocalizedStreamTable
    {
        private readonly Dictionary<CultureInfo, byte[]> _data;
        private readonly IFileSystem _fileSystem;

        public LocalizedStreamTable(ZipArchive archive, LocalizedStringTable paths, IFileSystem fileSystem)
        {
            if (paths == null)
                throw new ArgumentNullException(nameof(paths));

            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            _data = paths.GetDefinedLanguages()
                .ToDictionary(language => language, language =>
                {
                    string path = paths.GetLocalized(language);
                    using (var ins = archive.SafeGetEntry(path).Open())
                    using (var temp = new TemporaryStream(_fileSystem))
                    {
                        ins.CopyTo(temp);
                        return temp.ToArray();
                    }
                });
        }

        public IEnumerable<CultureInfo> GetDefinedLanguages() => _data.Keys;

        public Stream OpenNeutral()
        {
            return OpenLocalized(CultureInfo.InvariantCulture);
        }

        public Stream OpenLocalized()
        {
            return OpenLocalized(Thread.CurrentThread.CurrentUICulture);
        }

        /// <summary>
        /// Each call returns a new stream over the stored bytes, so callers get independent
        /// positions and own the stream. For de-AT it tries de-AT, then de, then the invariant
        /// entry.
        /// </summary>
        public Stream OpenLocalized(CultureInfo language)
        {
            while (language != null && language != CultureInfo.InvariantCulture)
            {
                if (_data.TryGetValue(language, out var data))
                    return new TemporaryStream(data, _fileSystem);
                language = language.Parent;
            }

            _data.TryGetValue(CultureInfo.InvariantCulture, out var result);
            return new TemporaryStream(result!, _fileSystem);
        }
    }
}
