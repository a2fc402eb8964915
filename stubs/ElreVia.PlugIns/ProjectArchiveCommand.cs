// Stand-in for the IDE's project archive command (the "save/send archive" command of a plug-in that is not in this
// repository): saves the primary project as a project archive through the project archive service (025).
// Batch "file savearchive <archive file>": the project file and every item of every archive category; interactively
// the service's own dialog chooses (sending by e-mail is not offered here).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.ProjectArchive;

namespace PELTELOR.ElreVia.ProjectArchiveCommands
{
    [TypeGuid("{4D7B9E21-6A3C-4F85-B1E0-8C2D5A7F3B96}")]
    public class SaveProjectArchiveCommand : IStandardCommand
    {
        static readonly Guid GUID_PROJECTARCHIVESERVICE = new Guid("{F23B52AD-F5EC-4785-BC13-F1FB7F998DB5}");
        IProjectArchiveService _service;
        // What the dialog chose, for the ExecuteBatch that follows it.
        (bool bIncludeProjectFile, IEnumerable<IProjectArchiveItem> items, IEnumerable<string> additionalFiles, string stComment)? _selection;

        IProjectArchiveService Service => _service ?? (_service = ComponentManager.Singleton.CreateInstance<IProjectArchiveService>(GUID_PROJECTARCHIVESERVICE));
        static int ProjectHandle => SystemInstances.Engine.Projects.PrimaryProject.Handle;

        public string[] BatchCommand => new[] { "file", "savearchive" };
        public string Name => "Save Archive...";
        public string Description => "Saves the project with the files it needs as a project archive.";
        public Guid Category => Guid.Empty;
        public string ToolTipText => Description;
        public Icon SmallIcon => null;
        public Icon LargeIcon => null;
        public bool Enabled => SystemInstances.Engine?.Projects.PrimaryProject != null;
        public bool IsVisible(bool bContextMenu) => !bContextMenu;
        public void AddedToUI() { }
        public void RemovedFromUI() { }

        /// <summary>The service's dialog; null when it is cancelled.</summary>
        public string[] CreateBatchArguments()
        {
            if (Service.SelectArchiveContentsToSave(SystemInstances.Engine.Frame?.Form, ProjectHandle, Guid.Empty, out bool bIncludeProjectFile,
                out var items, out var additionalFiles, out string stComment, out string stArchiveFileName, out _) != DialogResult.OK)
                return null;
            _selection = (bIncludeProjectFile, items, additionalFiles, stComment);
            return new[] { stArchiveFileName };
        }

        public void ExecuteBatch(string[] arguments)
        {
            if (arguments.Length < 1)
                throw new BatchTooFewArgumentsException(BatchCommand, arguments.Length, 1);
            int nProjectHandle = ProjectHandle;
            var selection = _selection ?? (true, ComponentManager.Singleton.CreateInstances<IProjectArchiveCategory>()
                .SelectMany(c => c.GetArchiveItemIds(nProjectHandle).Select(stId => (IProjectArchiveItem)new ArchiveItem(c, stId))).ToList(), null, null);
            _selection = null;
            using (var stream = File.Create(arguments[0]))
                if (!Service.CreateArchiveFile(nProjectHandle, selection.bIncludeProjectFile, selection.items, selection.additionalFiles, selection.stComment, stream))
                    throw new InvalidOperationException("The project archive could not be created.");
        }

        class ArchiveItem : IProjectArchiveItem
        {
            internal ArchiveItem(IProjectArchiveCategory category, string stId) { Category = category; Id = stId; }
            public IProjectArchiveCategory Category { get; }
            public string Id { get; }
        }
    }
}
