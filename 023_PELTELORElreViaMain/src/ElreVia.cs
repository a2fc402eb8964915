/*
 * Works out how the desktop application starts and then runs either a windowed session or a
 * console-only session. Run first reads a few options from the raw command line. It stops if a
 * "Corrupted" marker file is found, checks whether other executables from the install folder are
 * running, and may finish deferred plug-in installations. It then hands a parsed CommandLine to
 * RunUI or RunNoUI. Both paths set up the component manager, culture, profile, system instances
 * and engine in that order, and they share the instance flags for crash-report handling and the
 * additional folder. Unhandled exceptions end the process through handlers that write or offer a
 * crash report.
 */
using System;
using System.Diagnostics;
using PELTELOR.ElreVia.Controls;
using PELTELOR.ElreVia.Controls.MessageBoxes;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Licensing;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Views;
using PELTELOR.ElreVia.Main.Properties;
using PELTELOR.ElreVia.Utilities;
using System.Security.Principal;
using System.IO;
using PELTELOR.ElreVia.Controls.Common;
using PELTELOR.ElreVia.PInvoke;
using System.Globalization;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;

namespace PELTELOR.ElreVia.Main
{
    class ElreVia
    {
        /// <summary>
        /// Type GUID passed to the component manager in RunUI to create the main IFrame instance.
        /// </summary>
        static readonly Guid GUID_FRAME = new Guid("{F9E83065-701C-4cb4-90D4-DDC4C1FB8EB6}");

        /// <summary>
        /// Compared with a message category's type GUID in OnMessageAdded, so that trace messages
        /// of that category go to standard output as plain text.
        /// </summary>
        static readonly Guid GUID_SCRIPTMESSAGECATEGORY = new Guid("{194B48A9-AB51-43ae-B9A9-51D3EDAADDF3}");
        const string SCRIPT_ENGINE_ITF = "PELTELOR.ElreVia.ScriptEngine.IScriptEngine";

        /// <summary>
        /// Option and switch names without a prefix; ContainsSwitch and GetOptionValue accept each
        /// with a "--", "-" or "/" prefix.
        /// </summary>
        internal const string CMDLINE_OPTION_PROFILE = "profile";
        internal const string CMDLINE_OPTION_CULTURE = "culture";
        internal const string CMDLINE_OPTION_NOUI = "noUI";
        internal const string CMDLINE_OPTION_SKIPUNLICENSEDPLUGINS = "skipunlicensedplugins";
        internal const string CMDLINE_OPTION_TEXTPROMPTS = "textPrompts";
        internal const string CMDLINE_OPTION_NOSHADOWCOPY = "noShadowCopy";
        internal const string CMDLINE_OPTION_AUTOSAVECRASHREPORT = "autoSaveCrashReport";
        internal const string CMDLINE_OPTION_ADDITIONALFOLDER = "additionalfolder";

        /// <summary>
        /// Standard handles captured in InitializeConsoleHandles before a console is attached, then
        /// put back afterwards.
        /// </summary>
        static SafeFileHandle _stdIn;
        static SafeFileHandle _stdOut;
        static SafeFileHandle _stdErr;

        /// <summary>
        /// Passed to the component manager as the shadow-copy setting before its plug-in cache is
        /// initialized.
        /// </summary>
        static bool _bUseShadowCopy = true;
        /// <summary>
        /// Set once in Run from the raw command line; both unhandled-exception handlers read it to
        /// write a crash report without asking.
        /// </summary>
        bool _autoSaveCrashReport;
        /// <summary>
        /// Value of the additional-folder option, or null when absent. It is used for the
        /// corruption check, the deferred-install helper's arguments and the component manager's
        /// additional root folder.
        /// </summary>
        string _stAdditionalFolder;

        void Run()
        {
            // The raw command line is scanned before any CommandLine object exists, because these
            // values are needed before the component manager is set up.
            var args = CommandLineWithoutExeName;
            _autoSaveCrashReport = ContainsSwitch(args, CMDLINE_OPTION_AUTOSAVECRASHREPORT);
            _stAdditionalFolder = GetOptionValue(args, CMDLINE_OPTION_ADDITIONALFOLDER);

            bool bNoUI = ContainsSwitch(args, CMDLINE_OPTION_NOUI);

            //Show error message if "Corrupted" file exists
            var stCurrentFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string stCorruptedFilePath = Path.Combine(stCurrentFolder, "Corrupted");

            // Report message also when "Corrupted" inside additional folder exists
            var stAdditionalFolder = _stAdditionalFolder;
            // A marker file named "Corrupted" next to the executable, or in the additional folder,
            // stops startup. The literal value "<Essentials>" is not treated as a folder to look
            // in.
            if (File.Exists(stCorruptedFilePath) ||
                !string.IsNullOrEmpty(stAdditionalFolder) && stAdditionalFolder != "<Essentials>" && File.Exists(Path.Combine(stAdditionalFolder, "Corrupted")))
            {
                if (bNoUI)
                {
                    Console.WriteLine(Resources.InstallationCorruptedMessage);
                    return;
                }
                else
                {
                    MessageBox.Show(Resources.InstallationCorruptedMessage, Resources.InstallationCorruptedCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            

            // Stays true when other instances are running, because completion is then skipped.
            // When they are not, it takes MaybeCompleteDeferredInstallations' result, which is
            // true only for a non-administrator. So pending installs are reported later only when
            // completion was not attempted here.
            bool bCheckPendingDeferredInstallations = true;
            bool bProcessesRunning = CheckForRunningProcesses();
            
            if (!bProcessesRunning)
                bCheckPendingDeferredInstallations = MaybeCompleteDeferredInstallations(bNoUI);

            new Action(() => RunUIOrNoUI(bNoUI, bCheckPendingDeferredInstallations, bProcessesRunning)).Invoke();
        }

        void RunUIOrNoUI(bool bNoUI, bool bCheckPendingDeferredInstallations, bool bProcessesRunning)
        {
            // The parsed command line is built once here and passed down. The helper methods in
            // this class work on the raw string instead.
            CommandLine cmdLine = new CommandLine();

            if (bNoUI)
            {
                RunNoUI(cmdLine, bCheckPendingDeferredInstallations, bProcessesRunning);
                return;
            }
            else
            {
                RunUI(cmdLine, bCheckPendingDeferredInstallations, bProcessesRunning);
                return;
            }
        }

        /// <summary>
        /// Lists every .exe in the folder of the current executable and returns true as soon as
        /// another process, not this one, has one of those files as its main module path. It
        /// returns false when none is found.
        /// </summary>
        static bool CheckForRunningProcesses()
        {
            var elreViaExes = Directory.GetFiles(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "*.exe");
            var processes = Process.GetProcesses();
            foreach (var p in processes)
            {
                try
                {
                    foreach (var exe in elreViaExes)
                    {
                        if (p.MainModule.FileName != exe) continue;
                        // Skips the current process, because its own executable is always in the
                        // list.
                        if (p.Id == Process.GetCurrentProcess().Id) continue;
                        return true;
                    }
                }
                catch(Win32Exception)
                {
                // a 32-bit process cannot access the modules of a 64-bit process
                }
                catch (InvalidOperationException)
                {
                // process ended in between
                }
            }
            return false;
        }

		/// <summary>
		/// The test is a case-sensitive substring search over the whole argument string. The switch
		/// therefore counts wherever its text appears, and "-name" also matches inside "--name".
		/// </summary>
		bool ContainsSwitch(string args, string stSwitch)
        {
            return (args.Contains($"--{stSwitch}") || args.Contains($"-{stSwitch}") || args.Contains($"/{stSwitch}"));
        }
        /// <summary>
        /// Finds the first prefixed occurrence of the option and reads its value after one
        /// separator character. A quoted value ends at the next double quote, and an unquoted one
        /// ends at the next space or at the end of the string. For example, from `--profile="My
        /// Prof" -noUI` it returns "My Prof", and from `--additionalfolder=D:\x -noUI` it returns
        /// "D:\x". It returns null when the option is absent or when the remaining text is empty.
        /// </summary>
        string GetOptionValue(string args, string stOption)
        {
            string stPrefix;
            if (args.Contains($"--{stOption}")) { stPrefix = $"--{stOption}"; }
            else if (args.Contains($"-{stOption}")) { stPrefix = $"-{stOption}"; }
            else if (args.Contains($"/{stOption}")) { stPrefix = $"/{stOption}"; }
            else return null;

            if (!string.IsNullOrEmpty(args))
            {
                // Index of the character right after the option name, normally the "=" separator.
                // It is skipped by the +1 and +2 offsets below.
                int nSepIdx = args.IndexOf(stPrefix) + stPrefix.Length;
                char[] aTermChars;
                string stOptionValue;
                if (args.ElementAt(nSepIdx + 1) == '\"')
                {
                    stOptionValue = args.Substring(nSepIdx + 2);
                    aTermChars = new char[] { '\"' };
                }
                else
                {
                    stOptionValue = args.Substring(nSepIdx + 1);
                    aTermChars = new char[] { ' ' };
                }
                // If the first character is already a terminator, an empty string is returned. The
                // second branch returns the whole rest when no terminator follows.
                for (int i = 0; i < stOptionValue.Length; i++)
                {
                    if (aTermChars.Contains(stOptionValue.ElementAt(i)))
                    {
                        return stOptionValue.Substring(0, i);
                    }
                    else if (i == stOptionValue.Length - 1)
                        return stOptionValue;
                }
            }
            return null;
        }


        /// <summary>
        /// Strips the executable path from Environment.CommandLine and keeps everything after the
        /// character that ends it. For `"C:\app\a.exe" --noUI`, the closing quote is found at index
        /// 13 and " --noUI" is returned. For `a.exe --noUI`, the space at index 5 gives "--noUI".
        /// With no terminator, an empty string is returned.
        /// </summary>
        static string CommandLineWithoutExeName
        {
            get
            {
                string stCommandLine = Environment.CommandLine;
                if (string.IsNullOrEmpty(stCommandLine)) return string.Empty;
                int lenExeName = -1;
                switch (stCommandLine[0])
                {
                    case '\"':
                        lenExeName = stCommandLine.IndexOf('\"', 1);
                        break;

                    case '\'':
                        lenExeName = stCommandLine.IndexOf('\'', 1);
                        break;

                    default:
                        lenExeName = stCommandLine.IndexOf(' ', 1);
                        break;
                }
                if (lenExeName < 0 || lenExeName >= stCommandLine.Length)
                    return string.Empty;

                return stCommandLine.Substring(lenExeName + 1);
            }
        }

        /// <summary>
        /// The windowed session runs in this order: validate the command line, load plug-ins behind
        /// a wait form, report pending installs, apply the culture, choose the profile, show the
        /// splash, create system instances and the frame, then run the message loop. Each early
        /// return before system instances are created leaves the process to exit from Main.
        /// </summary>
        void RunUI(CommandLine cmdLine, bool bCheckPendingDeferredInstallations, bool bProcessesRunning)
        {
            string stMessage = CmdLineHelper.CheckPositionOfHandleUrl(cmdLine);
            if (!string.IsNullOrEmpty(stMessage))
            {
                DisplayMessage.Error(stMessage);
                return;
            }

            // Registered before plug-ins load, so that failures during loading already reach the
            // crash dialog.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            InitializeComponentManagerUI(cmdLine);
            if (bCheckPendingDeferredInstallations)
                ReportPendingDeferredInstallations(false, bProcessesRunning);

            // Culture is applied after the component manager is initialized, because the fallback
            // reads its startup-culture settings.
            if (SetStartupCultureUI(cmdLine) == false) return;

            string stProfile = SetProfileUI(cmdLine);
            if (stProfile == null) return;

            // The splash subscriptions are made before the active profile is set and system
            // instances are created, because both report progress to the splash.
            Splasher.Show();
            Splasher.FormCreated += OnSplasherFormCreated;

            ComponentManager.Singleton.PlugInCache.LicenseCheckProgressChanged += OnPlugInCacheLicenseCheckProgressChanged;

            try
            {
                // Setting an unknown profile name throws; any exception here is shown as an
                // invalid-profile message and ends the session.
                ComponentManager.Singleton.ActiveProfileName = stProfile;
            }
            catch
            {
                DisplayMessage.Error(string.Format(Resources.InvalidProfile, stProfile));
                return;
            }
            Debug.Assert(ComponentManager.Singleton.ActiveProfile != null);

            ReportScritingEnvironment(false);

            // May start a new process and exit this one, so it runs before system instances are
            // created.
            SetupHighDpiAppCompat();

            // OnCreateSystemInstances receives progress for each type created and forwards it to
            // the splash.
            ComponentManager.Singleton.CreateSystemInstances(OnCreateSystemInstances);
            try
            {
                Form frmFrame = null;
                try
                {
                    // Returns null when the engine lacks the IEngine9 interface, and the
                    // command-line cache step below is then skipped.
                    IEngine9 engine = InitializeEngine();

                    SystemInstances.Engine.Frame = ComponentManager.Singleton.CreateInstance<IFrame>(GUID_FRAME);

                    string stAdditionalFilesErrors = "";
                    if (engine != null)
                    {
                        //do we have switches
                        var additionalFilesAndFoldersParameters = engine.CommandLineManager.CreateCommandLineInfoCache();
                        if (additionalFilesAndFoldersParameters != null)
                        {
                            foreach (string stAdditionalFileOrFolderParameter in additionalFilesAndFoldersParameters)
                            {
                                // Each entry from the command-line cache is joined into a single
                                // newline-separated text that is reported as one error.
                                stAdditionalFilesErrors += stAdditionalFileOrFolderParameter + "\n";
                            }
                        }
                        
                    }
                    if (!string.IsNullOrEmpty(stAdditionalFilesErrors))
                    {
                        // The error is reported through the engine on its primary thread.
                        SystemInstances.Engine.InvokeInPrimaryThread(new ReportErrorDelegate(ReportError), new object[] { stAdditionalFilesErrors }, true);
                    }
                    // The splash and the license-progress handler are detached only after the
                    // frame exists, so they cover frame creation too.
                    Splasher.FormCreated -= OnSplasherFormCreated;
                    Splasher.Close();

                    ComponentManager.Singleton.PlugInCache.LicenseCheckProgressChanged -= OnPlugInCacheLicenseCheckProgressChanged;

                    frmFrame = SystemInstances.Engine.Frame.Form;
                    frmFrame.Activate();
                    frmFrame.Focus();
                    frmFrame.BringToFront();
                }
                catch (Exception ex)
                {
                    DisplayMessage.Error(string.Format(Resources.FrameInstantiationFailed, ex.Message));
                    SystemInstances.Engine.Shutdown();
                    return;
                }

                // Application.Run blocks until the frame closes; the finally block then shuts the
                // engine down.
                if (frmFrame != null)
                    Application.Run(frmFrame);
            }
            finally
            {
                SystemInstances.Engine.Shutdown();
            }
        }

        /// <summary>
        /// Loads the plug-ins on a worker thread while this UI thread keeps a wait form responsive.
        /// WaitMessage blocks until a window message arrives and DoEvents handles it, so the loop
        /// does not spin. The loop ends once the worker thread is no longer alive.
        /// </summary>
        void InitializeComponentManagerUI(CommandLine cmdLine)
        {
            PleaseWaitForm pleaseWait = null;
            try
            {
                pleaseWait = new PleaseWaitForm();
                pleaseWait.Show();

                Thread t = new Thread(() =>
                {
                    try
                    {
                        InitializeComponentManager(cmdLine);
                    }
                    finally
                    {
                        // Posts a message so the waiting UI thread wakes up when this thread ends.
                        pleaseWait.BeginInvoke(new Action(() => { }));
                    }
                });
                t.Name = "Initialize Component Manager";

                t.Start();
                while (t.IsAlive)
                {
                    User32.WaitMessage();
                    Application.DoEvents();
                }
            }
            finally
            {
                if (pleaseWait != null)
                    pleaseWait.Close();
            }
        }

        /// <summary>
        /// Returns false only when the culture option names a culture that CultureInfo rejects;
        /// RunUI then stops. Setting DefaultThreadCurrentUICulture makes threads started later use
        /// the same UI culture.
        /// </summary>
        bool SetStartupCultureUI(CommandLine cmdLine)
        {
            string stCulture = cmdLine.GetOptionValue(CMDLINE_OPTION_CULTURE);
            if (stCulture != null)
            {
                try
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(stCulture);
                    CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture;

                    ComponentManager.Singleton.CultureOverride = Thread.CurrentThread.CurrentUICulture;
                }
                catch (Exception e)
                {
                    DisplayMessage.Error(e.Message);
                    return false;
                }
            }
            else if (!ComponentManager.Singleton.SameStartupCultureAsOS)
            {
                Thread.CurrentThread.CurrentUICulture = ComponentManager.Singleton.SpecificStartupCulture;
                CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            }

            return true;
        }

        /// <summary>
        /// Returns the profile option or the profile picked in the dialog. It returns null when the
        /// dialog is closed without OK, and RunUI then ends.
        /// </summary>
        string SetProfileUI(CommandLine cmdLine)
        {
            string stProfile = cmdLine.GetOptionValue(CMDLINE_OPTION_PROFILE);
            if (stProfile == null)
            {
                SelectProfileDialog dialog = new SelectProfileDialog();
                if (dialog.ShowDialog() == DialogResult.OK)
                    stProfile = dialog.Profile;
            }
            return stProfile;
        }

        /// <summary>
        /// Reports a problem only when a "runscript" option is given (compared without case) and
        /// the plug-in cache has no type for the script-engine interface.
        /// </summary>
        void ReportScritingEnvironment(bool bNoUI)
        {
            bool bScriptCommandLineOption = (from o in new CommandLine().Options
                                             where String.Equals(o, "runscript", StringComparison.OrdinalIgnoreCase)
                                             select o).Any();
            if (bScriptCommandLineOption)
            {
                if ((from itf in ComponentManager.Singleton.PlugInCache.GetTypes(SCRIPT_ENGINE_ITF) select itf).Any() == false)
                {
                    string stProblem = Resources.NoScriptEngine;
                    if (bNoUI)
                        Console.Error.WriteLine(stProblem);
                    else
                        DisplayMessage.Error(stProblem);
                }
            }
        }

        /// <summary>
        /// Restarts only when the helper says a restart is needed and no console, script or
        /// execute-command mode was requested.
        /// </summary>
        void SetupHighDpiAppCompat()
        {
            bool bNeedsRestart;
            HighDpiAppCompatHelper.SetupAppCompat(out bNeedsRestart);
            if (!bNeedsRestart)
                return;

            // Never restart if we're in -noUI, scripting or -executeCommand mode:
            var commandLine = new CommandLine();
            bool hasNoUiSwitch = commandLine.Switches.Any(s => string.Equals(s, "noui", StringComparison.OrdinalIgnoreCase));
            bool hasScriptOption = commandLine.Options.Any(o => string.Equals(o, "runscript", StringComparison.OrdinalIgnoreCase));
            bool hasExecuteCommandOption = commandLine.Options.Any(o => string.Equals(o, "executecommand", StringComparison.OrdinalIgnoreCase));
            if (hasNoUiSwitch || hasScriptOption || hasExecuteCommandOption)
                return;

            // Restart ELREVIA to make the AppCompat change effective.
            // The restart command line shouldn't contain switches or file names because we don't want to activate
            // side-effects of the switches/files a second time.
            // Exceptions: Set profile.
            try
            {
                // Only the active profile is passed on, with embedded double quotes escaped as \",
                // so the new process starts with the same profile. Environment.Exit then ends this
                // process. Any failure to start is ignored and startup continues here.
                var startInfo = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location)
                {
                    Arguments = string.Format("--profile=\"{0}\"", ComponentManager.Singleton.ActiveProfileName?.Replace("\"", "\\\"")),
                    WindowStyle = ProcessWindowStyle.Normal
                };
                Process.Start(startInfo);
                Environment.Exit(0);
            }
            catch 
            { }
        }

        void OnSplasherFormCreated(object sender, EventArgs e)
        {
            Splasher.SetStatusInfo(Resources.CheckingLicenses, Resources.Initialize, 0, 1);
        }

        void OnPlugInCacheLicenseCheckProgressChanged(object sender, LicenseProgressEventArgs e)
        {
            Splasher.SetStatusInfo(Resources.CheckingLicenses, e.ComponentName, e.CompletedJobs, e.TotalJobs);
        }

        /// <summary>
        /// Automatically complete any deferred installations (only Admins with elevated rights can do this)
        /// </summary>
        bool MaybeCompleteDeferredInstallations(bool bAndexit)
        {
            bool bCanProceed = false;
            using (var identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    // The helper executable is expected next to the current executable. It
                    // receives this process id and, when given, the additional folder with double
                    // quotes escaped.
                    string stImp = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "IPMCLI.exe");
                    string stCommandLineArguments;
                    if (!String.IsNullOrEmpty(_stAdditionalFolder))
                        stCommandLineArguments = string.Format("--af=\"{0}\" --cdi --callingProcessId=\"{1}\"", _stAdditionalFolder.Replace("\"", "\\\""), Process.GetCurrentProcess().Id);
                    else
                        stCommandLineArguments = string.Format("--cdi --callingProcessId=\"{0}\"", Process.GetCurrentProcess().Id);

                    ProcessStartInfo info = new ProcessStartInfo(stImp, stCommandLineArguments);
                    // The helper's output is redirected and no window is created, so its progress
                    // lines can be read below.
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;
                    info.RedirectStandardOutput = true;
                    info.RedirectStandardError = true;

                    PleaseWaitForm pleaseWait = null;
                    try
                    {
                        string stOldDIPleaseWait = "";
                        // In windowed mode, a wait form shows progress. Its label text is kept so
                        // that each progress line can be appended below it.
                        if (!bAndexit)
                        {
                            pleaseWait = new PleaseWaitForm(true);
                            pleaseWait.Show();
                            stOldDIPleaseWait = pleaseWait._labelDI.Text;
                            pleaseWait._labelDI.Text = pleaseWait._label1.Text;
                        }

                        var process = Process.Start(info);
                        var stream = process.StandardOutput;
                        // Standard error is read asynchronously, while standard output is read
                        // synchronously in the loop below.
                        process.BeginErrorReadLine();

                        string stDetailedErrors = "";
                        string stLine = "";
                        string stInvariantAreaForDIOldLan = "Processing deferred installations ";
                        while (stream.EndOfStream == false)
                        {
                            stLine = stream.ReadLine();
                            // Output is only inspected in windowed mode. In console mode, lines
                            // are read and dropped, so the detail text stays empty.
                            if (!bAndexit)
                            {
                                // Lines starting with this fixed English prefix are progress
                                // updates and replace the label's second line; all other lines are
                                // collected as error details.
                                if (stLine.StartsWith(stInvariantAreaForDIOldLan))
                                {
                                    pleaseWait._labelDI.Text = stOldDIPleaseWait + Environment.NewLine + stLine.Substring(stInvariantAreaForDIOldLan.Length);
                                }
                                else
                                    stDetailedErrors += stLine + Environment.NewLine;
                                
                                // Lets the wait form repaint between lines, because this loop runs
                                // on the UI thread.
                                Application.DoEvents();
                            }
                        }

                        process.WaitForExit();
                        if (process.ExitCode != 0)/*error*/
                        {
                            string stErrorMessage = Resources.CompleteDeferredInstallFailed;
                            if (bAndexit)
                            {
                                Console.Error.WriteLine(stErrorMessage + Environment.NewLine + stDetailedErrors);
                            }
                            else
                            {
                                if (MessageBox.Show(stErrorMessage + Environment.NewLine + stDetailedErrors + Environment.NewLine + Resources.ClearDeferred, "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                {
                                    // Reuses the same start info with new arguments to run the
                                    // helper again and clear the deferred installations, then
                                    // waits for it to finish.
                                    info.Arguments = "-cldi=\"true\"";
                                    var clearProcess = Process.Start(info);
                                    clearProcess.BeginOutputReadLine();
                                    clearProcess.BeginErrorReadLine();
                                    clearProcess.WaitForExit();
                                }
                            }
                        }
                            
                    }
                    finally
                    {
                        if (pleaseWait != null)
                            pleaseWait.Close();
                    }
                }
                else
                    bCanProceed = true;
            }
            return bCanProceed;
        }

        /// <summary>
        /// Reports only when the deferred-install folder has at least one subfolder and, anywhere
        /// below it, a "*.plugin.dll" or "prepare_*.plugin.dll.txt" file. The message says whether
        /// other instances are running.
        /// </summary>
        void ReportPendingDeferredInstallations(bool bNoUI, bool bProcessesRunning)
        {
            string stDeferredInstallFolder = ComponentManager.Singleton.DeferredInstallFolder;
            if (Directory.Exists(stDeferredInstallFolder) && Directory.GetDirectories(stDeferredInstallFolder).Length != 0)
                if (Directory.GetFiles(stDeferredInstallFolder, "*.plugin.dll", SearchOption.AllDirectories).Length != 0 || Directory.GetFiles(stDeferredInstallFolder, "prepare_*.plugin.dll.txt", SearchOption.AllDirectories).Length != 0)
                {
                    if (bNoUI)
                    {
                        if (bProcessesRunning)
                            Console.WriteLine(Resources.PendingDeferredInstallationsFoundWithProcessesRunning);
                        else
                            Console.WriteLine(Resources.PendingDeferredInstallationsFound);
                    }
                    else
                    {
                        if (bProcessesRunning)
                            DisplayMessage.Information(Resources.PendingDeferredInstallationsFoundWithProcessesRunning);
                        else
                            DisplayMessage.Information(Resources.PendingDeferredInstallationsFound);
                    }
                }
        }

        /// <summary>
        /// When the engine has the IEngine9 interface, it is initialized with this class's switch
        /// and option descriptions and returned. Otherwise the plain Initialize is called and null
        /// is returned.
        /// </summary>
        static IEngine9 InitializeEngine()
        {
            var Engine = SystemInstances.Engine as IEngine9;
            if (Engine != null)
            {
                var switches = new List<ICommandLineSwitchDescription> {
                    new ElreViaSwitchNoUI(),
                    new ElreViaSwitchSkipUnlicensedPlugins()
                };
                var options = new List<ICommandLineOptionDescription> {
                    new ElreViaOptionCulture(),
                    new ElreViaOptionProfile()
                };
                Engine.Initialize(switches, options, null);
            }
            else
                SystemInstances.Engine.Initialize();
            return Engine;
        }

        /// <summary>
        /// The console session mirrors RunUI without any forms. Errors go to standard error, and
        /// each failure ends the process with exit code 1 through Environment.Exit instead of
        /// returning.
        /// </summary>
        void RunNoUI(CommandLine cmdLine, bool bCheckPendingDeferredInstallations, bool bProcessesRunning)
        {
            // Runs first, so that every Console write below reaches a console.
            InitializeConsoleHandles();

            string stMessage = CmdLineHelper.CheckPositionOfHandleUrl(cmdLine);
            if (!string.IsNullOrEmpty(stMessage))
            {
                Console.Error.WriteLine(string.Format(Resources.Error, stMessage));
                Environment.Exit(1);
            }

            AppDomain.CurrentDomain.UnhandledException += OnUnhandledExceptionNoUI;

            // The second argument makes InitializeComponentManager pick the console license
            // reporter unless unlicensed plug-ins are to be skipped.
            InitializeComponentManager(cmdLine, true);
            if (bCheckPendingDeferredInstallations)
                ReportPendingDeferredInstallations(true, bProcessesRunning);

            string stCulture = cmdLine.GetOptionValue(CMDLINE_OPTION_CULTURE);
            if (stCulture != null)
            {
                try
                {
                    // Unlike SetStartupCultureUI, only the current thread's UI culture is set
                    // here.
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(stCulture);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    Environment.Exit(1);
                }
            }
            else if (!ComponentManager.Singleton.SameStartupCultureAsOS)
                Thread.CurrentThread.CurrentUICulture = ComponentManager.Singleton.SpecificStartupCulture;

            string stProfile = cmdLine.GetOptionValue(CMDLINE_OPTION_PROFILE);
            if (stProfile == null)
            {
                Console.Error.WriteLine(Resources.PleaseSpecifyAProfile);
                Environment.Exit(1);
            }

            try
            {
                ComponentManager.Singleton.ActiveProfileName = stProfile;
            }
            catch
            {
                string stError = string.Format(Resources.InvalidProfile, stProfile);
                Console.Error.WriteLine(stError);
                Environment.Exit(1);
                return;
            }

            Debug.Assert(ComponentManager.Singleton.ActiveProfile != null);

            ReportScritingEnvironment(true);

            // A null progress callback is passed because no splash exists in this mode.
            ComponentManager.Singleton.CreateSystemInstances(null);
            try
            {
                ((IEngine2)SystemInstances.Engine).SetMessageService(new ConsoleMessageService(!cmdLine.ContainsSwitch(CMDLINE_OPTION_TEXTPROMPTS)));
                // OnMessageAdded writes every stored message to the console.
                SystemInstances.MessageStorage.MessageAdded += OnMessageAdded;

                InitializeEngine();

                // The Ctrl+C handler throws, which ends the session through
                // OnUnhandledExceptionNoUI.
                Console.CancelKeyPress += Console_CancelKeyPress;
                try
                {
                    Console.TreatControlCAsInput = false;
                }
                catch
                {
                    // Console.TreatControlCAsInput is not available in every console environment
                }

                ((IEngine7) SystemInstances.Engine).ReportConsoleReady();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(string.Format(Resources.FrameInstantiationFailed, ex.Message));
                SystemInstances.Engine.Shutdown();
                Environment.Exit(1);
                return;
            }
            finally
            {
                SystemInstances.Engine.Shutdown();
            }

        }

        /// <summary>
        /// Used with InvokeInPrimaryThread in RunUI to run ReportError on the engine's primary
        /// thread.
        /// </summary>
        private delegate void ReportErrorDelegate(string stError);
        private void ReportError(string stErrorMessage)
        {
            SystemInstances.MessageService.Error(stErrorMessage, "ElreViaReportError");
        }

        void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Console.Error.WriteLine("User pressed CTRC-C, shutting down...");
            // The exception is not caught in this class, so it reaches the unhandled-exception
            // handler registered in RunNoUI, and that handler exits with code 1.
            throw new Exception("User pressed CTRC-C");
        }

        /// <summary>
        /// The standard handles are read before a console is attached and are set back afterwards
        /// when valid. Output that was redirected, for example to a file, stays redirected.
        /// Otherwise the console of the parent process is attached, or a new one is created.
        /// </summary>
        static void InitializeConsoleHandles()
        {
            _stdIn = Kernel32.GetStdHandle(StdHandleType.Input);
            _stdOut = Kernel32.GetStdHandle(StdHandleType.Output);
            _stdErr = Kernel32.GetStdHandle(StdHandleType.Error);
            if (!Kernel32.AttachConsole(-1))
                Kernel32.AllocConsole();
            if (!_stdIn.IsInvalid)
                Kernel32.SetStdHandle(StdHandleType.Input, _stdIn);
            if (!_stdOut.IsInvalid)
                Kernel32.SetStdHandle(StdHandleType.Output, _stdOut);
            if (!_stdErr.IsInvalid)
                Kernel32.SetStdHandle(StdHandleType.Error, _stdErr);
        }

        /// <summary>
        /// The static shadow-copy and additional-folder settings are applied first. The plug-in
        /// cache is then initialized with a license reporter. Skipping unlicensed plug-ins takes
        /// priority over console mode.
        /// </summary>
        void InitializeComponentManager(CommandLine cmdLine, bool bNoUi = false)
        {
            ComponentManager.SetSetShadowCopyFiles(_bUseShadowCopy);
            if(!string.IsNullOrEmpty(_stAdditionalFolder))
                ComponentManager.SetAdditionalRootFolder(_stAdditionalFolder);
            var x = new ComponentManager5();

            bool restartProcessRequired;
            ILicensingInitializationReporter licInitReporter;

            var skipUnlicensedPlugins = cmdLine.ContainsSwitch(CMDLINE_OPTION_SKIPUNLICENSEDPLUGINS);
            if (skipUnlicensedPlugins)
            {
                licInitReporter = new SkipUnlicensedPluginsLicensingInitializationReporter();
            }
            else if (bNoUi)
            {
                licInitReporter = new NoUiLicensingInitializationReporter();
            }
            else
            {
                licInitReporter = new LicensingInitializationReporter();
            }

            // When restartProcessRequired comes back true, this process starts a copy of itself
            // with the same command line and exits with code 0.
            ComponentManager.Singleton.InitializePlugInCache(null, licInitReporter, out restartProcessRequired);
            // Note: If !bNoUi, InitializePlugInCache may block and display a UI for some time waiting for license checks.

            if (restartProcessRequired)
            {
                // restart current process if possible
                var builder = new StringBuilder();

                // wrap every option & switch in its own string & quotes
                try
                {
                    if (cmdLine.Options != null)
                    {
                        foreach (var opt in cmdLine.Options)
                        {
                            // Options become ` --name="value"`, switches become ` --name`, and
                            // subjects are quoted. For example, profile "Default", switch noUI and
                            // subject a.txt give ` --profile="Default" --noUI "a.txt"`.
                            builder.AppendFormat(" --{0}=\"{1}\"", opt, cmdLine.GetOptionValue(opt)?.Replace("\"", "\\\""));
                        }
                    }
                    if (cmdLine.Switches != null)
                    {
                        foreach (var sw in cmdLine.Switches)
                        {
                            builder.AppendFormat(" --{0}", sw);
                        }
                    }
                    if (cmdLine.Subjects != null)
                    {
                        foreach (var sw in cmdLine.Subjects)
                        {
                            builder.AppendFormat(" \"{0}\"", sw?.Replace("\"", "\\\""));
                        }
                    }
                }
                catch
                {
                // do nothing
                // results in launching ELREVIA without the remaining switches/options
                }

                // If building the arguments failed, the new process is started with only the part
                // that was built before the failure.
                Process.Start(Application.ExecutablePath, builder.ToString());
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Progress callback for creating system instances. It shows the active profile and the
        /// plug-in title, or an empty title when no plug-in name is given.
        /// </summary>
        void OnCreateSystemInstances(PlugInName name, Guid typeGuid, int nCurrentType, int nTotalTypes)
        {
            string stType = string.Empty;
            if (name != null)
                stType = ComponentManager.Singleton.PlugInCache.GetPlugInInformation(name).Title;
            Splasher.SetStatusInfo(ComponentManager.Singleton.ActiveProfileName, stType, nCurrentType, nTotalTypes);
        }

        /// <summary>
        /// Writes a crash report without asking when auto-save was requested; otherwise it only
        /// notifies the component manager. Either way, the process exits with code 1.
        /// </summary>
        void OnUnhandledExceptionNoUI(object sender, UnhandledExceptionEventArgs e)
        {
            if (_autoSaveCrashReport)
            {
                using (var bugReport = new BugReport((Exception)e.ExceptionObject, ComponentManager.Singleton))
                {
                    bugReport.SetOptions(string.Empty, false, true);
                    bugReport.Process(_autoSaveCrashReport);
                }
            }
            else
                ComponentManager.Singleton.NotifyUnhandledException(e);

            Environment.Exit(1);
        }


        /// <summary>
        /// The component manager is notified first. A debugger, if attached, then breaks. The bug
        /// report is either saved directly or offered in the crash dialog, which can also start a
        /// new instance before this process exits with code 1.
        /// </summary>
        void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ComponentManager.Singleton.NotifyUnhandledException(e);

            if (Debugger.IsAttached)
                Debugger.Break();

            using (var bugReport = new BugReport((Exception)e.ExceptionObject, ComponentManager.Singleton))
            {
                if (_autoSaveCrashReport)
                {
                    bugReport.SetOptions(string.Empty, false, true);
                    bugReport.Process(_autoSaveCrashReport);
                }
                else
                {
                    // create CrashDialog object
                    var crashDialog = new CrashDialog();
                    crashDialog.SetBugReport(bugReport);
                    if (crashDialog.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            // Runs only when the dialog is confirmed with OK. A failure while
                            // processing the report is shown in a message box, so the process
                            // still reaches the restart step and exit.
                            bugReport.Process(false);
                        }
                        catch(Exception ec)
                        {
                            MessageBox.Show(ec.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }

                    // restart on option
                    if (crashDialog.Restart)
                    {
                        try
                        {
                            var startInfo = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location)
                            {
                                WindowStyle = ProcessWindowStyle.Normal
                            };
                            Process.Start(startInfo);
                        }
                        catch (Exception ec)
                        {
                            MessageBox.Show(ec.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
            Environment.Exit(1);
        }

        /// <summary>
        /// A prefix or number is put in front of the text: prefix "E", number 42 and text "Failed"
        /// give "E42: Failed". A null prefix with number 7 gives "7: Failed", and a prefix without
        /// a number gets 0. Trace messages of the script category go to standard output as they
        /// are; everything else goes to standard error as "category: severity: text".
        /// </summary>
        static void OnMessageAdded(IMessageCategory category, IMessage message)
        {
            var stMessage = message.Text;
            if (message is IMessage4 message4)
                if (message4.Prefix != null || message4.Number.HasValue)
                    stMessage = string.Format("{0}{1}: {2}", message4.Prefix ?? "", message4.Number ?? 0, stMessage);

            if (message.Severity == Severity.Trace)
            {
                TypeGuidAttribute guid = TypeGuidAttribute.FromObject(category);
                if (guid != null)
                {
                    if (GUID_SCRIPTMESSAGECATEGORY.Equals(guid.Guid))
                    {
                        Console.WriteLine(stMessage);
                        return;
                    }
                }
            }
            Console.Error.WriteLine("{0}: {1}: {2}", category.Text, message.Severity, stMessage);
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs and forms on this thread.
        /// </summary>
        [STAThread]
		static void Main()
        {            
            Application.EnableVisualStyles();
            Application.DoEvents();

            ElreVia elreVia = new ElreVia();
            elreVia.Run();
            // Exits with code 0 whenever Run returns, including after an error shown in windowed
            // mode; only the console path's explicit exits use code 1.
            Environment.Exit(0);
        }
    }
}
