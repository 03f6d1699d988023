/*
 * Keeps a per-card print-job journal as a Dpapi-protected snapshot file plus an append-only log of
 * base64 lines, each carrying a revision number. The constructor loads the snapshot, accepting
 * either the revisioned image or an older bare dictionary, and validates it. It then replays newer
 * log lines, moves interrupted or stale jobs to safe states, and dismisses jobs superseded by a
 * newer event for the same item. Accept and Set append a log line before returning and roll back
 * in memory if the write fails. Every 500 appends, a checkpoint rewrites the snapshot and empties
 * the log.
 */
using System.Text.Json;

namespace AllaZo;
public sealed class DurablePrintQueue
{
    /// <summary>
    /// Records are keyed by "Device:Id", and revision counts applied log entries. latestPositions
    /// is a cache valid while positionRevision equals revision. changes counts appends since the
    /// last checkpoint. Once set, broken makes every later append fail.
    /// </summary>
    readonly string file, wal; readonly object gate = new(); Dictionary<string, QueuedPrint> records = new(); long revision = 0; long positionRevision = -1; Dictionary<string, VirtualCard> latestPositions = new(); int changes; bool broken;
    public string? RecoveryWarning { get; private set; }
    public long Revision { get { lock (gate) return revision; } }
    public DurablePrintQueue(string root)
    {
        Directory.CreateDirectory(root); file = Path.Combine(root, "print-queue-060.dpapi"); wal = Path.Combine(root, "print-queue-060.wal");
        bool migrated = false;
        bool legacyImported = File.Exists(Path.Combine(root, "print-queue-060.legacy-imported"));
        // Once the legacy import marker exists, a missing snapshot or log is treated as loss
        // rather than a fresh start.
        if (legacyImported && (!File.Exists(file) || !File.Exists(wal))) throw new InvalidDataException("Часть журнала очереди отсутствует. Восстановите журнал; автоматическое создание пустой очереди запрещено.");
        if (File.Exists(file))
        {
            byte[] bytes = Dpapi.Unprotect(File.ReadAllBytes(file)); using JsonDocument document = JsonDocument.Parse(bytes);
            // An object with a "records" property is the revisioned image; otherwise the document
            // is the older dictionary, revision stays 0, and migrated stays false.
            if (document.RootElement.TryGetProperty("records", out _))
            {
                QueueImage image = JsonSerializer.Deserialize<QueueImage>(bytes, StateStore.Json) ?? throw new InvalidDataException();
                if (image.Revision < 0) throw new InvalidDataException();
                revision = image.Revision; records = image.Records; migrated = true;
            }
            else records = JsonSerializer.Deserialize<Dictionary<string, QueuedPrint>>(bytes, StateStore.Json) ?? throw new InvalidDataException();
        }
        if (records.Count > 10_000 || records.Any(p => !ValidEntry(p.Key, p.Value))) throw new InvalidDataException("Очередь печати повреждена; файл сохранён без изменений");
        // A revisioned snapshot with content but no log means entries may be lost; the older form
        // may legitimately have no log yet.
        if (migrated && !File.Exists(wal) && (revision > 0 || records.Count > 0)) throw new InvalidDataException("Журнал переходов очереди отсутствует. Печать остановлена.");
        // The two-minute cut-off matches AutomaticPrintQueue.Fresh.
        Replay(); DateTimeOffset staleBefore = DateTimeOffset.UtcNow.AddMinutes(-2);
        foreach (var row in records.Values.ToArray())
        {
            // Transitions after a restart: submitting becomes uncertain and is never retried
            // automatically. Accepted or queued rows, and held rows with the expiry reason, become
            // dismissed if observed over two minutes ago. Remaining accepted or queued rows become
            // held. Each change is appended to the log.
            if (row.State == "submitting") Set(row.Card, "uncertain", "Передача прервалась. Проверьте принтер; автоматического повтора нет.");
            else if (row.Card.ObservedAt < staleBefore && (row.State is "accepted" or "queued" || (row.State == "held" && row.Reason.StartsWith("Истекло время ожидания", StringComparison.Ordinal)))) Set(row.Card, "dismissed", AutomaticPrintQueue.ExpiredReason);
            else if (row.State is "accepted" or "queued") Set(row.Card, "held", "Перезапуск: требуется подтверждение восстановления.");
        }
        ReconcileSuperseded();
        // The first run writes a snapshot, which also creates an empty log.
        if (!File.Exists(file)) Checkpoint();
    }
    static string Key(VirtualCard c) => $"{c.Device}:{c.Id}";
    /// <summary>
    /// Any exception during the checks, such as a null Reason, counts as invalid.
    /// </summary>
    static bool ValidEntry(string key, QueuedPrint row) { try { return row != null && row.Card != null && row.Card.Valid() && key == Key(row.Card) && !(row.Reason.Length > 4096) && row.Decision is "ready" or "repeat" or "older" && row.State is "accepted" or "queued" or "held" or "submitting" or "submitted" or "uncertain" or "dismissed"; } catch { return false; } }
    void Replay()
    {
        if (!File.Exists(wal)) return;
        byte[] data = File.ReadAllBytes(wal); if (data.Length > 67_108_864) throw new InvalidDataException("Журнал очереди слишком большой. Нужна проверка диагностики.");
        // Only bytes up to the last newline are parsed. With 250 bytes and the last '\n' at index
        // 199, validLength is 200 and the 50 trailing bytes are cut below.
        int validLength = Array.LastIndexOf(data, (byte)'\n') + 1;
        foreach (string line in System.Text.Encoding.ASCII.GetString(data, 0, validLength).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Length > 65536) throw new InvalidDataException("Запись очереди повреждена");
            QueueMutation mutation;
            try { mutation = JsonSerializer.Deserialize<QueueMutation>(Dpapi.Unprotect(Convert.FromBase64String(line)), StateStore.Json) ?? throw new InvalidDataException(); }
            catch (Exception ex) { throw new InvalidDataException("Журнал очереди повреждён; автоматическая печать остановлена", ex); }
            // Entries at or below the snapshot revision are already in it, which covers a crash
            // after a checkpoint wrote the snapshot but before it emptied the log. Any gap throws.
            if (mutation.Revision <= revision) continue;
            if (mutation.Revision != revision + 1 || !ValidEntry(mutation.Key, mutation.Entry)) throw new InvalidDataException("Нарушена последовательность журнала очереди");
            records[mutation.Key] = mutation.Entry; revision = mutation.Revision; changes++;
        }
        if (validLength < data.Length)
        {
            using FileStream trim = new(wal, FileMode.Open, FileAccess.Write, FileShare.Read);
            trim.SetLength(validLength); trim.Flush(true);
            RecoveryWarning = "Восстановлен журнал после незавершённой записи. Неотправленные требуют подтверждения.";
        }
    }
    static void Atomic(string path, byte[] bytes)
    { using (FileStream s = new(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { s.Write(bytes); s.Flush(true); } File.Move(path + ".tmp", path, true); }
    void Checkpoint()
    {
        var image = new Dictionary<string, QueuedPrint>(records);
        // Keeps only the 2500 most recently updated submitted or dismissed rows; all open rows are
        // kept.
        foreach (string key in image.Where(x => x.Value.State is "submitted" or "dismissed").OrderByDescending(x => x.Value.Updated).Skip(2500).Select(x => x.Key).ToArray()) image.Remove(key);
        // The snapshot is written before the log is emptied, so after a crash between the two,
        // Replay skips the old lines by revision.
        Atomic(file, Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(new QueueImage { Revision = revision, Records = image }, StateStore.Json))); records = image; Atomic(wal, Array.Empty<byte>()); changes = 0;
    }
    void Append(string key, QueuedPrint entry)
    {
        if (broken) throw new IOException("Журнал очереди недоступен. Остановите печать и перезапустите после проверки диска.");
        var change = new QueueMutation { Revision = revision + 1, Key = key, Entry = entry };
        // One line per change: protected JSON in base64, ending in a newline, which Replay uses to
        // find the last complete entry.
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(change, StateStore.Json))) + "\n");
        try { using FileStream s = new(wal, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough); s.Write(bytes); s.Flush(true); }
        catch { broken = true; throw; }
        // revision advances only after the flush. A failed checkpoint is ignored, and because
        // changes stays at 500 or more, the next append tries again.
        revision = change.Revision; changes++; if (changes >= 500) try { Checkpoint(); } catch { }
    }
    public void Accept(VirtualCard c, bool eligible, string decision)
    {
        // Synthetic cards are never journaled.
        if (c.Synthetic) return;
        lock (gate)
        {
            string key = Key(c);
            if (broken) throw new IOException("Журнал очереди недоступен");
            if (records.ContainsKey(key))
            {
                ReconcileSuperseded();
                return;
            }
            // Caps open (not submitted or dismissed) rows at 5000.
            if (records.Values.Count(r => r.State is not ("submitted" or "dismissed")) >= 5000) throw new InvalidOperationException("Есть 5000 неразобранных заданий. Откройте восстановление; карточка не подтверждена отправителю.");
            // The card is stored as a JSON round-trip copy. A decision other than "ready" starts
            // dismissed; "ready" starts accepted if eligible, otherwise held.
            var row = new QueuedPrint { Card = JsonSerializer.Deserialize<VirtualCard>(JsonSerializer.SerializeToUtf8Bytes(c, StateStore.Json), StateStore.Json)!, Decision = decision, State = decision != "ready" ? "dismissed" : eligible ? "accepted" : "held", Reason = decision != "ready" ? "Не отправлено: " + (decision == "repeat" ? "повтор товара" : "позднее событие") : eligible ? "Принято, ещё не отправлено" : "Автопечать была выключена или клиент несовместим" };
            // If the log write fails, the in-memory record is removed again so memory matches
            // disk.
            records.Add(key, row); try { Append(key, row); } catch { records.Remove(key); throw; }
            if (decision == "ready") ReconcileSuperseded();
        }
    }
    /// <summary>
    /// Groups events by device, Pvz id (or "unknown") and item hash.
    /// </summary>
    static string Scope(VirtualCard c) => $"{c.Device}:{c.Pvz?.Id ?? "unknown"}:{c.ItemHash}";
    /// <summary>
    /// Only ready rows count. Their ObservedAt may be at most 30 s ahead of both now and their own
    /// Updated time. Rows held for clock skew or carrying the repeat or late-event reasons are
    /// excluded.
    /// </summary>
    static bool PositionEvidence(QueuedPrint row) => row.Decision == "ready" && row.Card.ObservedAt <= DateTimeOffset.UtcNow.AddSeconds(30) && row.Card.ObservedAt <= row.Updated.AddSeconds(30) && !row.Reason.StartsWith("Время задания опережает", StringComparison.Ordinal) && row.Reason is not ("Не отправлено: повтор товара" or "Не отправлено: позднее событие");
    public string? SupersededReason(VirtualCard card)
    {
        lock (gate)
        {
            // The cache is rebuilt only when revision has changed since the last build.
            if (positionRevision != revision) { latestPositions = records.Values.Where(PositionEvidence).GroupBy(r => Scope(r.Card)).ToDictionary(g => g.Key, g => g.MaxBy(r => r.Card.ObservedAt)!.Card); positionRevision = revision; }
            // If the same scope has evidence observed at 10:01 and this card was observed at
            // 10:00, the reason names the newer cell; otherwise the result is null.
            return latestPositions.TryGetValue(Scope(card), out VirtualCard? latest) && latest.ObservedAt > card.ObservedAt ? $"Есть более новое событие товара: ячейка {latest.Cell}. Старое задание не отправляется." : null;
        }
    }
    void ReconcileSuperseded()
    {
        var latest = records.Values.Where(PositionEvidence).GroupBy(r => Scope(r.Card)).ToDictionary(g => g.Key, g => g.MaxBy(r => r.Card.ObservedAt)!.Card);
        // Only open rows are dismissed; submitted, uncertain and dismissed rows are left
        // unchanged.
        foreach (var row in records.Values.Where(r => r.State is "accepted" or "queued" or "held").ToArray()) if (latest.TryGetValue(Scope(row.Card), out VirtualCard? newer) && newer.ObservedAt > row.Card.ObservedAt) Set(row.Card, "dismissed", $"Есть более новое событие товара: ячейка {newer.Cell}. Старое задание не отправляется.");
    }
    public void ImportLegacyHistory(IEnumerable<Receipt> rows)
    {
        lock (gate)
        {
            string marker = Path.Combine(Path.GetDirectoryName(file)!, "print-queue-060.legacy-imported");
            // An existing marker with different text throws; a matching marker means the import
            // already ran.
            if (File.Exists(marker)) { if (File.ReadAllText(marker) != "GarmevexQueueImport060-v1") throw new InvalidDataException("Маркер миграции очереди повреждён"); return; }
            // Oldest first. Each row is accepted as ineligible, so it starts held, and is then
            // re-held with the migration reason unless reconciliation dismissed it. The nested
            // locks re-enter the same monitor.
            foreach (Receipt r in rows.Where(r => !r.Card.Synthetic && r.Decision == "ready").OrderBy(r => r.Card.ObservedAt))
            {
                if (records.ContainsKey(Key(r.Card))) continue;
                Accept(r.Card, false, r.Decision);
                if (State(r.Card) != "dismissed") Set(r.Card, "held", "Миграция: подтвердите необходимость этикетки");
            }
            // The marker is written last, so an interrupted import runs again and skips keys
            // already present.
            ReconcileSuperseded(); Atomic(marker, System.Text.Encoding.UTF8.GetBytes("GarmevexQueueImport060-v1"));
        }
    }
    public string? State(VirtualCard c) { lock (gate) return records.GetValueOrDefault(Key(c))?.State; }
    /// <summary>
    /// A live supersession reason takes priority over the stored reason.
    /// </summary>
    public string? Reason(VirtualCard c) { lock (gate) return SupersededReason(c) ?? records.GetValueOrDefault(Key(c))?.Reason; }
    /// <summary>
    /// Unknown keys are ignored. Reasons longer than 4096 characters are cut to 4096. An invalid
    /// state, or a failed log write, restores the previous fields and rethrows.
    /// </summary>
    public void Set(VirtualCard c, string state, string reason)
    {
        lock (gate)
        {
            string key = Key(c);
            if (!records.TryGetValue(key, out var row)) return;
            string oldState = row.State, oldReason = row.Reason; var oldTime = row.Updated;
            row.State = state; row.Reason = reason.Length > 4096 ? reason[..4096] : reason; row.Updated = DateTimeOffset.UtcNow;
            if (!ValidEntry(key, row)) { row.State = oldState; row.Reason = oldReason; row.Updated = oldTime; throw new ArgumentException("Неверное состояние очереди"); }
            try { Append(key, row); }
            catch { row.State = oldState; row.Reason = oldReason; row.Updated = oldTime; throw; }
        }
    }
    /// <summary>
    /// Returns JSON deep copies, so callers cannot change the stored rows.
    /// </summary>
    public QueuedPrint[] Snapshot() { lock (gate) return JsonSerializer.Deserialize<QueuedPrint[]>(JsonSerializer.SerializeToUtf8Bytes(records.Values.ToArray(), StateStore.Json), StateStore.Json)!; }
    /// <summary>
    /// Copies open rows under the lock. It then drops superseded rows and rows for which status is
    /// non-null, outside the lock, and sorts the rest oldest first.
    /// </summary>
    public QueuedPrint[] Recoverable(Func<VirtualCard, string?> status)
    { QueuedPrint[] rows; lock (gate) rows = JsonSerializer.Deserialize<QueuedPrint[]>(JsonSerializer.SerializeToUtf8Bytes(records.Values.Where(r => r.State is "accepted" or "queued" or "held").ToArray(), StateStore.Json), StateStore.Json)!; return rows.Where(r => SupersededReason(r.Card) == null && status(r.Card) == null).OrderBy(r => r.Card.ObservedAt).ToArray(); }
}
