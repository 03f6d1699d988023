/*
 * Reads the pairing token of the local print program and enforces limits on trial print sessions.
 * ReadToken decrypts a per-user file under LocalApplicationData and returns its pair_token of 64
 * hex digits. Each SimulatorPrintSession is bound to one device, printer and profile, lasts ten
 * minutes and allows up to 20 distinct card ids. Check decides whether a card may print, and Claim
 * records it.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace AllaZo;
public static class SimulatorAccess
{
    public static string ReadToken()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmevexLocalVirtual", "virtual.dpapi");
        var info = new FileInfo(path);
        // Files larger than 32 MiB are refused before they are read.
        if (!info.Exists || info.Length > 32 * 1048576) throw new IOException("Сначала запустите программу ЯчейкаПро — Печать под этим пользователем Windows.");
        var raw = Dpapi.Unprotect(File.ReadAllBytes(path));
        // The decrypted bytes are zeroed in finally, whether parsing succeeds or throws.
        try
        {
            using var document = JsonDocument.Parse(raw);
            var token = document.RootElement.GetProperty("pair_token").GetString();
            if (token is null || token.Length != 64 || token.Any(c => !char.IsAsciiHexDigit(c))) throw new InvalidDataException("Не удалось прочитать подключение к программе печати.");
            return token;
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }
}
/// <summary>
/// Request and reply shapes for starting or stopping a session and for printing one card within it.
/// </summary>
public sealed class SimulatorSessionRequest { public bool Stop { get; set; } public string Device { get; set; } = ""; public string? SessionId { get; set; } }
public sealed class SimulatorSessionReply { public bool Ok { get; set; } = true; public string Result { get; set; } = ""; public string? SessionId { get; set; } public int Remaining { get; set; } public DateTimeOffset? ExpiresAt { get; set; } public string? Printer { get; set; } }
public sealed class SimulatorSessionPrintRequest { public string SessionId { get; set; } = ""; public VirtualCard? Card { get; set; } }
public sealed class SimulatorPrintSession
{
    readonly HashSet<string> claimed = new();
    public SimulatorPrintSession(string device, string printer, string profile, DateTimeOffset now) { Id = Guid.NewGuid().ToString("D"); Device = device; Printer = printer; Profile = profile; Expires = now.AddMinutes(10); }
    public string Id { get; } public string Device { get; } public string Printer { get; } public string Profile { get; } public DateTimeOffset Expires { get; } public int Remaining => 20 - claimed.Count;
    public string? Check(string id, VirtualCard card, string target, string currentProfile, DateTimeOffset at)
    {
        // The checks run in a fixed order, so the first failing rule decides the returned code.
        // Null means the card may print.
        if (id != Id || card.Device != Device) return "session_inactive";
        if (at >= Expires) return "session_expired";
        if (target != Printer || currentProfile != Profile) return "session_changed";
        // A card that was already claimed still passes after the limit. Once 20 ids are claimed
        // Remaining is 0, so a repeated id returns null and a new one gets session_exhausted.
        if (Remaining == 0 && !claimed.Contains(card.Id)) return "session_exhausted";
        return null;
    }
    public void Claim(string id)
    {
        // Only the count is tested here; expiry, device, printer and profile are tested only in
        // Check. Adding an id that is already in the set does not lower Remaining.
        if (Remaining == 0 && !claimed.Contains(id)) throw new InvalidOperationException("Лимит тестовой сессии исчерпан.");
        claimed.Add(id);
    }
}
