/*
 * Tracks the first-run setup wizard: its step, whether it has started or finished, and the trial
 * print it depends on. Each trial is tied to a hash from Profile. MatchesProfile lets a caller
 * tell whether the printer, label or transport changed since the trial. SetupProgressStore keeps
 * the state encrypted through Dpapi and validates it on both save and load. A missing file yields
 * defaults, but a corrupt one throws.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;namespace AllaZo;
public sealed class SetupProgress
{
    public int Step { get; set; }
    public bool Started { get; set; }
    public bool Completed { get; set; }
    public bool KeyInstructionsAcknowledged { get; set; }
    public string? TrialId { get; set; }
    public string? TrialProfile { get; set; }
    public bool PaperConfirmed { get; set; }
    /// <summary>
    /// TrialProfile must be 64 hex digits, which is the length of the lowercase SHA-256 hex that
    /// Profile returns. Paper can only be confirmed once both trial fields are set.
    /// </summary>
    public bool Valid() => Step is >= 0 and <= 4 && (TrialId is null || Guid.TryParseExact(TrialId, "D", out _)) && (TrialProfile is null || TrialProfile.Length == 64 && TrialProfile.All(Uri.IsHexDigit)) && (!PaperConfirmed || TrialId is not null && TrialProfile is not null);
    public bool MatchesProfile(string profile) => TrialId is not null && TrialProfile == profile;
    /// <summary>
    /// For example, with previousUse true and Started false the wizard stays closed, while a
    /// started but unfinished wizard opens again.
    /// </summary>
    public static bool ShouldOpen(bool test, bool previousUse, SetupProgress state) => !test && !state.Completed && (state.Started || !previousUse);
    public static bool CanFinish(bool connected, bool readyPrinter, bool configured, bool sent, bool paper, bool sameProfile) => connected && readyPrinter && configured && sent && paper && sameProfile;
    public static bool SafeTrialRetry(string? manualState, string? queueOutcome) => manualState is null && queueOutcome is null;
    /// <summary>
    /// Completed is cleared too, so a new trial has to be confirmed before setup can finish again.
    /// </summary>
    public void ResetTrial() { TrialId = null; TrialProfile = null; PaperConfirmed = false; Completed = false; }
    public static string Profile(string printer, LabelSettings label, PrintTransport transport) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { printer, label, transport }, StateStore.Json))).ToLowerInvariant();
}
public sealed class SetupProgressStore
{
    readonly string file;
    public SetupProgressStore(string root) { Directory.CreateDirectory(root); file = Path.Combine(root, "setup-progress-070.dpapi"); }
    public SetupProgress Load()
    {
        if (!File.Exists(file)) return new();
        var progress = JsonSerializer.Deserialize<SetupProgress>(Dpapi.Unprotect(File.ReadAllBytes(file)), StateStore.Json);
        if (progress is null || !progress.Valid()) throw new InvalidDataException("Состояние мастера повреждено");
        return progress;
    }
    public void Save(SetupProgress state)
    {
        if (!state.Valid()) throw new InvalidDataException("Неверное состояние мастера");
        // The state is written to a temp file with write-through and flushed, and only then moved
        // over the existing file.
        using (var stream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(state, StateStore.Json))); stream.Flush(true); }
        File.Move(file + ".tmp", file, true);
    }
}
