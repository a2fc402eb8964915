/*
 * Decides how help is shown and starts it. StartOnlineHelp first honours an OEM switch that
 * disables web help. If the options ask for web first, it probes the help server once with a HEAD
 * request and keeps a WebHelpClient; otherwise it falls back to a separate OnlineHelp2.exe viewer
 * process. The offline path builds that process's command line from cached, culture-resolved
 * folder and .chm paths, waits on a sync file until the viewer is ready, and caches the attached
 * client while its process lives. All state lives in static fields that are read and written
 * without locking, and InvalidateCachedFolders makes the cached paths resolve again on next use.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.ComponentModel;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.OnlineHelp;
using PELTELOR.ElreVia.OnlineHelp.Properties;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.HtmlHelp;

namespace PELTELOR.ElreVia.OnlineHelp
{
    // only one user of Online Help will be started at one time !!!
    internal abstract class Common
    {
        #region GUIDs

        /// <summary>
        /// Category reported by the help commands in OnlineHelpCommands.
        /// </summary>
        internal static readonly Guid GUID_HELPCOMMANDCATEGORY = new Guid("{AB91AD5B-A221-457b-B0A7-04DEC62342CB}");

        #endregion

        /// <summary>
        /// Cached viewer client, reused as long as a process with s_nRemoteOnlineHelpProcessId
        /// still exists.
        /// </summary>
        private static RemoteOnlineHelpClient s_remoteOnlineHelpClient;
        /// <summary>
        /// Set once the Engine.Exiting handler is added, so repeated viewer launches do not
        /// subscribe it again.
        /// </summary>
        private static bool s_bAttachedToEngine;
        /// <summary>
        /// -1 while no viewer process has been started, or after the cached one was found to be
        /// gone.
        /// </summary>
        private static int s_nRemoteOnlineHelpProcessId = -1;
        /// <summary>
        /// True after the first web probe. The probe is not repeated, so once s_webHelpClient is
        /// null, later calls go straight to the offline viewer.
        /// </summary>
        private static bool s_bIsInitialized = false;
        private static WebHelpClient s_webHelpClient;

        #region <<< start online help >>>

        internal static IOnlineHelpClient StartOnlineHelp()
        {
            // Passing all nulls makes GetWebHelpClient check only general server availability, not
            // a specific topic.
            return StartOnlineHelp((string[])null, (object)null, (CultureInfo)null);
        }

        internal static IOnlineHelpClient StartOnlineHelp(string[] urls, object context, CultureInfo activeCulture)
        {
            // The flag must both exist and be true for web help to be skipped entirely.
            if (APEnvironment.Engine.OEMCustomization.HasValue("OnlineHelp", "DisableWebHelp") && APEnvironment.Engine.OEMCustomization.GetBoolValue("OnlineHelp", "DisableWebHelp"))
            {
                return StartHelpInOfflineViewer();
            }

            // When this option is off, the web client is neither probed nor used.
            if (OptionsHelper.OnlineHelpFirstTryWeb)
            {
                if (!s_bIsInitialized)
                {
                    // Runs only on the first call; a null result stays cached because
                    // s_bIsInitialized is already true.
                    s_webHelpClient = CreateWebHelpClient();
                }

                if (s_webHelpClient != null)
                {
                    // Reassigning the field here means a failed availability check drops the web
                    // client for all later calls too.
                    s_webHelpClient = GetWebHelpClient(urls, context, activeCulture);
                }

                if (s_webHelpClient != null)
                {
                    return s_webHelpClient;
                }
            }

            return StartHelpInOfflineViewer();
        }

        /// <summary>
        /// Probes OnlineHelpServer with a HEAD request bounded by
        /// WebHelpClient.OnlineTimeoutSeconds; for example, 5 seconds becomes a 5000 ms timeout. It
        /// returns a client only if the server answered.
        /// </summary>
        private static WebHelpClient CreateWebHelpClient()
        {
            // Set before probing, so even a probe that fails or throws counts as the one attempt.
            s_bIsInitialized = true;

            bool bisWebResponding = false;
            HttpWebResponse webResponse = null;
            HttpStatusCode statusCode = 0;
            try
            {
                HttpWebRequest httpRequest = WebRequest.Create(OptionsHelper.OnlineHelpServer) as HttpWebRequest;
                httpRequest.Method = "HEAD";
                httpRequest.Timeout = WebHelpClient.OnlineTimeoutSeconds * 1000; ;
                webResponse = httpRequest.GetResponse() as HttpWebResponse;
                statusCode = webResponse.StatusCode;
                webResponse.Close();
            }
            catch (WebException e)
            {
                // ProtocolError means the server replied with an error status, which still proves
                // it is reachable. Timeouts, name-resolution errors and connection failures give
                // other statuses and end in null.
                if (e.Status != WebExceptionStatus.ProtocolError)
                {
                    return null;
                }
                else
                {
                    bisWebResponding = true;
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(string.Format("CreateWebHelpClient caught the following Exception: {0}", e));
                return null;
            }

            // webResponse stays null when the ProtocolError path was taken, so the switch only
            // judges responses that arrived without an exception.
            if (webResponse != null)
            {
                // Only the listed codes count. For example, a 204 No Content arrives without an
                // exception but falls through the switch, which leaves bisWebResponding false and
                // returns null.
                switch (statusCode)
                {
                    case HttpStatusCode.OK: // HTTP_STATUS_OK
                    case HttpStatusCode.MultipleChoices: // ERROR_HTTP_MIXED_REPLACE 
                    case HttpStatusCode.MovedPermanently: // HTTP_STATUS_MOVED
                    case HttpStatusCode.Found: // HTTP_STATUS_REDIRECT
                    case HttpStatusCode.NotModified: // HTTP_STATUS_NOT_MODIFIED 
                    case HttpStatusCode.TemporaryRedirect: // HTTP_STATUS_REDIRECT_KEEP_VERB
                    case HttpStatusCode.Unauthorized: // HTTP_STATUS_DENIED 
                    case HttpStatusCode.NotFound: // HTTP_STATUS_NOT_FOUND
                        bisWebResponding = true;
                        break;
                }
            }

            if (bisWebResponding)
            {
                return new WebHelpClient(OptionsHelper.OnlineHelpServer);
            }

            return null;
        }

        /// <summary>
        /// Requires s_webHelpClient to be non-null. Returns the cached client when the requested
        /// topic is available or, failing that, when the server reports itself online; null means
        /// neither.
        /// </summary>
        private static WebHelpClient GetWebHelpClient(string[] urls, object context, CultureInfo activeCulture)
        {
            // The topic lookup needs both urls and context; if either is missing, only the general
            // online check is made.
            if (urls != null && context != null)
            {
                if (s_webHelpClient.IsTopicAvailable(urls, activeCulture))
                {
                    return s_webHelpClient;
                }
                else
                {
                    if (s_webHelpClient.CheckOnlineAvailable)
                    {
                        return s_webHelpClient;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else
            {
                if (s_webHelpClient.CheckOnlineAvailable)
                {
                    return s_webHelpClient;
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns the running viewer's client or starts OnlineHelp2.exe. On any failure it reports
        /// through CannotStartOnlineHelp and returns null.
        /// </summary>
        internal static IOnlineHelpClient StartHelpInOfflineViewer()
        {
            if (s_remoteOnlineHelpClient != null)
            {
                try
                {
                    // GetProcessById throws when no process with that id is running, which sends
                    // control to the catch that forgets the stale client.
                    Process.GetProcessById(s_nRemoteOnlineHelpProcessId);
                    return s_remoteOnlineHelpClient;
                }
                catch
                {
                    s_remoteOnlineHelpClient = null;
                    s_nRemoteOnlineHelpProcessId = -1;
                }
            }

            string stSyncFile = null;
            try
            {
                string stRemoteOnlineHelp = Path.Combine(ComponentManager.Singleton.CommonFolder, "OnlineHelp2.exe");
                // GetRandomFileName yields a bare name, so the sync file is created relative to
                // the current directory, and that name is handed to the viewer.
                stSyncFile = Path.GetRandomFileName();
                AuthFile.Create(stSyncFile).Close();
                // A missing or empty option means no --logfile argument is added.
                string stLogFile = APEnvironment.Engine.CommandLineManager.GetOption("onlinehelplogfile");
                LStringBuilder commandLine = new LStringBuilder();
                // Example result: " --pid=4242 --rootchm=\"<help folder>\X.chm\"
                // --syncfile=\"abc.xyz\" --culture=\"de\" --extensionfolder=\"...\"".
                // --fallbackrootchm and --logfile are added only when set.
                commandLine.AppendFormat(" --pid={0}", Process.GetCurrentProcess().Id);
                CultureInfo onlineHelpCultureInfo;
                // Also resolves the help culture that is passed below as --culture.
                commandLine.AppendFormat(" --rootchm=\"{0}\"", GetOnlineHelpRootChm(out onlineHelpCultureInfo));
                if (!string.IsNullOrEmpty(OnlineHelpFallbackRootChm))
                {
                    commandLine.AppendFormat(" --fallbackrootchm=\"{0}\"", OnlineHelpFallbackRootChm);
                }
                commandLine.AppendFormat(" --syncfile=\"{0}\"", stSyncFile);
                commandLine.AppendFormat(" --culture=\"{0}\"", onlineHelpCultureInfo);
                commandLine.AppendFormat(" --extensionfolder=\"{0}\"", OnlineHelpExtensionFolder);
                if (!string.IsNullOrEmpty(stLogFile))
                {
                    commandLine.AppendFormat(" --logfile=\"{0}\"", stLogFile);
                }
                Process remoteProcess = Process.Start(stRemoteOnlineHelp, commandLine.ToString());
                s_nRemoteOnlineHelpProcessId = remoteProcess.Id;

                // wait till OnlineHelp is ready to accept connections
                while (AuthFile.Exists(stSyncFile) && !remoteProcess.HasExited)
                {
                    Thread.Sleep(500);
                }
                // Both a ready viewer and a crashed one end the wait loop, so this check tells
                // them apart.
                if (remoteProcess.HasExited)
                {
                    throw new InvalidOperationException("OnlineHelp2.exe exited before it was ready.");
                }

                RemoteOnlineHelpClient remoteOnlineHelpClient = new RemoteOnlineHelpClient(stRemoteOnlineHelp);
                remoteOnlineHelpClient.Attach();

                // Subscribes only once, so that engine shutdown detaches whichever viewer client
                // is cached at that time.
                if (!s_bAttachedToEngine)
                {
                    APEnvironment.Engine.Exiting += OnEngineExiting;
                    s_bAttachedToEngine = true;
                }

                // The client is cached only after Attach succeeds, so a failing Attach leaves no
                // client behind.
                s_remoteOnlineHelpClient = remoteOnlineHelpClient;
                return remoteOnlineHelpClient;
            }
            catch (Exception e)
            {
                CannotStartOnlineHelp(e.Message);
                return null;
            }
            finally
            {
                try
                {
                    // Removes a leftover sync file when the viewer did not delete it; errors here
                    // are ignored so they cannot replace the method's result.
                    if (stSyncFile != null)
                    {
                        if (AuthFile.Exists(stSyncFile))
                        {
                            AuthFile.Delete(stSyncFile);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Swallows errors so that a failing detach does not disturb engine shutdown.
        /// </summary>
        private static void OnEngineExiting()
        {
            try
            {
                if (s_remoteOnlineHelpClient != null)
                {
                    s_remoteOnlineHelpClient.Detach();
                }
            }
            catch { }
        }

        /// <summary>
        /// Inserts the reason into the resource text and shows it as an error keyed
        /// "CannotNavigateOnlineHelp", passing the raw reason along as well.
        /// </summary>
        internal static void CannotNavigateOnlineHelp(string stReason)
        {
            string stMessage = string.Format(Resources.CannotNavigateOnlineHelp, stReason);
            APEnvironment.MessageService.Error(stMessage, "CannotNavigateOnlineHelp", stReason);
        }

        private static void CannotStartOnlineHelp(string stReason)
        {
            string stMessage = string.Format(Resources.CannotStartOnlineHelp, stReason);
            APEnvironment.MessageService.Error(stMessage, "CannotStartOnlineHelp", stReason);
        }

        /// <summary>
        /// Cached help folder, shared by GetOnlineHelpFolder, the URL prefix, the root and fallback
        /// .chm paths, and InvalidateCachedFolders.
        /// </summary>
        private static string s_stOnlineHelpFolder;
        /// <summary>
        /// Culture matching the cached folder; GetOnlineHelpRootChm writes it directly through its
        /// out argument.
        /// </summary>
        private static CultureInfo s_onlineHelpCultureInfo;

        /// <summary>
        /// Resolves the per-culture help folder under "&lt;RootFolder&gt;\Online Help" by walking
        /// from the configured culture, or the UI culture, up its parent chain. Example: "de-AT"
        /// tries "de-AT" and then "de". The parent of "de" is the invariant culture, which ends the
        /// loop. If neither folder exists, the result is "...\Online Help\en" with culture "en",
        /// and that folder is not checked for existence.
        /// </summary>
        internal static string GetOnlineHelpFolder(out CultureInfo onlineHelpCultureInfo)
        {
            // Recomputes if either cached value is missing, for example after
            // InvalidateCachedFolders clears the folder but keeps the culture.
            if (s_stOnlineHelpFolder == null || s_onlineHelpCultureInfo == null)
            {
                string stRootOnlineHelpFolder = Path.Combine(ComponentManager.Singleton.RootFolder, "Online Help");
                CultureInfo optionsCulture = OptionsHelper.OnlineHelpCulture;
                if (optionsCulture == null)
                {
                    optionsCulture = Thread.CurrentThread.CurrentUICulture;
                }
                while (!Equals(optionsCulture, CultureInfo.InvariantCulture))
                {

                    string stPath = Path.Combine(stRootOnlineHelpFolder, optionsCulture.Name);
                    if (Directory.Exists(stPath))
                    {
                        s_stOnlineHelpFolder = stPath;
                        s_onlineHelpCultureInfo = optionsCulture;
                        break;
                    }
                    else
                    {
                        optionsCulture = optionsCulture.Parent;
                    }
                }

                if (s_stOnlineHelpFolder == null)
                {
                    s_stOnlineHelpFolder = Path.Combine(stRootOnlineHelpFolder, "en");
                    s_onlineHelpCultureInfo = new CultureInfo("en");
                }
            }
            onlineHelpCultureInfo = s_onlineHelpCultureInfo;
            return s_stOnlineHelpFolder;
        }

        private static string s_stOnlineHelpUrlPrefix;

        /// <summary>
        /// Example: a help folder "&lt;root&gt;\Online Help\de" gives "ms-its:&lt;root&gt;\Online
        /// Help\de\".
        /// </summary>
        internal static string OnlineHelpUrlPrefix
        {
            get
            {
                if (s_stOnlineHelpUrlPrefix == null)
                {
                    CultureInfo onlineHelpCultureInfo;
                    s_stOnlineHelpUrlPrefix = String.Format(@"ms-its:{0}\", GetOnlineHelpFolder(out onlineHelpCultureInfo));
                }
                return s_stOnlineHelpUrlPrefix;
            }
        }

        private static string s_stOnlineHelpRootChm;

        /// <summary>
        /// Example: without an OEM ChmName and with ProductPathComponent "X", the result is
        /// "&lt;help folder&gt;\X.chm". The cached value is rebuilt when it or the shared culture
        /// is null.
        /// </summary>
        internal static string GetOnlineHelpRootChm(out CultureInfo onlineHelpCultureInfo)
        {
            if (s_stOnlineHelpRootChm == null || s_onlineHelpCultureInfo == null)
            {
                string chmName;
                if (APEnvironment.Engine.OEMCustomization.HasValue("OnlineHelp", "ChmName"))
                {
                    chmName = APEnvironment.Engine.OEMCustomization.GetStringValue("OnlineHelp", "ChmName");
                }
                else
                {
                    chmName = Path.ChangeExtension(APEnvironment.Engine.OEMCustomization.ProductPathComponent, ".chm");
                }
                // Passing s_onlineHelpCultureInfo as the out target refreshes the shared culture
                // cache in the same step.
                s_stOnlineHelpRootChm = Path.Combine(GetOnlineHelpFolder(out s_onlineHelpCultureInfo), chmName);
            }
            onlineHelpCultureInfo = s_onlineHelpCultureInfo;
            return s_stOnlineHelpRootChm;
        }

        private static string s_stOnlineHelpFallbackRootChm;

        internal static string OnlineHelpFallbackRootChm
        {
            get
            {
                if (s_stOnlineHelpFallbackRootChm == null)
                {
                    string fallbackChmName = null;
                    if (APEnvironment.Engine.OEMCustomization.HasValue("OnlineHelp", "FallbackChmName"))
                    {
                        fallbackChmName = APEnvironment.Engine.OEMCustomization.GetStringValue("OnlineHelp", "FallbackChmName");
                    }
                    if (fallbackChmName != null)
                    {
                        CultureInfo onlineHelpCultureInfo;
                        s_stOnlineHelpFallbackRootChm = Path.Combine(GetOnlineHelpFolder(out onlineHelpCultureInfo), fallbackChmName);
                    }
                    else
                    {
                        // An empty string marks "no fallback" so the lookup is not repeated, while
                        // null still means "not yet computed". Callers test the value with
                        // IsNullOrEmpty.
                        s_stOnlineHelpFallbackRootChm = string.Empty;
                    }
                }
                return s_stOnlineHelpFallbackRootChm;
            }
        }

        private static string s_stOnlineHelpExtensionFolder;

        internal static string OnlineHelpExtensionFolder
        {
            get
            {
                if (s_stOnlineHelpExtensionFolder == null)
                {
                    // Example: active profile "P" gives "<RootFolder>\Online Help\Extensions\P".
                    s_stOnlineHelpExtensionFolder = Path.Combine(
                        Path.Combine(
                            Path.Combine(
                                ComponentManager.Singleton.RootFolder,
                                "Online Help"),
                            "Extensions"),
                        APEnvironment.ProfileName);
                }
                return s_stOnlineHelpExtensionFolder;
            }
        }

        /// <summary>
        /// An OEM value under "Frame"/"OnlineHelpService" selects another implementation by type
        /// guid. The stored object must be a boxed Guid, or the unboxing cast throws
        /// InvalidCastException. Without that value, the built-in OnlineHelpService is used.
        /// </summary>
        internal static IOnlineHelpService CreateOnlineHelpService()
        {
            if (APEnvironment.Engine.OEMCustomization.HasValue("Frame", "OnlineHelpService"))
            {
                return APEnvironment.CreateOnlineHelpService(
                    (Guid)APEnvironment.Engine.OEMCustomization.GetValue("Frame", "OnlineHelpService"));
            }
            return new OnlineHelpService();
        }

        /// <summary>
        /// Clears only the cached paths. The cached culture is kept, but it is overwritten when
        /// GetOnlineHelpFolder runs again, which it must because the folder is now null. The web
        /// and viewer clients are not affected.
        /// </summary>
        internal static void InvalidateCachedFolders()
        {
            s_stOnlineHelpFolder = null;
            s_stOnlineHelpUrlPrefix = null;
            s_stOnlineHelpRootChm = null;
            s_stOnlineHelpFallbackRootChm = null;
            s_stOnlineHelpExtensionFolder = null;
        }
    }
}
