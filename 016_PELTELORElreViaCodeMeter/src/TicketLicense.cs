/*
 * Wraps one ticket license from the deserialized ticket information and serves as the entry point
 * to the nested wrappers. LicensingSystems yields LicensingSystem objects, which in turn yield
 * LicenseActivationSceme objects, and Activations yields LicenseActivation objects. Scalar
 * properties read the wrapped fields on each call, while the list properties build new wrapper
 * lists every time.
 */
using System.Collections.Generic;

using WibuLcGatewayApi.JsonGetTicketInformation;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeMeter
{
	public class TicketLicense : ITicketLicense
	{
		private JsonGetTicketInformationResult.JsonTicketLicense _underlying;

		public TicketLicense(JsonGetTicketInformationResult.JsonTicketLicense jsonTicketLicense)
		{
			_underlying = jsonTicketLicense;
		}

		public int TicketLicenseId => _underlying.ticketLicenseId;
		public string Name => _underlying.name;
		public string ItemIdentification => _underlying.itemIdentification;
		public bool ReturnAllowed => _underlying.returnAllowed;
		public string ReturnType => _underlying.returnType;
		public bool SplitAllowed => _underlying.splitAllowed;
		public string ActivationType => _underlying.activationType;
		public int ActivationCountCurrent => _underlying.activationCountCurrent;
		public string NextActivation => _underlying.nextActivation;
		public IList<ILicensingSystem> LicensingSystems
		{
			get
			{
				// A null licensingSystem array yields an empty list rather than null.
				LList<ILicensingSystem> licSys = new LList<ILicensingSystem>();
				if (_underlying.licensingSystem != null)
					foreach (var ls in _underlying.licensingSystem)
						licSys.Add(new LicensingSystem(ls));
				return licSys;
			}
		}
		public IList<ILicenseActivation> Activations
		{
			get
			{
				// Follows the same pattern: each call makes a new list of new wrappers, empty when
				// activation is null, so repeated reads return distinct objects.
				LList<ILicenseActivation> ac = new LList<ILicenseActivation>();
				if (_underlying.activation != null)
					foreach (var a in _underlying.activation)
						ac.Add(new LicenseActivation(a));
				return ac;
			}
		}

		public int SplitLicenseQuantity => _underlying.splitLicenseQuantity;
		public bool LicensingSystemSwitchAllowed => _underlying.licensingSystemSwitchAllowed;
		/// <summary>
		/// A bool here, while LicensingSystem.CanBeActivated passes its value through as a string.
		/// </summary>
		public bool CanBeActivated => _underlying.canBeActivated;
		public string TicketIdentificationExt => _underlying.ticketIdentificationExt;
		public string Url => _underlying.url;
	}
}
