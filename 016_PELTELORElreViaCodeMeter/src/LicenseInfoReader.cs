using System.Collections.Generic;
using System.Linq;
using CodeMeter;

namespace PELTELOR.ElreVia.CodeMeter
{
	/// <summary>
	/// Looks a required licence up on the dongles and soft containers of this computer.
	/// </summary>
	public static class LicenseInfoReader
	{
		/// <summary>
		/// The first entry of the required firm code (then its alternative firm codes) and product code
		/// that a dongle or soft container holds; the required licence itself (state Missing) when none does.
		/// </summary>
		public static ILicenseInfo Read(RequiredLicenseInfo required)
		{
			foreach (uint nFirmCode in new[] { required.FirmCode }.Concat(required.FirmCodes ?? new List<uint>()))
			{
				CmBoxEntry entry = CmAccess.GetBoxEntries(nFirmCode, required.ProductCode).FirstOrDefault();
				if (entry != null)
					return new CodeMeterLicenseInfo(entry, CmAccess.GetEntryData(entry), true);
			}
			return required;
		}
	}
}
