using System.Diagnostics;
using System.Text;
using System.Text.Json;
using static AllaZo.Tests.Programs;

namespace AllaZo.Tests;

/// <summary>The jobs that run without the main window: setup, print worker, printing, state, update self-test.</summary>
public class StartTests
{
    [Fact]
    public void SetupExtractsItsVerifiedPayloadOnlyIntoANewFolder()
    {
        // A folder that does not exist yet. The first extraction into it exits with 0; the second,
        // into the now existing folder, exits with 2.
        var target = Path.Combine(Temp(), "new");
        Assert.Equal(0, Run(Setup, "--verify-package-only", target));
        Assert.StartsWith("0.9.13: embedded SHA256 verified", File.ReadAllText(Path.Combine(target, "setup-verification.txt")));
        var manifest = JsonSerializer.Deserialize<Installer.InstallFile[]>(File.ReadAllText(Path.Combine(target, "installation-files.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        Assert.Contains(manifest, f => f.Path == "VallaLix.exe");
        Assert.Equal(2, Run(Setup, "--verify-package-only", target));
    }

    [Fact]
    public void ReinstallLeavesNeitherThePreviousNorAFailedStagingFolder()
    {
        var source = Path.Combine(Temp(), "package");
        Assert.Equal(0, Run(Setup, "--verify-package-only", source));
        var programs = Path.Combine(Ui.Local, "Programs");
        try
        {
            // The desktop shortcut needs COM, which Mono lacks: the files and the marker are in place before it.
            for (var i = 0; i < 2; i++) try { Installer.InstallFrom(source); } catch (NotImplementedException) { }
            // After two installs the Programs folder holds only the target folder: no earlier copy
            // and no staging folder.
            Assert.Equal([Installer.Target], Directory.GetDirectories(programs));
            // An install whose step throws partway leaves no staging folder behind and keeps the
            // installed program in place.
            Assert.Throws<TimeoutException>(() => Installer.InstallPayloadCore(source, Installer.Target, () => throw new TimeoutException()));
            Assert.Equal([Installer.Target], Directory.GetDirectories(programs));
            Assert.True(File.Exists(Path.Combine(Installer.Target, "VallaLix.exe")));
        }
        finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarmevexProLocalPrint", false); }
    }

    [Fact]
    public void SmokeRunThatThrowsExitsWithOneEvenBesideAnEarlierResult()
    {
        var root = Temp();
        // An earlier result.json sits beside a file named data where a folder is expected. The run
        // throws and must still exit with 1.
        File.WriteAllText(Path.Combine(root, "result.json"), "{}");
        File.WriteAllText(Path.Combine(root, "data"), "not a folder");
        Assert.Equal(1, Run(VallaLix, "--smoke", root));
    }

    [Fact]
    public async Task PrintWithoutLicencePermitIsRefusedBeforeAnythingReachesThePrinter()
    {
        var before = PrinterJobs();
        var transport = new PrintTransport("tspl", 203, 2.0, 0);
        // Without a licence permit, the in-process send throws.
        await Assert.ThrowsAsync<LicenseException>(() => PrintWorker.SendAsync(Card(), Printer, transport));
        // The worker child checks the permit again on its own.
        var session = Guid.NewGuid().ToString("N");
        // The child gets the session id and this process's id joined into one argument. It reads
        // one encoded request line from stdin and answers with one line on stdout.
        using var child = Start(VallaLix, "--print-worker", session + ":" + Process.GetCurrentProcess().Id);
        child.StandardInput.WriteLine(PrintWorker.Encode(new WorkerPrintRequest { Session = session, Id = Guid.NewGuid().ToString(), Card = Card(), Printer = Printer, Transport = transport }));
        child.StandardInput.Flush();
        var reply = PrintWorker.Decode<WorkerPrintResult>(child.StandardOutput.ReadLine()!);
        Assert.Equal(session, reply.Session);
        Assert.False(reply.Ok);
        Assert.True(child.WaitForExit(20000));
        Assert.Equal(2, child.ExitCode);
        Thread.Sleep(1000);
        Assert.Equal(before, PrinterJobs());
    }

    [Fact]
    public void RawTsplLabelLandsAtThePrinter()
    {
        var before = PrinterJobs();
        var card = Card();
        var tspl = Tspl.Encode(card, new PrintTransport("tspl", 203, 2.0, 0));
        RawPrinting.Send(new NativeRawJob(), Printer, "ЯчейкаПро — " + card.Cell, tspl);
        var job = NextJob(before);
        Assert.Equal(tspl, job);
        Assert.StartsWith("SIZE 40 mm,30 mm\r\n", Encoding.ASCII.GetString(job));
    }

    [Fact]
    public void DriverPrintLandsAPageOfTheLabelSize()
    {
        var before = PrinterJobs();
        var card = Card();
        card.LabelSettings = new LabelSettings { Width = 40, Height = 30 };
        double? render = null;
        ManualPrinter.SubmitMeasured(card, Printer, (r, d) => render = r);
        var job = Encoding.ASCII.GetString(NextJob(before));
        Assert.NotNull(render);
        // 40 × 30 mm is 113 × 85 PostScript points.
        Assert.Matches(@"%%BoundingBox: 0 0 11[34] 8[45]|PageSize \[11[34](\.\d+)? 8[45](\.\d+)?\]", job);
    }

    [Fact]
    public void StateIsSavedWithoutPlaintextAndReloads()
    {
        var root = Temp();
        var store = new StateStore(root);
        var token = store.State.PairToken;
        var card = Card();
        Assert.Equal("accepted", new Coordinator(store).Accept(card, false));
        var bytes = File.ReadAllBytes(Path.Combine(root, "virtual.dpapi"));
        // The saved file must hold neither the pair token nor the barcode as UTF-8 text.
        Assert.DoesNotContain(token, Encoding.UTF8.GetString(bytes));
        Assert.DoesNotContain(card.Barcode, Encoding.UTF8.GetString(bytes));
        // A new store on the same folder reloads the same token, and the card saved earlier is
        // recognised as a duplicate.
        var again = new StateStore(root);
        Assert.Equal(token, again.State.PairToken);
        Assert.Equal("duplicate", new Coordinator(again).Accept(card, false));
    }

    [Fact]
    public void UpdateSelfTestWritesItsResult()
    {
        var root = Temp();
        var code = Run(VallaLix, "--update-smoke", root);
        using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "result.json")));
        Assert.True(result.RootElement.GetProperty("ok").GetBoolean());
        // The exit code is the number of checks that passed.
        Assert.Equal(result.RootElement.GetProperty("checks").GetInt32(), code);
    }
}
