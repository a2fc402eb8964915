/*
 * Carries three raw byte arrays: Certificate, TsaTimestamp and TsaCertificate.
 */
namespace Deployment.Repository.Package.Metadata;

public class CertificateInfo
{
    public byte[] Certificate { get; set; }
    public byte[] TsaTimestamp { get; set; }
    public byte[] TsaCertificate { get; set; }
}
