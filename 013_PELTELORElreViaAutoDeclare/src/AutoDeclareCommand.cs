using System;
using System.Drawing;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.AutoDeclare
{
    /// <summary>
    /// Declares a variable: "autodeclare &lt;project handle&gt; &lt;object guid&gt; &lt;scope&gt; &lt;name&gt; &lt;type&gt; ...".
    /// Interactively it declares the undeclared identifier the smart tags were last offered for.
    /// </summary>
    [TypeGuid("{B3D5F7A9-1C3E-4F5A-8B7D-9F1B3D5F7A92}")]
    public class AutoDeclareCommand : IStandardCommand
    {
        internal static Guid TypeGuid => TypeGuidAttribute.FromType(typeof(AutoDeclareCommand)).Guid;
        static readonly string[] BATCH_COMMAND = { "autodeclare" };

        /// <summary>Set by the smart tag provider: the identifier at the caret and where it can be declared.</summary>
        internal static AutoDeclare Pending { get; set; }

        public Guid Category => new Guid("{8F3C1A6E-2B4D-4E5F-9A7B-1C3D5E7F9A0B}");
        public string Name => Strings.AutoDeclareCommandName;
        public string Description => Strings.AutoDeclareCommandDescription;
        public string ToolTipText => Description;
        public Icon SmallIcon => Common.GetIcon("VarSmall");
        public Icon LargeIcon => SmallIcon;
        public bool Enabled => true;
        public string[] BatchCommand => BATCH_COMMAND;
        public bool IsVisible(bool bContextMenu) => true;
        public void AddedToUI() { }
        public void RemovedFromUI() { }

        public string[] CreateBatchArguments()
        {
            if (Pending == null)
            {
                APEnvironment.MessageService.Information(Strings.NothingToAutoDeclare, "NothingToAutoDeclare");
                return null;
            }
            return Pending.ToBatchArguments();
        }

        /// <summary>For a caret after the word: the provider already took the word before the caret.</summary>
        internal string[] ConsiderAfterWordBatchArguments() => CreateBatchArguments();

        public void ExecuteBatch(string[] arguments) => AutoDeclare.FromBatchArguments(arguments).Declare();
    }
}
