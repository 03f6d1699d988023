namespace AllaZo;

/// <summary>
/// One print or render stage reported back to the extension. It carries the ids of the card but
/// never its barcode.
/// </summary>
public sealed class LocalStage
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Device { get; set; } = "";
    public string LabelId { get; set; } = "";
    public string? SourceLabelId { get; set; }
    public string Stage { get; set; } = "";
    public string Result { get; set; } = "";
    public DateTimeOffset ObservedAt { get; set; } = DateTimeOffset.UtcNow;
    public string? Printer { get; set; }
    public string? Method { get; set; }
    public double? PreflightMs { get; set; }
    public double? RenderMs { get; set; }
    public double? DriverMs { get; set; }
    public double? TotalMs { get; set; }
    public static LocalStage For(VirtualCard card, string stage, string result)
        => new() { Device = card.Device, LabelId = card.Id, SourceLabelId = card.SourceLabelId ?? card.Id, Stage = stage, Result = result };
}
