// Stand-in for the IDE host framework: the engine's resource manager, lengthy operations and open projects.
using System;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.Core
{
    public interface IResourceManager
    {
        /// <summary>The string of that key from the resources named after the type; the key itself when there is none.</summary>
        string GetString(Type type, string stKey);
        /// <summary>The icon embedded under that name in the type's assembly; null when there is none.</summary>
        System.Drawing.Icon GetIcon(Type type, string stName);
    }

    class HostResourceManager : IResourceManager
    {
        public string GetString(Type type, string stKey)
        {
            try { return new System.Resources.ResourceManager(type).GetString(stKey) ?? stKey; }
            catch (System.Resources.MissingManifestResourceException) { return stKey; }
        }

        public System.Drawing.Icon GetIcon(Type type, string stName)
        {
            using (var stream = type.Assembly.GetManifestResourceStream(stName))
                return stream == null ? null : new System.Drawing.Icon(stream);
        }
    }

    /// <summary>A lengthy operation; the host shows no progress window, so this only tracks the state.</summary>
    class HostProgressCallback : IProgressCallback
    {
        readonly HostEngine _engine;
        internal HostProgressCallback(HostEngine engine) { _engine = engine; }
        public bool Abortable { get; set; }
        public bool Aborting => false;
        public void NextTask(string stTask, int nItemsTotal, string stItemsUnit) { }
        public void TaskProgress(string stItem) { }
        public void Finish() => _engine.EndLengthyOperation(this);
    }

    public interface IProject
    {
        int Handle { get; }
        string Path { get; set; }
        string Name { get; }
        void Save();
        void GetProfile(ref Components.Profile profile, ref string stProfileName);
        /// <summary>The library id of a library project (set by the library loader).</summary>
        string Id { get; set; }
        bool Library { get; }
        void Close();
        bool HasAttribute(ProjectAttributes attribute);
        ProjectAttributes[] Attributes { get; }
        /// <summary>The nodes selected in the project tree; null when none.</summary>
        Objects.ISVNode[] SelectedSVNodes { get; }
    }

    public interface IProjectManager
    {
        IProject PrimaryProject { get; }
        IProject[] Projects { get; }
        IProject GetProjectByHandle(int nProjectHandle);
        IProject CreateProject(string stDirectory, string stFileName, ProjectAttributes[] attributes);
        /// <summary>Loads the project file; a project (not a library) opened while none is primary becomes the primary project.</summary>
        IProject OpenProject(string stPath, Guid[] plugInGuids);
        event PrimaryProjectSwitchedEventHandler PrimaryProjectSwitched;
    }

    public delegate void PrimaryProjectSwitchedEventHandler(IProject oldProject, IProject newProject);

    /// <summary>The projects opened through the engine; each is a project of the object manager saved to its path.</summary>
    class HostProjectManager : IProjectManager
    {
        readonly System.Collections.Generic.List<IProject> _projects = new System.Collections.Generic.List<IProject>();
        IProject _primaryProject;
        public IProject PrimaryProject
        {
            get => _primaryProject;
            private set { var old = _primaryProject; _primaryProject = value; if (old != value) PrimaryProjectSwitched?.Invoke(old, value); }
        }
        public event PrimaryProjectSwitchedEventHandler PrimaryProjectSwitched;
        public IProject[] Projects => _projects.ToArray();
        public IProject GetProjectByHandle(int nProjectHandle) => _projects.Find(p => p.Handle == nProjectHandle);

        /// <summary>A new folder name under the temp folder for the object manager's files of one project.</summary>
        static string NewWorkingFolder() => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ELREVIA", Guid.NewGuid().ToString());

        public IProject CreateProject(string stDirectory, string stFileName, ProjectAttributes[] attributes)
        {
            var project = new HostProject(SystemInstances.ObjectManager.NewProject(NewWorkingFolder()), System.IO.Path.Combine(stDirectory, stFileName)) { Attributes = attributes };
            _projects.Add(project);
            if (Array.IndexOf(attributes, ProjectAttributes.Primary) >= 0)
                PrimaryProject = project;
            return project;
        }

        public IProject OpenProject(string stPath, Guid[] plugInGuids) => Open(stPath, false);

        /// <summary>Opens a project or library file named on the command line; the first one opened becomes the primary project.</summary>
        internal IProject OpenFromCommandLine(string stPath) => Open(stPath, true);

        IProject Open(string stPath, bool bLibraryBecomesPrimary)
        {
            int nHandle;
            using (var stream = System.IO.File.OpenRead(stPath))
                nHandle = SystemInstances.ObjectManager.LoadProject(stream, stPath, NewWorkingFolder());
            var project = new HostProject(nHandle, stPath);
            _projects.Add(project);
            if (PrimaryProject == null && (bLibraryBecomesPrimary || !project.Library))
            {
                project.Attributes = new[] { ProjectAttributes.Primary, ProjectAttributes.ProvidesLanguageModel };
                PrimaryProject = project;
            }
            return project;
        }

        internal void Close(IProject project)
        {
            SystemInstances.ObjectManager.CloseProject(project.Handle);
            _projects.Remove(project);
            if (PrimaryProject == project)
                PrimaryProject = null;
        }
    }

    class HostProject : IProject
    {
        internal HostProject(int nHandle, string stPath) { Handle = nHandle; Path = stPath; }
        public int Handle { get; }
        public string Path { get; set; }
        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
        public string Id { get; set; }
        public bool Library => System.IO.Path.GetExtension(Path).IndexOf("library", StringComparison.OrdinalIgnoreCase) >= 0;
        public void Close() => ((HostProjectManager)SystemInstances.Engine.Projects).Close(this);
        public ProjectAttributes[] Attributes { get; internal set; } = new ProjectAttributes[0];
        public bool HasAttribute(ProjectAttributes attribute) => Array.IndexOf(Attributes, attribute) >= 0;
        public Objects.ISVNode[] SelectedSVNodes { get; set; }

        public void Save()
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            using (var stream = System.IO.File.Create(Path))
                SystemInstances.ObjectManager.SaveProject(Handle, stream, Path);
        }

        /// <summary>The project's own profile, or the active one for a project that has none yet.</summary>
        public void GetProfile(ref Components.Profile profile, ref string stProfileName)
        {
            if (!SystemInstances.ObjectManager.GetProfile(Handle, out profile, out stProfileName))
            {
                profile = Components.ComponentManager.Singleton.ActiveProfile;
                stProfileName = Components.ComponentManager.Singleton.ActiveProfileName;
            }
        }
    }
}
