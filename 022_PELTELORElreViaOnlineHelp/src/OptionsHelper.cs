using System;
using System.Globalization;

using PELTELOR.ElreVia.Core.Options;

namespace PELTELOR.ElreVia.OnlineHelp
{
    /// <summary>
    /// The online help settings: whether the web help is tried first, the address of the help web server
    /// and the culture of the help (none: the user interface culture).
    /// </summary>
    internal abstract class OptionsHelper
    {
        public static bool OnlineHelpFirstTryWeb
        {
            get { return OptionKey.HasValue(FIRST_TRY_WEB, typeof(bool)) ? (bool)OptionKey[FIRST_TRY_WEB] : true; }
        }

        public static string OnlineHelpServer
        {
            get { return OptionKey.HasValue(SERVER, typeof(string)) ? (string)OptionKey[SERVER] : String.Empty; }
        }

        public static CultureInfo OnlineHelpCulture
        {
            get { return OptionKey.HasValue(CULTURE, typeof(string)) ? new CultureInfo((string)OptionKey[CULTURE]) : null; }
        }

        private static IOptionKey OptionKey
        {
            get { return APEnvironment.OptionStorage.GetRootKey(OptionRoot.HKLM).CreateSubKey(SUB_KEY); }
        }

        private static readonly string FIRST_TRY_WEB = "FirstTryWeb";
        private static readonly string SERVER = "Server";
        private static readonly string CULTURE = "Culture";
        private static readonly string SUB_KEY = "{AB91AD5B-A221-457b-B0A7-04DEC62342CB}";
    }
}
