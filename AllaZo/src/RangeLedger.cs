/*
 * Keeps a per-user encrypted log of numbered label-printing ranges, with one file per operation.
 * Create builds an operation holding one synthetic manual-cell card per number and saves it. Save
 * validates the operation, encrypts it through Dpapi and replaces its file. Load decrypts and
 * re-validates every file and returns the operations newest first. Save keeps ActiveId current,
 * and Load fills it when it is empty. Any invalid or oversized file makes Load, and therefore
 * Compact, throw instead of skipping it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
namespace AllaZo;
public sealed class RangeOperation
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public int Start { get; set; }
    public int Count { get; set; }
    public string Printer { get; set; } = "";
    public LabelSettings Settings { get; set; } = new();
    public string State { get; set; } = "pending";
    public List<RangeItem> Items { get; set; } = new();
    /// <summary>Counted from the items, so it is written to the log but never read back from it.</summary>
    public int Submitted => Items.Count(x => x.State == "submitted");
}
public sealed class RangeItem
{
    public VirtualCard Card { get; set; } = new();
    public string State { get; set; } = "planned";
}
public sealed class RangeLedger
{
    readonly string root;
    /// <summary>
    /// The operation last saved unfinished; after a restart Load takes the newest unfinished one.
    /// </summary>
    public string? ActiveId { get; private set; }
    public RangeLedger(string directory) { root = Path.Combine(directory, "ranges-060"); Directory.CreateDirectory(root); }
    /// <summary>
    /// Only hyphenated GUID text is accepted, so an id can contain nothing but hex digits and
    /// hyphens.
    /// </summary>
    string FileFor(string id) { if (!Guid.TryParseExact(id, "D", out _)) throw new InvalidDataException("Неверная операция диапазона"); return Path.Combine(root, id + ".dpapi"); }
    public RangeOperation Create(int start, int count, string printer, LabelSettings settings, string? device)
    { MainForm.RangeEnd(start, count); var op = new RangeOperation { Start = start, Count = count, Printer = printer, Settings = LabelPreferences.Copy(settings) }; op.Settings.Qr = "none"; for (var i = 0; i < count; i++) op.Items.Add(new RangeItem { Card = MainForm.CreateManualCell((start + i).ToString(CultureInfo.InvariantCulture), device, op.Settings) }); Save(op); return op; }
    /// <summary>
    /// The stream is disposed explicitly so the temp file is closed before File.Move replaces the
    /// ledger file. ActiveId becomes this id while the operation is unfinished. On completion
    /// ActiveId is cleared only if it pointed at this operation, and otherwise it is left alone.
    /// </summary>
    public void Save(RangeOperation op) { Validate(op); var file = FileFor(op.Id); var data = Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(op, StateStore.Json)); using var stream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough); stream.Write(data); stream.Flush(true); stream.Dispose(); File.Move(file + ".tmp", file, true); ActiveId = op.State != "complete" ? op.Id : ActiveId == op.Id ? null : ActiveId; }
    static void Validate(RangeOperation op)
    {
        MainForm.RangeEnd(op.Start, op.Count);
        // The Distinct check requires every card id in the range to be different.
        if (!Guid.TryParseExact(op.Id, "D", out _) || op.Items.Count != op.Count || !PrinterPolicy.IsSupportedPrinter(op.Printer) || !op.Settings.Valid() || op.Settings.Qr != "none" || op.Items.Select(x => x.Card.Id).Distinct().Count() != op.Count || op.State is not ("pending" or "running" or "paused" or "complete")) throw new InvalidDataException("Повреждён журнал диапазона");
        if (op.State == "complete" && op.Items.Any(x => x.State is not ("submitted" or "skipped"))) throw new InvalidDataException("Повреждён журнал диапазона");
        // Each item's cell must equal Start plus its index as invariant text, so items cannot be
        // reordered or renumbered.
        for (var i = 0; i < op.Count; i++) { var item = op.Items[i]; if (item.Card.Cell != (op.Start + i).ToString(CultureInfo.InvariantCulture) || !item.Card.Valid() || !item.Card.Synthetic || item.Card.Barcode != "MANUAL-CELL" || item.State is not ("planned" or "submitting" or "submitted" or "uncertain" or "skipped")) throw new InvalidDataException("Повреждён номер диапазона"); }
    }
    public RangeOperation[] Load()
    {
        var list = new List<RangeOperation>();
        foreach (var file in Directory.EnumerateFiles(root, "*.dpapi"))
        {
            // Files over 4,000,000 bytes are rejected before they are decrypted.
            if (new FileInfo(file).Length > 4000000) throw new InvalidDataException("Слишком большой журнал диапазона");
            var op = JsonSerializer.Deserialize<RangeOperation>(Dpapi.Unprotect(File.ReadAllBytes(file)), StateStore.Json) ?? throw new InvalidDataException(); Validate(op);
            // The file name must match the id stored inside it, ignoring case.
            if (!string.Equals(Path.GetFileName(file), op.Id + ".dpapi", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Имя файла не совпадает с операцией диапазона");
            list.Add(op);
        }
        // ??= keeps an ActiveId already set by Save. Otherwise the newest unfinished operation
        // becomes active.
        RangeOperation[] ordered = [.. list.OrderByDescending(x => x.Created)]; ActiveId ??= ordered.FirstOrDefault(x => x.State != "complete")?.Id; return ordered;
    }
    /// <summary>
    /// Load returns operations newest first, so this keeps the 50 most recent completed operations
    /// and deletes older ones. Unfinished operations are never removed.
    /// </summary>
    public void Compact() { foreach (var old in Load().Where(x => x.State == "complete").Skip(50)) File.Delete(FileFor(old.Id)); }
}
