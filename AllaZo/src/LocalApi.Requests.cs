using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace AllaZo;

/// <summary>
/// The requests the local service answers (paths and headers are listed in the README). Bodies are
/// snake_case JSON; every request but the two pairing ones carries the pair token.
/// </summary>
public sealed partial class LocalApi
{
    private async Task HandleRequest(HttpContext c)
    {
        try
        {
            var path = c.Request.Path.Value ?? "";
            var method = path switch
            {
                "/status" => "GET",
                "/pair" or "/pair/poll" or "/cards" or "/observe" or "/stages" or "/diagnostics" or "/reprint" or "/simulator/print" or "/simulator/session" or "/simulator/session/print" => "POST",
                _ => null
            };
            if (method == null) { await Error(c, 404, "invalid_request"); return; }
            if (c.Request.Method != method) { await Error(c, 405, "invalid_request"); return; }
            if (path is "/pair" or "/pair/poll") { await Pair(c, path == "/pair"); return; }
            if (!Paired(c.Request.Headers["X-Pair-Token"].ToString())) { await Error(c, 401, "pairing_rejected"); return; }
            switch (path)
            {
                case "/status":
                {
                    var compatible = PairingBroker.SupportedVersion(c.Request.Headers["X-Extension-Version"].ToString());
                    coordinator.NoteClient(compatible);
                    await c.Response.WriteAsJsonAsync(new { ok = true, version = BuildVersion.Text, status = Status(compatible), automatic_requested = coordinator.AutomaticRequested, automatic_printing = coordinator.AutomaticPrinting, automatic_wait_reason = coordinator.AutomaticWaitReason }, StateStore.Json);
                    return;
                }
                case "/cards":
                {
                    var card = await Read<VirtualCard>(c);
                    if (card == null || !ValidCard(card)) { await Error(c, 400, "invalid_request"); return; }
                    string result;
                    // Cards reach automatic printing only while it is on and the client last
                    // reported a compatible version; the others are held.
                    try { result = coordinator.Accept(card, coordinator.AutomaticPrinting && coordinator.AutomaticClientReady); }
                    catch (Exception e) { var id = Log(e, "storage_error"); coordinator.NoteStorageFailure(id); await Error(c, 503, "storage_error", id); return; }
                    if (result == "conflict") { await Error(c, 409, "card_conflict"); return; }
                    if (result == "rejected") { await Error(c, 400, "invalid_request"); return; }
                    if (result == "busy") { await Error(c, 503, coordinator.LocalStatus().Code); return; }
                    if (result == "accepted") coordinator.Telemetry?.Render(card);
                    await c.Response.WriteAsJsonAsync(new { ok = true, version = BuildVersion.Text, result }, StateStore.Json);
                    return;
                }
                case "/observe":
                {
                    var notice = await Read<ObserverNotice>(c);
                    if (notice == null) { await Error(c, 400, "invalid_request"); return; }
                    try { coordinator.Observe(notice); }
                    catch (ArgumentException) { await Error(c, 400, "invalid_request"); return; }
                    await c.Response.WriteAsJsonAsync(new { ok = true, version = BuildVersion.Text }, StateStore.Json);
                    return;
                }
                case "/stages":
                {
                    var poll = await Read<StagePoll>(c);
                    if (poll?.Ack == null) { await Error(c, 400, "invalid_request"); return; }
                    LocalStage[] stages;
                    try { stages = coordinator.Telemetry?.Poll(poll.Device, poll.Ack) ?? []; }
                    catch (Exception e) { var id = Log(e, "storage_error"); coordinator.NoteStorageFailure(id); await Error(c, 503, "storage_error", id); return; }
                    await c.Response.WriteAsJsonAsync(new { ok = true, version = BuildVersion.Text, stages }, StateStore.Json);
                    return;
                }
                case "/diagnostics":
                {
                    var batch = await Read<DiagnosticClientBatch>(c);
                    if (batch == null || !batch.Valid()) { await Error(c, 400, "invalid_request"); return; }
                    // The ids that were stored (or were already there) are returned, so the client
                    // drops only those from its own queue.
                    var accepted = batch.Events.Where(e => coordinator.Journal.RecordClient(batch.Device, e)).Select(e => e.Id).ToArray();
                    if (batch.DiagnosticLost is int lost) coordinator.Journal.RecordClientSummary(batch.Device, lost);
                    await c.Response.WriteAsJsonAsync(new { ok = true, version = BuildVersion.Text, accepted }, StateStore.Json);
                    return;
                }
                case "/reprint":
                {
                    var command = await Read<ReprintCommand>(c);
                    if (command == null || !Guid.TryParseExact(command.Id, "D", out _) || !Guid.TryParseExact(command.Device, "D", out _)) { await Error(c, 400, "invalid_request"); return; }
                    var result = Reprint == null ? "unavailable" : await Reprint(command.Id, command.Device);
                    await c.Response.WriteAsJsonAsync(new { ok = true, version = BuildVersion.Text, result }, StateStore.Json);
                    return;
                }
                case "/simulator/print":
                {
                    var card = await Read<VirtualCard>(c);
                    if (card == null || !ValidCard(card)) { await Error(c, 400, "invalid_request"); return; }
                    var result = SimulatorPrint == null ? "unavailable" : await SimulatorPrint(card);
                    await c.Response.WriteAsJsonAsync(new { ok = true, version = BuildVersion.Text, result }, StateStore.Json);
                    return;
                }
                case "/simulator/session":
                {
                    var request = await Read<SimulatorSessionRequest>(c);
                    if (request == null) { await Error(c, 400, "invalid_request"); return; }
                    var reply = SimulatorSession == null ? new SimulatorSessionReply { Result = "unavailable" } : await SimulatorSession(request);
                    await c.Response.WriteAsJsonAsync(reply, StateStore.Json);
                    return;
                }
                case "/simulator/session/print":
                {
                    var request = await Read<SimulatorSessionPrintRequest>(c);
                    if (request?.Card == null || !ValidCard(request.Card)) { await Error(c, 400, "invalid_request"); return; }
                    var reply = SimulatorSessionPrint == null ? new SimulatorSessionReply { Result = "unavailable" } : await SimulatorSessionPrint(request.Card, request.SessionId);
                    await c.Response.WriteAsJsonAsync(reply, StateStore.Json);
                    return;
                }
            }
        }
        catch (Exception e) { await Error(c, 500, "internal_error", Log(e, "internal_error")); }
    }

    /// <summary>
    /// Pairing needs no token: a Chrome extension origin asks (begin) and then polls with the same
    /// request id and secret; the poll hands the token over once, after the operator agreed.
    /// </summary>
    private async Task Pair(HttpContext c, bool begin)
    {
        var origin = c.Request.Headers["Origin"].ToString();
        if (!PairingBroker.ValidOrigin(origin)) { await Error(c, 403, "pairing_rejected"); return; }
        var request = await Read<PairingRequest>(c);
        if (request == null || !PairingBroker.Valid(request)) { await Error(c, 400, "invalid_request"); return; }
        string state;
        if (begin)
        {
            if (!PairingBroker.SupportedVersion(request.ExtensionVersion)) { await Error(c, 409, "incompatible_client"); return; }
            (state, var created) = pairing.Begin(origin, request);
            // The operator is asked in the window; the answer reaches the extension by its poll.
            if (created) _ = DecidePairing(request.RequestId, origin);
        }
        else state = pairing.Poll(origin, request);
        // Here "invalid" can only mean another origin or secret for a known request id.
        if (state == "invalid") { await Error(c, 403, "pairing_rejected"); return; }
        await c.Response.WriteAsJsonAsync(new { ok = true, version = BuildVersion.Text, state, token = !begin && state == "paired" ? coordinator.State.PairToken : null }, StateStore.Json);
    }

    /// <summary>
    /// The token is taken raw (as the poll and the simulator have it) or as the "YLV1." code the
    /// window copies, and compared in fixed time.
    /// </summary>
    private bool Paired(string presented)
    {
        var token = presented.StartsWith("YLV1.", StringComparison.Ordinal) ? presented.Substring(5) : presented;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(coordinator.State.PairToken));
    }

    /// <summary>A body that is not JSON, is malformed or has unknown fields reads as null.</summary>
    private static async Task<T?> Read<T>(HttpContext c) where T : class
    {
        try { return await c.Request.ReadFromJsonAsync<T>(StateStore.Json); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NotSupportedException or IOException) { return null; }
    }
}
