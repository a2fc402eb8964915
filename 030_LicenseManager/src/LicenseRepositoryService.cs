using System.Linq;
using System.Windows.Forms;

using _3S.ElreVia.Core.Components;
using _3S.ElreVia.Core.Objects;
using _3S.ElreVia.LicenseManagement;

namespace LicenseManager
{
    [TypeGuidAttribute("{D08F44F0-2832-4D92-A074-C03FF4893BCA}")]
    public class LicenseRepositoryService : ILicenseRepositoryService
    {
        public LicenseRepositoryService()
        {
        }

        public ILicenseRepositoryResult Invoke()
        {
            // Opened in Select mode, so the dialog serves picking licenses from stored tickets,
            // not editing the list.
            LicenseRepositoryDialog dlg = new LicenseRepositoryDialog(LicenseRepositoryMode.Select);
            dlg.Initialize();

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                return dlg.SelectedLicenses;
            }

            // Any result other than OK, such as cancel, gives the caller null instead of an empty
            // selection.
            return null;
        }
    }
}
