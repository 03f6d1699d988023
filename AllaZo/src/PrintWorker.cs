/*
 * Runs printing in a separate copy of the same executable and exchanges one request and one result
 * per line over standard input and output. The parent side (SendAsync, SendBarcodeAsync,
 * SendTextAsync) serializes calls through a static semaphore, starts the child if needed and
 * writes an encoded request. It then waits for a result that must echo the session and request Id.
 * The child side, Run, loops over request lines, validates and prints each one, and answers until
 * input ends or a print fails. Any parent-side failure kills the child, so the next call starts a
 * fresh process with a new session.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace AllaZo;

public sealed class WorkerPrintRequest
{
    public string Session { get; set; } = "";
    public string Id { get; set; } = "";
    public VirtualCard Card { get; set; } = new();
    public string Printer { get; set; } = "";
    public PrintTransport Transport { get; set; } = new("windows", 203, 2.0, 0);
    public BarcodePrintJob? Barcode { get; set; }
    public TextPrintJob? TextLabel { get; set; }
    public LicenseWorkerPermit? Permit { get; set; }
}

public sealed class WorkerPrintResult
{
    public string Session { get; set; } = "";
    public string Id { get; set; } = "";
    public bool Ok { get; set; }
    public double? RenderMs { get; set; }
    public double? DriverMs { get; set; }
    public double? GateMs { get; set; }
    public double? StartMs { get; set; }
    public double? ExchangeMs { get; set; }
    public bool ColdStart { get; set; }
}

/// <summary>
/// child and session are shared static state, read and replaced only inside the gate during an
/// exchange.
/// </summary>
public static class PrintWorker
{
    private static readonly SemaphoreSlim gate = new(1, 1);
    private static Process? child;
    private static string session = "";
    private const int MaxLineLength = 65_536;

    /// <summary>
    /// Base64 output contains no line breaks, which keeps each protected message on exactly one
    /// line of the pipe.
    /// </summary>
    public static string Encode<T>(T value)
        => Convert.ToBase64String(Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(value, StateStore.Json)));
    public static T Decode<T>(string line)
    {
        // The length is checked before any Base64 or JSON work, so an oversized line is refused
        // cheaply.
        if (line.Length > MaxLineLength) throw new InvalidDataException("Сообщение обработчика слишком большое");
        return JsonSerializer.Deserialize<T>(Dpapi.Unprotect(Convert.FromBase64String(line)), StateStore.Json) ?? throw new InvalidDataException("Пустой ответ обработчика");
    }

    /// <summary>
    /// Reads one character at a time so memory stays bounded even if the peer never sends a
    /// newline. It returns null only at end of stream with nothing read; a partial last line is
    /// returned, and a trailing '\r' is stripped.
    /// </summary>
    private static string? ReadBounded(TextReader reader)
    {
        var value = new StringBuilder();
        // The loop allows MaxLineLength + 1 reads. A line of exactly 65,536 characters followed by '\n' is
        // accepted; a longer one throws.
        for (var i = 0; i <= MaxLineLength; i++)
        {
            var code = reader.Read();
            if (code < 0) return value.Length == 0 ? null : value.ToString();
            if (code == '\n') return value.ToString().TrimEnd('\r');
            value.Append((char)code);
        }
        throw new InvalidDataException();
    }

    public static int Run(string argument)
    {
        try
        {
            var parts = argument.Split(':');
            // The argument must be the 32-hex-digit session from Start, a colon, and the parent
            // process id; anything else exits with code 3.
            if (parts.Length != 2 || !Guid.TryParseExact(parts[0], "N", out _) || !int.TryParse(parts[1], out var owner)) return 3;
            // Every 3 seconds the child checks its parent; if the parent has exited or cannot be
            // looked up, the child terminates itself.
            using var watchdog = new System.Threading.Timer(_ =>
            {
                try { using var parent = Process.GetProcessById(owner); if (parent.HasExited) Environment.Exit(3); }
                catch { Environment.Exit(3); }
            }, null, 3000, 3000);
            string? line;
            while ((line = ReadBounded(Console.In)) is not null)
            {
                var request = Decode<WorkerPrintRequest>(line);
                // A request with a foreign session, non-hyphenated Id or invalid content ends the
                // child without writing a result, so the parent's read sees end of stream and
                // reports that no result arrived.
                if (request.Session != parts[0] || !Guid.TryParseExact(request.Id, "D", out _)
                    || !ValidContent(request) || !PrinterPolicy.IsSupportedPrinter(request.Printer)
                    || !request.Transport.Valid()) return 3;
                var result = new WorkerPrintResult { Session = request.Session, Id = request.Id };
                try
                {
                    // The permit check sits inside the try, so a rejected permit yields an
                    // Ok=false result rather than exit code 3.
                    LicenseProtocol.VerifyWorkerPermit(request.Permit);
                    // Dispatch order: a text label wins, then a barcode, and only with neither is
                    // the card printed through the TSPL or manual path.
                    if (request.TextLabel is not null)
                    {
                        SubmitImage(request.TextLabel.Render, request.TextLabel.Settings, request.TextLabel.Copies,
                            "ЯчейкаПро — текстовая этикетка", request.Printer, request.Transport, result);
                    }
                    else if (request.Barcode is not null)
                    {
                        SubmitImage(request.Barcode.Render, request.Barcode.Settings, request.Barcode.Copies,
                            "ЯчейкаПро — штрихкод", request.Printer, request.Transport, result);
                    }
                    else if (request.Transport.Mode == "tspl")
                    {
                        Tspl.SubmitMeasured(request.Card, request.Printer, request.Transport,
                            (r, d) => { result.RenderMs = r; result.DriverMs = d; });
                    }
                    else
                    {
                        ManualPrinter.SubmitMeasured(request.Card, request.Printer,
                            (r, d) => { result.RenderMs = r; result.DriverMs = d; });
                    }
                    result.Ok = true;
                }
                catch { result.Ok = false; }
                Console.WriteLine(Encode(result));
                Console.Out.Flush();
                // A failed print is still reported first; the child then exits with code 2, and
                // the parent treats Ok=false as an error and stops it.
                if (!result.Ok) return 2;
            }
            return 0;
        }
        catch { return 3; }
    }

    private static void Start()
    {
        // A live child is reused; otherwise Stop disposes the dead one before a new session id is
        // generated.
        if (child is not null && !child.HasExited) return;
        Stop();
        session = Guid.NewGuid().ToString("N");
        var info = new ProcessStartInfo(Environment.ProcessPath ?? throw new IOException("Не найден путь программы")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        info.ArgumentList.Add("--print-worker");
        info.ArgumentList.Add(session + ":" + Environment.ProcessId);
        child = Process.Start(info) ?? throw new IOException("Обработчик не запустился");
        // Standard error is redirected and continuously drained into an empty handler so a full
        // error pipe cannot stall the child.
        child.ErrorDataReceived += (_, _) => { };
        child.BeginErrorReadLine();
    }

    private static bool ValidContent(WorkerPrintRequest request)
    {
        if (request.TextLabel is not null) return request.Barcode is null && request.TextLabel.Valid();
        if (request.Barcode is not null) return request.Barcode.Valid();
        // The null-conditional handles a request whose Card deserialized as null.
        return request.Card?.Valid() == true;
    }

    private static void SubmitImage(Func<int, Bitmap> render, LabelSettings settings, int copies, string documentName,
        string printer, PrintTransport transport, WorkerPrintResult result)
    {
        var stopwatch = Stopwatch.StartNew();
        // TSPL renders at the transport's own DPI; every other mode renders at 203.
        using var bitmap = render(transport.Mode == "tspl" ? transport.Dpi : 203);
        result.RenderMs = stopwatch.Elapsed.TotalMilliseconds;
        if (transport.Mode == "tspl")
        {
            var data = Tspl.EncodeBitmap(bitmap, settings, transport, copies);
            // Overwritten so RenderMs covers both drawing and TSPL encoding; DriverMs is still set
            // when Send throws.
            result.RenderMs = stopwatch.Elapsed.TotalMilliseconds;
            stopwatch.Restart();
            try { RawPrinting.Send(new NativeRawJob(), printer, documentName, data); }
            finally { result.DriverMs = stopwatch.Elapsed.TotalMilliseconds; }
        }
        else
        {
            ManualPrinter.SubmitBitmap(bitmap, settings, printer, documentName, copies,
                elapsed => result.DriverMs = elapsed);
        }
    }

    public static Task<WorkerPrintResult> SendAsync(VirtualCard card, string printer, PrintTransport transport,
        TimeSpan? timeout = null, LicenseWorkerPermit? permit = null)
        => SendRequestAsync(new WorkerPrintRequest { Card = card, Printer = printer, Transport = transport, Permit = permit }, timeout);
    public static Task<WorkerPrintResult> SendBarcodeAsync(BarcodePrintJob barcode, string printer, PrintTransport transport,
        LicenseWorkerPermit permit) => SendRequestAsync(new WorkerPrintRequest { Barcode = barcode, Printer = printer, Transport = transport, Permit = permit }, null);
    public static Task<WorkerPrintResult> SendTextAsync(TextPrintJob text, string printer, PrintTransport transport,
        LicenseWorkerPermit permit) => SendRequestAsync(new WorkerPrintRequest { TextLabel = text, Printer = printer, Transport = transport, Permit = permit }, null);

    /// <summary>
    /// The permit is verified before waiting on the gate, so a rejected call never queues behind
    /// another print.
    /// </summary>
    private static async Task<WorkerPrintResult> SendRequestAsync(WorkerPrintRequest req, TimeSpan? timeout)
    {
        LicenseProtocol.VerifyWorkerPermit(req.Permit);
        var stopwatch = Stopwatch.StartNew();
        await gate.WaitAsync().ConfigureAwait(false);
        var gateMs = stopwatch.Elapsed.TotalMilliseconds;
        try
        {
            stopwatch.Restart();
            // Captured before Start, because afterwards child is always non-null.
            var coldStart = child is null || child.HasExited;
            Start();
            var startMs = stopwatch.Elapsed.TotalMilliseconds;
            stopwatch.Restart();
            req.Session = session;
            req.Id = Guid.NewGuid().ToString();
            var process = child;
            // The synchronous pipe write and read run on the thread pool so the wait below can
            // enforce a timeout, 30 seconds unless the caller gives one.
            var exchange = Task.Run(() =>
            {
                process!.StandardInput.WriteLine(Encode(req));
                process.StandardInput.Flush();
                return ReadBounded(process.StandardOutput);
            });
            var line = await exchange.WaitAsync(timeout ?? TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            if (line is null) throw new IOException("Обработчик завершился без результата");
            var result = Decode<WorkerPrintResult>(line);
            // A result counts only if it matches this session and request Id and reports success;
            // anything else becomes an IOException.
            if (result.Session != session || result.Id != req.Id || !result.Ok) throw new IOException("Результат печати не подтверждён");
            result.GateMs = gateMs; result.StartMs = startMs; result.ExchangeMs = stopwatch.Elapsed.TotalMilliseconds;
            result.ColdStart = coldStart;
            return result;
        }
        catch { Stop(); throw; }
        finally { gate.Release(); }
    }

    public static void Stop()
    {
        var process = child;
        // child is cleared before killing, so a later Start sees no process and launches a new
        // one; Kill(true) also ends the child's descendants, and kill errors are ignored.
        child = null;
        if (process is null) return;
        try { if (!process.HasExited) process.Kill(true); }
        catch { }
        finally { process.Dispose(); }
    }
}
