/*
 * Adapts a CodeMeter license info object to the license management ILicenseInfo interface. Almost
 * every member forwards directly to the wrapped object. Two members do more: AllowNetwork depends
 * on an optional extended interface, and State translates between the two enum types.
 */
using System;
using System.Diagnostics;
using PELTELOR.ElreVia.LicenseManagement;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
	// Wraps a license info of the CodeMeter assembly into the license management interface.
	[DebuggerDisplay("Name: {Name}, ProductCode: {ProductCode}, FeatureMap: {FeatureMap}")]
	public class DeviceLicenseInfoWrapper : ILicenseInfo
    {
		/// <summary>
		/// Set once in the constructor, which rejects null, so every getter can dereference it
		/// without a check.
		/// </summary>
		readonly CodeMeter.ILicenseInfo _coderMeterInfo;

		public DeviceLicenseInfoWrapper(CodeMeter.ILicenseInfo codeMeterInfo)
		{
			if (codeMeterInfo == null)
				throw new ArgumentNullException("codeMeterInfo");
			_coderMeterInfo = codeMeterInfo;
		}

		#region ILicenseInfo Members

		public string ActivationMail
		{
			get
			{
				return _coderMeterInfo.ActivationMail;
			}
		}

		public DateTime ActivationTime
		{
			get
			{
				return _coderMeterInfo.ActivationTime;
			}
		}

		public string ActivationUrl
		{
			get
			{
				return _coderMeterInfo.ActivationUrl;
			}
		}

		public bool AllowNetwork
		{
			get
			{
				// Wrapped objects that do not implement ILicenseInfo2 report no network
				// permission.
				var iface = _coderMeterInfo as CodeMeter.ILicenseInfo2;
				return iface == null ? false : iface.AllowNetwork;
			}
		}

		public string Company
		{
			get
			{
				return _coderMeterInfo.Company;
			}
		}

		public string Description
		{
			get
			{
				return _coderMeterInfo.Description;
			}
		}

		public DateTime ExpirationTime
		{
			get
			{
				return _coderMeterInfo.ExpirationTime;
			}
		}

		public uint FeatureMap
		{
			get
			{
				return _coderMeterInfo.FeatureMap;
			}
		}

		public uint FirmCode
		{
			get
			{
				return _coderMeterInfo.FirmCode;
			}
		}

		public bool IsAPLicense
		{
			get
			{
				return _coderMeterInfo.IsAPLicense;
			}
		}

		public string Name
		{
			get
			{
				return _coderMeterInfo.Name;
			}
		}

		public uint ProductCode
		{
			get
			{
				return _coderMeterInfo.ProductCode;
			}
		}

        // ReSharper disable UnusedMember.Global
        public LicenseState State
        {
            get
            {
                // Active and MaxLoginsReached map one to one. Grace, and any other value of the
                // source enum, becomes Grace.
                switch (_coderMeterInfo.State)
                {
                    case CodeMeter.LicenseState.Active:
                        return LicenseManagement.LicenseState.Active;

                    case CodeMeter.LicenseState.MaxLoginsReached:
                        return LicenseManagement.LicenseState.MaxLoginsReached;

                    case CodeMeter.LicenseState.Grace:
                    default:
                        return LicenseManagement.LicenseState.Grace;
                }
            }
        }
        // ReSharper restore UnusedMember.Global

        public uint UnitCounter
		{
			get
			{
				return _coderMeterInfo.UnitCounter;
			}
		}

		public uint UsagePeriod
		{
			get
			{
				return _coderMeterInfo.UsagePeriod;
			}
		}

		public bool GetQuantity(out uint nQuantity, out string stAddition)
		{
			// The return value and both out values come straight from the wrapped object.
			return _coderMeterInfo.GetQuantity(out nQuantity, out stAddition);
		}

		#endregion
	}
}
