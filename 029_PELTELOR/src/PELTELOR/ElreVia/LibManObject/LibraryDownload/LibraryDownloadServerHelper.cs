/*
 * Decides which library download servers are offered and accepted. When any secure server provider
 * is registered, the providers supply and validate the server URLs. Otherwise the URL list comes
 * from the library download options. A separate check treats a URL as active unless it appears in
 * the options' disabled list.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using ELREVIA.Security.SecurityManager;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.LibManObject.LibraryDownload {
    internal static class LibraryDownloadServerHelper {
        public static bool IsUsingSecureServer() {
            return APEnvironment.SecureServerProviders.Any();
        }

        public static IList<string> GetAvailableLibraryDownloadServers() {
            var result = new List<string>();

            // Providers take precedence, and the options list is read only when no provider
            // exists, so the two sources never mix in one result.
            if (APEnvironment.SecureServerProviders.Any()) {
                foreach (var prov in APEnvironment.SecureServerProviders) {
                    result.AddRange(prov.GetServerUrls(ServerUsage.LibraryDownload));
                }
            } else {
                // Entries are cast with "as", so a non-string entry is added as null.
                foreach (var val in LibraryDownloadOptionsHelper.LibraryDownloadServers)
                    result.Add(val as string);
            }

            return result;
        }

        public static bool CheckLibraryDownloadUri(IDownloadFromServerInfo urlToCheck) {
            var valid = false;
            // With no providers registered the loop never runs, and every URI is rejected.
            foreach (var prov in APEnvironment.SecureServerProviders) {
                if (prov.IsValidServerAddress(ServerUsage.LibraryDownload, urlToCheck)) {
                    valid = true;
                    break;
                }
            }

            return valid;
        }

        internal static bool IsServerActive(string serverUrlToCheck) {
            foreach (var val in LibraryDownloadOptionsHelper.LibraryDownloadDisabledServers) {
                var url = val as string;
                // String equality here is ordinal and case-sensitive, so a disabled entry that
                // differs only in case or a trailing slash does not deactivate the server.
                if (serverUrlToCheck == url) {
                    return false;
                }
            }
            return true;
        }
    }
}
