/*
 * Runs a small HTTP server that listens only on the loopback address and sends every request to
 * one handler, HandleRequest. The host supplies the printing, simulator and pairing callbacks
 * through public delegate fields, and each stays null until it is assigned. Start must run before
 * any request is served. Errors go back as JSON with the build version and an entry from the
 * diagnostic catalog, and DisposeAsync gives the server two seconds to stop.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace AllaZo;

/// <summary>
/// Loopback-only local service for a paired browser window.
/// </summary>
public sealed partial class LocalApi : IAsyncDisposable
{
    private Coordinator coordinator;
    private int port;
    private WebApplication? app;
    public Func<string, string, Task<string>>? Reprint;
    public Func<VirtualCard, Task<string>>? SimulatorPrint;
    public Func<SimulatorSessionRequest, Task<SimulatorSessionReply>>? SimulatorSession;
    public Func<VirtualCard, string, Task<SimulatorSessionReply>>? SimulatorSessionPrint;
    public Func<string, Task<bool>>? ConfirmPairing;
    private readonly PairingBroker pairing = new(null);
    public LocalApi(Coordinator core, int port = 18766) { coordinator = core; this.port = port; }

    private async Task DecidePairing(string id, string origin)
    {
        var approved = false;
        // A missing or throwing ConfirmPairing counts as a refusal, but the decision is still
        // recorded so the pending pairing is resolved either way.
        try { if (ConfirmPairing != null) approved = await ConfirmPairing(origin); } catch { }
        pairing.Decide(id, origin, approved);
    }
    private object Status(bool compatible = true)
    {
        var description = coordinator.LocalStatus(compatible);
        // storage_id is filled only while the coordinator reports a storage fault, and is null
        // otherwise.
        return new { code = description.Code, message = description.Message, action = description.Action, storage_id = coordinator.StorageFault ? coordinator.StorageErrorId : null };
    }
    private async Task Error(HttpContext c, int status, string code, string? id = null)
    {
        // Nothing is written once headers are sent or the client has gone, because setting the
        // status code after the response has started would throw.
        if (c.Response.HasStarted || c.RequestAborted.IsCancellationRequested) return;
        var description = DiagnosticCatalog.For(code);
        c.Response.StatusCode = status;
        await c.Response.WriteAsJsonAsync(new { ok = false, version = BuildVersion.Text, error = new { code = description.Code, message = description.Message, action = description.Action, storage_id = id } });
    }
    private string Log(Exception e, string code)
    { var errorId = StartupLog.Write("background", e, Path.Combine(coordinator.DataRoot, "logs")); coordinator.Journal.Record(code, "api", null, null, null, errorId); return errorId; }
    private static bool ValidCard(VirtualCard card)
    {
        // Argument and null-reference exceptions from Valid count as an invalid card rather than a
        // failure.
        try { return card.Valid(); }
        catch (ArgumentException) { return false; }
        catch (NullReferenceException) { return false; }
    }
    public async Task Start()
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        // Request bodies are capped at 65536 bytes (64 KiB), and headers must arrive within five
        // seconds.
        builder.WebHost.ConfigureKestrel((o) => { o.Listen(System.Net.IPAddress.Loopback, port); o.AddServerHeader = false; o.Limits.MaxRequestBodySize = 65536; o.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(5); });
        app = builder.Build();
        app.Run(HandleRequest);
        await app.StartAsync();
    }

    public async ValueTask DisposeAsync()
    { if (app != null) { using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2)); await app.StopAsync(stop.Token); await app.DisposeAsync(); } }
}
/// <summary>Reprint request for a recorded card.</summary>
public sealed class ReprintCommand
{
    public string Id { get; set; } = "";
    public string Device { get; set; } = "";
}
