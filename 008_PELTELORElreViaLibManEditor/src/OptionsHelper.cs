namespace PELTELOR.ElreVia.LibManEditor
{
    using PELTELOR.ElreVia.Core;
    using PELTELOR.ElreVia.Core.Options;

    /// <summary>
    /// The options of the library manager editor (option key "LibManEditor").
    /// </summary>
    internal static class OptionsHelper
    {
        private const string KEY = "LibManEditor";

        /// <summary>
        /// Whether the command that adds a library without its placeholders is offered; off unless set.
        /// </summary>
        internal static bool ShowAddLibrariesWithoutPlaceholdersCommand
        {
            get
            {
                IOptionStorage storage = SystemInstances.Get(typeof(IOptionStorage).FullName) as IOptionStorage;
                IOptionKey key = storage?.GetRootKey(OptionRoot.HKLM).CreateSubKey(KEY);
                return key != null && key.HasValue("ShowAddLibrariesWithoutPlaceholdersCommand", typeof(bool)) && (bool)key["ShowAddLibrariesWithoutPlaceholdersCommand"];
            }
        }
    }
}
