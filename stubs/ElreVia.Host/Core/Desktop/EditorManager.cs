// Stand-in for the IDE host framework: editors and the editor manager. This host opens no editors.
using System;

namespace PELTELOR.ElreVia.Core
{
    public interface IEditor
    {
        void Save(bool bCommit);
        void Reload();
        Guid ObjectGuid { get; }
        int ProjectHandle { get; }
        Objects.IMetaObject GetObjectToModify();
        Objects.IMetaObject GetObjectToRead();
    }
}

namespace PELTELOR.ElreVia.Core.Desktop
{
    public interface IEditorManager
    {
        IEditor[] GetEditors();
        IEditor[] GetEditors(int nProjectHandle, Guid objectGuid);
        void SaveAllEditors(bool bCommit);
    }

    class HostEditorManager : IEditorManager
    {
        public IEditor[] GetEditors() => new IEditor[0];
        public IEditor[] GetEditors(int nProjectHandle, Guid objectGuid) => new IEditor[0];
        public void SaveAllEditors(bool bCommit) { }
    }
}
