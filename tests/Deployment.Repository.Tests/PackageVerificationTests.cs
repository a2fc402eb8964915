/*
 * Signs a test package with a throwaway self-signed code signing certificate and checks the flags
 * PackageVerification reports for an unsigned, a signed and a tampered copy. It then checks that
 * the full package analysis stores the signer's raw certificate in the metadata zip.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Source;
using Xunit;
using static Deployment.Repository.Tests.TestPackages;

namespace Deployment.Repository.Tests;

public class PackageVerificationTests
{
    private static X509Certificate2 CreateCodeSigningCertificate()
    {
        var request = new CertificateRequest("CN=Test Vendor", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // 1.3.6.1.5.5.7.3.3 is the standard code signing extended key usage.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") }, false));
        // The validity starts a day back, so the certificate is already valid when it is used at
        // once.
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    }

    /// <summary>
    /// Reads from a fresh stream each time and throws away the last two out values.
    /// </summary>
    private static SignatureVerificationStates Verify(byte[] package, out X509Certificate2 certificate) =>
        PackageVerification.VerifyPackageFile(new MemoryStream(package), out certificate, out _, out _);

    [Fact]
    public async Task ReportsUnsignedSignedAndTamperedPackages()
    {
        using var signer = CreateCodeSigningCertificate();
        var signed = Sign(Pack("Tools", "1.0.0"), signer);

        Assert.Equal(SignatureVerificationStates.Unsigned, Verify(Pack("Tools", "1.0.0"), out _));
        // A self-signed certificate that no store trusts gives Verified together with SelfSigned
        // and Untrusted.
        Assert.Equal(SignatureVerificationStates.Signed | SignatureVerificationStates.Verified | SignatureVerificationStates.SelfSigned | SignatureVerificationStates.Untrusted,
            Verify(signed, out var certificate));
        Assert.Equal(signer.Thumbprint, certificate.Thumbprint);

        // leaveOpen keeps tampered usable after the archive is disposed. The archive writes the
        // changed manifest back when it is disposed, so ToArray must follow the using block.
        var tampered = new MemoryStream();
        tampered.Write(signed);
        using (var zip = new ZipArchive(tampered, ZipArchiveMode.Update, true))
        using (var writer = new StreamWriter(zip.GetEntry("package.manifest")!.Open()))
            writer.Write(Manifest("Tools", "9.0.0"));
        // After the manifest is changed, the package still counts as Signed but loses Verified.
        Assert.Equal(SignatureVerificationStates.Signed | SignatureVerificationStates.SelfSigned | SignatureVerificationStates.Untrusted, Verify(tampered.ToArray(), out _));

        // The full package analysis keeps the signer's certificate in the metadata.
        var (_, metadata) = await FullPackageAnalyzer.AnalyzeAsync(new MemoryStream(signed), new TestEnvironment().FileSystem, default);
        using var metadataZip = new ZipArchive(metadata);
        using var stored = new MemoryStream();
        metadataZip.GetEntry("certInfo/certificate")!.Open().CopyTo(stored);
        Assert.Equal(signer.RawData, stored.ToArray());
    }
}
