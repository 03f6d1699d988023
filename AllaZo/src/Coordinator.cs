/*
 * Holds the service's shared state and decides what happens to each label card the extension
 * sends. Accept checks a card against the Seen hashes, the bounded Latest map of item positions
 * and a recent-cell map, and gives it a ready, repeat or older decision. It then persists the card
 * through the StateStore and hands it to the durable print queue. History trimming depends on a
 * print-outcome reader supplied from outside; until one is set, no rows are removed. Accept and
 * trimming run under Gate, and a failed save restores the snapshotted collections before
 * rethrowing.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace AllaZo;

public sealed class Coordinator
{
    /// <summary>
    /// Number of newest completed rows, ordered by Received, that TrimHistory keeps; unfinished
    /// rows are not counted and are never trimmed.
    /// </summary>
    public const int CompletedHistoryLimit = 200;
    private readonly StateStore store;
    private Func<VirtualCard, string?>? printOutcome;
    private readonly RepeatPolicyPreferences repeatPreferences;
    /// <summary>
    /// Seconds within which a second real card for the same cell scope counts as a repeat; zero
    /// turns that check off.
    /// </summary>
    private int repeatWindowSeconds;
    public string? RepeatPolicyWarning => repeatPreferences.Warning;
    public int RepeatWindowSeconds { get { lock (Gate) return repeatWindowSeconds; } }
    public void SetRepeatWindowSeconds(int seconds)
    {
        if (!RepeatPolicyPreferences.Valid(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
        lock (Gate) { repeatPreferences.Save(seconds); repeatWindowSeconds = seconds; }
        Changed?.Invoke();
    }
    public volatile string? StorageErrorId;
    public volatile bool StorageFault;
    private LabelSettings? printLayout;
    private LabelSettings? legacyLayout;
    private string? printPrinter;
    public volatile bool AutomaticClientReady;
    public volatile bool AutomaticPrinting;
    public volatile bool AutomaticRequested;
    public volatile string? AutomaticWaitReason;
    /// <summary>
    /// Key for recentCells: device, pickup point id (or "unknown") and cell; for cells starting
    /// with "П-" the item hash is appended, so different items in such a cell are never repeats of
    /// each other.
    /// </summary>
    private static string CellScope(VirtualCard c) => c.Device + ":" + (c.Pvz?.Id ?? "unknown") + ":" + c.Cell + (c.Cell.StartsWith("П-", StringComparison.Ordinal) ? ":" + c.ItemHash : "");
    private readonly Dictionary<string, DateTimeOffset> recentCells = [];
    /// <summary>
    /// Keeps the newest observation time per cell scope. Synthetic cards and cards dated more than
    /// 30 seconds ahead are skipped, and an older time never overwrites a newer one. Past 256
    /// scopes, the one with the smallest time is evicted.
    /// </summary>
    private void RememberCell(VirtualCard c)
    {
        if (c.Synthetic || c.ObservedAt > DateTimeOffset.UtcNow.AddSeconds(30)) return;
        string key = CellScope(c);
        if (!recentCells.TryGetValue(key, out var old) || c.ObservedAt > old) recentCells[key] = c.ObservedAt;
        while (recentCells.Count > 256) recentCells.Remove(recentCells.MinBy(x => x.Value).Key);
    }
    public volatile string RuntimeStatusCode = "starting";
    private string maintenanceCode = "starting";
    public readonly object Gate = new();
    public Coordinator(StateStore store, EventJournal? journal = null)
    {
        this.store = store;
        Journal = journal ?? new EventJournal(store.Root);
        Queue = new DurablePrintQueue(store.Root);
        Queue.ImportLegacyHistory(store.State.Jobs);
        repeatPreferences = new(store.Root);
        repeatWindowSeconds = repeatPreferences.Load();
        // Positions dated more than 30 seconds past now are removed so they cannot outrank later
        // cards in Accept.
        foreach (var expired in store.State.Latest.Where(p => p.Value.At > DateTimeOffset.UtcNow.AddSeconds(30)).Select(p => p.Key).ToArray()) store.State.Latest.Remove(expired);
        // recentCells lives only in memory, so it is rebuilt from ready jobs and ready queue rows.
        // Rows observed more than 30 seconds after receipt or update are skipped, and so are queue
        // rows whose reason starts with the given prefix.
        foreach (var r in store.State.Jobs.Where(r => r.Decision == "ready" && r.Card.ObservedAt <= r.Received.AddSeconds(30))) RememberCell(r.Card);
        foreach (var r in Queue.Snapshot().Where(r => r.Decision == "ready" && r.Card.ObservedAt <= r.Updated.AddSeconds(30) && !r.Reason.StartsWith("Время задания опережает", StringComparison.Ordinal))) RememberCell(r.Card);
    }
    /// <summary>
    /// A row is complete once it can no longer print: submitted live or in the queue, dismissed by
    /// the queue, or decided repeat or older. A submitting or uncertain state in either source
    /// keeps it, and synthetic cards stay incomplete while no reader is set.
    /// </summary>
    private bool HistoryCompleted(Receipt row)
    {
        if (row.Card.Synthetic && printOutcome is null) return false;
        var live = printOutcome?.Invoke(row.Card); var queued = Queue.State(row.Card);
        if (live is "Submitting" or "Uncertain" || queued is "submitting" or "uncertain") return false;
        return live == "Submitted" || queued is "submitted" or "dismissed" || row.Decision is "repeat" or "older";
    }
    private bool TrimHistory()
    {
        // Without a reader, completion cannot be judged, so nothing is removed.
        if (printOutcome is null) return false;
        // Example: 250 completed rows and 30 unfinished ones leave the 200 newest completed rows
        // plus all 30 unfinished ones.
        var rows = store.State.Jobs.Where(HistoryCompleted).OrderByDescending(row => row.Received).Skip(CompletedHistoryLimit).ToHashSet();
        if (rows.Count > 0) store.BackupBeforeHistoryReduction();
        return store.State.Jobs.RemoveAll(rows.Contains) > 0;
    }
    private void CompactHistory()
    {
        var original = store.State.Jobs.ToList();
        // If the save throws, the in-memory Jobs list is restored so memory still matches storage.
        try { if (TrimHistory()) store.Save(); } catch { store.State.Jobs = original; throw; }
    }
    /// <summary>
    /// The previous reader is put back if compaction fails, so a failure leaves both the reader and
    /// Jobs as they were.
    /// </summary>
    public void SetPrintHistoryReader(Func<VirtualCard, string?>? reader) { lock (Gate) { var previous = printOutcome; printOutcome = reader; try { CompactHistory(); } catch { printOutcome = previous; throw; } } }
    public EventJournal Journal { get; }
    public void SetRuntimeStatus(string code, int? queueCount = null)
    {
        // Codes the catalog does not know are stored and journaled as status_unknown.
        if (!DiagnosticCatalog.IsKnown(code)) code = "status_unknown";
        RuntimeStatusCode = code; Journal.Transition(code, "program", queueCount);
    }
    public void NoteStorageFailure(string id) { StorageFault = true; StorageErrorId = id; SetRuntimeStatus("storage_error"); }
    /// <summary>
    /// Recovery is journaled only after a noted fault, so the call Accept makes on every success
    /// logs nothing otherwise.
    /// </summary>
    public void MarkStorageRecovered() { if (StorageFault) { StorageFault = false; StorageErrorId = null; Journal.Record("recovered", "program"); } }
    /// <summary>
    /// Priority: maintenance code, then storage fault, then incompatible client, then the runtime
    /// code.
    /// </summary>
    public DiagnosticDescription LocalStatus(bool compatible = true) => DiagnosticCatalog.For(Maintenance ? maintenanceCode : StorageFault ? "storage_error" : !compatible ? "incompatible_client" : RuntimeStatusCode);
    public TelemetryStore? Telemetry { get; set; }
    public DurablePrintQueue Queue { get; }
    /// <summary>
    /// Layouts are copied on the way in and out, so callers never hold the stored instance.
    /// </summary>
    public void NoteLegacyLayout(LabelSettings value) { if (!value.Valid()) throw new ArgumentException(); lock (Gate) legacyLayout = LabelPreferences.Copy(value); }
    public LabelSettings? LegacyLayout { get { lock (Gate) return legacyLayout is null ? null : LabelPreferences.Copy(legacyLayout); } }
    public void SetPrintLayout(LabelSettings? value, string? printer) { lock (Gate) { printLayout = value is null ? null : LabelPreferences.Copy(value); printPrinter = printer; } }
    public LabelSettings? PrintLayout { get { lock (Gate) return printLayout is null ? null : LabelPreferences.Copy(printLayout); } }
    public string? PrintPrinter { get { lock (Gate) return printPrinter; } }
    public bool Maintenance { get; private set; }
    public void Quiesce(string code = "starting")
    {
        // While Maintenance is set, Accept answers "busy" without touching state; Resume clears
        // it.
        lock (Gate) { Maintenance = true; maintenanceCode = DiagnosticCatalog.IsKnown(code) ? code : "status_unknown"; Journal.Transition(maintenanceCode, "program"); }
    }
    public void Resume() { lock (Gate) Maintenance = false; Changed?.Invoke(); }
    public string DataRoot => store.Root;
    public SavedState State => store.State;
    public DateTimeOffset? LastContact { get; private set; }
    public ObserverNotice? LastObserverNotice { get; private set; }
    public void Observe(ObserverNotice notice)
    {
        if (!notice.Valid()) throw new ArgumentException();
        lock (Gate)
        {
            // Notices older than the current one are dropped; a notice with an equal time replaces
            // it.
            if (LastObserverNotice is null || notice.ObservedAt >= LastObserverNotice.ObservedAt)
            {
                bool reasonChanged = LastObserverNotice?.Reason != notice.Reason;
                LastObserverNotice = notice;
                // Only a change of reason is journaled; reasons other than no_cell and
                // not_confirmed are logged as unknown.
                if (reasonChanged) Journal.Record(notice.Reason switch { "no_cell" => "job_no_cell", "not_confirmed" => "job_not_confirmed", _ => "unknown" }, "program");
            }
        }
        // Contact time is refreshed and Changed raised even when the notice was dropped.
        Touch();
    }
    public void NoteClient(bool ready) { AutomaticClientReady = ready; Touch(); }
    public event Action? Changed;
    public Receipt[] Jobs()
    { lock (Gate) return store.State.Jobs.AsEnumerable().Reverse().ToArray(); }
    public void Touch() { LastContact = DateTimeOffset.UtcNow; Changed?.Invoke(); }
    public string? NewerKnownPositionReason(VirtualCard card)
    {
        lock (Gate)
        {
            string key = card.Device + ":" + (card.Pvz?.Id ?? "unknown") + ":" + card.ItemHash;
            // A stored position wins only if it is at most 30 seconds in the future, strictly
            // newer than the card, and in another cell; otherwise the queue supplies its own
            // reason or null.
            if (store.State.Latest.TryGetValue(key, out var latest) && latest.At <= DateTimeOffset.UtcNow.AddSeconds(30) && latest.At > card.ObservedAt && latest.Cell != card.Cell)
                return "Товар перемещён в более новую ячейку " + latest.Cell + ". Старое задание не отправляется.";
            return Queue.SupersededReason(card);
        }
    }
    public string Accept(VirtualCard card, bool automaticEligible = false)
    {
        lock (Gate)
        {
            if (Maintenance) return "busy";
            if (!card.Valid()) return "rejected";
            string key = card.Device + ":" + card.Id;
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(card, StateStore.Json);
            string hash = Convert.ToHexString(SHA256.HashData(payload));
            // A known device and card id gives duplicate when the hash matches, re-offering the
            // stored row to the queue with its original decision, or conflict when it differs;
            // neither adds a row.
            if (store.State.Seen.TryGetValue(key, out var old))
            {
                if (old == hash)
                {
                    var prior = store.State.Jobs.FirstOrDefault(r => r.Card.Device == card.Device && r.Card.Id == card.Id);
                    if (prior is not null) Queue.Accept(prior.Card, prior.AutoEligible, prior.Decision);
                }
                Touch();
                return old == hash ? "duplicate" : "conflict";
            }
            var now = DateTimeOffset.UtcNow;
            // Real cards dated more than 30 seconds ahead are refused; synthetic cards skip this
            // check.
            if (!card.Synthetic && card.ObservedAt > now.AddSeconds(30)) return "rejected";
            // The stored card is a fresh copy read back from the hashed bytes. DeliveryMs is now
            // minus PreparedAt; for example, now at 1000150 ms and PreparedAt 1000000 gives 150.
            var row = new Receipt { AutoEligible = automaticEligible, Card = JsonSerializer.Deserialize<VirtualCard>(payload, StateStore.Json)!, Hash = hash, Received = now, DeliveryMs = now.ToUnixTimeMilliseconds() - card.PreparedAt };
            // Snapshots for rolling back Jobs, Seen and Latest if trimming or saving fails.
            var oldJobs = store.State.Jobs.ToList(); var oldSeen = new Dictionary<string, string>(store.State.Seen); var oldLatest = new Dictionary<string, LatestPosition>(store.State.Latest);
            string positionKey = card.Device + ":" + (card.Pvz?.Id ?? "unknown") + ":" + card.ItemHash;
            // An empty Latest map is rebuilt from history in ObservedAt order, so each item's
            // latest observation becomes its position; rows beyond the 30-second tolerance are
            // skipped.
            if (store.State.Latest.Count == 0) foreach (var r in store.State.Jobs.Where(r => r.Card.ObservedAt <= r.Received.AddSeconds(30) && r.Card.ObservedAt <= DateTimeOffset.UtcNow.AddSeconds(30)).OrderBy(x => x.Card.ObservedAt)) { var c = r.Card; store.State.Latest[c.Device + ":" + (c.Pvz?.Id ?? "unknown") + ":" + c.ItemHash] = new() { Cell = c.Cell, At = c.ObservedAt }; }
            // Latest holds at most 20 items; the one with the earliest time is evicted first.
            while (store.State.Latest.Count > 20) { var oldest = store.State.Latest.MinBy(x => x.Value.At); store.State.Latest.Remove(oldest.Key); }
            // An older time, or the same time in a different cell, is "older"; a synthetic card
            // for the cell already known is "repeat"; anything else stays ready.
            // An item pushed out of the bounded map keeps its newest known position from history.
            var known = store.State.Latest.GetValueOrDefault(positionKey) ?? store.State.Jobs.Where(r => r.Decision != "older" && r.Card.Device + ":" + (r.Card.Pvz?.Id ?? "unknown") + ":" + r.Card.ItemHash == positionKey).Select(r => new LatestPosition { Cell = r.Card.Cell, At = r.Card.ObservedAt }).MaxBy(p => p.At);
            // Known positions more than 30 seconds in the future are ignored. Example: with known
            // cell A at 10:00:05, a card at 10:00:03, or at 10:00:05 in cell B, is older. A
            // synthetic card at 10:00:06 in A is a repeat, and a real one stays ready.
            if (known is not null && known.At <= now.AddSeconds(30)) row.Decision = card.ObservedAt < known.At ? "older" : card.ObservedAt == known.At && card.Cell != known.Cell ? "older" : card.Synthetic && card.Cell == known.Cell ? "repeat" : "ready";
            // Example with a 60-second window and the last ready card for this scope at 10:00:00:
            // a card at 10:00:45 becomes repeat, 10:01:00 stays ready, and 09:59:50 becomes older.
            if (!card.Synthetic && row.Decision != "older" && recentCells.TryGetValue(CellScope(card), out var recent))
            {
                double seconds = (card.ObservedAt - recent).TotalSeconds;
                if (seconds < 0) row.Decision = "older"; else if (repeatWindowSeconds > 0 && seconds < repeatWindowSeconds) row.Decision = "repeat";
            }
            // Older cards never move an item's known position.
            if (row.Decision != "older") store.State.Latest[positionKey] = new() { Cell = card.Cell, At = card.ObservedAt };
            while (store.State.Latest.Count > 20) { var oldest = store.State.Latest.MinBy(x => x.Value.At); store.State.Latest.Remove(oldest.Key); }
            store.State.Jobs.Add(row);
            store.State.Seen.Add(key, hash);
            // Seen is capped at 5000 by dropping the oldest key; the map is rebuilt without it, so no
            // freed slot can put a newer key ahead of older ones.
            if (store.State.Seen.Count > 5000) store.State.Seen = store.State.Seen.Skip(1).ToDictionary(p => p.Key, p => p.Value);
            // recentCells, the queue and the journal are updated only after this save succeeds.
            try { TrimHistory(); store.Save(); } catch { store.State.Jobs = oldJobs; store.State.Seen = oldSeen; store.State.Latest = oldLatest; throw; }
            // Only ready cards start a repeat window for their cell scope.
            if (row.Decision == "ready") RememberCell(row.Card);
            Queue.Accept(row.Card, automaticEligible, row.Decision);
            MarkStorageRecovered();
            Journal.Record(row.Decision == "repeat" ? "job_repeat" : row.Decision == "older" ? "job_superseded" : "job_accepted", "program", labelId: row.Card.Id, cell: row.Card.Cell);
            Touch();
            return "accepted";
        }
    }
}
