/*
 * Calculates the metrics of the primary project through Common.SAM, then either exports them to a
 * file or shows them in a view. ExecuteBatch checks its arguments and the project handle before
 * calculating. With one argument, it fills a MetricsModel, exports it as semicolon-separated text
 * and writes that to the named file. With no argument, it needs an open frame, opens the view made
 * by StandardMetricsViewFactory and refills it with the same results and scope.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Views;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.StaticAnalysisManager.Commands
{
    /// <summary>
    /// Calculates the standard metrics of the primary project's POUs and shows them in the standard
    /// metrics view; "view standardmetrics &lt;file&gt;" exports them to that CSV file instead.
    /// </summary>
    [TypeGuid("{9A1C3E5B-7D9F-4B1D-A3C5-E7F9B1D3F5A8}")]
    public class ViewStandardMetricsCommand : IStandardCommand
    {
        static readonly string[] BATCH_COMMAND = { "view", "standardmetrics" };

        public Guid Category => new Guid("{7550CC92-8A35-4635-A6A8-7B1882215928}");
        public string Name => Strings.ViewStandardMetricsCommandName;
        public string Description => Strings.ViewStandardMetricsCommandDescription;
        public string ToolTipText => Name;
        public Icon SmallIcon => APEnvironment.Engine.ResourceManager.GetIcon(typeof(StaticAnalysisManager), "PELTELOR.ElreVia.StaticAnalysisManager.Resources.MetricsSmall.ico");
        public Icon LargeIcon => SmallIcon;
        /// <summary>
        /// A negative handle means no primary project is open, so the command is disabled.
        /// </summary>
        public bool Enabled => Common.PrimaryProjectHandle >= 0;
        public string[] BatchCommand => BATCH_COMMAND;
        public string[] CreateBatchArguments() => new string[0];
        public bool IsVisible(bool bContextMenu) => !bContextMenu;
        public void AddedToUI() { }
        public void RemovedFromUI() { }

        public void ExecuteBatch(string[] arguments)
        {
            if (arguments == null)
                throw new ArgumentNullException(nameof(arguments));
            // At most one argument is allowed, the export file path; two or more throw.
            if (arguments.Length > 1)
                throw new BatchTooManyArgumentsException(BatchCommand, arguments.Length, 1);
            int nProjectHandle = Common.PrimaryProjectHandle;
            if (nProjectHandle < 0)
                throw new InvalidOperationException(Strings.NoPrimaryProject);
            var results = Common.SAM.Calculate(nProjectHandle);
            var scope = new Scope(nProjectHandle);

            if (arguments.Length == 1)
            {
                // The model needs a TreeTableView, so a new one that is never shown holds the rows
                // just for the export.
                var model = new MetricsModel(new PELTELOR.ElreVia.Controls.Controls.TreeTableView(), results, scope);
                model.Refill(Guid.Empty);
                var sb = new StringBuilder();
                model.Export(sb, ";", true);
                using (var stream = AuthFile.Create(arguments[0]))
                using (var writer = new StreamWriter(stream))
                    writer.Write(sb);
                return;
            }
            // Without a frame there is no user interface to show the view in, so the interactive
            // path throws.
            if (APEnvironment.Engine.Frame == null)
                throw new BatchInteractiveException(BatchCommand);
            // The view is looked up by the factory's type guid; if the opened view is not a
            // StandardMetricsView, the cast gives null and no refill happens.
            var view = APEnvironment.Engine.Frame.OpenView(TypeGuidAttribute.FromType(typeof(StandardMetricsViewFactory)).Guid, null) as StandardMetricsView;
            view?.Refill(results, scope);
        }
    }

    [TypeGuid("{0B2D4F6A-8C0E-4D2F-B4D6-F8A0C2E4A6B9}")]
    public class StandardMetricsViewFactory : IViewFactory
    {
        public IView Create(string stParameters) => new StandardMetricsView();
    }
}
