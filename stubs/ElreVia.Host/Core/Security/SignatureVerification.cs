// Stand-in for the IDE host framework: signature verification of signed archives and the cancellation of
// an operation the user was already told about. This host has no certificate store and no trusted
// signers: no archive is ever reported verified (the check stays in force and refuses).
using System;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.Core.Security
{
    public class SignatureVerificationInfo
    {
        public SignatureVerificationInfo(AuthZipArchive archive, string stPath) { }
        public bool IsVerified => false;
    }
}

namespace PELTELOR.ElreVia.Core
{
    public class SilentOperationCancelledException : OperationCanceledException
    {
        public SilentOperationCancelledException(Exception innerException) : base(innerException?.Message, innerException) { }
    }
}
