/*
 * Defines the exception raised when printing is refused for licence reasons, and a record of one
 * print attempt holding its state, printer, method, fallback reason and per-stage timings.
 */
namespace AllaZo;

public sealed class LicensePrintDeniedException : InvalidOperationException
{
    public LicensePrintDeniedException(string message) : base(message) { }
}

public sealed class PrintRecord
{
    /// <summary>
    /// A new record starts as "Submitting" with an empty printer and the current UTC time.
    /// </summary>
    public string State { get; set; } = "Submitting";
    public string Printer { get; set; } = "";
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public string? FallbackReason { get; set; }
    public string? Method { get; set; }
    public double? PreflightMs { get; set; }
    public double? RenderMs { get; set; }
    public double? DriverMs { get; set; }
    public double? TotalMs { get; set; }
    public LocalStage? PendingEvent { get; set; }
}
