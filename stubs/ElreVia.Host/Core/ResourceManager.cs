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
        string Path { get; }
    }

    public interface IProjectManager
    {
        IProject PrimaryProject { get; }
        IProject GetProjectByHandle(int nProjectHandle);
    }

    /// <summary>The projects opened through the engine; this host opens none itself (plug-ins open them through the object manager).</summary>
    class HostProjectManager : IProjectManager
    {
        public IProject PrimaryProject => null;
        public IProject GetProjectByHandle(int nProjectHandle) => null;
    }
}
