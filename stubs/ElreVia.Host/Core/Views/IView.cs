// Stand-in for the IDE host framework: views (dockable windows) and the factories the frame creates them with.
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Core.Views
{
    public interface IView
    {
        Control Control { get; }
        string Caption { get; }
    }

    /// <summary>Created by the frame by its type GUID; makes the view the frame shows.</summary>
    public interface IViewFactory
    {
        IView Create(string stParameters);
    }
}
