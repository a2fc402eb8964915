namespace PELTELOR.ElreVia.LibManEditor
{
    internal static class Common
    {
        /// <summary>
        /// Splits a placeholder argument of the old batch format, "#name" or "#name=default resolution".
        /// </summary>
        internal static void ParsePlaceholderSpec(string stSpec, out string stPlaceholderName, out string stDefaultResolution)
        {
            string stText = stSpec.Substring(1);
            int nIndex = stText.IndexOf('=');
            stPlaceholderName = (nIndex < 0 ? stText : stText.Substring(0, nIndex)).Trim();
            stDefaultResolution = nIndex < 0 ? null : stText.Substring(nIndex + 1).Trim();
        }
    }
}
