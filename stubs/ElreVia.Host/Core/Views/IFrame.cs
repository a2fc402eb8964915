// Stand-in for the IDE host framework: the main window.
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Core.Views
{
    public interface IFrame
    {
        Form Form { get; }
    }
}
