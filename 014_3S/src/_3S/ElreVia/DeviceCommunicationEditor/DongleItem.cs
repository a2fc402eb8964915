/*
 * Holds a container handle and its info text. The serial number and the hard or soft dongle kind
 * are parsed from that text when requested. Parsing errors are caught rather than thrown.
 */
using System;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
    public class DongleItem
	{
		/// <summary>
		/// -1 marks an item without a handle; in that case ToString falls back to the default text.
		/// </summary>
		private long _nHandle = -1;
        private string _stInfoText = String.Empty;

		public DongleItem()
		{

		}

		internal DongleItem(long nHandle, string stInfoText)
		{
			_nHandle = nHandle;
			_stInfoText = stInfoText;
		}

		internal long Handle
		{
			get
			{
				return _nHandle;
			}
			set
			{
				_nHandle = value;
			}
		}

		internal string InfoText
		{
			get
			{
				return _stInfoText;
			}
			set
			{
				_stInfoText = value;
			}
		}

		internal string SerialNumber
		{
			get
			{
				string stSn = string.Empty;

				try
				{
					// For InfoText "SN=3-77,Chip=5" the slice runs from after "SN=" to the first
					// comma and gives "3-77". Any failure, such as a missing comma, yields an
					// empty string.
					int nStartSn = InfoText.IndexOf("SN=") + 3;
					int nEndSn = InfoText.IndexOf(",");

					stSn = InfoText.Substring(nStartSn, nEndSn - nStartSn);
				}
				catch
				{
				}

				return stSn;
			}
		}

		public override string ToString()
		{
			if (this.Handle != -1 && !string.IsNullOrEmpty(_stInfoText))
			{
				bool bIsHardDongle;
				if (this.IsHardDongle(out bIsHardDongle))
				{
					if (!bIsHardDongle)
						return Strings.HardDongleText + ": " + _stInfoText;
				}

				if (bIsHardDongle)
					return this.Handle.ToString() + ": " + _stInfoText;

				return Strings.SoftcontainerText + ": " + this._stInfoText;
			}

			return base.ToString();
		}

		internal bool IsHardDongle(out bool bError)
		{
			bError = false;

			try
			{
				// For "SN=3-77,..." the part before the dash parses as 3, and numbers below 128
				// count as hard dongles.
				int nStartSn = InfoText.IndexOf("SN=") + 3;
				int nEndSn = InfoText.IndexOf("-");

				uint nSn;
				if (uint.TryParse(InfoText.Substring(nStartSn, nEndSn - nStartSn), out nSn))				
					return nSn < 128;

				short nChip = -1, nRev = -1;

				// If that part is not numeric, the item is a hard dongle only when both the chip
				// and rev values parse as positive.
				int nStartChip = InfoText.ToLowerInvariant().IndexOf("chip=") + 5;
				int nEndChip = InfoText.ToLowerInvariant().LastIndexOf(',');

				int nStartRev = InfoText.ToLowerInvariant().IndexOf("rev=") + 4;

				short.TryParse(InfoText.Substring(nStartChip, nEndChip - nStartChip), out nChip);
				short.TryParse(InfoText.Substring(nStartRev), out nRev);

				return nRev > 0 && nChip > 0;
			}
			catch (Exception)
			{
				bError = true;
			}

			// An exception sets bError and still returns true.
			return true;
		}


	}
}
