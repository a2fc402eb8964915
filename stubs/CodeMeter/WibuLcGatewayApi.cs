// Stand-in for the dongle vendor's licence-gateway API types: the JSON answer of a ticket information request.
namespace WibuLcGatewayApi.JsonGetTicketInformation
{
    public class JsonGetTicketInformationResult
    {
        public bool tempBlocked;
        public JsonTicketLicense[] ticketLicense;

        public class JsonTicketLicense
        {
            public int ticketLicenseId;
            public string name;
            public string itemIdentification;
            public bool returnAllowed;
            public string returnType;
            public bool splitAllowed;
            public string activationType;
            public int activationCountCurrent;
            public string nextActivation;
            public JsonLicensingSystem[] licensingSystem;
            public JsonActivation[] activation;
            public int splitLicenseQuantity;
            public bool licensingSystemSwitchAllowed;
            public bool canBeActivated;
            public string ticketIdentificationExt;
            public string url;

            public class JsonActivation
            {
                public int activationId;
                public string activationStatus;
                public string cmBoxSerial;
                public string comment;
                public long firmCode;
                public string activationDate;
                public string kind;
            }

            public class JsonLicensingSystem
            {
                public int id;
                public string name;
                public uint firmCode;
                public int activationCountMax;
                public string telephoneId;
                public int activationCountCurrent;
                public JsonActivationScheme[] activationScheme;
                public string canBeActivated;

                public class JsonActivationScheme
                {
                    public string name;
                    public string cmActId;
                    public string activationMethod;
                    public string[] operatingSystem;
                }
            }
        }
    }
}
