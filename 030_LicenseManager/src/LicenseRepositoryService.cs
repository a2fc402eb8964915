/*
 * Opens the license repository dialog in selection mode and returns its selected licenses when the
 * user confirms with OK. Any other dialog result gives null, so callers must check for null.
 */
using System.Linq;
using System.Windows.Forms;

using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.LicenseManagement;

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
            LicenseRepositoryDialog dlg = new LicenseRepositoryDialog(LicenseRepositoryMode.Select);
            dlg.Initialize();

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                return dlg.SelectedLicenses;
            }

            return null;
        }
    }
}
