/*
 * Declares the optional, unique "onlinehelplogfile" command-line option with an empty default.
 * Common.StartHelpInOfflineViewer reads it and forwards any non-empty value to OnlineHelp2.exe as
 * --logfile.
 */
using System;



using PELTELOR.ElreVia.OnlineHelp.Properties;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.OnlineHelp
{
    [TypeGuid("A6295473-8692-4820-A0B1-E85654F0E3EA")]
    internal class OnlineHelpOptionLogFile : ICommandLineOptionDescription
    {
        #region ICommandLineOptionDescription Members

        public bool Unique
        {
            get { return true; }
        }

        public string CmdName
        {
            get { return "onlinehelplogfile"; }
        }

        public string CmdDescription
        {
            get { return Resources.OnlineHelpOptionLogFile_Description; }
        }

        public bool Mandatory
        {
            get { return false; }
        }

        public string AliasFor
        {
            get { return String.Empty; }
        }

        public string DefaultValue
        {
            get { return String.Empty; }
        }

        /// <summary>
        /// Any value is accepted; no validation happens here.
        /// </summary>
        public void Check(string value)
        {
        }

        #endregion
    }
}
