/*
 * Represents license data in two forms behind the license interfaces. RequiredLicenseInfo
 * describes a license the program needs but has not found, so it reports fixed empty values and a
 * Missing state. CodeMeterLicenseInfo is built from a container's box entry and its data records.
 * It decodes everything once, in its constructor, into private fields. Its properties then only
 * read those fields or choose among them, with Name and Company preferring the key=value binary
 * record over the text record and the firm item text.
 */
using CodeMeter;
using System;
using System.Collections.Generic;
using System.Text;

namespace PELTELOR.ElreVia.CodeMeter
{
	/// <summary>
	/// Stands for a license that must be present; every value not passed to a constructor reports
	/// as absent, zero or DateTime.MinValue.
	/// </summary>
	public class RequiredLicenseInfo : ILicenseInfo2
	{
		private uint _nFirmCode;
		private uint _nProductCode;
		private string _stName;
		private string _stDescription;
		private string _stCompany;
		private string _stActivationUrl;
		private string _stActivationMail;
		private bool _bAllowNetwork;
		/// <summary>
		/// Stays null unless the second constructor is used; that constructor keeps the passed list
		/// object itself, so later changes to it show through FirmCodes.
		/// </summary>
		private List<uint> _firmCodes = null;

		/// <summary>
		/// All five strings must be non-null; the first null one in checking order raises
		/// ArgumentNullException, while the codes and network flag are taken as given.
		/// </summary>
		public RequiredLicenseInfo(uint nFirmCode, uint nProductCode, string stName, string stDescription, string stCompany, string stActivationUrl, string stActivationMail, bool bAllowNetwork = false)
		{
			if (stName == null)
				throw new ArgumentNullException("stName");
			if (stDescription == null)
				throw new ArgumentNullException("stDescription");
			if (stCompany == null)
				throw new ArgumentNullException("stCompany");
			if (stActivationUrl == null)
				throw new ArgumentNullException("stActivationUrl");
			if (stActivationMail == null)
				throw new ArgumentNullException("stActivationMail");

			_nFirmCode = nFirmCode;
			_nProductCode = nProductCode;
			_stName = stName;
			_stDescription = stDescription;
			_stCompany = stCompany;
			_stActivationMail = stActivationMail;
			_stActivationUrl = stActivationUrl;
			_bAllowNetwork = bAllowNetwork;
		}

		public RequiredLicenseInfo(uint nFirmCode, List<uint> firmCodes, uint nProductCode, string stName, string stDescription, string stCompany, string stActivationUrl, string stActivationMail, bool bAllowNetwork = false)
		{
			if (stName == null)
				throw new ArgumentNullException("stName");
			if (stDescription == null)
				throw new ArgumentNullException("stDescription");
			if (stCompany == null)
				throw new ArgumentNullException("stCompany");
			if (stActivationUrl == null)
				throw new ArgumentNullException("stActivationUrl");
			if (stActivationMail == null)
				throw new ArgumentNullException("stActivationMail");

			_nFirmCode = nFirmCode;
			_nProductCode = nProductCode;
			_stName = stName;
			_stDescription = stDescription;
			_stCompany = stCompany;
			_stActivationMail = stActivationMail;
			_stActivationUrl = stActivationUrl;
			_bAllowNetwork = bAllowNetwork;
			_firmCodes = firmCodes;
		}

		public uint FirmCode => _nFirmCode;
		public uint ProductCode => _nProductCode;
		public string Name => _stName;
		public string Description => _stDescription;
		public string Company => _stCompany;
		public string ActivationUrl => _stActivationUrl;
		public string ActivationMail => _stActivationMail;
		/// <summary>
		/// A missing license has no counter, quantity, period, features or dates, so these report
		/// zero or DateTime.MinValue, and GetQuantity returns false with a null addition.
		/// </summary>
		public uint UnitCounter => 0;
		public bool GetQuantity(out uint nQuantity, out string stAddition)
		{
			nQuantity = 0;
			stAddition = null;
			return false;
		}
		public uint UsagePeriod => 0;
		public uint FeatureMap => 0;
		public DateTime ActivationTime => DateTime.MinValue;
		public DateTime ExpirationTime => DateTime.MinValue;
		public LicenseState State => LicenseState.Missing;
		public bool IsAPLicense => true;
		public bool AllowNetwork => _bAllowNetwork;
		public List<uint> FirmCodes => _firmCodes;
		public override string ToString()
		{
			// Fills the resource format string with Name, Description and Company as arguments 0,
			// 1 and 2.
			return string.Format(Properties.Resources.RequiredLicenseMessage, Name, Description, Company);
		}
	}

	public class CodeMeterLicenseInfo : ILicenseInfo
	{
		private uint _nFirmCode;
		private uint _nProductCode;
		private string _stNameFromText;
		private string _stNameFromProtectedData;
		private string _stDescription;
		private string _stCompanyFromFirmItem;
		private string _stCompanyFromProtectedData;
		private string _stActivationMail;
		private string _stActivationUrl;
		private uint _nUnitCounter;
		private uint _nLicenseQuantity;
		private string _stLicenseQuantityAddition;
		private uint _nUsagePeriod;
		private uint _nFeatureMap;
		private DateTime _activationTime;
		private DateTime _expirationTime;
		// state
		private bool _bIsActive;

		/// <summary>
		/// A null entry or entryData throws ArgumentNullException; an empty entryData array leaves
		/// every data-derived field null or zero.
		/// </summary>
		internal CodeMeterLicenseInfo(CmBoxEntry entry, CmEntryData[] entryData, bool bIsActive)
		{
			if (entry == null)
				throw new ArgumentNullException("entry");
			if (entryData == null)
				throw new ArgumentNullException("entryData");

			_nFirmCode = entry.FirmCode;
			_nProductCode = entry.ProductCode;
			_stCompanyFromFirmItem = entry.FirmItemText;
			// Each option is copied only when its bit is set in SetPios; otherwise the field keeps
			// its default, 0 for numbers and DateTime.MinValue for dates.
			if ((entry.SetPios & (uint)CmPios.UnitCounter) != 0)
				_nUnitCounter = entry.UnitCounter;
			if ((entry.SetPios & (uint)CmPios.FeatureMap) != 0)
				_nFeatureMap = entry.FeatureMap;
			if ((entry.SetPios & (uint)CmPios.ActivationTime) != 0)
				_activationTime = new DateTime((int)entry.ActivationTime.Year, (int)entry.ActivationTime.Month, (int)entry.ActivationTime.Day, (int)entry.ActivationTime.Hours, (int)entry.ActivationTime.Minutes, (int)entry.ActivationTime.Seconds);
			if ((entry.SetPios & (uint)CmPios.ExpirationTime) != 0)
				_expirationTime = new DateTime((int)entry.ExpirationTime.Year, (int)entry.ExpirationTime.Month, (int)entry.ExpirationTime.Day, (int)entry.ExpirationTime.Hours, (int)entry.ExpirationTime.Minutes, (int)entry.ExpirationTime.Seconds);
			// retrieve data from entry list entries
			foreach (CmEntryData data in entryData)
			{
				// Records are handled in array order, so a later record of the same kind
				// overwrites what an earlier one set; other kinds are ignored.
				switch ((uint)data.Ctrl & uint.MaxValue)
				{
					case (uint)CmDataCtrl.Text: // 0x00000400 contains null-terminated content
						// Decodes the bytes as UTF-16 and keeps the first DataLen characters as
						// the fallback name.
						_stNameFromText = Encoding.Unicode.GetString(data.Data).Substring(0, (int)data.DataLen);
						break;
					case (uint)CmDataCtrl.BinaryData: // 0x00000020
					{
						// Only the first DataLen bytes are decoded as UTF-8 and read line by line
						// as key=value pairs.
						using (var reader = new System.IO.StringReader(Encoding.UTF8.GetString(data.Data, 0, (int)data.DataLen)))
						{
							string stLine;
							while ((stLine = reader.ReadLine()) != null)
							{
								// Splitting at the first '=' lets values contain '=': "Name=A=B"
								// gives key "Name" and value "A=B"; lines without '=' are skipped.
								int nSepPos = stLine.IndexOf('=');
								if (nSepPos < 0)
									continue;
								string stKey = stLine.Substring(0, nSepPos);
								string stValue = stLine.Substring(nSepPos + 1);
								// Keys match case-sensitively, unlisted keys are ignored, and a
								// repeated key keeps its last value.
								switch (stKey)
								{
									case "Name":
										_stNameFromProtectedData = stValue;
										break;
									case "Company":
										_stCompanyFromProtectedData = stValue;
										break;
									case "Description":
										_stDescription = stValue;
										break;
									case "ActivationMail":
										_stActivationMail = stValue;
										break;
									case "ActivationUrl":
										_stActivationUrl = stValue;
										break;
								}
							}
						}
						break;
					}
					case (uint)CmDataCtrl.BinaryProtected: // 0x00000040, tlv context
					{
						// The record is used only when it starts with four fixed marker bytes and
						// is 6 or 16 bytes long; otherwise quantity and addition stay 0 and null.
						if (data.Data[0] != 0x63 || data.Data[1] != 0x6D || data.Data[2] != 0x6E || data.Data[3] != 0x77
							|| (data.DataLen != 6 && data.DataLen != 16))
							break;
						// Bytes 4 and 5 form a little-endian quantity, so 0x10 and 0x01 give 16 +
						// 256 = 272; a 6-byte record stops here with no addition.
						_nLicenseQuantity = (uint)data.Data[4] + 256u * data.Data[5];
						if (data.DataLen != 16)
							break; // not supported version
						// A 16-byte record adds bytes 6 and 7 as the high half: byte 6 = 1 and
						// byte 7 = 0 turn 272 into 65808.
						_nLicenseQuantity += 65536u * data.Data[6] + 16777216u * data.Data[7];
						bool bHasLicQuantUserLimit = (data.Data[8] & 0x01) == 0x01;
						bool bHasLicQuantNoUserLimit = (data.Data[8] & 0x02) == 0x02;
						bool bHasLicQuantExclusive = (data.Data[8] & 0x04) == 0x04;
						bool bHasLicQuantNetworkShare = (data.Data[8] & 0x08) == 0x08;
						// Byte 8 holds four flags. All set (0x0F) gives "Local use only";
						// otherwise the first clear flag in the order below names the addition, so
						// 0x0D gives "NoUserLimit" and every 16-byte record sets one.
						if (bHasLicQuantUserLimit && bHasLicQuantNoUserLimit
							&& bHasLicQuantExclusive && bHasLicQuantNetworkShare)
							_stLicenseQuantityAddition = "Local use only";
						else if (!bHasLicQuantUserLimit)
							_stLicenseQuantityAddition = "UserLimit";
						else if (!bHasLicQuantNoUserLimit)
							_stLicenseQuantityAddition = "NoUserLimit";
						else if (!bHasLicQuantExclusive)
							_stLicenseQuantityAddition = "Exclusive";
						else if (!bHasLicQuantNetworkShare)
							_stLicenseQuantityAddition = "StationShare";
						break;
					}
					case (uint)CmDataCtrl.UsagePeriod: // 0x00000800, binary content
					{
						CmUsagePeriod usagePeriod = new CmUsagePeriod();
						usagePeriod.ReadFrom(data);
						// Integer division drops partial days: 172800 seconds give 2, and 100000
						// give 1.
						_nUsagePeriod = usagePeriod.Period / 86400u; // conversion from seconds to days granularity
						break;
					}
				}
			}
			_bIsActive = bIsActive;
		}
		public uint FirmCode => _nFirmCode;
		public uint ProductCode => _nProductCode;
		public string Name
		{
			get
			{
				// prefer name from protected data area
				if (_stNameFromProtectedData != null)
					return _stNameFromProtectedData;
				if (_stNameFromText != null)
					return _stNameFromText;
				// Null when neither the binary key=value record nor a text record supplied a name.
				return null;
			}
		}
		public string Description => _stDescription;
		public string Company
		{
			get
			{
				// prefer company from protected data area
				if (_stCompanyFromProtectedData != null)
					return _stCompanyFromProtectedData;
				if (_stCompanyFromFirmItem != null)
					return _stCompanyFromFirmItem;
				// Null only when neither the binary record nor the firm item text gave a company.
				return null;
			}
		}
		public string ActivationUrl => _stActivationUrl;
		public string ActivationMail => _stActivationMail;
		public uint UnitCounter => _nUnitCounter;
		public bool GetQuantity(out uint nQuantity, out string stAddition)
		{
			nQuantity = _nLicenseQuantity;
			stAddition = _stLicenseQuantityAddition;
			// True only when a quantity record yielded a nonzero value; the addition is still null
			// after a 6-byte record.
			return nQuantity != 0;
		}
		public uint UsagePeriod => _nUsagePeriod;
		public uint FeatureMap => _nFeatureMap;
		public DateTime ActivationTime => _activationTime;
		public DateTime ExpirationTime => _expirationTime;
		public LicenseState State
		{
			get
			{
				// Comes only from the flag passed to the constructor, so it is never Missing here.
				return _bIsActive ? LicenseState.Active : LicenseState.Inactive;
			}
		}
		public bool IsAPLicense
		{
			get
			{
				// True as soon as any of the five key=value fields was found in a binary record,
				// even one with an empty value.
				return _stNameFromProtectedData != null
					|| _stCompanyFromProtectedData != null
					|| _stDescription != null
					|| _stActivationMail != null
					|| _stActivationUrl != null;
			}
		}
	}
}
