/*
 * Holds per-print timing measurements and keeps up to 200 of them on disk. PrintTiming collects
 * optional millisecond durations for the stages of one print operation. Valid checks that a record
 * is sane, and Caption formats it as a user-facing text block. PrintTimingStore loads the stored
 * dictionary once in its constructor, and Record adds entries under a lock. Flush later writes the
 * whole dictionary back through a temp file, and only when something changed and the original file
 * loaded cleanly.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AllaZo;

/// <summary>
/// One measurement record; every duration is nullable so a stage that never ran shows as "no
/// measurement" rather than zero.
/// </summary>
public sealed class PrintTiming
{
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public string Result { get; set; } = "not_submitted";
    public bool PrinterCheckCached { get; set; }
    public bool WorkerCold { get; set; }
    public double? AdmissionMs { get; set; }
    public double? BusyUiMs { get; set; }
    public double? ProfileMs { get; set; }
    public double? BarcodePreparationMs { get; set; }
    public double? PrinterCheckMs { get; set; }
    public double? FinalAdmissionMs { get; set; }
    public double? DurableBeginMs { get; set; }
    public double? QueuePersistMs { get; set; }
    public double? WorkerMs { get; set; }
    public double? WorkerGateMs { get; set; }
    public double? WorkerStartMs { get; set; }
    public double? WorkerExchangeMs { get; set; }
    public double? RenderMs { get; set; }
    public double? DriverMs { get; set; }
    public double? ToDriverAckMs { get; set; }
    public double? ResultPersistenceMs { get; set; }
    public double? FinishUiMs { get; set; }
    public double? OperationMs { get; set; }

    /// <summary>
    /// A record passes only when Result is one of the four known states, StartedAt's year is at
    /// least 2020, and each of the 18 durations is either null or a finite value of zero or more;
    /// NaN and infinities fail IsFinite.
    /// </summary>
    public bool Valid()
    {
        return new[] { "not_submitted", "held", "submitted", "uncertain" }.Contains(Result)
            && StartedAt.Year >= 2020
            && new[] { AdmissionMs, BusyUiMs, ProfileMs, BarcodePreparationMs, PrinterCheckMs, FinalAdmissionMs, DurableBeginMs, QueuePersistMs, WorkerMs, WorkerGateMs, WorkerStartMs, WorkerExchangeMs, RenderMs, DriverMs, ToDriverAckMs, ResultPersistenceMs, FinishUiMs, OperationMs }
                .All(x => !x.HasValue || (double.IsFinite(x.Value) && x >= 0));
    }

    /// <summary>
    /// Each duration is printed with one decimal in the current culture, so 12.345 becomes "12.3
    /// мс" (or "12,3" under a comma-decimal culture); null prints the no-measurement text.
    /// </summary>
    public string Caption()
    {
        static string Value(double? value) => value.HasValue ? $"{value.Value:F1} мс" : "нет замера";
        return "\nПодробные замеры программы 0.9:\n" +
            "Допуск и проверки: " + Value(AdmissionMs) + " · Обновление кнопок: " + Value(BusyUiMs) + "\n" +
            "Профиль принтера: " + Value(ProfileMs) + " · Проверка QR: " + Value(BarcodePreparationMs) + "\n" +
            "Состояние принтера: " + Value(PrinterCheckMs) + (PrinterCheckCached ? " (свежий кэш)" : " (новая проверка)") + "\n" +
            "Повторный допуск: " + Value(FinalAdmissionMs) + " · Сохранение перед отправкой: " + Value(DurableBeginMs) + "\n" +
            "Очередь и запись начала: " + Value(QueuePersistMs) + " · Обработчик целиком: " + Value(WorkerMs) + "\n" +
            "Ожидание обработчика: " + Value(WorkerGateMs) + " · Запуск: " + Value(WorkerStartMs) + (WorkerCold ? " (первый запуск)" : "") + "\n" +
            "Обмен с обработчиком: " + Value(WorkerExchangeMs) + "\n" +
            "До ответа обработчика: " + Value(ToDriverAckMs) + " · Сохранение результата: " + Value(ResultPersistenceMs) + "\n" +
            "Обновление окна после отправки: " + Value(FinishUiMs) + " · Вся операция программы: " + Value(OperationMs) + "\n" +
            "Замер операции начинается при входе в отправку. Не включает Ozon, доставку расширения и физический выход бумаги.";
    }
}

/// <summary>
/// Thread-safe keyed store of timing records; all access to values and dirty goes through gate.
/// </summary>
public sealed class PrintTimingStore
{
    private readonly string file;
    private readonly object gate = new();
    private Dictionary<string, PrintTiming> values = new();
    /// <summary>
    /// Cleared when the file exists but could not be loaded or validated; Flush then never writes,
    /// so an unreadable file is left on disk untouched instead of being replaced with an empty set.
    /// </summary>
    private bool readable = true;
    private bool dirty;

    public PrintTimingStore(string root)
    {
        file = Path.Combine(root, "print-timings-090.dpapi");
        try
        {
            if (File.Exists(file))
            {
                values = JsonSerializer.Deserialize<Dictionary<string, PrintTiming>>(
                    Dpapi.Unprotect(File.ReadAllBytes(file))) ?? throw new InvalidDataException();
            }
            // A single bad key or invalid record rejects the whole file rather than dropping just
            // that entry.
            if (values.Any(x => !PrintIdentityLedger.ValidIdentity(x.Key) || x.Value is null || !x.Value.Valid()))
            {
                throw new InvalidDataException();
            }
        }
        catch (Exception ex)
            when (ex is IOException or InvalidDataException or UnauthorizedAccessException
               or JsonException or System.Security.Cryptography.CryptographicException
               or System.ComponentModel.Win32Exception)
        {
            values = new();
            readable = false;
        }
    }

    public PrintTiming? Find(string key)
    {
        lock (gate)
        {
            // Returns the stored instance itself, so a caller changing it changes the store's copy
            // without setting dirty.
            return values.GetValueOrDefault(key);
        }
    }

    public Dictionary<string, PrintTiming> Snapshot()
    {
        lock (gate)
        {
            // The serialize/deserialize round trip hands back independent copies, keeping only the
            // 200 newest valid entries by StartedAt.
            return JsonSerializer.Deserialize<Dictionary<string, PrintTiming>>(
                JsonSerializer.SerializeToUtf8Bytes(values.Where(x => PrintIdentityLedger.ValidIdentity(x.Key) && x.Value.Valid())
                    .OrderByDescending(x => x.Value.StartedAt).Take(200).ToDictionary(x => x.Key, x => x.Value)))!;
        }
    }

    public void Record(string key, PrintTiming value)
    {
        // Invalid input is dropped silently; an existing key is overwritten.
        if (!PrintIdentityLedger.ValidIdentity(key) || !value.Valid()) return;
        lock (gate)
        {
            values[key] = value;
            // Trims to the 200 newest by StartedAt; with 201 entries the oldest goes, which can be
            // the one just recorded if its StartedAt is older than all others.
            foreach (var extra in values.OrderByDescending(x => x.Value.StartedAt).Skip(200).Select(x => x.Key).ToArray())
            {
                values.Remove(extra);
            }
            dirty = true;
        }
    }

    public void Flush()
    {
        lock (gate)
        {
            if (!dirty || !readable) return;
            // The disk I/O runs while holding the lock, so Record and Find wait until it finishes.
            var encrypted = Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(values));
            // Writing to a separate .tmp file with write-through and Flush(true) means a failure
            // mid-write leaves the previous file intact.
            using (var stream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None,
                       4096, FileOptions.WriteThrough))
            {
                stream.Write(encrypted);
                stream.Flush(true);
            }
            // dirty is reset only after the replace succeeds, so a throw anywhere above leaves the
            // data marked for the next Flush.
            File.Move(file + ".tmp", file, true);
            dirty = false;
        }
    }
}
