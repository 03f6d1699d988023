using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace AllaZo;

internal static class Smoke {
    public static void Run(string root) {
        int checks = 0;
        // The message carries the count of passed checks, i.e. the zero-based index of the failing
        // one. Reordering checks renumbers the failures.
        void Check(bool ok) { if (!ok) throw new Exception("Check " + checks); checks++; }
        Directory.CreateDirectory(root);
        BarcodeChecks(root, Check);
        using (AppearanceCombo printers = new()) {
            List<string?> selected = [];
            printers.SelectedIndexChanged += (_, _) => selected.Add(printers.SelectedItem as string);
            printers.ReplaceItems(["Printer A"], 0);
            printers.ReplaceItems(["Xprinter XP-370B", "Printer A"], 1);
            // The second call keeps the same selected item at a new index, so no event fires.
            // Events follow the selected value, not the index.
            Check(selected.SequenceEqual(["Printer A"]));
            printers.ReplaceItems(["Xprinter XP-370B"], -1);
            // Index -1 clears the selection and reports null.
            Check(selected.SequenceEqual(["Printer A", null]));
            printers.ReplaceItems(["Xprinter XP-370B", "Printer A"], 1);
            Check(selected.SequenceEqual(["Printer A", null, "Printer A"]));
            Check(PrinterPolicy.Select(["Xprinter XP-370B"], "Printer A") == -1);
        }

        // Ranges are inclusive: 100..150 is 51 cells, and 1..1000 is the largest allowed count.
        Check(MainForm.RangeCount(100, 150) == 51);
        Check(MainForm.RangeCount(999_999, 999_999) == 1);
        Check(MainForm.RangeCount(1, 1000) == 1000);
        RangeLedger ranges = new(root);
        RangeOperation range = ranges.Create(100, MainForm.RangeCount(100, 150), "Xprinter XP-370B", new LabelSettings(), null);
        range.Items[0].State = "submitted";
        ranges.Save(range);
        RangeOperation persistedRange = ranges.Load().Single(x => x.Id == range.Id);
        Check(persistedRange.Submitted == 1 && persistedRange.Items.Count == 51);
        // Cells are numbered consecutively from the start, stored as strings.
        Check(persistedRange.Items.Select(x => int.Parse(x.Card.Cell)).SequenceEqual(Enumerable.Range(100, 51)));

        VirtualCard Card() {
            return new VirtualCard {
                Id = Guid.NewGuid().ToString(), Device = Guid.NewGuid().ToString(), ItemHash = new string('a', 64), Cell = "325-11",
                Barcode = "ii16990684387", PreparedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ObservedAt = DateTimeOffset.UtcNow,
                CodeKind = "product_barcode",
                BarcodeSource = "request_and_response",
            };
        }
        // Each pair is passed as start and end. Reversed, 1001 cells, an end past 999_999 and a
        // start of 0 must all throw ArgumentException.
        foreach ((int width, int height) in new[] { (150, 100), (1, 1001), (999_999, 1_000_000), (0, 1) }) {
            bool rejected = false;
            try { MainForm.RangeCount(width, height); } catch (ArgumentException) { rejected = true; }
            Check(rejected);
        }
        foreach (int dpi in new[] { 203, 300 })
        foreach ((int labelWidth, int labelHeight) in new[] { (30, 20), (40, 30) }) {
            var measured = new LabelSettings { Width = labelWidth, Height = labelHeight, Left = 1, Top = 1, Rotation = 180 };
            var measuredText = new TextPrintJob("Куплен 10.09.2026\nв ДНС", measured, copies: 2);
            using Bitmap fitted = measuredText.Render(dpi);
            // Pixels are mm / 25.4 * dpi, rounded. For example, 30 mm at 203 dpi is 239.76, so
            // 240. Rotation 180 does not swap width and height.
            Check(fitted.Width == (int)Math.Round(labelWidth / 25.4 * dpi));
            Check(fitted.Height == (int)Math.Round(labelHeight / 25.4 * dpi));
            // At least one byte must differ from 0xFF, so the text reached the raster.
            Check(Tspl.Raster(fitted).Any(b => b != byte.MaxValue));
        }
        bool fitted400Rejected = false;
        try {
            string caption = string.Join('\n', Enumerable.Repeat("ДНС", 30));
            // Thirty lines cannot fit a 30x20 mm label. Rendering must throw rather than shrink
            // the text.
            using (new TextPrintJob(caption, new() { Width = 30, Height = 20 }, 1).Render(203)) { }
        } catch (ArgumentException) { fitted400Rejected = true; }
        Check(fitted400Rejected);
        var store = new StateStore(Path.Combine(root, "data"));
        var coordinator = new Coordinator(store);
        VirtualCard card = Card();
        Check(coordinator.Accept(card, false) == "accepted");
        Check(coordinator.Accept(card, false) == "duplicate");
        Check(coordinator.Jobs().Length == 1);
        // The same id with a different cell is a conflict, not a duplicate.
        card.Cell = "1-1"; Check(coordinator.Accept(card, false) == "conflict");
        // Restores the cell, because later checks reuse this card as first accepted.
        card.Cell = "325-11";
        VirtualCard invalid = Card(); invalid.LabelSettings.Width = 0;
        Check(coordinator.Accept(invalid, false) == "rejected");
        VirtualCard custom = Card();
        custom.Cell = "912";
        custom.LabelSettings = new LabelSettings { Width = 30, Height = 20, Rotation = 180, Qr = "none" };
        Check(coordinator.Accept(custom, false) == "accepted");
        Coordinator restarted = new(new StateStore(Path.Combine(root, "data")));
        // Jobs are persisted, so a fresh coordinator on the same folder sees both.
        Check(restarted.Jobs().Length == 2);
        Check(restarted.Accept(card, false) == "duplicate");
        string encrypted = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(root, "data/virtual.dpapi")));
        // The barcode must not appear in plain text in the stored file.
        Check(!encrypted.Contains(card.Barcode));
        foreach (Receipt receipt in restarted.Jobs()) {
            using Bitmap preview = Labels.Preview(receipt.Card, 203);
            preview.Save(Path.Combine(root, receipt.Card.Cell + ".png"));
            Check(preview.Width > 0);
        }
        VirtualCard withBarcode = Card();
        withBarcode.Barcode = "61305972-0133-1";
        Check(BarcodePolicy.HasProductBarcode(withBarcode));
        // A product barcode switches the effective QR placement to "right"; other codes get
        // "none".
        Check(BarcodePolicy.EffectiveSettings(withBarcode).Qr == "right");
        withBarcode.BarcodeSource = "request_only";
        // Only a barcode seen in both request and response counts as a product barcode.
        Check(!BarcodePolicy.HasProductBarcode(withBarcode));
        withBarcode.BarcodeSource = "response_only";
        Check(!BarcodePolicy.HasProductBarcode(withBarcode));
        withBarcode.BarcodeSource = "request_and_response";
        withBarcode.Barcode = "00Ab-%101%-Z";
        Check(BarcodePolicy.HasProductBarcode(withBarcode));
        withBarcode.Barcode = "a b";
        // The character set is broad (letters, '-', '%'), but a space disqualifies the barcode.
        Check(!BarcodePolicy.HasProductBarcode(withBarcode));
        VirtualCard other = Card();
        other.Barcode = "93674597-0020-1";
        other.CodeKind = "other_code";
        Check(!BarcodePolicy.HasProductBarcode(other));
        Check(BarcodePolicy.EffectiveSettings(other).Qr == "none");
        Check(BarcodePolicy.HasProductBarcode(card));
        VirtualCard missingId = Card();
        missingId.BarcodeSource = null;
        Check(!BarcodePolicy.HasProductBarcode(missingId));

        // Matching ignores case and accepts network paths and a copy suffix.
        foreach (string official in new[] { "Xprinter XP-370B","Xprinter XP-365B","Xprinter XP-420B","Xprinter XP-235B", "XP-365B","XP-DT425B","XP-TT426B","XP-4T", "XP-420B (копия 1)","xprinter XP-80C",
            @"\\server\XP-365B", @"\\server\Xprinter XP-420B" })  Check(PrinterPolicy.IsXprinter(official));
        // Look-alike prefixes and suffixes, an empty name and a trailing newline are all rejected.
        foreach (string candidate in new[] { "Microsoft Print to PDF", "EPSON XP-420", "Brother DCP-7055", "AnyDesk Printer", "Xprinter PDF", "NotXprinter XP-370B", "XP-370B-fake", "", "XP-370B\n" })  Check(!PrinterPolicy.IsXprinter(candidate));
        string[] filtered = PrinterPolicy.Filter(new[] { "XP-420B", "XP-365B", "Microsoft Print to PDF", "xp-420b" });
        // Names equal apart from case collapse to one, and the PDF printer is dropped.
        Check(filtered.Length == 2);
        // With several printers and no saved choice, nothing is preselected. A single printer is
        // chosen even without a saved choice.
        Check(PrinterPolicy.Select(filtered, null) == -1);
        Check(PrinterPolicy.Select(filtered, "xp-420b") >= 0);
        Check(PrinterPolicy.Select(filtered, "XP-370B") == -1);
        Check(PrinterPolicy.Select(new[] { "XP-365B" }, null) == 0);
        foreach (string supported in new[] {
                "TSC TE200", "Zebra ZD220", "Godex G500", "Brother QL-800",
                "EPSON TM-C3500", @"\\server\TSC TE200" }) {
            Check(PrinterPolicy.IsSupportedPrinter(supported));
            Check(PrinterPolicy.Filter(new[] { supported }).Length == 1);
            var otherPrefs = new PrinterPreferences(Path.Combine(root, "other-printer"));
            otherPrefs.Save(supported);
            Check(new PrinterPreferences(Path.Combine(root, "other-printer")).Load() == supported);
            var otherTransport = new TransportPreferences(Path.Combine(root, "other-transport"));
            // Printers of other brands default to the "windows" transport.
            Check(otherTransport.Load(supported).Mode == "windows");
            otherTransport.Save(supported,
                new PrintTransport("windows", 203, 2, 0));
            Check(new TransportPreferences(Path.Combine(root, "other-transport"))
                .Load(supported).Mode == "windows");
            var otherLabel = new LabelPreferences(Path.Combine(root, "other-label"));
            otherLabel.Save(supported, new LabelSettings());
            Check(new LabelPreferences(Path.Combine(root, "other-label")).Load(supported) !=
                null);
            VirtualCard otherCard = Card();
            Check(new ManualPrinter(Path.Combine(root, Guid.NewGuid().ToString()))
                .Begin(otherCard, supported, 203, null));
        }
        foreach (string unsupported in new[] {
                "Microsoft Print to PDF", "AnyDesk Printer", "Fax",
                "XPS Document Writer", "", "bad\nname" })
            Check(!PrinterPolicy.IsSupportedPrinter(unsupported));
        var preferences = new PrinterPreferences(Path.Combine(root, "printer-prefs"));
        preferences.Save("Xprinter XP-365B");
        Check(new PrinterPreferences(Path.Combine(root, "printer-prefs")).Load() == "Xprinter XP-365B");
        var repeated = new ManualPrinter(Path.Combine(root, "family-test"));
        foreach (string model in new[] { "Xprinter XP-365B", "XP-420B" }) {
            VirtualCard familyCard = Card();
            Check(repeated.Begin(familyCard, model, 203, null));
            repeated.Complete(familyCard, true);
            Check(repeated.Status(familyCard) == "Submitted");
        }
        bool pdfRejected = false;
        // An unsupported printer throws rather than returning false.
        try { repeated.Begin(Card(), "Microsoft Print to PDF", 203, null); } catch (InvalidOperationException) { pdfRejected = true; }
        Check(pdfRejected);
        var manual = new ManualPrinter(Path.Combine(root, "manual-state"));
        Check(manual.Begin(card, "Xprinter XP-370B", 203, null));
        // A second Begin for a card already started returns false instead of printing twice.
        Check(!manual.Begin(card, "Xprinter XP-370B", 203, null));
        var restartedManual = new ManualPrinter(Path.Combine(root, "manual-state"));
        // A Begin with no Complete is reported as Uncertain after a restart, and it still blocks a
        // new Begin for that card.
        Check(restartedManual.Status(card) == "Uncertain");
        Check(!restartedManual.Begin(card, "Xprinter XP-370B", 203, null));

        using (Bitmap noQrPreview = Labels.Preview(other, 203)) noQrPreview.Save(Path.Combine(root, "other-code-no-qr.png"));

        // A JSON round trip with the store's options gives an independent copy.
        VirtualCard mutation = JsonSerializer.Deserialize<VirtualCard>(JsonSerializer.Serialize(card, StateStore.Json), StateStore.Json)!;
        mutation.Id = Guid.NewGuid().ToString();
        mutation.ObservedAt = card.ObservedAt.AddSeconds(1);
        Check(restarted.Accept(mutation, false) == "accepted");
        Check(restarted.Jobs()[0].Decision == "repeat");
        VirtualCard changed = JsonSerializer.Deserialize<VirtualCard>(JsonSerializer.Serialize(mutation, StateStore.Json), StateStore.Json)!;
        changed.Id = Guid.NewGuid().ToString(); changed.Cell = "1-2"; changed.ObservedAt = card.ObservedAt.AddSeconds(2);
        Check(restarted.Accept(changed, false) == "accepted");
        // A changed cell makes the update "ready" even though the rest of the content matches the
        // previous job.
        Check(restarted.Jobs()[0].Decision == "ready");
        VirtualCard exactRepeat = JsonSerializer.Deserialize<VirtualCard>(JsonSerializer.Serialize(mutation, StateStore.Json), StateStore.Json)!;
        exactRepeat.Id = Guid.NewGuid().ToString(); exactRepeat.ObservedAt = card.ObservedAt.AddSeconds(3);
        Check(restarted.Accept(exactRepeat, false) == "accepted");
        // Content matching an earlier update is still "ready", because it is compared with the
        // latest update, which had cell "1-2".
        Check(restarted.Jobs()[0].Decision == "ready");
        mutation.Id = Guid.NewGuid().ToString();
        Check(restarted.Accept(mutation, false) == "accepted");
        // Its ObservedAt (+1 s) is earlier than the last accepted update (+3 s), so the decision
        // is "older", not "repeat".
        Check(restarted.Jobs()[0].Decision == "older");
        Coordinator restartedDecision = new(new StateStore(Path.Combine(root, "data")));
        mutation.Id = Guid.NewGuid().ToString(); mutation.ObservedAt = card.ObservedAt.AddSeconds(4);
        Check(restartedDecision.Accept(mutation, false) == "accepted");
        // The latest update survives a restart, so identical content at +4 s is again "repeat".
        Check(restartedDecision.Jobs()[0].Decision == "repeat");
        Coordinator bounded = new(new StateStore(Path.Combine(root, "bounded")));
        VirtualCard active = Card();
        for (int i = 0; i < 21; i++) {
            VirtualCard update = Card();
            // "x64" gives a 64-character hex hash, e.g. 1 becomes 63 zeros followed by "1".
            update.Device = active.Device; update.ItemHash = i.ToString("x64");
            update.ObservedAt = active.ObservedAt.AddSeconds(i);
            Check(bounded.Accept(update, false) == "accepted");
        }
        // 21 distinct hashes for one device leave only 20 entries in Latest.
        Check(bounded.State.Latest.Count == 20);
        VirtualCard activeUpdate = Card();
        activeUpdate.Device = active.Device;
        activeUpdate.ItemHash = 0.ToString("x64");
        activeUpdate.ObservedAt = active.ObservedAt.AddSeconds(30);
        Check(bounded.Accept(activeUpdate, false) == "accepted");
        // Hash 0 was the first of the 21 entries, and the test expects "ready" for it rather than
        // "repeat".
        Check(bounded.Jobs()[0].Decision == "ready");

        using (MainForm window = new(restarted, new ManualPrinter(Path.Combine(root, "print-test")), (_, _) => { })) {
            // Shown invisibly so that layout and handles exist. The printer list is then replaced,
            // so the test does not depend on installed printers.
            window.ShowInTaskbar = false; window.Opacity = 0; window.Show(); Application.DoEvents();
            var printerField = typeof(MainForm).GetField("printer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            ComboBox printer = (ComboBox)printerField.GetValue(window)!;
            printer.Items.Clear(); printer.Items.Add("Xprinter XP-370B"); printer.SelectedIndex = 0;
            // The heading and banner must be tall enough for their fonts.
            var headingField = typeof(MainForm).GetField("workflowHeading", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            var bannerField = typeof(MainForm).GetField("workflowBanner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            Label heading = (Label)headingField.GetValue(window)!;
            Label banner = (Label)bannerField.GetValue(window)!;
            foreach (var (flags, title, file) in new[] {
                    (0u, "Принтер готов", "window-printer-ready.png"),
                    (16u, "Принтер недоступен", "window-printer-warning.png")}) {
                typeof(MainForm).GetField("checkedPrinter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(window, printer.SelectedItem);
                // Nonzero flags must produce the warning title and the banner text checked below.
                typeof(MainForm).GetField("printerHealth", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(window, PrinterHealth.From(flags, 0));
                typeof(MainForm).GetMethod("RefreshHeaderAppearance", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(window, null);
                Application.DoEvents();
                Check(heading.Text == title && heading.Font.SizeInPoints >= 17);
                Check(heading.Height >= heading.Font.Height && banner.Height >= banner.Font.Height);
                if (flags != 0) Check(banner.Text.Contains("нет бумаги", StringComparison.Ordinal));
                using Bitmap screenshot = new(window.Width, window.Height);
                window.DrawToBitmap(screenshot, new(0, 0, screenshot.Width, screenshot.Height));
                screenshot.Save(Path.Combine(root, file));
            }
            window.Close();
        }

        // The hotkey path must submit the same ready card without the Print button.
        void Wait(Task task) {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!task.IsCompleted && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(5); }
            task.GetAwaiter().GetResult();
        }
        VirtualCard hotkeyCard = Card();
        int hotkeySubmissions = 0;
        using (MainForm window = new(restarted, new ManualPrinter(Path.Combine(root, "hotkey-test")),
            (_, _) => Interlocked.Increment(ref hotkeySubmissions))) {
            window.ShowInTaskbar = false; window.Opacity = 0; window.Show(); Application.DoEvents();
            ComboBox printer = (ComboBox)typeof(MainForm).GetField("printer",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;
            printer.Items.Clear(); printer.Items.Add("Xprinter XP-370B"); printer.SelectedIndex = 0;
            // Calls the hotkey path directly; each submission increments the counter.
            Wait((Task)typeof(MainForm).GetMethod("SendOne", System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic)!.Invoke(window, [hotkeyCard, "Xprinter XP-370B", null])!);
            Check(hotkeySubmissions == 1);
            string requestId = Guid.NewGuid().ToString();
            Task<string> reprint = window.ReprintFromBrowser(requestId, hotkeyCard.Device);
            Wait(reprint);
            Check(reprint.Result == "submitted");
            Check(hotkeySubmissions == 2);
            // The same request id must not submit again: the result is still "submitted", but the
            // counter stays at 2.
            reprint = window.ReprintFromBrowser(requestId, hotkeyCard.Device);
            Wait(reprint);
            Check(reprint.Result == "submitted");
            Check(hotkeySubmissions == 2);
            reprint = window.ReprintFromBrowser(Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
            Wait(reprint);
            // A device with no printed label gets "no_previous_label" and nothing is submitted.
            Check(reprint.Result == "no_previous_label");
            Check(hotkeySubmissions == 2);
            window.Close();
        }
        string stageRoot = Path.Combine(root, "stage-test");
        var storeStageJournal = new TelemetryStore(stageRoot);
        storeStageJournal.Render(card);
        LocalStage[] stages = storeStageJournal.Poll(card.Device, Array.Empty<string>());
        Check(stages.Length == 1);
        Check(stages[0].Result == "rendered" && stages[0].RenderMs is >= 0);
        string stageId = stages[0].Id;
        var fresh = new TelemetryStore(stageRoot);
        Check(fresh.Poll(card.Device, Array.Empty<string>())[0].Id == stageId);
        // An acknowledgement sent with a different device id does not remove the stage.
        Check(storeStageJournal.Poll(Guid.NewGuid().ToString(), new[] { stageId }).Length == 0);
        Check(storeStageJournal.Poll(card.Device, Array.Empty<string>()).Length == 1);
        Check(storeStageJournal.Poll(card.Device, new[] { stageId }).Length == 0);
        // Recording an acknowledged stage again returns true, but it does not bring the stage back
        // into Poll.
        Check(storeStageJournal.Record(stages[0]));
        Check(storeStageJournal.Poll(card.Device, Array.Empty<string>()).Length == 0);
        var measuredPrinter = new ManualPrinter(Path.Combine(root, "measured-test"), storeStageJournal);
        Check(measuredPrinter.Begin(card, "Xprinter XP-370B", 203, null));
        measuredPrinter.Complete(card, true, 1.25, 15.5, 18);
        LocalStage measuredSubmit = storeStageJournal.Poll(card.Device, Array.Empty<string>()).Single();
        Check(measuredSubmit.Result == "submitted" && measuredSubmit.RenderMs == 1.25 &&
            measuredSubmit.DriverMs == 15.5);
        Check(measuredSubmit.SourceLabelId == card.Id);
        storeStageJournal.Poll(card.Device, new[] { measuredSubmit.Id });
        var resumedPrinter = new ManualPrinter(Path.Combine(root, "measured-test"), storeStageJournal);
        // Opening a printer on a finished job's state adds no new stage.
        Check(storeStageJournal.Poll(card.Device, Array.Empty<string>()).Length == 0);
        VirtualCard recovery = Card();
        string recoveryRoot = Path.Combine(root, "stage-recovery");
        var recoveryPrinter = new ManualPrinter(recoveryRoot, storeStageJournal);
        Check(recoveryPrinter.Begin(recovery, "Xprinter XP-370B", 203, null));
        // Reopening after a Begin with no Complete records an "uncertain" stage that has no driver
        // time.
        _ = new ManualPrinter(recoveryRoot, storeStageJournal);
        LocalStage recoveryStage = storeStageJournal.Poll(recovery.Device, Array.Empty<string>()).Single();
        Check(recoveryStage.Result == "uncertain");
        Check(recoveryStage.DriverMs == null);
        // Reached only if every check passed, because Check throws on the first failure.
        File.WriteAllText(Path.Combine(root, "result.json"), JsonSerializer.Serialize(new { ok = true, checks, virtualPrinterOnly = false }));
    }

    private static void BarcodeChecks(string root, Action<bool> check) {
        foreach ((string barcode, int width, int height, int dpi, int rotation) in new[] {
                ("ii0001234567", 40, 30, 203, 0),
                ("00123456789", 40, 30, 203, 0),
                ("ii00123456789", 40, 30, 203, 0),
                ("00123456789", 30, 20, 300, 180),
                ("ii00123456789", 30, 20, 300, 0),
                ("00012345", 30, 20, 203, 0),
                ("00Ab-1234", 40, 30, 300, 180),
                (" 0012a ", 40, 30, 203, 0) }) {
            var settings = new LabelSettings { Width = width, Height = height, Rotation = rotation };
            var job = new BarcodePrintJob(barcode, settings, copies: 3);
            using Bitmap image = job.Render(dpi);
            // RGB24 uses 3 bytes per pixel, row after row, e.g. 320x240 needs 230,400 bytes.
            var rgb = new byte[image.Width * image.Height * 3];
            for (int y = 0; y < image.Height; y++) for (int x = 0; x < image.Width; x++) {
                Color pixel = image.GetPixel(x, y);
                int offset = 3 * (y * image.Width + x);
                (rgb[offset], rgb[offset + 1], rgb[offset + 2]) = (pixel.R, pixel.G, pixel.B);
            }
            var reader = new ZXing.BarcodeReaderGeneric();
            ZXing.Result? decoded = reader.Decode(rgb, image.Width, image.Height, ZXing.RGBLuminanceSource.BitmapFormat.RGB24);
            // The decoded text must match exactly, including the leading and trailing spaces of "
            // 0012a ".
            check(decoded != null && decoded.BarcodeFormat == ZXing.BarcodeFormat.CODE_128 && decoded.Text == barcode);
            byte[] tspl = Tspl.EncodeBitmap(image, settings, new("tspl", dpi, 2.0, 0), job.Copies);
            // The copy count must reach the final PRINT command.
            check(Encoding.ASCII.GetString(tspl[^13..]).EndsWith("PRINT 1,3\r\n", StringComparison.Ordinal));
        }
        check(!new BarcodePrintJob("штрихкод", new(), 1).Valid());
        check(BarcodePrintJob.IsOzonCode("00123456789") && BarcodePrintJob.IsOzonCode("ii00123456789"));
        // Exactly 11 digits, with or without the "ii" prefix; 10 or 12 digits fail.
        check(!BarcodePrintJob.IsOzonCode("0012345678") && !BarcodePrintJob.IsOzonCode("001234567890"));
        check(!new BarcodePrintJob("A00", new(), 0).Valid());
        bool tooLong = false;
        // Seventy characters are too wide for a 30 mm label at 203 dpi.
        try { using var unused = new BarcodePrintJob(new string('A', 70), new() { Width = 30, Height = 20 }, 1).Render(203); } catch (ArgumentException) { tooLong = true; }
        check(tooLong);
        bool licenseRequired = false;
        try {
            // GetResult unwraps the task, so the catch sees LicenseException rather than
            // AggregateException.
            PrintWorker.SendBarcodeAsync(new BarcodePrintJob("0009", new(), 1),
                "XP-365B", new("windows", 203, 2)).GetAwaiter().GetResult();
        } catch (LicenseException) { licenseRequired = true; }
        check(licenseRequired);
    }
}
