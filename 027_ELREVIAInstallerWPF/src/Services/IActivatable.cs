using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services
{
    /// <summary>
    /// Pages are reused, so ActivateAsync has to reset state from the previous visit.
    /// </summary>
    public interface IActivatable
    {
        /// <summary>
        /// Async and parameterized model activation method for resetting internal properties.
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        Task ActivateAsync(object parameter);

        /// <summary>
        /// Backwards navigation hook (before navigating away).
        /// </summary>
        void Standby();
    }
}
