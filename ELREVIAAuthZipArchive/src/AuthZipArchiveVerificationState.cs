namespace ELREVIA.AuthZipArchive;

public class AuthZipArchiveVerificationState
{
    public AuthZipArchiveVerificationState(AuthZipArchiveVerificationStates state) => State = state;

    public AuthZipArchiveVerificationStates State { get; }
}

[Flags]
public enum AuthZipArchiveVerificationStates
{
    None = 0,
    /// <summary>A timestamp from a time-stamping authority is attached and matches the signature.</summary>
    Download = 1,
    /// <summary>The signature is valid but the signing certificate has expired since.</summary>
    ExpiredTrustedCertificateChain = 2
}
