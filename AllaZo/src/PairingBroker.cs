/*
 * Tracks browser-extension pairing requests in memory, keyed by request id. Begin registers a
 * pending entry with a SHA-256 hash of its secret and a 120-second lifetime, and Decide turns a
 * pending entry into paired or denied. Poll lets the same origin with the same secret read the
 * state; a paired answer is handed out once, after which the entry reads consumed. All access goes
 * through one lock and an injectable clock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AllaZo;

public sealed partial class PairingBroker(Func<DateTimeOffset>? utcNow = null)
{
    private readonly object gate = new();
    private readonly Dictionary<string, Entry> entries = [];
    private readonly Func<DateTimeOffset> clock = utcNow ?? (() => DateTimeOffset.UtcNow);
    public static bool ValidOrigin(string origin) => ExtensionOriginFormat().IsMatch(origin);
    /// <summary>
    /// The request id must be a hyphenated GUID, and the secret must be 43 URL-safe base64
    /// characters, the length of 32 bytes encoded without padding.
    /// </summary>
    public static bool Valid(PairingRequest request) => Guid.TryParseExact(request.RequestId, "D", out _) && Base64UrlSecret().IsMatch(request.Secret ?? "");
    /// <summary>
    /// The extension versions this program works with; the local service reports any other as an
    /// incompatible client.
    /// </summary>
    public static bool SupportedVersion(string? version) => version is ("0.7.4" or "0.9.4" or "0.7.5" or "0.9.5" or "0.7.6" or "0.9.6" or "0.7.7" or "0.9.7" or "0.7.8" or "0.9.8" or "0.7.9" or "0.9.9" or "0.9.0" or "0.9.1" or "0.9.2" or "0.9.3" or "0.7.10" or "0.9.10" or "0.7.11" or "0.9.11" or "0.7.12" or "0.9.12" or "0.7.13");
    private static byte[] Hash(string secret) => SHA256.HashData(Encoding.UTF8.GetBytes(secret));
    public (string State, bool Created) Begin(string origin, PairingRequest request)
    {
        lock (gate)
        {
            if (!ValidOrigin(origin) || !Valid(request) || !SupportedVersion(request.ExtensionVersion)) return ("invalid", false);
            // Expired entries are purged here, before the capacity check, and when polled.
            foreach (var expired in entries.Where(x => x.Value.Expires <= clock()).Select(x => x.Key).ToArray()) entries.Remove(expired);
            // A retry with the same id, origin and secret returns the current state with Created
            // false; any mismatch is invalid.
            if (entries.TryGetValue(request.RequestId, out var old)) return old.Origin == origin && CryptographicOperations.FixedTimeEquals(old.SecretHash, Hash(request.Secret)) ? (old.State, false) : ("invalid", false);
            // Only one request may await a decision at a time, and at most 8 live entries are
            // kept.
            if (entries.Count >= 8 || entries.Values.Any(x => x.State == "pending")) return ("busy", false);
            entries.Add(request.RequestId, new()
            {
                Origin = origin, SecretHash = Hash(request.Secret), Expires = clock().AddSeconds(120)
            });
            return ("pending", true);
        }
    }
    public void Decide(string id, string origin, bool approved)
    {
        // A mismatched origin, an expired entry or an already decided entry is left unchanged, and
        // the caller gets no result.
        lock (gate) if (entries.TryGetValue(id, out var entry) && entry.Origin == origin && entry.Expires > clock() && entry.State == "pending") entry.State = approved ? "paired" : "denied";
    }
    public string Poll(string origin, PairingRequest request)
    {
        lock (gate)
        {
            if (!ValidOrigin(origin) || !Valid(request)) return "invalid";
            // Unknown ids and ids already purged both read as expired.
            if (!entries.TryGetValue(request.RequestId, out var entry)) return "expired";
            if (entry.Origin != origin || !CryptographicOperations.FixedTimeEquals(entry.SecretHash, Hash(request.Secret))) return "invalid";
            if (entry.Expires <= clock()) { entries.Remove(request.RequestId); return "expired"; }
            // Paired is returned once; later polls see consumed.
            string result = entry.State; if (result == "paired") entry.State = "consumed"; return result;
        }
    }
    private sealed class Entry
    {
        public required string Origin;
        public required byte[] SecretHash;
        public DateTimeOffset Expires;
        public string State = "pending";
    }

    [GeneratedRegex("\\Achrome-extension://[a-p]{32}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex ExtensionOriginFormat();
    [GeneratedRegex("\\A[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Base64UrlSecret();
}

public sealed class PairingRequest
{
    public string RequestId { get; set; } = "";
    public string Secret { get; set; } = "";
    public string ExtensionVersion { get; set; } = "";
}
