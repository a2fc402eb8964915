// Stand-in for the IDE host framework: a later version of the object manager's interface.
namespace PELTELOR.ElreVia.Core.Objects
{
    public interface IObjectManager6 : IObjectManager
    {
        /// <summary>Saves the project as it would be saved for that profile (a copy: the project stays unsaved).</summary>
        void SaveProject(int nProjectHandle, System.IO.Stream stream, string stStreamName, Components.Profile profile, string stProfileName, IArchiveReporter reporter);
    }
}
