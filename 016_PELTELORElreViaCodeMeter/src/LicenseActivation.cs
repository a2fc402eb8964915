/*
 * Exposes one activation record of a ticket, taken from the deserialized ticket information,
 * through the ILicenseActivation interface. Each property reads its field from the wrapped object
 * on every call, so later changes to that object show through.
 */
using System;

using WibuLcGatewayApi.JsonGetTicketInformation;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeMeter
{
    public class LicenseActivation : ILicenseActivation
    {
        private JsonGetTicketInformationResult.JsonTicketLicense.JsonActivation _underlying;

        public LicenseActivation(JsonGetTicketInformationResult.JsonTicketLicense.JsonActivation jsonLicenseActivation)
        {
            _underlying = jsonLicenseActivation;
        }

        public int ActivationId => _underlying.activationId;
        public string ActivationStatus => _underlying.activationStatus;
        public string CmBoxSerial => _underlying.cmBoxSerial;
        public string Comment => _underlying.comment;
        public Int64 FirmCode => _underlying.firmCode;
        public string ActivationDate => _underlying.activationDate;
        public string Kind => _underlying.kind;
    }
}
