/*
 * Describes ELREVIA's command-line switches and options to the command-line service: two switches
 * and two options built on a shared base. Each takes its name from the ElreVia constants and its
 * help text from the resources. The base makes every option unique and optional, with no alias and
 * no default, and lets any value pass unless a subclass overrides Check.
 */
using System;
using System.Globalization;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Main.Properties;

namespace PELTELOR.ElreVia.Main
{
    class ElreViaSwitchNoUI : ICommandLineSwitchDescription
    {
        public string CmdName => ElreVia.CMDLINE_OPTION_NOUI;
        public string CmdDescription => Resources.SwitchNoUIDescription;
    }

    class ElreViaSwitchSkipUnlicensedPlugins : ICommandLineSwitchDescription
    {
        public string CmdName => ElreVia.CMDLINE_OPTION_SKIPUNLICENSEDPLUGINS;
        public string CmdDescription => Resources.SwitchSkipUnlicensedPluginsDescription;
    }

    abstract class ElreViaOption : ICommandLineOptionDescription
    {
        public bool Unique => true;
        public abstract string CmdName { get; }
        public abstract string CmdDescription { get; }
        public bool Mandatory => false;
        public string AliasFor => String.Empty;
        public string DefaultValue => String.Empty;
        /// <summary>
        /// Check signals a bad value by throwing; the base throws for nothing.
        /// </summary>
        public virtual void Check(string value) { }
    }

    /// <summary>
    /// Its Check builds a CultureInfo from the value and discards it, so only culture names the
    /// runtime knows get through.
    /// </summary>
    class ElreViaOptionCulture : ElreViaOption
    {
        public override string CmdName => ElreVia.CMDLINE_OPTION_CULTURE;
        public override string CmdDescription => Resources.OptionCultureDescription;
        // Throws for a culture name that does not exist.
        public override void Check(string value) => new CultureInfo(value);
    }

    /// <summary>The profile is checked when it is activated at start.</summary>
    class ElreViaOptionProfile : ElreViaOption
    {
        /// <summary>
        /// No Check override, so any value passes here.
        /// </summary>
        public override string CmdName => ElreVia.CMDLINE_OPTION_PROFILE;
        public override string CmdDescription => Resources.OptionProfileDescription;
    }
}
