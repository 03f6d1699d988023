/*
 * Drives the main window the way a user would, through shared helpers that build a core, open the
 * form, press controls by their visible text and answer dialogs in a scripted order. Each test
 * builds its own core and window inside Run, then checks what the screen shows and what reached
 * the print callback or the files under the core's data folder. Drive runs an action that opens
 * dialogs, and each On step handles one of them, optionally only once its condition holds. The
 * texts Drive returns are read in the order the dialogs were handled, so seen[1] is the second
 * dialog's text.
 */
using System.Windows.Forms;
using static AllaZo.Tests.Programs;
using static AllaZo.Tests.Ui;

namespace AllaZo.Tests;

/// <summary>The screen jobs, through MainForm as the program builds it.</summary>
public class WindowTests
{
    /// <summary>
    /// Shared step for the manual cell dialog: it fills the dialog's only text box with cell 32-1
    /// and presses the single-print button. Single throws if the dialog ever holds more than one
    /// text box.
    /// </summary>
    static readonly Step ManualCell = On("Ручная ячейка", d => { All(d).OfType<TextBox>().Single().Text = "32-1"; Click(d, "Напечатать одну"); });

    [Fact]
    public void TheFourViewsSwitch() => Run(() =>
    {
        using var form = Window(Core());
        // The four views live on one form, so a view counts as current when its heading label is
        // visible, not when it exists.
        bool Seen(string heading) => Find<Label>(form, heading).Visible;
        Assert.True(Seen("Последняя ячейка"));
        Click(form, "Настройки");
        Assert.True(Seen("Предпросмотр этикетки"));
        // Opening settings must hide the print view's heading, not just show its own.
        Assert.False(Seen("Последняя ячейка"));
        Click(form, "К печати");
        Click(form, "Журнал");
        Assert.True(Seen("Последние действия"));
        // The details view is the fourth one, and it is reached from the journal rather than from
        // the top buttons.
        Click(form, "Подробнее");
        Assert.True(Seen("Подробности выбранной этикетки"));
        Click(form, "К печати");
        Assert.True(Seen("Последняя ячейка"));
    });

    [Fact]
    public void ManualCellPrintsOneLabelWithoutQr() => Run(() =>
    {
        var sent = new List<VirtualCard>();
        // The callback records each card handed to the printer; its second argument is ignored.
        using var form = Window(Core(), (card, _) => sent.Add(card));
        Drive(() => Menu(form, "Ручная печать ▾", "Напечатать одну ячейку"), ManualCell);
        // The send finishes away from this call, so messages are pumped until the callback has run
        // at least once.
        Pump(() => sent.Count > 0);
        Assert.Equal("32-1", Assert.Single(sent).Cell);
        // A manually printed cell carries no QR code in its label settings.
        Assert.Equal("none", sent[0].LabelSettings.Qr);
    });

    [Fact]
    public void PrintThatNeedsTheLicenceShowsItsReasonAndSendsNothing() => Run(() =>
    {
        var sent = 0; var core = Core();
        // Refusing builds a licence over the same data root that will not allow printing; it is
        // disposed with the test.
        using var license = Refusing(core.DataRoot);
        using var form = Window(core, (_, _) => sent++, license);
        var seen = Drive(() => Menu(form, "Ручная печать ▾", "Напечатать одну ячейку"),
            ManualCell,
            On("", m => Click(m, "OK")));
        // The second handled dialog is the message box, whose text is a fixed prefix followed by
        // the licence's own reason.
        Assert.Equal("Ручная печать не завершена: " + license.Snapshot.Message, seen[1]);
        Assert.Equal(0, sent);
    });

    [Fact]
    public void BarcodeDialogPreviewsTheCodeAndItsPrintNeedsAPermit() => Run(() =>
    {
        using var form = Window(Core());
        var seen = Drive(() => Menu(form, "Ручная печать ▾", "Штрихкод"),
            On("Печать штрихкода", d =>
            {
                var code = Find<TextBox>(d, "Код товара");
                // Text that is not a valid product code must keep the print button disabled.
                code.Text = "штрихкод";
                Assert.False(Find<Button>(d, "Напечатать").Enabled);
                code.Text = "ii0001234567";
                // A valid code makes the dialog draw a barcode preview at once.
                Assert.NotNull(Find<PictureBox>(d, "Предпросмотр штрихкода").Image);
                Click(d, "Напечатать");
            }),
            On("", m => Click(m, "OK")));
        // With the window's default licence, printing the barcode is refused and the message box
        // says so.
        Assert.StartsWith("Передача штрихкода не подтверждена", seen[1]);
    });

    [Fact]
    public void RangeDialogPrintsTheRangeAndSavesItsLedger() => Run(() =>
    {
        var sent = new List<string>(); var core = Core();
        using var form = Window(core, (card, _) => sent.Add(card.Cell));
        Drive(() => Menu(form, "Ручная печать ▾", "Напечатать диапазон ячеек"),
            On("Печать диапазона ячеек", d =>
            {
                var numbers = All(d).OfType<NumericUpDown>().ToArray();
                // The first box is the start cell and the second is the count, so start 7 with
                // count 3 sends cells 7, 8 and 9.
                numbers[0].Value = 7; numbers[1].Value = 3;
                Click(d, "Напечатать диапазон");
            }),
            On("Подтверждение диапазона", m => Click(m, "Yes")),
            On("Печать диапазона ячеек", d => Click(d, "Закрыть"), d => Message(d).Contains("Операция завершена")));
        Assert.Equal(["7", "8", "9"], sent);
        // One ledger entry is saved for the range, marked complete with all 3 cells submitted.
        var saved = Assert.Single(new RangeLedger(core.DataRoot).Load());
        Assert.Equal(("complete", 3), (saved.State, saved.Submitted));
    });

    [Fact]
    public void AttentionDialogListsAHeldJob() => Run(() =>
    {
        var core = Core(); var card = Card("44-2");
        core.Accept(card, false);
        // The accepted job is put on hold with a reason, which is what makes the journal's
        // attention button show a count of 1.
        core.Queue.Set(card, "held", "Принтер недоступен");
        using var form = Window(core);
        Click(form, "Журнал");
        Drive(() => Click(form, "Требуют внимания · 1"), On("Этикетки, требующие внимания", d =>
        {
            var row = Assert.Single(Find<ListView>(d, "Этикетки, требующие внимания").Items.Cast<ListViewItem>());
            // The third column of an attention row holds the cell.
            Assert.Equal("44-2", row.SubItems[2].Text);
            Click(d, "Закрыть");
        }));
    });

    [Fact]
    public void EventsJournalShowsTheEvents() => Run(() =>
    {
        var core = Core();
        core.Accept(Card(), false);
        using var form = Window(core);
        Click(form, "Журнал");
        Click(form, "Журнал событий");
        // The events journal opens without blocking, so it is found among the open forms by its
        // title instead of through Drive.
        var dialog = Application.OpenForms.Cast<Form>().Single(f => f.Text == "ЯчейкаПро · Журнал событий");
        var rows = Find<ListView>(dialog, "Журнал связи и состояния программы").Items;
        // The list shows one row per journal entry.
        Assert.Equal(core.Journal.Snapshot().Length, rows.Count);
        // The Accept call above must have logged the catalogue message for an accepted job.
        Assert.Contains(rows.Cast<ListViewItem>(), r => r.SubItems[2].Text == DiagnosticCatalog.For("job_accepted").Message);
        Click(dialog, "Закрыть");
    });

    [Fact]
    public void SupportZipIsWrittenWhereTheUserSaysAndHasNoBarcodes() => Run(() =>
    {
        var core = Core(); var card = Card(); core.Accept(card, false);
        var zip = Path.Combine(Temp(), "support.zip");
        using var form = Window(core);
        Click(form, "Журнал");
        var seen = Drive(() => Click(form, "ZIP для поддержки"),
            On("Save As", d => { All(d).OfType<ComboBox>().First(c => c.Text.StartsWith("garmevex-diagnostics-")).Text = zip; Click(d, "Save"); }),
            On("", m => Click(m, "OK")));
        Assert.StartsWith("Единый ZIP поддержки сохранён", seen[1]);
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        // The archive holds exactly these three entries, in this order.
        Assert.Equal(["snapshot.json", "journal.json", "errors.json"], archive.Entries.Select(e => e.FullName));
        // The snapshot must not reveal the barcode of the card that was accepted.
        Assert.DoesNotContain(card.Barcode, new StreamReader(archive.Entries[0].Open()).ReadToEnd());
    });

    [Fact]
    public void SetupWizardOpensByItselfOnFirstUseAndKeepsItsStep() => Run(() =>
    {
        var core = Core();
        using var form = Installed(core);
        const string Wizard = "ЯчейкаПро · Подключение рабочего места";
        // The first showing opens the wizard with no click; the first step is left with Next, and
        // the second step is left with save and close.
        Drive(() => Shown(form), On(Wizard, d => Click(d, "Далее"), d => Message(d).Contains("Шаг 1 из 3")),
            On(Wizard, d => Click(d, "Сохранить и закрыть"), d => Message(d).Contains("Шаг 2 из 3")));
        var saved = new SetupProgressStore(core.DataRoot).Load();
        // The wizard was left on "step 2 of 3", which is stored as step 1, started and not
        // completed.
        Assert.Equal((1, true, false), (saved.Step, saved.Started, saved.Completed));
    });

    [Fact]
    public void SubscriptionDialogShowsTheLicenceState() => Run(() =>
    {
        var core = Core();
        using var license = Refusing(core.DataRoot);
        using var form = Window(core, null, license);
        Click(form, "Настройки");
        // The recheck keeps the close button disabled until it finishes, so the last step waits
        // for that before closing.
        var seen = Drive(() => Click(form, "Подписка и оплата"), On("Подписка и оплата", d => Click(d, "Проверить подписку ещё раз")),
            On("Подписка и оплата", d => Click(d, "Закрыть"), d => Find<Button>(d, "Закрыть").Enabled));
        Assert.Contains(license.Snapshot.Message, seen[1]);
        // Rechecking does not change a refusing licence.
        Assert.False(license.CanPrint);
    });

    [Fact]
    public void StartupCheckboxInTestModeLeavesWindowsAlone() => Run(() =>
    {
        using var form = Window(Core());
        Click(form, "Настройки");
        var before = StartupPreferences.ReadSnapshot();
        var startup = Find<CheckBox>(form, "Запускать вместе с Windows");
        // Toggling the box in test mode must leave the Windows start-up snapshot unchanged and
        // show the isolation notice instead.
        startup.Checked = !startup.Checked;
        Assert.Equal(before, StartupPreferences.ReadSnapshot());
        Assert.True(Find<Label>(form, "Изолированная проверка: настройки автозапуска Windows не изменяются.").Visible);
    });

    [Fact]
    public void LabelApplySavesTheLayoutAndTheProbePrintsWithIt() => Run(() =>
    {
        var sent = new List<VirtualCard>();
        using var form = Window(Core(), (card, _) => sent.Add(card));
        Click(form, "Настройки");
        Find<NumericUpDown>(form, "Ширина этикетки, миллиметры").Value = 58;
        // Applying saves the 58 mm width for the current printer, and the probe label printed
        // afterwards must use it.
        Click(form, "Применить параметры");
        Assert.True(Find<Label>(form, "Параметры этикетки сохранены для этого принтера.").Visible);
        Drive(() => Click(form, "Пробная этикетка"), On("Пробная этикетка", m => Click(m, "Yes")));
        Pump(() => sent.Count > 0);
        // The probe label prints cell 26-1.
        Assert.Equal(("26-1", 58), (sent[0].Cell, sent[0].LabelSettings.Width));
    });

    [Fact]
    public void RepeatIntervalGoesToTheCoordinator() => Run(() =>
    {
        var core = Core();
        using var form = Window(core);
        Click(form, "Настройки");
        // Choosing the item updates the core at once.
        Find<ComboBox>(form, "Защита от повторного сканирования").SelectedItem = "10 секунд";
        Assert.Equal(10, core.RepeatWindowSeconds);
        // A fresh coordinator over the same data root reads 10 too, so the value is stored and not
        // only held in memory.
        Assert.Equal(10, new Coordinator(new StateStore(core.DataRoot)).RepeatWindowSeconds);
    });

    [Fact]
    public void PrinterAndPrintMethodAreKeptAfterARestart() => Run(() =>
    {
        using (var form = Installed(Core()))
        {
            var printer = Find<ComboBox>(form, "Выбор принтера этикеток");
            // Clearing the choice first makes selecting the printer a real change even if it was
            // already selected.
            printer.SelectedIndex = -1;
            printer.SelectedItem = Printer;
            // Index 1 of the print method list is direct TSPL printing, as the reopened window
            // shows below.
            Find<ComboBox>(form, "Способ печати").SelectedIndex = 1;
        }
        Assert.Equal(Printer, new PrinterPreferences(Path.Combine(Local, "VallaLix")).Load());
        using var again = Installed(Core());
        Assert.Equal(Printer, Find<ComboBox>(again, "Выбор принтера этикеток").SelectedItem);
        Assert.Equal("Прямая печать TSPL", Find<ComboBox>(again, "Способ печати").SelectedItem);
        // A method saved while the file cannot be read is refused, and another printer's method stays.
        var folder = Path.Combine(Local, "GarmevexLocalVirtual");
        // A method is first saved for another printer, so there is an entry that must survive.
        new TransportPreferences(folder).Save("XP-370B", new("tspl", 300, 2, 0));
        // Opening the file with no sharing blocks the save; the first dialog must report that the
        // method was not saved.
        using (File.Open(Path.Combine(folder, "print-transport.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.StartsWith("Не удалось сохранить способ печати", Drive(() => Find<ComboBox>(again, "Способ печати").SelectedIndex = 0, On("", m => Click(m, "OK")))[0]);
        // The other printer's saved mode is still there after the failed save.
        Assert.Equal("tspl", new TransportPreferences(folder).Load("XP-370B").Mode);
    });

    [Fact]
    public void PrintTimingsShowEachPhaseOnItsOwn() => Run(() =>
    {
        // Every send takes 800 ms, so the phases that include the handler must report at least
        // that long.
        using var form = Window(Core(), (_, _) => Thread.Sleep(800));
        Drive(() => Menu(form, "Ручная печать ▾", "Напечатать одну ячейку"), ManualCell);
        Click(form, "Журнал");
        Label? detail = null;
        // Timings appear in the journal only after the print finishes, so messages are pumped
        // until the label with the saving phase exists.
        Pump(() => (detail = All(form).OfType<Label>().FirstOrDefault(l => l.Text.Contains("Сохранение результата"))) != null);
        // Reads the whole number of milliseconds written after a phase's name and a colon.
        double Ms(string phase) => double.Parse(System.Text.RegularExpressions.Regex.Match(detail!.Text, phase + @": (\d+)").Groups[1].Value);
        Assert.InRange(Ms("Обработчик целиком"), 800, 5000);
        // Saving the result is timed on its own and must not absorb the 800 ms spent in the
        // handler.
        Assert.InRange(Ms("Сохранение результата"), 0, 400);
        Assert.InRange(Ms("До ответа обработчика"), 800, 5000);
    });

    [Fact]
    public void AFailedUpdateCheckKeepsAPauseItDidNotSet() => Run(() =>
    {
        var core = Core();
        // The core is paused for a storage error before the window exists, so the update check did
        // not cause this pause.
        core.Quiesce("storage_error");
        using var form = Window(core);
        Click(form, "Настройки");
        var seen = Drive(() => Click(form, "Проверить обновления"), On("", m => Click(m, "OK")));
        Assert.StartsWith("Обновление не установлено", seen[0]);
        // After the failed check the core still refuses new jobs as busy.
        Assert.Equal("busy", core.Accept(Card()));
    });

    [Fact]
    public void ClosingHidesToTheTrayAndExitQuitsOnceNothingIsPrinting() => Run(() =>
    {
        var sending = false;
        using var release = new ManualResetEventSlim();
        // The send blocks for up to 20 seconds until released. The form is not disposed by using
        // because the test checks its disposal itself.
        var form = Window(Core(), (_, _) => { sending = true; release.Wait(20000); });
        // The tray icon is a private field, so it is read through reflection to reach its exit
        // item.
        var tray = (NotifyIcon)typeof(MainForm).GetField("tray", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(form)!;
        var exit = tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Выйти");
        Drive(() => Menu(form, "Ручная печать ▾", "Напечатать одну ячейку"), ManualCell);
        Pump(() => sending);
        // Exiting while a label is still going to the printer is refused with a message.
        var seen = Drive(exit.PerformClick, On("", m => Click(m, "OK")));
        Assert.Equal("Дождитесь завершения отправки принтеру.", seen[0]);
        release.Set();
        // The manual button is enabled again once the send has finished.
        Pump(() => Find<Button>(form, "Одна ячейка вручную").Enabled);
        form.Close();
        // Closing only hides the window to the tray; exit from the tray then disposes it.
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);
        exit.PerformClick();
        Assert.True(form.IsDisposed);
    });

    [Fact]
    public void ActivationChannelBringsTheHiddenWindowBackAndAnInstallWaitsForAnOpenDialog() => Run(() =>
    {
        // The default channel name needs the Windows user SID, which Mono lacks; the channel takes an explicit one.
        var pipe = "VallaLixTest_" + Guid.NewGuid().ToString("N");
        using var form = new MainForm(Core(), new ManualPrinter(Temp()), (_, _) => { });
        using var activation = new InstanceActivation(pipe);
        // Bind wires the window's installation exit request, completion and cancel into the
        // channel.
        activation.Bind(form, false, form.RequestInstallationExit, form.CompleteInstallationExit, form.CancelInstallationExit);
        Shown(form);
        // Runs a blocking client call on another thread while this thread keeps pumping messages,
        // so the window can answer it.
        T Ask<T>(Func<T> command) { var reply = Task.Run(command); Pump(() => reply.IsCompleted); return reply.Result; }
        // A client that connects and says nothing past its two seconds leaves the channel serving.
        using (var silent = new System.IO.Pipes.NamedPipeClientStream(".", pipe, System.IO.Pipes.PipeDirection.InOut)) { silent.Connect(5000); Thread.Sleep(2500); }
        form.Close();
        Assert.False(form.Visible);
        // Asking the channel to show the existing instance brings the hidden window back.
        Assert.True(Ask(() => InstanceActivation.TryShowExisting(TimeSpan.FromSeconds(5), pipe)));
        Pump(() => form.Visible);
        Click(form, "Журнал");
        Click(form, "Журнал событий");
        // With the events journal open, an installation exit request is answered busy and the
        // window is not disposed.
        Assert.Equal("busy", Ask(() => InstanceActivation.TryRequestInstallExit(TimeSpan.FromSeconds(5), pipe)));
        Assert.False(form.IsDisposed);
    });
}
