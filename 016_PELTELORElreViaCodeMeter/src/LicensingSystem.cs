/*
 * Wraps one licensing system of a ticket license and passes its scalar fields straight through
 * from the deserialized object. ActivationSchemes wraps each scheme in a LicenseActivationSceme,
 * which is how a TicketLicense's systems reach their schemes.
 */
using System;
using System.Collections.Generic;

using WibuLcGatewayApi.JsonGetTicketInformation;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeMeter
{
	public class LicensingSystem : ILicensingSystem
	{
		private JsonGetTicketInformationResult.JsonTicketLicense.JsonLicensingSystem _underlying;

		public LicensingSystem(JsonGetTicketInformationResult.JsonTicketLicense.JsonLicensingSystem jsonLicensingSystem)
		{
			_underlying = jsonLicensingSystem;
		}

		public int Id => _underlying.id;
		public string Name => _underlying.name;
		public UInt32 FirmCode => _underlying.firmCode;
		public int ActivationCountMax => _underlying.activationCountMax;
		public string TelephoneId => _underlying.telephoneId;
		public int ActivationCountCurrent => _underlying.activationCountCurrent;
		public IList<ILicenseActivationSceme> ActivationSchemes
		{
			get
			{
				// Builds a fresh list of new wrappers on each read, so adding to it or removing
				// from it leaves the underlying data untouched; a null scheme array gives an empty
				// list.
				LList<ILicenseActivationSceme> schemes = new LList<ILicenseActivationSceme>();
				if (_underlying.activationScheme != null)
					foreach (var sc in _underlying.activationScheme)
						schemes.Add(new LicenseActivationSceme(sc));
				return schemes;
			}
		}
		public string CanBeActivated => _underlying.canBeActivated;
	}
}
