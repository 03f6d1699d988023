/*
 * Records for license status, claims and worker permits, plus an exception whose message comes
 * from LicenseProtocol.Message for a code, which it also keeps.
 */
namespace AllaZo;

public sealed record LicenseStatus(
    string Code,
    string Message,
    bool CanPrint,
    bool HasCredentials,
    bool HasAccountLink,
    long? ExpiresAt,
    bool ImportedLegacy);

public sealed record LicenseClaim(string PvzName, long CheckedAt, long ExpiresAt);

public sealed record LicenseWorkerPermit(
    string Lease,
    string Signature,
    string PublicKey,
    string KeyHash,
    string ProofHash);

public sealed class LicenseException(string code) : InvalidOperationException(LicenseProtocol.Message(code))
{
    public string Code { get; } = code;
}
