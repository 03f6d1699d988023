/*
 * Keeps an encrypted, per-card ledger of manual print attempts, keyed by device and card id, so
 * that a label is begun at most once and an interrupted attempt shows as uncertain instead of
 * being retried. Begin saves a new record before the job goes to Windows. Complete then stores the
 * driver outcome as "Submitted" or "Uncertain", saves it, and only then tries to deliver
 * telemetry. At startup, records left in "Submitting" become "Uncertain", and Trim moves older
 * submitted records into the identity ledger. PrepareForPrint, SubmitMeasured and SubmitBitmap
 * build the label bitmap and send it to the Windows print queue.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Text.Json;

namespace AllaZo;

/// <summary>Сохраняет исход ручной передачи задания на принтер.</summary>
public sealed class ManualPrinter
{
    /// <summary>
    /// Number of the most recent Submitted records kept in full detail; Trim hands older ones to
    /// the identity ledger.
    /// </summary>
    public const int DetailedHistoryLimit = 200;
    private readonly PrintTimingStore timings;
    /// <summary>
    /// Keyed by the "device:id" string from Key. Begin, Complete and FlushTelemetry change the
    /// values in place, and Save writes the whole dictionary each time.
    /// </summary>
    private readonly Dictionary<string, PrintRecord> records;
    /// <summary>
    /// Holds the identities of trimmed records, so Begin and Status still treat a trimmed print as
    /// done.
    /// </summary>
    private readonly PrintIdentityLedger identities;
    /// <summary>
    /// When null, FlushTelemetry returns at once and pending events stay in the records.
    /// </summary>
    private readonly TelemetryStore? telemetry;
    private readonly string path;
    /// <summary>Показывает, что прошлый запуск остановился на неизвестном результате.</summary>
    public bool RecoveredInFlight { get; private set; }
    /// <summary>
    /// Serializes access to records and the ledger file; RecordTiming, TimingSnapshot and
    /// FlushTimings do not take it.
    /// </summary>
    private readonly object gate = new();
    public ManualPrinter(string root, TelemetryStore? events = null)
    {
        telemetry = events;
        timings = new PrintTimingStore(root);
        identities = new PrintIdentityLedger(Path.Combine(root, "print-identities-060"));
        Directory.CreateDirectory(root); path = Path.Combine(root, "manual-print-060.dpapi");
        var marker = Path.Combine(root, "manual-print-060.initialized");
        // The marker is written only after a first startup has saved the ledger, so its presence
        // means a current ledger must exist.
        var initialized = File.Exists(marker);
        if (initialized)
        {
            var lines = File.ReadAllLines(marker);
            // A valid marker has exactly two lines: the fixed header and a GUID in 32-hex-digit
            // "N" form. Anything else stops startup instead of starting a fresh ledger.
            if (lines.Length != 2 || lines[0] != "GarmevexManualLedger060-v1" || !Guid.TryParseExact(lines[1], "N", out _))
                throw new InvalidDataException("Маркер журнала печати повреждён. Печать остановлена.");
        }
        var identityDir = Path.Combine(root, "print-identities-060");
        // If the current ledger is missing while the marker or any protected identity file exists,
        // starting empty would allow cards already recorded to be begun again, so startup fails.
        if (!File.Exists(path) && (initialized || (Directory.Exists(identityDir) && Directory.EnumerateFiles(identityDir, "*.dpapi").Any())))
            throw new InvalidDataException("Активный журнал печати 0.6 отсутствует. Восстановите его из резервной копии; откат на старый журнал запрещён.");
        // When the current file is absent, the older ledger file name is read once; the Save below
        // then writes the result under the current path.
        var legacy = File.Exists(path) ? path : Path.Combine(root, "manual-print-031.dpapi");
        records = !File.Exists(legacy)
            ? new()
            : JsonSerializer.Deserialize<Dictionary<string, PrintRecord>>(Dpapi.Unprotect(File.ReadAllBytes(legacy))) ?? throw new InvalidDataException();
        // One invalid key or record rejects the whole ledger.
        if (records.Any(p => !ValidRecord(p.Key, p.Value)))
            throw new InvalidDataException("Журнал печати повреждён. Печать остановлена.");
        // A record still in "Submitting" means the process stopped between Begin and Complete, so
        // it is unknown whether the job reached the printer.
        RecoveredInFlight = records.Values.Any(r => r.State == "Submitting");
        foreach (var r in records.Values.Where(r => r.State == "Submitting"))
        {
            r.State = "Uncertain";
            // The pending event is changed to match, so it reports uncertain instead of the result
            // set in Begin.
            if (r.PendingEvent is not null) { r.PendingEvent.Result = "uncertain"; r.PendingEvent.ObservedAt = DateTimeOffset.UtcNow; }
        }
        // Trim(true) checks regardless of record count; Save stores the converted states before
        // anything else runs.
        Trim(true); Save();
        // The marker is written through a flushed temporary file. The Move does not overwrite, so
        // an existing marker makes it throw.
        if (!initialized)
        {
            var markerData = Encoding.UTF8.GetBytes($"GarmevexManualLedger060-v1\n{Guid.NewGuid():N}\n");
            using (var stream = new FileStream(marker + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(markerData); stream.Flush(true); }
            File.Move(marker + ".tmp", marker, false);
        }
        // Delivers events left over from earlier runs, including those just marked uncertain.
        FlushTelemetry();
    }
    /// <summary>Проверяет ключ, состояние записи и принадлежность отложенного события.</summary>
    private static bool ValidRecord(string key, PrintRecord? row) =>
        PrintIdentityLedger.ValidIdentity(key) && row is not null
        && row.State is "Submitting" or "Submitted" or "Uncertain"
        && (row.PendingEvent is null || row.PendingEvent.Device == key.Split(':')[0] && row.PendingEvent.LabelId == key.Split(':')[1]);
    /// <summary>
    /// Callers hold gate. Each call rewrites the full dictionary, not a single record.
    /// </summary>
    private void Save()
    {
        // запись через временный файл защищает предыдущее состояние от обрыва записи.
        var data = Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(records));
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(data); stream.Flush(true); }
        File.Move(path + ".tmp", path, true);
    }
    static string Key(VirtualCard c)
    {
        // For example, device "A" and id "B" give "A:B". ValidRecord splits on ':' to compare
        // these parts with the pending event.
        return c.Device + ":" + c.Id;
    }

    public string? Status(VirtualCard c)
    {
        lock (gate)
        {
            // A live record's state takes priority; otherwise the identity ledger answers for
            // trimmed records. Null means the card was never begun.
            return records.GetValueOrDefault(Key(c))?.State ?? identities.Find(Key(c));
        }
    }

    /// <summary>Возвращает копию состояния без раскрытия внутреннего словаря.</summary>
    public Dictionary<string, PrintRecord> Snapshot()

    {
        // The serialize-and-deserialize round trip gives a deep copy, so callers cannot change the
        // live records.
        lock (gate) return JsonSerializer.Deserialize<Dictionary<string, PrintRecord>>(JsonSerializer.SerializeToUtf8Bytes(records))!;
    }

    /// Возвращает причину запасного режима для точной карточки.
    public string? Fallback(VirtualCard c)
    {
        lock (gate)
        {
            // Returns null both when there is no record and when no fallback reason was stored;
            // trimmed records no longer carry one.
            return records.GetValueOrDefault(Key(c))?.FallbackReason;
        }
    }
    /// <summary>Удерживает полный исход для 200 последних завершённых печатей.</summary>
    private void Trim(bool startup = false)
    {
        // Outside startup, trimming waits until there are more than 250 records, so about 50 extra
        // can build up before a batch is moved.
        if (!startup && records.Count <= 250) return;
        // Only Submitted records are moved; Submitting and Uncertain stay in detail. With 260
        // Submitted records, the 60 oldest by At are selected.
        var old = records.Where(x => x.Value.State == "Submitted").OrderByDescending(x => x.Value.At).Skip(DetailedHistoryLimit).ToArray();
        if (old.Length == 0) return;
        // A one-time copy of the ledger, made at the first startup trim that removes records;
        // later trims skip it because the copy already exists.
        if (startup && File.Exists(path) && !File.Exists(path + ".before-0712")) File.Copy(path, path + ".before-0712");
        // Identities are stored before removal, so if PutMany throws, the records stay in the
        // dictionary.
        identities.PutMany(old);
        foreach (var item in old) records.Remove(item.Key);
    }

    /// <summary>Показывает отдельный замер подготовки, рисования, драйвера и общего времени до локального отбора.</summary>
    public string Performance(VirtualCard c)
    {
        lock (gate)
        {
            var r = records.GetValueOrDefault(Key(c));
            var timing = timings.Find(Key(c));
            // Without a recorded total (Complete gave no totalMs, or the record was trimmed), only
            // the local timing caption is returned, or an empty string.
            if (r?.TotalMs is not double total) return timing?.Caption() ?? "";
            // A null or unknown method is labelled as an older measurement.
            var method = r.Method == "tspl" ? "TSPL / RAW" : r.Method == "windows" ? "Windows" : "прежний замер";
            return $"\nСпособ: {method}\nПодготовка и сохранение (прежний замер): {r.PreflightMs:F1} мс · Рисование: {r.RenderMs:F1} мс\nПередача: {r.DriverMs:F1} мс · До ответа обработчика без финального сохранения: {total:F1} мс\nВыход бумаги этим замером не подтверждается." + timing?.Caption();
        }
    }

    /// <summary>Сохраняет только результат ручного локального отбора; автоматическое задание не добавляет записей.</summary>
    public void RecordTiming(VirtualCard c, PrintTiming timing) => timings.Record(Key(c), timing);
    public Dictionary<string, PrintTiming> TimingSnapshot() => timings.Snapshot();
    public void FlushTimings() => timings.Flush();
    /// <summary>
    /// Начинает попытку только для допустимой карточки и записывает её до передачи задания в очередь Windows.
    /// Возвращает false, если уже есть попытка или успешная печать.
    /// </summary>
    public bool Begin(VirtualCard c, string printer, int dpi = 203, string? fallbackReason = null)
    {
        lock (gate)
        {
            // An invalid card, an existing record in any state, or a trimmed identity returns
            // false, so each card is begun at most once.
            if (!c.Valid() || records.ContainsKey(Key(c)) || identities.Find(Key(c)) is not null) return false;
            if (!PrinterPolicy.IsSupportedPrinter(printer)) throw new InvalidOperationException("Выберите установленный принтер этикеток.");
            // The pending event starts with an uncertain result; Complete replaces it with the
            // driver outcome.
            records[Key(c)] = new PrintRecord
            {
                Printer = printer,
                FallbackReason = fallbackReason,
                PendingEvent = LocalStage.For(c, "driver", "uncertain")
            };
            // If Trim or Save fails, the new record is removed from memory so Begin can be called
            // again. Records that Trim has already moved stay moved.
            try { Trim(); Save(); } catch { records.Remove(Key(c)); throw; }
            return true;
        }
    }

    /// <summary>Сохраняет результат драйвера до попытки отправки телеметрии.</summary>
    public void Complete(VirtualCard c, bool ok, double? renderMs = null, double? driverMs = null, double? totalMs = null, string? method = null, double? preflightMs = null, bool flushTelemetry = true)
    {
        lock (gate)
        {
        // Needs a prior successful Begin; otherwise the indexer throws KeyNotFoundException.
        var record = records[Key(c)];
        record.Method = method; record.PreflightMs = preflightMs; record.RenderMs = renderMs; record.DriverMs = driverMs; record.TotalMs = totalMs;
        // A failed driver call is stored as Uncertain, the same as a crash, so Begin will not
        // allow a second attempt for this card.
        record.State = ok ? "Submitted" : "Uncertain";
        if (record.PendingEvent is not null)
        {
            record.PendingEvent.Printer = record.Printer; record.PendingEvent.Method = method; record.PendingEvent.PreflightMs = preflightMs;
            record.PendingEvent.Result = ok ? "submitted" : "uncertain"; record.PendingEvent.RenderMs = renderMs; record.PendingEvent.DriverMs = driverMs; record.PendingEvent.TotalMs = totalMs; record.PendingEvent.ObservedAt = DateTimeOffset.UtcNow;
        }
        // The outcome is saved before telemetry, so it persists even if delivery throws.
        Save();
        try { if (flushTelemetry) FlushTelemetry(); }
        catch { /* локальный исход важнее недоставленной служебной записи */ }
        }
    }

    /// <summary>Пытается доставить только ранее записанные исходы.</summary>
    public void FlushTelemetry()
    {
        lock (gate)
        {
        if (telemetry is null) return;
        var changed = false;
        // Records still in Submitting are skipped. An event is cleared only when Record returns
        // true, and the ledger is saved once after the loop.
        foreach (var row in records.Values.Where(x => x.State != "Submitting" && x.PendingEvent is not null))
            if (telemetry.Record(row.PendingEvent!)) { row.PendingEvent = null; changed = true; }
        if (changed) Save();
        // Gives the identity ledger the same Record delegate, to deliver events for one bucket per
        // call.
        identities.FlushOneBucket(telemetry.Record);
        }
    }

    /// <summary>Готовит карточку к печати; если QR не помещается или не строится, этикетка печатается без QR.</summary>
    public static VirtualCard PrepareForPrint(VirtualCard card, int dpi, out string? fallback)
    {
        fallback = null;
        // Only 203 and 300 dpi are accepted; any other value throws ArgumentOutOfRangeException.
        _ = dpi switch { 203 or 300 => 0, _ => throw new ArgumentOutOfRangeException(nameof(dpi)) };
        var settings = BarcodePolicy.EffectiveSettings(card);
        if (settings.Qr == "right")
        {
            try
            {
                using var gen = new QRCoder.QRCodeGenerator();
                using var qr = gen.CreateQrCode(card.Barcode, QRCoder.QRCodeGenerator.ECCLevel.M, true);
                // QR side in mm is the smaller of two limits. One is label height minus Top minus
                // 8; the other is a width share that shrinks as the cell text grows. For a 40×30
                // label with Top 0 and cell "12", this gives min(22, 16) = 16 mm.
                var qrSize = Math.Min(settings.Height - settings.Top - 8, card.Cell.Length <= 3 ? settings.Width * .40
                    : card.Cell.Length <= 5 ? settings.Width * .34 : card.Cell.Length <= 8 ? settings.Width * .30 : settings.Width * .27);
                // Converts mm to inches, then to dots, then divides by the matrix width. For
                // example, 16 mm at 203 dpi is about 127.9 dots; with a 25-module matrix that is
                // about 5.1 dots per module.
                var pixelsPerModule = qrSize / 25.4 * dpi / qr.ModuleMatrix.Count;
                // Below 2 dots per module the QR is dropped, and the fallback reason is set.
                if (pixelsPerModule < 2) fallback = "QR слишком плотный: этикетка подготовлена без QR";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { fallback = "Ошибка QR: этикетка подготовлена без QR"; }
        }
        // The caller's card is returned unchanged when the QR fits or was not requested.
        if (fallback is null) return card;
        // The JSON round trip copies the card, so switching QR off does not alter the caller's
        // card.
        var json = JsonSerializer.SerializeToUtf8Bytes(card, StateStore.Json);
        var local = JsonSerializer.Deserialize<VirtualCard>(json, StateStore.Json)!;
        local.LabelSettings.Qr = "none";
        return local;
    }

    /// <summary>
    /// Same as SubmitMeasured, with the timings discarded.
    /// </summary>
    public static void Submit(VirtualCard c, string printer) => SubmitMeasured(c, printer, (_, _) => { });
    public static void SubmitMeasured(VirtualCard c, string printer, Action<double?, double?> timing)
    {
        if (!PrinterPolicy.IsSupportedPrinter(printer)) throw new InvalidOperationException("Выберите установленный принтер этикеток.");
        double? preflight = null, driver = null;
        try
        {
            var sw = Stopwatch.StartNew();
            // Always prepares at 203 dpi, and the fallback reason is discarded here.
            var card = PrepareForPrint(c, 203, out _);
            var settings = BarcodePolicy.EffectiveSettings(card);
            using var bitmap = Labels.Preview(card, 203);
            // Preflight time covers preparation, settings and bitmap rendering.
            preflight = sw.Elapsed.TotalMilliseconds;
            // Prints one copy. The driver time is set in SubmitBitmap's finally block, so timing
            // receives it even if Print throws.
            SubmitBitmap(bitmap, settings, printer, "ЯчейкаПро — ПРОБА — " + card.Cell, 1, elapsed => driver = elapsed);
        }
        finally { timing(preflight, driver); }
    }

    internal static void SubmitBitmap(Bitmap bitmap, LabelSettings settings, string printer, string documentName, int copies, Action<double>? timing = null)
    {
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = printer;
        if (!document.PrinterSettings.IsValid) throw new InvalidOperationException("Принтер недоступен.");
        // Copies stay at 1 in the printer settings; repeated copies come from the PrintPage
        // handler through pagesRemaining.
        document.PrinterSettings.Copies = 1;
        document.DocumentName = documentName;
        // A standard controller prints without a progress dialog.
        document.PrintController = new StandardPrintController();
        document.OriginAtMargins = false;
        // PaperSize takes hundredths of an inch: 40 mm gives 157.48, rounded to 157, and 30 mm
        // gives 118.
        document.DefaultPageSettings.PaperSize = new PaperSize("ЯчейкаПро",
            (int)Math.Round(settings.Width / 25.4 * 100), (int)Math.Round(settings.Height / 25.4 * 100));
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.DefaultPageSettings.Landscape = false;
        var pagesRemaining = copies;
        document.PrintPage += (_, e) =>
        {
            // Rejects the page if the driver's size differs from the label by more than 1 mm
            // either way; 157 hundredths is 39.88 mm, which is inside the tolerance.
            if (e.Graphics is null || Math.Abs(e.PageBounds.Width * 25.4 / 100 - settings.Width) > 1
                || Math.Abs(e.PageBounds.Height * 25.4 / 100 - settings.Height) > 1)
                throw new InvalidOperationException("Драйвер не применил размер этикетки.");
            e.Graphics.PageUnit = GraphicsUnit.Millimeter;
            // Shifts drawing back by the hard margins, converted to mm, so the image starts at the
            // paper edge and not at the printable area.
            e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX * 25.4f / 100, -e.PageSettings.HardMarginY * 25.4f / 100);
            e.Graphics.DrawImage(bitmap, new RectangleF(0, 0, settings.Width, settings.Height));
            // With copies set to 1, the counter falls to 0 and printing stops after one page.
            e.HasMorePages = --pagesRemaining > 0;
        };
        // The driver time is reported even when Print throws.
        var sw = Stopwatch.StartNew(); try { document.Print(); }
        finally { timing?.Invoke(sw.Elapsed.TotalMilliseconds); }
    }
}
