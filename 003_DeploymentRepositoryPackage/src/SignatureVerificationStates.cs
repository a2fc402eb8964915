/*
 * Combinable bit flags for a signature's state; Unsigned is zero, meaning no flag is set.
 */
namespace Deployment.Repository.Package
{
    [Flags]
    public enum SignatureVerificationStates
    {
        Unsigned = 0,
        Signed = 1,
        Verified = 2,
        Untrusted = 4,
        SelfSigned = 8,
        Expired = 16
    }
}
