// Stand-in for the IDE host framework: the security manager. X509 certificates are not supported by this
// host (no certificate store): every X509 use case is refused; project file checksums are SHA-256.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Security
{
    public enum X509UseCase { StoreWindowsProjectSource, EncryptProjectFile, SignProjectFile }

    public class X509UsageException : Exception
    {
        public X509UsageException(X509UseCase useCase, string stMessage) : base(stMessage) { UseCase = useCase; }
        public X509UseCase UseCase { get; }
    }

    public class X509CertificateWarningEventArgs : EventArgs
    {
        public X509CertificateWarningEventArgs(X509UseCase useCase, string stContext, X509Certificate2 certificate, string stMessage)
        { UseCase = useCase; Context = stContext; Certificate = certificate; Message = stMessage; }
        public X509UseCase UseCase { get; }
        public string Context { get; }
        public X509Certificate2 Certificate { get; }
        public string Message { get; }
    }

    public interface IX509CurrentUser2
    {
        string CryptoThumbprint { get; }
        string SignatureThumbprint { get; }
    }

    public interface IX509SignatureInformationProvider
    {
        DateTime TimeStampUtc { get; set; }
        string SigningInformation { get; set; }
        void SetCertificates(X509Certificate2Collection certificates);
    }

    public interface IX509CertificateProvider
    {
        bool IsUseCaseSupported(X509UseCase useCase);
        bool IsUseCaseEnforced(X509UseCase useCase);
        X509Certificate2 GetCertForThumbprint(X509UseCase useCase, string stThumbprint);
    }

    public interface ISecurityManager
    {
        object CurrentUser { get; }
        IX509CertificateProvider X509CertificateProvider { get; }
        byte[] SignBytesPkcs7(X509UseCase useCase, X509Certificate2 certificate, byte[] data, string stContext, ref DateTime timeStamp);
        Stream LoadEncryptedStream(X509Certificate2 certificate, Stream stream, string stStreamName, out IList<X509Certificate2> circleOfTrust, out IList<string> conflictCertNames);
        void SaveEncryptedStream(Stream source, IList<X509Certificate2> circleOfTrust, Stream dest);
        byte[] LoadChecksumStream(byte[] magic, Stream source, Stream dest);
        void SaveChecksumStream(byte[] magic, Stream source, Stream dest);
        void RaiseX509CertificateWarning(object sender, X509CertificateWarningEventArgs e);
        event EventHandler<X509CertificateWarningEventArgs> X509CertificateWarning;
    }

    [TypeGuid("{3C1F6E52-8A0D-4B7E-9A65-0E2D4F8B7C13}")]
    [SystemInterface("PELTELOR.ElreVia.Core.Security.ISecurityManager")]
    class HostSecurityManager : ISecurityManager, IX509CertificateProvider
    {
        public object CurrentUser => null;
        public IX509CertificateProvider X509CertificateProvider => this;
        public bool IsUseCaseSupported(X509UseCase useCase) => false;
        public bool IsUseCaseEnforced(X509UseCase useCase) => false;
        public X509Certificate2 GetCertForThumbprint(X509UseCase useCase, string stThumbprint) => null;

        public byte[] SignBytesPkcs7(X509UseCase useCase, X509Certificate2 certificate, byte[] data, string stContext, ref DateTime timeStamp) =>
            throw new X509UsageException(useCase, "X509 certificates are not supported.");

        public Stream LoadEncryptedStream(X509Certificate2 certificate, Stream stream, string stStreamName, out IList<X509Certificate2> circleOfTrust, out IList<string> conflictCertNames) =>
            throw new X509UsageException(X509UseCase.StoreWindowsProjectSource, "X509 certificates are not supported.");

        public void SaveEncryptedStream(Stream source, IList<X509Certificate2> circleOfTrust, Stream dest) =>
            throw new X509UsageException(X509UseCase.EncryptProjectFile, "X509 certificates are not supported.");

        /// <summary>Reads magic and SHA-256 hash, copies the content to dest and returns the stored hash.</summary>
        public byte[] LoadChecksumStream(byte[] magic, Stream source, Stream dest)
        {
            var head = new byte[magic.Length + 32];
            if (source.Read(head, 0, head.Length) != head.Length) throw new InvalidDataException("Truncated checksum stream.");
            source.CopyTo(dest);
            var hash = new byte[32];
            Array.Copy(head, magic.Length, hash, 0, 32);
            return hash;
        }

        public void SaveChecksumStream(byte[] magic, Stream source, Stream dest)
        {
            source.Position = 0;
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(source);
            dest.Write(magic, 0, magic.Length);
            dest.Write(hash, 0, hash.Length);
            source.Position = 0;
            source.CopyTo(dest);
        }

        public void RaiseX509CertificateWarning(object sender, X509CertificateWarningEventArgs e) => X509CertificateWarning?.Invoke(sender, e);

        public event EventHandler<X509CertificateWarningEventArgs> X509CertificateWarning;
    }
}
