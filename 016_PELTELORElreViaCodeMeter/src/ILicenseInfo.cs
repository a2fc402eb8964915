/*
 * Read-only views of licences and licence gateway tickets. ILicenseInfo describes one licence in a
 * container, and ILicenseInfo2 adds whether it allows network use. ITicketInformation lists a
 * ticket's licences. Each ticket licence carries its licensing systems by firm code with their
 * activation schemes, and the activations already made, identified by container serial.
 */
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.CodeMeter
{
	public enum LicenseState { Active, Inactive, Missing, MaxLoginsReached, Grace }

	/// <summary>A licence on a dongle or soft container, or one that is required but missing.</summary>
	public interface ILicenseInfo
	{
		uint FirmCode { get; }
		uint ProductCode { get; }
		string Name { get; }
		string Description { get; }
		string Company { get; }
		string ActivationUrl { get; }
		string ActivationMail { get; }
		uint UnitCounter { get; }
		bool GetQuantity(out uint nQuantity, out string stAddition);
		uint UsagePeriod { get; }
		uint FeatureMap { get; }
		DateTime ActivationTime { get; }
		DateTime ExpirationTime { get; }
		LicenseState State { get; }
		bool IsAPLicense { get; }
	}

	public interface ILicenseInfo2 : ILicenseInfo
	{
		bool AllowNetwork { get; }
	}

	/// <summary>What the licence gateway knows about a ticket.</summary>
	public interface ITicketInformation
	{
		IList<ITicketLicense> TicketLicenses { get; }
		bool TempBlocked { get; }
	}

	public interface ITicketLicense
	{
		int TicketLicenseId { get; }
		string Name { get; }
		bool CanBeActivated { get; }
		IList<ILicensingSystem> LicensingSystems { get; }
		IList<ILicenseActivation> Activations { get; }
		string TicketIdentificationExt { get; }
		string Url { get; }
	}

	public interface ILicensingSystem
	{
		UInt32 FirmCode { get; }
		IList<ILicenseActivationSceme> ActivationSchemes { get; }
	}

	public interface ILicenseActivationSceme
	{
		string CmActId { get; }
	}

	public interface ILicenseActivation
	{
		string CmBoxSerial { get; }
	}
}
