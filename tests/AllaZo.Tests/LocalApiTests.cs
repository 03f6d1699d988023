/*
 * Drives the local HTTP service end to end. Each test builds a Service, which sets up a
 * coordinator, a shown main window and the service on a loopback port. The test then sends JSON
 * requests and checks both the reply and the coordinator's state. Requests run on the thread pool
 * while the test's UI thread keeps pumping messages, so a prompt the window opens in the middle of
 * a request can appear and be answered by the timer that Answer arms beforehand. Tests that print
 * pass a submit callback, which records each card the window hands over for printing.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using static AllaZo.Tests.Programs;

namespace AllaZo.Tests;

/// <summary>
/// The local service as the window start builds it (Program.LocalService with a test-mode window),
/// on a free loopback port, asked over HTTP. The window's prompts are answered as an operator would.
/// </summary>
public class LocalApiTests
{
    /// <summary>
    /// Sent as the Origin header on the pairing calls only; the other requests go without it.
    /// </summary>
    const string Origin = "chrome-extension://abcdefghijklmnopabcdefghijklmnop";

    [Fact]
    public void PairingAsksTheOperatorAndThePollHandsTheTokenOverOnce() => Window(w =>
    {
        // The same request object is posted to both pair and pair/poll, so each poll carries the
        // request_id and secret the prompt was raised for.
        var request = new { request_id = Guid.NewGuid().ToString(), secret = new string('A', 43), extension_version = "0.9.12" };
        // The prompt may open while the request is still being answered, so its answer is set first.
        w.Answer(DialogResult.Yes);
        Assert.Equal("pending", w.Send("pair", request, Origin, token: null).Body.GetProperty("state").GetString());
        var poll = w.Send("pair/poll", request, Origin, token: null);
        // Polls again while the state stays pending, for at most 20 seconds. Each Send pumps
        // messages, so the timer armed above can answer Yes once the prompt opens.
        for (var until = DateTime.UtcNow.AddSeconds(20); poll.Body.GetProperty("state").GetString() == "pending" && DateTime.UtcNow < until;) poll = w.Send("pair/poll", request, Origin, token: null);
        Assert.Equal("paired", poll.Body.GetProperty("state").GetString());
        Assert.Equal(w.Core.State.PairToken, poll.Body.GetProperty("token").GetString());
        // A second poll after the handover finds the state consumed and the token null, so the
        // token is given out only once.
        var again = w.Send("pair/poll", request, Origin, token: null).Body;
        Assert.Equal("consumed", again.GetProperty("state").GetString());
        Assert.Equal(JsonValueKind.Null, again.GetProperty("token").ValueKind);
    });

    [Fact]
    public void RequestWithoutTheTokenIsRejected() => Window(w =>
    {
        // token: null leaves the X-Pair-Token header off entirely, unlike the default empty
        // string, which Send replaces with the real token.
        var reply = w.Send("cards", Card(), token: null);
        Assert.Equal(401, reply.Status);
        Assert.Equal("pairing_rejected", reply.Body.GetProperty("error").GetProperty("code").GetString());
        Assert.Empty(w.Core.Jobs());
    });

    [Fact]
    public void StatusMarksACompatibleClientAsSeen() => Window(w =>
    {
        // A GET carrying only the version header: 0.9.12 counts as compatible and marks the client
        // ready, while 0.6.0 on the last line is reported as incompatible_client.
        var reply = w.Send("status", version: "0.9.12");
        Assert.Equal(200, reply.Status);
        Assert.NotEqual("incompatible_client", reply.Body.GetProperty("status").GetProperty("code").GetString());
        Assert.True(w.Core.AutomaticClientReady);
        Assert.NotNull(w.Core.LastContact);
        Assert.Equal("incompatible_client", w.Send("status", version: "0.6.0").Body.GetProperty("status").GetProperty("code").GetString());
    });

    [Fact]
    public void CardsAreAcceptedOnceAndAConflictingOrEmptyCellIsRefused() => Window(w =>
    {
        // first is kept so the same card id can be sent again: unchanged it is a duplicate, and
        // with its cell changed it is a 409 conflict.
        var first = Card("325-11");
        Assert.Equal("accepted", w.Send("cards", first).Body.GetProperty("result").GetString());
        Assert.Equal("accepted", w.Send("cards", Card("412-7")).Body.GetProperty("result").GetString());
        Assert.Equal("duplicate", w.Send("cards", first).Body.GetProperty("result").GetString());
        first.Cell = "326-1";
        var conflict = w.Send("cards", first);
        Assert.Equal((409, "card_conflict"), (conflict.Status, conflict.Body.GetProperty("error").GetProperty("code").GetString()));
        // An empty cell is refused with status 400 and invalid_request.
        var empty = w.Send("cards", Card(""));
        Assert.Equal((400, "invalid_request"), (empty.Status, empty.Body.GetProperty("error").GetProperty("code").GetString()));
        // Only the two accepted cards became jobs, newest first: the later 412-7 comes before
        // 325-11.
        Assert.Equal(new[] { "412-7", "325-11" }, w.Core.Jobs().Select(r => r.Card.Cell));
    });

    [Fact]
    public void ObserverNoticeReachesTheCoordinator() => Window(w =>
    {
        Assert.Equal(200, w.Send("observe", new ObserverNotice("no_cell", DateTimeOffset.UtcNow)).Status);
        Assert.Equal("no_cell", w.Core.LastObserverNotice?.Reason);
    });

    [Fact]
    public void StagePollReturnsTheRenderStageUntilAcknowledged() => Window(w =>
    {
        var card = Card();
        w.Send("cards", card);
        var stages = w.Send("stages", new StagePoll { Device = card.Device }).Body.GetProperty("stages");
        var stage = Assert.Single(stages.EnumerateArray());
        Assert.Equal((card.Id, "label_render"), (stage.GetProperty("label_id").GetString(), stage.GetProperty("stage").GetString()));
        // Acknowledging that stage's id in the next poll removes it, so the reply's stage list is
        // empty.
        var acked = w.Send("stages", new StagePoll { Device = card.Device, Ack = [stage.GetProperty("id").GetString()!] }).Body.GetProperty("stages");
        Assert.Equal(0, acked.GetArrayLength());
    });

    [Fact]
    public void DiagnosticsBatchIsJournalled() => Window(w =>
    {
        var device = Guid.NewGuid().ToString();
        var row = new DiagnosticClientRecord { Id = Guid.NewGuid().ToString(), Code = "connection_lost", ObservedAt = DateTimeOffset.UtcNow, QueueCount = 2 };
        // The batch carries one event and a loss count of 3; the event's id must come back as
        // accepted.
        var reply = w.Send("diagnostics", new DiagnosticClientBatch { Device = device, Events = [row], DiagnosticLost = 3 });
        Assert.Equal(row.Id, Assert.Single(reply.Body.GetProperty("accepted").EnumerateArray()).GetString());
        var journal = w.Core.Journal.Snapshot().Where(e => e.Device == device).ToArray();
        Assert.Contains(journal, e => e.Id == row.Id && e.Source == "extension" && e.Code == "connection_lost");
        // The loss count is journalled as its own entry, coded diagnostics_loss.
        Assert.Contains(journal, e => e.Code == "diagnostics_loss" && e.DiagnosticLost == 3);
    });

    [Fact]
    public void ReprintWithoutAPreviousLabelSaysSo() => Window(w =>
    {
        // A fresh device has never printed, so there is no label to send again.
        var reply = w.Send("reprint", new ReprintCommand { Id = Guid.NewGuid().ToString(), Device = Guid.NewGuid().ToString() });
        Assert.Equal("no_previous_label", reply.Body.GetProperty("result").GetString());
    });

    [Fact]
    public void ReprintSendsTheLastLabelAgainAndSaysWhenNothingWasSent()
    {
        // Filled by the submit callback passed to Window, in the order the window hands the cards
        // over.
        var sent = new List<VirtualCard>();
        Window(w =>
        {
            var card = Card();
            w.PrintAutomatically(card);
            Ui.Pump(() => sent.Count == 1);
            string Reprint() => w.Send("reprint", new ReprintCommand { Id = Guid.NewGuid().ToString(), Device = card.Device }).Body.GetProperty("result").GetString()!;
            Assert.Equal("submitted", Reprint());
            Assert.Equal((2, card.Cell), (sent.Count, sent[1].Cell));
            // Clearing the printer selection leaves no printer to send to: the reply is
            // unavailable and the count of sent cards stays at two.
            Ui.Find<ComboBox>(w.Form, "Выбор принтера этикеток").SelectedIndex = -1;
            Assert.Equal("unavailable", Reprint());
            Assert.Equal(2, sent.Count);
        }, (c, _) => sent.Add(c));
    }

    [Fact]
    public void AutomaticPrintingPrintsSentCardsAndWaitsForACheckAfterAnUnknownResult()
    {
        // Cells in the order the callback received them. 1-2 never lands here, because its submit
        // throws.
        var sent = new List<string>();
        // Holds back the failing submit of 1-2 until 1-3 has also been sent, so 1-3 arrives while
        // the result of 1-2 is still open.
        using var arrived = new ManualResetEventSlim();
        Window(w =>
        {
            w.PrintAutomatically(Card("1-1"));
            Ui.Pump(() => sent.Count == 1);
            // Arms an OK answer for the next message box before the card whose print will fail is
            // sent.
            w.Answer(DialogResult.OK);
            w.Send("cards", Card("1-2"));
            w.Send("cards", Card("1-3"));
            arrived.Set();
            var resume = Ui.Find<Button>(w.Form, "Продолжить после проверки");
            Ui.Pump(() => resume.Enabled);
            // Half a second more of pumping gives a released 1-3 time to print, so the next
            // assertion shows that it is really being held.
            Thread.Sleep(500); Application.DoEvents();
            Assert.Equal(["1-1"], sent);
            // Arms Yes for a prompt the resume click may raise. After resuming, 1-3 is printed and
            // 1-2 is not sent again.
            w.Answer(DialogResult.Yes);
            resume.PerformClick();
            Ui.Pump(() => sent.Count == 2);
            Assert.Equal(["1-1", "1-3"], sent);
        }, (card, _) =>
        {
            // Waits up to 20 seconds for 1-3 to be sent, then throws, so the outcome of 1-2 is
            // unknown.
            if (card.Cell == "1-2") { arrived.Wait(20000); throw new IOException("Принтер не ответил"); }
            sent.Add(card.Cell);
        });
    }

    [Fact]
    public void SimulatorPrintAsksTheOperatorAndARefusalPrintsNothing() => Window(w =>
    {
        var before = PrinterJobs();
        w.Answer(DialogResult.No);
        Assert.Equal("cancelled", w.Send("simulator/print", Simulated()).Body.GetProperty("result").GetString());
        Assert.Equal(before, PrinterJobs());
    });

    [Fact]
    public void SimulatorSessionIsAuthorizedByTheOperator() => Window(w =>
    {
        // Runs the window's private SaveLabelDraft before the session request. It is reached
        // through reflection because it is not public.
        typeof(MainForm).GetMethod("SaveLabelDraft", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(w.Form, null);
        var device = Guid.NewGuid().ToString();
        w.Answer(DialogResult.Yes);
        var reply = w.Send("simulator/session", new SimulatorSessionRequest { Device = device }).Body;
        Assert.Equal("authorized", reply.GetProperty("result").GetString());
        Assert.Equal(20, reply.GetProperty("remaining").GetInt32());
        Assert.Equal(Printer, reply.GetProperty("printer").GetString());
        // Stopping needs the session id from the authorization reply as well as the device.
        var stop = w.Send("simulator/session", new SimulatorSessionRequest { Device = device, Stop = true, SessionId = reply.GetProperty("session_id").GetString() });
        Assert.Equal("stopped", stop.Body.GetProperty("result").GetString());
    });

    [Fact]
    public void SimulatorSessionPrintWithoutASessionIsRefused() => Window(w =>
    {
        // A random session id matches no session, so the reply is session_inactive with 0 prints
        // remaining.
        var reply = w.Send("simulator/session/print", new SimulatorSessionPrintRequest { SessionId = Guid.NewGuid().ToString(), Card = Simulated() }).Body;
        Assert.Equal(("session_inactive", 0), (reply.GetProperty("result").GetString(), reply.GetProperty("remaining").GetInt32()));
    });

    static VirtualCard Simulated()
    {
        var card = Card("7");
        card.Synthetic = true;
        card.Pvz = new PickupPoint("SIMULATOR", "Тренажёр");
        return card;
    }

    /// <summary>
    /// Runs the body on the tests' one UI thread with a test-mode window (no licence service) and the
    /// service started as the window start starts it.
    /// </summary>
    static void Window(Action<Service> body, Action<VirtualCard, string>? submit = null) => Ui.Run(() => { using var w = new Service(submit); body(w); });

    /// <summary>
    /// Owns what one test needs: its own state folder, coordinator, shown window, running local
    /// service and HTTP client, all released in Dispose.
    /// </summary>
    sealed class Service : IDisposable
    {
        public readonly Coordinator Core;
        public readonly MainForm Form;
        readonly LocalApi api;
        readonly HttpClient http = new();
        readonly string address;
        /// <summary>
        /// The timer armed by Answer. It is kept so that a newer Answer or Dispose can dispose of
        /// it.
        /// </summary>
        System.Windows.Forms.Timer? answer;

        public Service(Action<VirtualCard, string>? submit)
        {
            // A fresh folder per Service, so state and journal never carry over between tests.
            var root = Temp();
            Core = new Coordinator(new StateStore(root), new EventJournal(Path.Combine(root, "journal")));
            Core.Telemetry = new TelemetryStore(root);
            Form = Ui.Shown(new MainForm(Core, new ManualPrinter(Path.Combine(root, "manual"), Core.Telemetry), submit));
            // Binding to port 0 lets the system pick a free loopback port. The listener is stopped
            // at once so the service can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            address = "http://127.0.0.1:" + port + "/";
            api = Program.LocalService(Core, Form, port);
            // Task.Run starts the service without the UI thread's synchronization context, so
            // awaits inside Start don't need this blocked thread to continue.
            Task.Run(api.Start).GetAwaiter().GetResult();
        }

        /// <summary>Sends a request and keeps the window's message loop running until it is answered.</summary>
        public (int Status, JsonElement Body) Send(string path, object? body = null, string? origin = null, string? token = "", string? version = null)
        {
            var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, address + path);
            if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), StateStore.Json), Encoding.UTF8, "application/json");
            // null omits the token header, the default empty string sends the store's current pair
            // token, and any other value is sent as given.
            if (token != null) request.Headers.Add("X-Pair-Token", token == "" ? Core.State.PairToken : token);
            if (origin != null) request.Headers.Add("Origin", origin);
            if (version != null) request.Headers.Add("X-Extension-Version", version);
            // The request runs on the thread pool while this UI thread keeps pumping. This way the
            // window can handle the request and show prompts while it runs.
            var reply = Task.Run(async () =>
            {
                using var response = await http.SendAsync(request);
                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // Clone copies the root element out of the JsonDocument, which is disposed when
                // this lambda returns.
                return ((int)response.StatusCode, json.RootElement.Clone());
            });
            // Pumps every 10 ms and gives up after 30 seconds with a TimeoutException that carries
            // the path.
            for (var until = DateTime.UtcNow.AddSeconds(30); !reply.IsCompleted; Thread.Sleep(10))
            {
                if (DateTime.UtcNow > until) throw new TimeoutException(path);
                Application.DoEvents();
            }
            return reply.GetAwaiter().GetResult();
        }

        /// <summary>The extension reports in, the operator turns automatic printing on, and the extension sends the card.</summary>
        public void PrintAutomatically(VirtualCard card)
        {
            Send("status", version: "0.9.12");
            Ui.Find<CheckBox>(Form, "Автоматически печатать новые товары").Checked = true;
            Send("cards", card);
        }

        /// <summary>Answers the next message box the window shows.</summary>
        public void Answer(DialogResult result)
        {
            answer?.Dispose();
            answer = new System.Windows.Forms.Timer { Interval = 100 };
            // Ticks on the UI thread every 100 ms until a message box form is open, then stops and
            // sets its result, which closes the modal box.
            answer.Tick += (_, _) =>
            {
                if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm") is not { } box) return;
                answer.Stop();
                box.DialogResult = result;
            };
            answer.Start();
        }

        public void Dispose()
        {
            answer?.Dispose();
            // The same thread-pool hop as at start, so the service's async disposal doesn't need
            // the blocked UI thread.
            Task.Run(() => api.DisposeAsync().AsTask()).GetAwaiter().GetResult();
            http.Dispose();
            Form.Dispose();
        }
    }
}
