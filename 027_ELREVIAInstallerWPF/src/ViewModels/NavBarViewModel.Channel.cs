using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed partial class NavBarViewModel
    {
        /// <summary>The channel the installer's setup updates come from: that of the public repositories.</summary>
        private string Channel => PackageRepository.OnlineChannel;
    }
}
