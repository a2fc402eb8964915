/*
 * Wraps a gateway ticket information result for the ITicketInformation interface and passes
 * TempBlocked straight through. TicketLicenses builds a new list on every read and wraps each
 * returned ticket license in a TicketLicense. A null license array gives an empty list, and adding
 * to or removing from that list leaves the wrapped result unchanged.
 */
using System.Collections.Generic;

using WibuLcGatewayApi.JsonGetTicketInformation;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeMeter
{
	/// <summary>
	/// Read-only view over the gateway's answer to a ticket information request.
	/// </summary>
	public class TicketInformation : ITicketInformation
	{
		private JsonGetTicketInformationResult _underlying;

		public TicketInformation(JsonGetTicketInformationResult jsonTicketInformation)
		{
			_underlying = jsonTicketInformation;
		}

		public bool TempBlocked => _underlying.tempBlocked;
		public IList<ITicketLicense> TicketLicenses
		{
			get
			{
				LList<ITicketLicense> licenses = new LList<ITicketLicense>();
				if (_underlying.ticketLicense != null)
					foreach (var tl in _underlying.ticketLicense)
						licenses.Add(new TicketLicense(tl));
				return licenses;
			}
		}
	}
}
