using System.Text.Json;
namespace AllaZo;
/// <summary>
/// One row of the attention list: a saved held job ("пропуск") or a job whose print result is
/// unknown. Entry is the queue row the card came from.
/// </summary>
public sealed record AttentionItem(VirtualCard Card, QueuedPrint Entry, bool Unknown, string Message);
/// <summary>
/// The operator's decision for one card: "paper_exists" or "not_needed".
/// </summary>
public sealed class AttentionResolution
{
    public string Device { get; set; } = "";
    public string Id { get; set; } = "";
    public string Outcome { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public bool Valid() => Guid.TryParseExact(Device, "D", out _) && Guid.TryParseExact(Id, "D", out _) && Outcome is "paper_exists" or "not_needed";
}
public static class AttentionPolicy
{
    /// <summary>
    /// A result is unknown when the queue says so or the durable print record was left submitting
    /// or uncertain; such a card is never sent again.
    /// </summary>
    static bool Unknown(QueuedPrint row, string? manualStatus) => row.State == "uncertain" || manualStatus is "Submitting" or "Uncertain";
    /// <summary>
    /// A held job that never reached the printer; the same rows DurablePrintQueue.Recoverable
    /// keeps, without the jobs still waiting for normal sending (accepted, queued).
    /// </summary>
    static bool Held(QueuedPrint row, string? manualStatus) => row.State == "held" && manualStatus == null;
    /// <summary>
    /// Saved held jobs and unknown results that have no operator decision yet, oldest first.
    /// Repeats, superseded jobs and synthetic cards (trial, range, simulator) are not listed.
    /// </summary>
    public static AttentionItem[] Collect(QueuedPrint[] rows, Func<VirtualCard, string?> manualStatus, Func<VirtualCard, string?> newerReason, Func<VirtualCard, AttentionResolution?> findDecision)
    {
        var list = new List<AttentionItem>();
        foreach (var row in rows.Where(r => !r.Card.Synthetic && r.Decision == "ready").OrderBy(r => r.Card.ObservedAt))
        {
            var status = manualStatus(row.Card); bool unknown = Unknown(row, status);
            if (!unknown && (!Held(row, status) || newerReason(row.Card) != null)) continue;
            if (findDecision(row.Card) != null) continue;
            list.Add(new AttentionItem(row.Card, row, unknown, row.Reason));
        }
        return list.ToArray();
    }
    /// <summary>
    /// A decision may be recorded only while the queue row still needs attention.
    /// </summary>
    public static bool CanResolve(QueuedPrint? queued, string? manualStatus) => queued != null && (Unknown(queued, manualStatus) || Held(queued, manualStatus));
    /// <summary>
    /// A reprint is allowed only for a held job with no print record, no newer position and no
    /// operator decision.
    /// </summary>
    public static bool CanRestore(QueuedPrint? queued, string? manualStatus, string? newerReason, AttentionResolution? decision) => queued != null && Held(queued, manualStatus) && newerReason == null && decision == null;
}
/// <summary>
/// Operator decisions kept in one protected file under the data root, so they survive a restart.
/// A missing file means no decisions; an unreadable or invalid file throws.
/// </summary>
public sealed class AttentionResolutionStore
{
    readonly string root, path; readonly object gate = new(); Dictionary<string, AttentionResolution>? decisions;
    public AttentionResolutionStore(string root) { this.root = root; path = Path.Combine(root, "attention-070.dpapi"); }
    static string Key(VirtualCard c) => $"{c.Device}:{c.Id}";
    Dictionary<string, AttentionResolution> Load()
    {
        if (decisions != null) return decisions;
        if (!File.Exists(path)) return decisions = new();
        var rows = JsonSerializer.Deserialize<AttentionResolution[]>(Dpapi.Unprotect(File.ReadAllBytes(path)), StateStore.Json);
        if (rows == null || rows.Any(r => r == null || !r.Valid())) throw new InvalidDataException("Журнал решений повреждён");
        return decisions = rows.ToDictionary(r => r.Device + ":" + r.Id);
    }
    public AttentionResolution? Find(VirtualCard card) { lock (gate) return Load().GetValueOrDefault(Key(card)); }
    /// <summary>
    /// The new set is written to a temp file flushed to disk and moved over the old one; the
    /// cache changes only after the write succeeded.
    /// </summary>
    public void Save(VirtualCard card, string outcome)
    {
        var row = new AttentionResolution { Device = card.Device, Id = card.Id, Outcome = outcome, At = DateTimeOffset.UtcNow };
        if (!row.Valid()) throw new InvalidDataException("Неверное решение оператора");
        lock (gate)
        {
            var next = new Dictionary<string, AttentionResolution>(Load()) { [Key(card)] = row };
            Directory.CreateDirectory(root);
            using (var file = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { file.Write(Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(next.Values.ToArray(), StateStore.Json))); file.Flush(true); }
            File.Move(path + ".tmp", path, true); decisions = next;
        }
    }
    public object Diagnostic() { lock (gate) return Load().Values.OrderBy(r => r.At).Select(r => new { id = r.Id, outcome = r.Outcome, at = r.At }).ToArray(); }
}
