/*
 * Wraps one activation scheme from the deserialized ticket information, reading each value from
 * the wrapped object whenever it is asked for.
 */
using System;
using System.Collections.Generic;

using WibuLcGatewayApi.JsonGetTicketInformation;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeMeter
{
	public class LicenseActivationSceme : ILicenseActivationSceme
	{
		private JsonGetTicketInformationResult.JsonTicketLicense.JsonLicensingSystem.JsonActivationScheme _underlying;

		public LicenseActivationSceme(JsonGetTicketInformationResult.JsonTicketLicense.JsonLicensingSystem.JsonActivationScheme jsonActivationSceme)
		{
			_underlying = jsonActivationSceme;
		}

		public string Name => _underlying.name;
		public string CmActId => _underlying.cmActId;
		public string ActivationMethod => _underlying.activationMethod;
		/// <summary>
		/// Builds a new LList from operatingSystem on every read, so each call returns a separate
		/// list object.
		/// </summary>
		public IList<string> OperatingSystem => new LList<string>(_underlying.operatingSystem);
	}
}
