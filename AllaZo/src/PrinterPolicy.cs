/*
 * Chooses which installed printers the app offers and remembers, and keeps an encrypted archive of
 * print-job identities. PrinterPolicy filters printer names with regular expressions and picks a
 * saved or single printer. PrinterPreferences stores the chosen name as JSON after the same check.
 * ObserverNotice checks an event's reason and timestamp. PrintIdentityLedger hashes each identity
 * key to one of 256 bucket files and caches decoded buckets and known misses in memory. Every
 * change rewrites a whole bucket through a temp file.
 */
using System.Text.RegularExpressions;

namespace AllaZo;

public static class PrinterPolicy
{
    public static bool IsXprinter(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 512 || name.Any(char.IsControl)) return false;
        // Excluded words are checked first, so a name such as "Xprinter PDF" is rejected even
        // though it contains Xprinter.
        if (Regex.IsMatch(name, @"\b(?:EPSON|Brother|AnyDesk|Microsoft|OneNote|PDF|Fax)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return false;
        // Matches either a standalone Xprinter word or a model name at the start, optionally after
        // a \\server\ prefix. For example, "XP-365B" matches: XP, '-', no letters, digits 365,
        // letter B, end of string. "\\srv\XP-58 (copy)" also matches, through the server prefix
        // and the space before '('.
        return Regex.IsMatch(name, @"(?:^|[\s\\])Xprinter(?:$|[\s_-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            || Regex.IsMatch(name, @"^(?:\\\\[^\\]+\\)?XP[-_ ]?[A-Z]{0,4}\d{1,4}[A-Z]{0,4}(?:$|[\s(])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public static bool IsSupportedPrinter(string name)
    {
        // Unlike IsXprinter, this excludes only the listed virtual-printer words and not other
        // brands, so an EPSON printer passes.
        return !string.IsNullOrWhiteSpace(name) && name.Length <= 512 && !name.Any(char.IsControl)
            && !Regex.IsMatch(name, @"\b(?:AnyDesk|Microsoft|OneNote|PDF|Fax|XPS)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Distinct keeps the first spelling of names that differ only in case, and the result is
    /// sorted by the current culture, ignoring case.
    /// </summary>
    public static string[] Filter(IEnumerable<string> installed) =>
        installed.Where(IsSupportedPrinter).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray();

    // Поиск названия по точному равенству (OrdinalIgnoreCase).
    public static int Select(IReadOnlyList<string> names, string saved)
    {
        // When a name was saved, its absence returns -1, even if only one printer exists.
        if (!string.IsNullOrWhiteSpace(saved))
        {
            for (int i = 0; i < names.Count; i++)
                if (string.Equals(names[i], saved, StringComparison.OrdinalIgnoreCase)) return i;
            return -1; // сохранённый принтер отсутствует: требуется явный выбор
        }
        // With no saved name, the only printer is picked automatically; an empty list or several
        // printers returns -1.
        return names.Count == 1 ? 0 : -1;
    }
}

public sealed record ObserverNotice(string Reason, DateTimeOffset ObservedAt)
{
    /// <summary>
    /// An accepted timestamp lies from ten minutes before to two minutes after the current UTC
    /// time.
    /// </summary>
    public bool Valid() => new[] { "repeat", "no_cell", "not_confirmed", "no_code", "conflict", "ready", "local_not_queued", "network_unverified" }.Contains(Reason)
        && ObservedAt >= DateTimeOffset.UtcNow.AddMinutes(-10) && ObservedAt <= DateTimeOffset.UtcNow.AddMinutes(2);
    /// <summary>
    /// "ready" and any unknown reason share the default caption.
    /// </summary>
    public string Caption => Reason switch { "repeat" => "Повтор товара — новая этикетка не создана", "no_cell" => "Нет ячейки — ждём данные Ozon", "not_confirmed" => "Приём не подтверждён — ждём ответ Ozon", "no_code" => "Нет кода товара — ждём данные Ozon", "conflict" => "Конфликт данных — этикетка не создана", "local_not_queued" => "Карточка не поставлена в локальную очередь", "network_unverified" => "Не подтверждён сетевой источник события", _ => "Этикетка подготовлена" };
}

public sealed class PrinterPreferences
{
    private string root; private readonly string path;
    public PrinterPreferences(string root) { this.root = root; path = Path.Combine(root, "printer-settings.json"); }
    public string? Load()
    {
        // A missing file, an I/O, permission or JSON error, a JSON null or an unsupported name all
        // yield null.
        try { if (!File.Exists(path)) return null; var value = System.Text.Json.JsonSerializer.Deserialize<string>(File.ReadAllBytes(path)); return PrinterPolicy.IsSupportedPrinter(value ?? "") && value!.Length <= 512 ? value : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }
    public void Save(string name)
    {
        if (!PrinterPolicy.IsSupportedPrinter(name)) throw new InvalidDataException("Выберите установленный принтер этикеток.");
        // The name is written to a .tmp file first and then moved over the real file, so the
        // settings file is replaced as a whole.
        Directory.CreateDirectory(root); File.WriteAllBytes(path + ".tmp", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(name)); File.Move(path + ".tmp", path, true);
    }
}

sealed class ArchivedPrintIdentity
{
    public LocalStage? PendingEvent { get; set; }
    public string State { get; set; } = "";
}

/// <summary>
/// Each key is "guid:guid". The first two hex characters of the key's SHA-256 hash name its bucket
/// file, which holds a DPAPI-protected JSON dictionary of rows.
/// </summary>
sealed class PrintIdentityLedger
{
    private static readonly Dictionary<string, ArchivedPrintIdentity> empty = new Dictionary<string, ArchivedPrintIdentity>();
    private string root;
    /// <summary>
    /// Holds up to 16 decoded buckets; Used is a clock stamp, and the lowest stamp is evicted
    /// first.
    /// </summary>
    private readonly Dictionary<string, (Dictionary<string, ArchivedPrintIdentity> Values, long Used)> cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bucket paths seen not to exist. Remember clears an entry when that bucket is written.
    /// </summary>
    private readonly HashSet<string> absent = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys looked up and not found, oldest first, capped at 8192. misses and missesByBucket index
    /// the same nodes, so a bucket write can drop its stale misses.
    /// </summary>
    private readonly LinkedList<(string Key, string Bucket)> missLru = new();
    private readonly Dictionary<string, LinkedListNode<(string Key, string Bucket)>> misses = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> missesByBucket = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Round-robin position for FlushOneBucket; it is only ever incremented.
    /// </summary>
    private int nextBucket;
    private long clock;
    public int DiskReads { get; private set; }
    public PrintIdentityLedger(string root) { this.root = root; }
    private string FileFor(string key)
    {
        if (!ValidIdentity(key)) throw new InvalidDataException("Неверный идентификатор задания");
        // The key is validated before hashing, so every public method that calls this throws on a
        // malformed key.
        return Path.Combine(root, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..2] + ".dpapi");
    }
    // :pending или другой неполный ключ не становится подтверждённым UUID.
    public static bool ValidIdentity(string key) { var p = key.Split(':'); return p.Length == 2 && Guid.TryParseExact(p[0], "D", out _) && Guid.TryParseExact(p[1], "D", out _); }
    private static bool ValidEntry(string key, ArchivedPrintIdentity? row)
    {
        // Only the Submitted and Uncertain states can be stored.
        if (!ValidIdentity(key) || row == null || row.State is not ("Submitted" or "Uncertain")) return false;
        var p = key.Split(':');
        // A pending event must carry the same device and label GUIDs as its key.
        return row.PendingEvent == null || (row.PendingEvent.Device == p[0] && row.PendingEvent.LabelId == p[1]);
    }
    private void RemoveMiss(string key)
    {
        if (!misses.Remove(key, out var node)) return;
        missLru.Remove(node);
        if (missesByBucket.TryGetValue(node.Value.Bucket, out var keys)) { keys.Remove(key); if (keys.Count == 0) missesByBucket.Remove(node.Value.Bucket); }
    }
    private void RememberMiss(string key, string path)
    {
        // A repeated miss only moves to the newest end of the list.
        if (misses.TryGetValue(key, out var old)) { missLru.Remove(old); missLru.AddLast(old); return; }
        var node = missLru.AddLast((key, path));
        misses.Add(key, node);
        if (!missesByBucket.TryGetValue(path, out var keys)) { keys = new(); missesByBucket.Add(path, keys); }
        keys.Add(key);
        while (misses.Count > 8192) RemoveMiss(missLru.First!.Value.Key);
    }
    private void InvalidateMisses(string path)
    {
        if (missesByBucket.TryGetValue(path, out var keys)) foreach (var key in keys.ToArray()) RemoveMiss(key);
    }
    private void Remember(string path, Dictionary<string, ArchivedPrintIdentity> values)
    {
        // A bucket that has just been written or read is no longer treated as absent.
        absent.Remove(path); cache[path] = (values, ++clock);
        while (cache.Count > 16) cache.Remove(cache.MinBy(x => x.Value.Used).Key);
    }
    private Dictionary<string, ArchivedPrintIdentity> Read(string path)
    {
        // The cached dictionary itself is returned, so callers that change rows must Clone it
        // first.
        if (cache.TryGetValue(path, out var hot)) { cache[path] = (hot.Values, ++clock); return hot.Values; }
        if (absent.Contains(path)) return empty;
        if (!File.Exists(path)) { absent.Add(path); return empty; }
        DiskReads++;
        // DiskReads counts only real file reads, not cache hits or absent buckets.
        var values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, ArchivedPrintIdentity>>(Dpapi.Unprotect(File.ReadAllBytes(path))) ?? throw new InvalidDataException("Архив идентификаторов повреждён");
        // Every row must be valid and must hash to this same file, or the whole bucket is
        // rejected.
        if (values.Any(p => !ValidEntry(p.Key, p.Value) || FileFor(p.Key) != path)) throw new InvalidDataException("Архив идентификаторов повреждён");
        Remember(path, values); return values;
    }
    /// <summary>
    /// Rows are new objects, but each PendingEvent reference is shared with the source.
    /// </summary>
    private static Dictionary<string, ArchivedPrintIdentity> Clone(Dictionary<string, ArchivedPrintIdentity> rows) => rows.ToDictionary(p => p.Key, p => new ArchivedPrintIdentity { State = p.Value.State, PendingEvent = p.Value.PendingEvent });
    private void Write(string file, Dictionary<string, ArchivedPrintIdentity> values)
    {
        if (values.Any(p => !ValidEntry(p.Key, p.Value))) throw new InvalidDataException("Неверное состояние архива печати");
        Directory.CreateDirectory(root);
        var data = Dpapi.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(values));
        // WriteThrough and Flush(true) push the bytes to disk before the .tmp file replaces the
        // bucket.
        using (var stream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(data); stream.Flush(true); }
        // Keys remembered as misses in this bucket may now exist, so they are dropped before the
        // new contents are cached.
        File.Move(file + ".tmp", file, true); InvalidateMisses(file); Remember(file, values);
    }
    public string? Find(string key)
    {
        var path = FileFor(key);
        // A known miss returns null without touching the bucket cache and refreshes the miss's
        // position in the list.
        if (misses.TryGetValue(key, out var node)) { missLru.Remove(node); missLru.AddLast(node); return null; }
        var state = Read(path).GetValueOrDefault(key)?.State;
        if (state == null) RememberMiss(key, path); return state;
    }
    public void Put(string key, string state, LocalStage? pending = null)
    {
        // If the state is not Submitted or Uncertain, Write throws before anything changes,
        // because only the clone was modified.
        var file = FileFor(key); var rows = Clone(Read(file)); rows[key] = new ArchivedPrintIdentity { State = state, PendingEvent = pending }; Write(file, rows);
    }
    public void PutMany(IEnumerable<KeyValuePair<string, PrintRecord>> items)
    {
        // Grouping by bucket writes each file once. If a later group fails, earlier buckets stay
        // written.
        foreach (var group in items.GroupBy(item => FileFor(item.Key)))
        {
            var rows = Clone(Read(group.Key));
            foreach (var item in group) rows[item.Key] = new ArchivedPrintIdentity { State = item.Value.State, PendingEvent = item.Value.PendingEvent };
            Write(group.Key, rows);
        }
    }
    public void FlushOneBucket(Func<LocalStage, bool> record)
    {
        // Calls cycle through the buckets 00 to FF: call 0 reads 00.dpapi, call 255 reads
        // FF.dpapi, and call 256 reads 00.dpapi again.
        var file = Path.Combine(root, (nextBucket++ % 256).ToString("X2") + ".dpapi");
        var rows = Clone(Read(file));
        var changed = false;
        foreach (var value in rows.Values.Where(v => v.PendingEvent != null))
        {
            // Pending events are handed to the callback in order; the first false stops the pass
            // and leaves the remaining events pending.
            if (!record(value.PendingEvent!)) break;
            value.PendingEvent = null; changed = true;
        }
        // The bucket is rewritten only if at least one pending event was cleared.
        if (changed) Write(file, rows);
    }
}

