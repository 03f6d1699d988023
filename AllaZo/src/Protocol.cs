/*
 * Defines the label card and its settings, the barcode rule that decides whether a QR may be
 * drawn, and the saved application state with its encrypted file. VirtualCard.Valid and
 * LabelSettings.Valid set the ranges a card must meet before printing.
 * BarcodePolicy.EffectiveSettings returns a copy of the settings, with QR switched off for "П-"
 * cells or cards without an accepted product barcode. StateStore loads SavedState once in its
 * constructor, rewrites it at once, and Save replaces the file through a flushed temporary file.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace AllaZo;

public sealed record PickupPoint(string Id, string Name);

/// <summary>Размеры, отступы, поворот и положение QR на этикетке.</summary>
public sealed class LabelSettings
{
    /// <summary>
    /// Width and Height are in millimetres, as the printing code converts them with 25.4. Valid
    /// requires a width of 30–100 and a height of 20–100.
    /// </summary>
    public int Width { get; set; } = 40;
    public int Height { get; set; } = 30;
    /// <summary>Положение QR: справа или без QR.</summary>
    public string Qr { get; set; } = "right";
    public double Left { get; set; }
    public double Top { get; set; }
    /// <summary>
    /// Valid accepts only 0 or 180.
    /// </summary>
    public int Rotation { get; set; }
    /// <summary>
    /// The finiteness checks keep NaN and infinity out before Left and Top are checked against the
    /// 0–5 range.
    /// </summary>
    public bool Valid() => Width is >= 30 and <= 100 && Height is >= 20 and <= 100
        && double.IsFinite(Left) && double.IsFinite(Top)
        && Left is >= 0 and <= 5 && Top is >= 0 and <= 5
        && Rotation is 0 or 180 && Qr is "right" or "none";
}

public sealed class VirtualCard
{
    /// <summary>
    /// Left out of the JSON when null; the same holds for CodeKind and BarcodeSource below.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceLabelId { get; set; }
    public string Id { get; set; } = "";
    public string Device { get; set; } = "";
    public string ItemHash { get; set; } = "";
    public string Cell { get; set; } = "";
    public PickupPoint? Pvz { get; set; }
    public DateTimeOffset ObservedAt { get; set; }
    /// <summary>
    /// Valid requires a positive value.
    /// </summary>
    public long PreparedAt { get; set; }
    public string Barcode { get; set; } = "";
    public LabelSettings LabelSettings { get; set; } = new();
    /// <summary>
    /// Valid accepts only "first" or "cell_changed".
    /// </summary>
    public string ObservationKind { get; set; } = "first";
    public string? PreviousCell { get; set; }
    public bool Synthetic { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CodeKind { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BarcodeSource { get; set; }
    /// <summary>Проверяет поля карточки перед печатью.</summary>
    public bool Valid() =>
        (SourceLabelId is null || Guid.TryParseExact(SourceLabelId, "D", out _)) &&
        Guid.TryParseExact(Id, "D", out _) && Guid.TryParseExact(Device, "D", out _)
        && Regex.IsMatch(ItemHash, "^[a-f0-9]{64}$")
        && Regex.IsMatch(Cell, @"^(?:(?:КГТ-)?\d{1,6}(?:-\d{1,6})?|П-[1-9][0-9]{0,5})$")
        && Barcode.Length is >= 1 and <= 256 && Barcode.All(c => c is >= '!' and <= '~')
        && LabelSettings is not null && LabelSettings.Valid()
        && ObservationKind is "first" or "cell_changed"
        && (PreviousCell is null || Regex.IsMatch(PreviousCell, @"^(?:(?:КГТ-)?\d{1,6}(?:-\d{1,6})?|П-[1-9][0-9]{0,5})$"))
        && PreparedAt > 0
        && (Pvz is null || Pvz.Id.Length <= 128 && Pvz.Name.Length <= 80 && !Pvz.Name.Any(char.IsControl));
}

/// <summary>Узкий локальный критерий готовности штриход-кода товара.</summary>
public static class BarcodePolicy
{
    /// <summary>
    /// The barcode must be 1–256 printable ASCII characters. Synthetic cards pass with any such
    /// barcode; others need CodeKind "product_barcode" with source "request_and_response", or
    /// source "response_only" plus 8–32 digits, optionally prefixed "ii" or "%101%", so
    /// "4601234567890" passes.
    /// </summary>
    public static bool HasProductBarcode(VirtualCard c) => c.Barcode.Length is >= 1 and <= 256
        && c.Barcode.All(x => x is >= '!' and <= '~')
        && (c.Synthetic || (c.CodeKind == "product_barcode"
            && (c.BarcodeSource == "request_and_response"
                || (c.BarcodeSource == "response_only" && Regex.IsMatch(c.Barcode, @"^(?:ii\d{8,32}|\d{8,32}|%101%\d{8,32})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))));

    /// <summary>П-этикетки и карточки без подтверждённого штриход-кода товара печатаются без QR.</summary>
    public static LabelSettings EffectiveSettings(VirtualCard c)
    {
        // The JSON round trip copies the settings, so the card's own settings stay unchanged.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(c.LabelSettings, StateStore.Json);
        var settings = JsonSerializer.Deserialize<LabelSettings>(bytes, StateStore.Json)!;
        if (c.Cell.StartsWith("П-", StringComparison.Ordinal) || !HasProductBarcode(c)) settings.Qr = "none";
        return settings;
    }
}

public sealed class Receipt
{
    public string Decision { get; set; } = "ready";
    public VirtualCard Card { get; set; } = new();
    public string Hash { get; set; } = "";
    /// <summary>
    /// Not saved, so it is false after a reload.
    /// </summary>
    [JsonIgnore]
    public bool AutoEligible { get; set; }
    public DateTimeOffset Received { get; set; }
    public double DeliveryMs { get; set; }
}

public sealed class LatestPosition
{
    public string Cell { get; set; } = "";
    public DateTimeOffset At { get; set; }
}

/// <summary>Сохраняемое состояние: последние ячейки устройств, токен сопряжения и очередь заданий.</summary>
public sealed class SavedState
{
    public Dictionary<string, LatestPosition> Latest { get; set; } = new();
    /// <summary>
    /// A new state gets 32 random bytes as 64 lowercase hex characters; a loaded file's token
    /// replaces this value.
    /// </summary>
    public string PairToken { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public List<Receipt> Jobs { get; set; } = [];
    public Dictionary<string, string> Seen { get; set; } = [];
}

public sealed class StateStore
{
    /// <summary>
    /// Uses snake_case names. Unknown JSON members make deserialization throw, so a file with extra
    /// fields fails to load.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };
    private readonly string file;
    public string Root { get; }
    public SavedState State { get; }
    public StateStore(string root)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(root);
        file = Path.Combine(root, "virtual.dpapi");
        // One-time copy of the state file, made on the first load where no such copy exists yet.
        if (File.Exists(file) && !File.Exists(file + ".before-032"))
            File.Copy(file, file + ".before-032");
        // A null deserialization result becomes InvalidDataException.
        State = !File.Exists(file) ? new() : JsonSerializer.Deserialize<SavedState>(Dpapi.Unprotect(File.ReadAllBytes(file)), Json)
            ?? throw new InvalidDataException();
        // Rewrites the file right away in the current format.
        Save();
    }
    public void Save()
    {
        var data = Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(State, Json));
        using (var stream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        { stream.Write(data); stream.Flush(true); }
        // The existing file is replaced only after the new bytes are flushed.
        File.Move(file + ".tmp", file, true);
    }
    /// <summary>
    /// Copies the state file only if no copy with this suffix exists, so the first copy made is
    /// kept.
    /// </summary>
    public void BackupBeforeHistoryReduction() { if (File.Exists(file) && !File.Exists(file + ".before-0712")) File.Copy(file, file + ".before-0712"); }
}
