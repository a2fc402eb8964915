// Stand-in for the IDE's project archive command (the "save/send archive" command of a plug-in that is not in this
// repository): saves the primary project as a project archive through the project archive service (025).
// Batch "file savearchive <archive file>": the project file and every item of every archive category; interactively
// the service's own dialog chooses (sending by e-mail is not offered here).
// Its other half extracts an archive: batch "file extractarchive <archive file> <project file>" writes the project file and
// extracts every item of every category (device descriptions into the device repository's own folder); interactively an
// open-file dialog asks for the archive and the service's extract dialog chooses the project file and the items. Both answer
// the service as a user would in --noUI: overwriting is refused, and an error fails the command.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.ProjectArchive;

namespace PELTELOR.ElreVia.ProjectArchiveCommands
{
    [TypeGuid("{4D7B9E21-6A3C-4F85-B1E0-8C2D5A7F3B96}")]
    public class SaveProjectArchiveCommand : IStandardCommand
    {
        internal static readonly Guid GUID_PROJECTARCHIVESERVICE = new Guid("{F23B52AD-F5EC-4785-BC13-F1FB7F998DB5}");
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

    [TypeGuid("{E752612B-62F0-4B07-9782-2A7C967B2E86}")]
    public class ExtractProjectArchiveCommand : IStandardCommand, IExtractProjectArchiveNotifyHandler
    {
        IProjectArchiveService5 _service;
        // What the dialog chose, for the ExecuteBatch that follows it.
        (string stDeviceRepositoryPath, IEnumerable<IProjectArchiveItem> items, IDictionary<string, string> additionalFiles)? _selection;
        // The first error the extraction reported.
        string _stError;

        IProjectArchiveService5 Service => _service ?? (_service = ComponentManager.Singleton.CreateInstance<IProjectArchiveService5>(SaveProjectArchiveCommand.GUID_PROJECTARCHIVESERVICE));

        public string[] BatchCommand => new[] { "file", "extractarchive" };
        public string Name => "Extract Archive...";
        public string Description => "Extracts a project and the files it needs from a project archive.";
        public Guid Category => Guid.Empty;
        public string ToolTipText => Description;
        public Icon SmallIcon => null;
        public Icon LargeIcon => null;
        public bool Enabled => true;
        public bool IsVisible(bool bContextMenu) => !bContextMenu;
        public void AddedToUI() { }
        public void RemovedFromUI() { }

        /// <summary>The archive and the service's dialog; null when either is cancelled.</summary>
        public string[] CreateBatchArguments()
        {
            using (var dialog = new OpenFileDialog { Filter = "Project archives (*.projectarchive)|*.projectarchive|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(SystemInstances.Engine.Frame?.Form) != DialogResult.OK)
                    return null;
                var items = Load(dialog.FileName, out string stProjectName, out var additionalFiles, out string stComment);
                if (Service.SelectArchiveContentsToExtract(SystemInstances.Engine.Frame?.Form, dialog.FileName, stProjectName, items, additionalFiles, stComment,
                    out string stProjectFile, out string stDeviceRepositoryPath, out _, out var itemsToExtract, out var additionalFilesToExtract) != DialogResult.OK)
                    return null;
                _selection = (stDeviceRepositoryPath, itemsToExtract, additionalFilesToExtract);
                return new[] { dialog.FileName, stProjectFile };
            }
        }

        public void ExecuteBatch(string[] arguments)
        {
            if (arguments.Length < 2)
                throw new BatchTooFewArgumentsException(BatchCommand, arguments.Length, 2);
            var selection = _selection ?? (((IDeviceRepository)SystemInstances.Get(typeof(IDeviceRepository).FullName)).Sources[0].LocationUrl, Load(arguments[0], out _, out _, out _), null);
            _selection = null;
            _stError = null;
            bool bExtracted;
            using (var stream = File.OpenRead(arguments[0]))
                bExtracted = Service.ExtractArchiveFile(stream, arguments[1], selection.stDeviceRepositoryPath, null, selection.items, selection.additionalFiles, this);
            if (!bExtracted || _stError != null)
                throw new InvalidOperationException(_stError ?? "The project archive could not be extracted.");
        }

        IEnumerable<IProjectArchiveItem> Load(string stArchiveFile, out string stProjectName, out IEnumerable<string> additionalFiles, out string stComment)
        {
            using (var stream = File.OpenRead(stArchiveFile))
            {
                Service.LoadArchiveFile(stream, out stProjectName, out var items, out additionalFiles, out stComment);
                return items;
            }
        }

        public PromptOverwriteResult PromptOverwrite(string stFileName, string stDetails) => PromptOverwriteResult.DontOverwrite;
        public PromptErrorResult PromptError(string stFileName, string stMessage)
        {
            _stError = _stError ?? $"{stFileName}: {stMessage}";
            return PromptErrorResult.Cancel;
        }
    }
}
