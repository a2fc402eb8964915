/*
 * Gives typed access to the plug-in's localized texts. Each property looks up the resource of the
 * same name in this assembly's Strings resources, through one shared ResourceManager. The lookup
 * runs on every read, so the current UI culture at that moment picks the language, and nothing is
 * cached by these properties.
 */
namespace PELTELOR.ElreVia.StaticAnalysisManager
{
    /// <summary>The strings of Strings.resx.</summary>
    internal static class Strings
    {
        /// <summary>
        /// The base name must match the namespace and name of the embedded resources; otherwise the
        /// first lookup throws at run time instead of returning a text.
        /// </summary>
        static readonly System.Resources.ResourceManager s_rm = new System.Resources.ResourceManager("PELTELOR.ElreVia.StaticAnalysisManager.Strings", typeof(Strings).Assembly);

        /// <summary>
        /// A name that the resources do not contain reads as null rather than throwing.
        /// </summary>
        internal static string StandardMetricsViewName => s_rm.GetString("StandardMetricsViewName");
        internal static string StandardMetricsViewDescription => s_rm.GetString("StandardMetricsViewDescription");
        internal static string Calculate => s_rm.GetString("Calculate");
        internal static string CopyTable => s_rm.GetString("CopyTable");
        internal static string PrintTable => s_rm.GetString("PrintTable");
        internal static string ExportTable => s_rm.GetString("ExportTable");
        internal static string KiviatDiagram => s_rm.GetString("KiviatDiagram");
        internal static string Configure => s_rm.GetString("Configure");
        internal static string OpenPou => s_rm.GetString("OpenPou");
        internal static string CSVFileFilter => s_rm.GetString("CSVFileFilter");
        internal static string ExportMetricSaveDialog_Title => s_rm.GetString("ExportMetricSaveDialog_Title");
        internal static string ViewStandardMetricsCommandName => s_rm.GetString("ViewStandardMetricsCommandName");
        internal static string ViewStandardMetricsCommandDescription => s_rm.GetString("ViewStandardMetricsCommandDescription");
        internal static string NoPrimaryProject => s_rm.GetString("NoPrimaryProject");
        internal static string ColumnPOU => s_rm.GetString("ColumnPOU");
        /// <summary>
        /// The four metric names become the Name of the built-in metrics, which the export uses as
        /// header.
        /// </summary>
        internal static string MetricStatements => s_rm.GetString("MetricStatements");
        internal static string MetricComments => s_rm.GetString("MetricComments");
        internal static string MetricMcCabe => s_rm.GetString("MetricMcCabe");
        internal static string MetricVariables => s_rm.GetString("MetricVariables");
        internal static string ConfigureTitle => s_rm.GetString("ConfigureTitle");
        internal static string ColumnShown => s_rm.GetString("ColumnShown");
        internal static string ColumnLowerLimit => s_rm.GetString("ColumnLowerLimit");
        internal static string ColumnUpperLimit => s_rm.GetString("ColumnUpperLimit");
    }
}
