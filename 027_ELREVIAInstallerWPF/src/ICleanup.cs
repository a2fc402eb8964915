/*
 * Contract with one Cleanup method; IViewModelCollection inherits it.
 */
namespace ELREVIA.Installer.WPF
{
    public interface ICleanup
    {
        void Cleanup();
    }
}
