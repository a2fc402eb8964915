/*
 * Wraps an X.509 certificate for display: Title is the signable content when reading it succeeds,
 * otherwise the certificate's own string form, and TimeStamp is the signing time read from the raw
 * certificate data, shown in local time or as "No Timestamp".
 */
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Specialized.VisualStudio;
using System.Security.Cryptography.X509Certificates;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class CertificateViewModel : X509Certificate2
    {
        public string Title
        {
            get
            {
                if (this.GetSignableContent() is Success<string> s)
                {
                    return s.Value;
                }
                else
                {
                    return this.ToString();
                }
            }
        }

        public string TimeStamp
        {
            get
            {
                return DateTimeExtension.GetSigningCertificateTimeUtc(RawData)?.ToLocalTime().ToString() ?? "No Timestamp";
            }
        }
    }
}
