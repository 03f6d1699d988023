/*
 * Calls the coordinator, protected-data helpers, label rendering, printer health, update, startup
 * and support-archive code directly, with no window or HTTP in between. Tests that write state use
 * a fresh temporary folder.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Text;
using static AllaZo.Tests.Programs;

namespace AllaZo.Tests;

/// <summary>The rules and error paths that the jobs without a window rest on.</summary>
public class RuleTests
{
    [Fact]
    public void CardsAreAcceptedOnceAndConflictsAndInvalidCardsAreRefused()
    {
        // Accept reports its outcome as a string. The same card id with a changed cell is a
        // conflict, an empty cell is rejected, and after Quiesce a new card is refused as busy.
        var core = new Coordinator(new StateStore(Temp()));
        var card = Card();
        Assert.Equal("accepted", core.Accept(card));
        card.Cell = "1-1";
        Assert.Equal("conflict", core.Accept(card));
        Assert.Equal("rejected", core.Accept(Card(cell: "")));
        core.Quiesce("update");
        Assert.Equal("busy", core.Accept(Card()));
    }

    [Fact]
    public void ALateCardFromAnOlderCellStaysOlderAfterTwentyOtherItems()
    {
        var core = new Coordinator(new StateStore(Temp()));
        var start = DateTimeOffset.UtcNow.AddMinutes(-1); var device = Guid.NewGuid().ToString();
        VirtualCard Seen(int item, string cell, int second)
        {
            var card = Card(cell); card.Device = device; card.ItemHash = item.ToString("x64"); card.ObservedAt = start.AddSeconds(second);
            return card;
        }
        // Item 0 is first seen at second 10 in cell 1-2. Items 1 to 20 follow at seconds 11 to 30
        // in cells 2-1 to 2-20.
        core.Accept(Seen(0, "1-2", 10));
        for (var item = 1; item <= 20; item++) core.Accept(Seen(item, "2-" + item, 10 + item));
        // Item 0 turns up again in cell 1-1, observed at second 5, before its first sighting. It
        // is still accepted, but the newest job is marked older.
        Assert.Equal("accepted", core.Accept(Seen(0, "1-1", 5)));
        Assert.Equal("older", core.Jobs()[0].Decision);
    }

    [Fact]
    public void ProtectedDataFromAnotherKeyOrGarbageIsRefused()
    {
        var sealedBytes = Dpapi.Protect(Encoding.UTF8.GetBytes("secret"));
        // Flipping one bit in the middle of the protected bytes must make Unprotect fail, as must
        // three bytes that were never protected.
        sealedBytes[sealedBytes.Length / 2] ^= 1;
        Assert.Throws<Win32Exception>(() => Dpapi.Unprotect(sealedBytes));
        Assert.Throws<Win32Exception>(() => Dpapi.Unprotect([1, 2, 3]));
    }

    [Fact]
    public void TextLabelIsRenderedAtLabelSizeAndRefusedWhenItDoesNotFit()
    {
        var settings = new LabelSettings { Width = 30, Height = 20, Left = 1, Top = 1, Rotation = 180 };
        using (var label = new TextPrintJob("Куплен 10.09.2026\nв ДНС", settings, copies: 2).Render(300))
        {
            // 30 × 20 mm at 300 dpi is 30 / 25.4 × 300 ≈ 354.3 by 20 / 25.4 × 300 ≈ 236.2 pixels,
            // giving 354 × 236.
            Assert.Equal((354, 236), (label.Width, label.Height));
            Assert.Contains(Tspl.Raster(label), b => b != 0xFF);
        }
        // Thirty lines don't fit a 20 mm label at 203 dpi, and a tab character is refused as well;
        // both throw ArgumentException.
        Assert.Throws<ArgumentException>(() => new TextPrintJob(string.Join("\n", Enumerable.Repeat("ДНС", 30)), settings, 1).Render(203));
        Assert.Throws<ArgumentException>(() => new TextPrintJob("a\tb", settings, 1).Render(203));
    }

    [Fact]
    public void PrinterHealthFlagsErrorsButNotABusyPrinter()
    {
        Assert.False(PrinterHealth.From(0x100, 0, 2).Unavailable);
        Assert.Equal("Принтер недоступен: ошибка принтера", PrinterHealth.From(0x1000, 0, 0).Text);
        Assert.Equal("Принтер недоступен: приостановлен", PrinterHealth.From(0x11, 0, 0).Text);
    }

    [Fact]
    public void TooDenseQrIsDroppedForThePrintedEncoding()
    {
        var card = Card();
        card.Barcode = new string('7', 32);
        card.LabelSettings = new LabelSettings { Width = 30, Height = 20 };
        // The prepared card has its QR turned off and a fallback is reported, while the card
        // passed in keeps its QR on the right.
        var prepared = ManualPrinter.PrepareForPrint(card, 203, out var fallback);
        Assert.NotNull(fallback);
        Assert.Equal("none", prepared.LabelSettings.Qr);
        Assert.Equal("right", card.LabelSettings.Qr);
    }

    [Fact]
    public void UpdateRefusesAStageInsideTheFolderItReplaces()
    {
        var target = Temp();
        File.WriteAllText(Path.Combine(target, "VallaLix.exe"), "");
        File.WriteAllText(Path.Combine(target, "VallaLix.exe.config"), "");
        // The staging folder sits inside the folder being replaced, which Launch must refuse.
        var stage = Path.Combine(target, "updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        // The program passes its own folder as AppContext.BaseDirectory gives it: with a trailing separator.
        var refused = Assert.Throws<InvalidDataException>(() => Updates.Launch(stage, target + Path.DirectorySeparatorChar));
        Assert.Equal("Недопустимая папка установки", refused.Message);
    }

    [Fact]
    public void StartupStatusTellsWhatTheRegistryNeeds()
    {
        const string Installed = "/opt/app/VallaLix.exe";
        // Each snapshot has its first and third fields true and a path check that always passes.
        // Only the saved preference, Run value, approval and running path vary.
        StartupStatus Evaluate(bool? saved, object? run, StartupApproval approval = StartupApproval.Absent, string current = Installed)
            => StartupStatus.Evaluate(new StartupSnapshot(true, saved, true, run, approval), Installed, current, _ => true);
        var entry = "\"" + Installed + "\" --background";
        // Saved on with no Run value needs repair, and saved off with a Run entry needs disabling.
        // An entry disabled under approval is left to Windows settings.
        Assert.Equal(StartupAction.RepairRegistration, Evaluate(true, null).Action);
        Assert.Equal(StartupAction.DisableRegistration, Evaluate(false, entry).Action);
        Assert.Equal(StartupAction.WindowsSettings, Evaluate(true, entry, StartupApproval.Disabled).Action);
        Assert.Equal("enabled", Evaluate(null, entry).Code);
        // A program running from a path other than the installed one cannot change the preference.
        Assert.False(Evaluate(true, entry, current: "/tmp/VallaLix.exe").CanChangePreference);
        Assert.Null(StartupStatus.Evaluate(new StartupSnapshot(false, null, true, null, StartupApproval.Absent), Installed, Installed, _ => true).EffectiveEnabled);
        // A trailing .0 as a fourth part doesn't make the versions differ.
        Assert.True(StartupStatus.SameVersion("0.9.13.0", "0.9.13"));
    }

    [Fact]
    public void SupportArchiveHoldsStateJournalAndSafeErrorsWithoutBarcodes()
    {
        var root = Temp();
        var core = new Coordinator(new StateStore(root), new EventJournal(root));
        var card = Card();
        core.Accept(card);
        // Logs an error whose message holds a local path, so the archive can be checked for
        // keeping the exception type but dropping that text.
        StartupLog.Write("startup", new IOException("C:\\private\\path"), Path.Combine(root, "logs"));
        using var output = new MemoryStream();
        SupportArchive.Write(output, new { recent = core.Jobs().Select(r => new { r.Card.Id, r.Card.Cell }) }, core.Journal, Path.Combine(root, "logs"));
        using var zip = new ZipArchive(new MemoryStream(output.ToArray()));
        var text = string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        // Exactly three entries, in this order.
        Assert.Equal(["snapshot.json", "journal.json", "errors.json"], zip.Entries.Select(e => e.FullName));
        Assert.Contains("job_accepted", text);
        Assert.Contains("System.IO.IOException", text);
        Assert.DoesNotContain(card.Barcode, text);
        Assert.DoesNotContain("private", text);
    }
}
