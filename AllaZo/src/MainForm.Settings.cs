/*
 * Builds the main window's settings page and holds the form's logic for simulator test-print
 * sessions, diagnostic status and per-printer transport settings. BuildSettingsAppearance lays out
 * cards in two columns and hands resize and toggle events to a SettingsLayout object that keeps
 * references to the built controls. RequestSimulatorSession and PrintFromSimulator first check the
 * window handle, then move their work onto the UI thread with BeginInvoke and report back through
 * a task completion source. The active session lives in simulatorSession. MarkLabelChanged and
 * StopSimulatorSession clear it, and SimulatorSessionState reveals it only to a caller that names
 * its id.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AllaZo;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Shared palette. The internal colors are also reachable from other classes in the assembly,
    /// while Muted and Amber stay private to MainForm.
    /// </summary>
    internal static readonly Color Ink = Color.FromArgb(27, 35, 43);
    static readonly Color Muted = Color.FromArgb(103, 115, 126);
    internal static readonly Color Teal = Color.FromArgb(15, 114, 111);
    internal static readonly Color Line = Color.FromArgb(222, 229, 227);
    internal static readonly Color Canvas = Color.FromArgb(246, 248, 250);
    static readonly Color Amber = Color.FromArgb(164, 101, 17);

    /// <summary>
    /// Builds the settings page inside settingsView. The page is a two-column table with a 54/46
    /// percent split, a fixed 46-pixel heading row spanning both columns, and a top-down flow panel
    /// in each column. Each card is created by EntityPanel with a fixed height and filled through
    /// EntityAdd with per-row heights. All sizing after construction is left to the handlers on the
    /// SettingsLayout object.
    /// </summary>
    void BuildSettingsAppearance(Button pairing, CheckBox startup)
    {
        Control Field(string text, Control control)
        {
            var panel = new Panel { Height = 66, Margin = new Padding(0, 0, 0, 4) };
            var label = new Label { Text = text, ForeColor = Muted, Dock = DockStyle.Top, Height = 24, Font = new("Segoe UI", 9F) };
            control.Dock = DockStyle.Bottom; control.Margin = new(0); control.Height = 38;
            panel.Controls.Add(control); panel.Controls.Add(label); return panel;
        }
        Control Pair(string firstLabel, Control first, string secondLabel, Control second)
        {
            var grid = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Height = 68, Margin = new(0, 2, 0, 4) };
            grid.ColumnStyles.Add(new(SizeType.Percent, 50)); grid.ColumnStyles.Add(new(SizeType.Percent, 50));
            var firstField = Field(firstLabel, first); var secondField = Field(secondLabel, second); firstField.Dock = secondField.Dock = DockStyle.Fill;
            firstField.Margin = new(0, 0, 8, 0); secondField.Margin = new(8, 0, 0, 0); grid.Controls.Add(firstField, 0, 0); grid.Controls.Add(secondField, 1, 0); return grid;
        }
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, AccessibleName = "Настройки программы" };
        // SettingsLayout receives the form and the scroll panel now. It receives the table, the
        // columns and the advanced-section controls as they are built, so its handlers can
        // rearrange them later.
        var layout = new SettingsLayout { form = this, scroll = scroll }; settingsView.Controls.Add(scroll);
        var content = new TableLayoutPanel { ColumnCount = 2, RowCount = 2, Location = Point.Empty, Margin = new(0) };
        content.ColumnStyles.Add(new(SizeType.Percent, 54F)); content.ColumnStyles.Add(new(SizeType.Percent, 46F));
        content.RowStyles.Add(new(SizeType.Absolute, 46F)); content.RowStyles.Add(new(SizeType.Percent, 100F));
        scroll.Controls.Add(content);
        var title = Heading("Настройки", 20); title.Dock = DockStyle.Fill; content.Controls.Add(title, 0, 0); content.SetColumnSpan(title, 2);
        var left = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new(0, 0, 14, 0) };
        var right = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new(0) };
        content.Controls.Add(left, 0, 1); content.Controls.Add(right, 1, 1);
        layout.content = content; layout.left = left; layout.right = right;
        // Sets accessible names for screen readers. The chained comparison gives each combo box
        // its own name, and labelRotation is the one that falls through to the last name.
        foreach (var combo in new ComboBox[] { printer, transportMode, transportDpi, transportSpeed, labelRotation })
        {
            combo.Font = new("Segoe UI", 10F);
            combo.AccessibleName = combo == printer ? "Выбор принтера этикеток" : combo == transportMode ? "Способ печати" : combo == transportDpi ? "Разрешение принтера" : combo == transportSpeed ? "Скорость печати" : "Поворот этикетки";
        }
        foreach (var item in new (NumericUpDown control, string name)[]
        {
            (transportGap, "Зазор между этикетками, миллиметры"), (labelWidth, "Ширина этикетки, миллиметры"), (labelHeight, "Высота этикетки, миллиметры"),
            (labelLeft, "Смещение вправо, миллиметры"), (labelTop, "Смещение вниз, миллиметры")
        })
        {
            item.control.AccessibleName = item.name;
        }
        // All five numeric inputs get the same larger font and a single-line border, so they match
        // in height inside the 38-pixel fields.
        foreach (var number in new[] { transportGap, labelWidth, labelHeight, labelLeft, labelTop })
        {
            number.Font = new("Segoe UI", 12F);
            number.BorderStyle = BorderStyle.FixedSingle;
        }
        EntityPanel(left, "Принтер и автопечать", 354, out var printerCard);
        EntityAdd(printerCard, EntityField("Принтер для этикеток", printer), 66);
        var toggleGrid = new TableLayoutPanel { ColumnCount = 2, RowCount = 1 };
        toggleGrid.ColumnStyles.Add(new(SizeType.Percent, 100));
        toggleGrid.ColumnStyles.Add(new(SizeType.Absolute, 66));
        toggleGrid.Controls.Add(new Label { Text = "Автоматическая печать", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = Ink, Font = new("Segoe UI", 11F) }, 0, 0);
        automaticToggle.Dock = DockStyle.Fill; toggleGrid.Controls.Add(automaticToggle, 1, 0);
        EntityAdd(printerCard, toggleGrid, 40);
        printerCard.Controls.Add(EntityText("", 40));
        EntityAdd(printerCard, new Label { Text = "Для другой марки установите драйвер производителя и выберите принтер в списке.", AutoSize = false, Height = 42 }, 42);
        var drivers = new Button { Text = "Скачать драйвер Xprinter" }; StyleButton(drivers, false); EntityAdd(printerCard, drivers, 34);
        // The driver link opens through the shell. Any failure, such as having no handler for the
        // link, is caught and replaced by a message that names another place to get the driver.
        drivers.Click += (_, _) => { try { Process.Start(new ProcessStartInfo("https://downloads.example/extension-lab/local-program-update/packages/Xprinter_12.6-driver.zip") { UseShellExecute = true }); } catch { MessageBox.Show("Не удалось открыть скачивание. Драйвер также доступен в админке, раздел «Хром расширение»."); } };
        labelPreset = new(labelWidth, labelHeight);
        // labelPreset is built from the width and height inputs. Its radio buttons are restyled as
        // flat, bordered toggles that take a tinted background when checked. Its check box is only
        // shifted down to line up with them.
        foreach (Control child in labelPreset.Controls)
        {
            child.Font = new("Segoe UI", 10F); child.Margin = new(0, 1, 8, 1);
            if (child is RadioButton radio)
            {
                radio.FlatStyle = FlatStyle.Flat; radio.FlatAppearance.BorderSize = 1; radio.FlatAppearance.BorderColor = Line; radio.FlatAppearance.CheckedBackColor = Color.FromArgb(226, 243, 239); radio.Padding = new(9, 5, 9, 5); radio.MinimumSize = new(112, 38);
            }
            else if (child is CheckBox check)
            {
                check.Margin = new(2, 10, 0, 0);
            }
        }
        EntityPanel(left, "Этикетка", 310, out var labelCard);
        EntityAdd(labelCard, labelPreset, 42);
        EntityAdd(labelCard, EntityTwoFields("Ширина, мм", labelWidth, "Высота, мм", labelHeight), 68);
        labelQr.AutoSize = false; labelQr.Font = new("Segoe UI", 10F);
        EntityAdd(labelCard, labelQr, 32);
        labelCard.Controls.Add(EntityText("", 44));
        // The repeat card is taller (354 instead of 222) when the core reports a repeat-policy
        // warning. The warning is placed in front of the help text, whose block grows from 58 to
        // 136 pixels to match.
        EntityPanel(left, "Повторное сканирование", core.RepeatPolicyWarning == null ? 222 : 354, out var repeatCard);
        layout.repeatWindow = new AppearanceCombo { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Защита от повторного сканирования" };
        layout.repeatWindow.Items.AddRange(new object[] { "Выключена", "3 секунды", "10 секунд", "20 секунд" });
        // intervals lines up index by index with the combo items, so index 2 means 10 seconds. If
        // the stored RepeatWindowSeconds is not in this list, IndexOf returns -1 and the combo is
        // left with no selection.
        layout.intervals = new[] { 0, 3, 10, 20 };
        layout.repeatWindow.SelectedIndex = Array.IndexOf(layout.intervals, core.RepeatWindowSeconds);
        EntityAdd(repeatCard, EntityField("Одинаковая полная ячейка", layout.repeatWindow), 66);
        layout.repeatHelp = EntityText((core.RepeatPolicyWarning != null ? core.RepeatPolicyWarning + "\n" : "") + "После интервала новый скан печатается снова. Пробел и кнопка повтора работают сразу.", core.RepeatPolicyWarning == null ? 58 : 136);
        repeatCard.Controls.Add(layout.repeatHelp);
        // repeatSync is reset before the change handler is attached, so the handler starts from a
        // known state when the user first changes the interval.
        layout.repeatSync = false;
        layout.repeatWindow.SelectedIndexChanged += layout.RepeatWindow_Changed;
        // The restore button exists only while a repeat-policy warning is present. Its
        // confirmation dialog defaults to the No button, so an accidental Enter does not overwrite
        // the PC's setting.
        if (core.RepeatPolicyWarning != null)
        {
            var restoreRepeat = new Button { Text = "Восстановить выбранный интервал", AccessibleName = "Восстановить настройку повторов" };
            StyleButton(restoreRepeat, false);
            EntityAdd(repeatCard, restoreRepeat, 42);
            var restore = new RepeatRestore { restoreRepeat = restoreRepeat, layout = layout };
            restoreRepeat.Click += (sender, e) =>
            {
                if (MessageBox.Show("Сохранить выбранный интервал как настройку этого ПК?", "Восстановить настройку повторов", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                restore.RestoreRepeat_Click(sender, e);
            };
        }
        // EntityPanel's content area is cleared, so this card holds only the expand button and the
        // hidden advanced fields below it.
        layout.advancedCard = EntityPanel(left, "", 90, out var advancedContent);
        advancedContent.Controls.Clear();
        layout.advancedButton = new Button { Text = "Дополнительные параметры  +", AccessibleName = "Показать дополнительные параметры" };
        StyleButton(layout.advancedButton, false);
        EntityAdd(advancedContent, layout.advancedButton, 38);
        // The advanced fields start hidden with a fixed height of 550. AdvancedButton_Click and
        // AdvancedFields_Resize on the layout object handle showing them and resizing around them.
        layout.advancedFields = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, Margin = new(0), Height = 550 };
        EntityAdd(layout.advancedFields, EntityField("Поворот этикетки", labelRotation), 66);
        EntityAdd(layout.advancedFields, EntityTwoFields("Смещение вправо, мм", labelLeft, "Смещение вниз, мм", labelTop), 68);
        EntityAdd(layout.advancedFields, EntityField("Способ печати", transportMode), 66);
        EntityAdd(layout.advancedFields, EntityTwoFields("Разрешение", transportDpi, "Скорость TSPL", transportSpeed), 68);
        EntityAdd(layout.advancedFields, EntityField("Зазор между этикетками, мм", transportGap), 66);
        transportHint.ForeColor = Muted; transportHint.Font = new("Segoe UI", 9F);
        EntityAdd(layout.advancedFields, transportHint, 100);
        advancedContent.Controls.Add(layout.advancedFields);
        layout.advancedFields.ClientSizeChanged += layout.AdvancedFields_Resize;
        EntityPanel(right, "Предпросмотр этикетки", 480, out var preview);
        labelPreview.AccessibleName = "Предпросмотр параметров этикетки"; labelPreview.BackColor = Color.White;
        EntityAdd(preview, labelPreview, 210);
        StyleButton(labelSave, true); EntityAdd(preview, labelSave, 42);
        StyleButton(labelProbe, false); EntityAdd(preview, labelProbe, 38);
        labelNote.Font = new("Segoe UI", 9F); EntityAdd(preview, labelNote, 64);
        EntityPanel(right, "Связь с расширением", 378, out var connection);
        connection.Controls.Add(EntityText("", 46));
        var folder = new Button { Text = "Открыть папку расширения Хром", AccessibleName = "Открыть постоянную папку расширения Хром" }; StyleButton(folder, false); EntityAdd(connection, folder, 40);
        folder.Click += layout.OpenExtensionFolder_Click;
        var refresh = new Button { Text = "Обновить расширение в Chrome", AccessibleName = "Обновить расширение ЯчейкаПро в Chrome" }; StyleButton(refresh, false); EntityAdd(connection, refresh, 40);
        refresh.Click += layout.OpenExtensionUpdates_Click;
        connection.Controls.Add(EntityText("", 46));
        StyleButton(pairing, false); EntityAdd(connection, pairing, 40);
        StyleButton(setupButton, false); EntityAdd(connection, setupButton, 40);
        EntityPanel(right, "Подписка", 166, out var subscription);
        licenseCaption.Font = new("Segoe UI", 10F); EntityAdd(subscription, licenseCaption, 102);
        EntityPanel(right, "Обновление и запуск", 440, out var updates);
        // The version line comes from BuildVersion.Text, so it changes with the build and needs no
        // setting.
        updates.Controls.Add(EntityText("Программа печати · " + BuildVersion.Text, 26));
        StyleButton(update, false); EntityAdd(updates, update, 42);
        startup.AutoSize = false; startup.Font = new("Segoe UI", 10F); EntityAdd(updates, startup, 34);
        startupStatusNote.Font = new("Segoe UI", 9F); startupStatusNote.ForeColor = Muted; EntityAdd(updates, startupStatusNote, 66);
        StyleButton(startupWindowsSettings, false); EntityAdd(updates, startupWindowsSettings, 40);
        // Event handlers are attached only after every card exists, so the layout object never
        // reacts to a resize of a half-built page.
        layout.sizing = false;
        layout.advancedButton.Click += layout.AdvancedButton_Click;
        scroll.ClientSizeChanged += layout.Scroll_Resize;
        left.ClientSizeChanged += layout.Left_Layout;
        right.ClientSizeChanged += layout.Right_Layout;
        Resize += layout.Form_Resize;
        settingsView.VisibleChanged += (_, _) =>
        {
            if (!settingsView.Visible) return;
            // Arrange runs once right away and again after the messages already queued on the UI
            // thread, when the newly shown controls have their final sizes. If the advanced
            // section is expanded, the second pass also scrolls it into view.
            layout.Arrange(); BeginInvoke(() =>
            {
                layout.Arrange();
                if (layout.advancedFields.Visible) scroll.ScrollControlIntoView(layout.advancedFields);
            });
        };
    }

    /// <summary>
    /// Prints without a session id, which is the same as passing null to the two-argument overload.
    /// </summary>
    public Task<string> PrintFromSimulator(VirtualCard card) => PrintFromSimulator(card, null);

    /// <summary>
    /// Serializes the selected target's stored label preferences together with its transport. Two
    /// calls give equal strings only when neither changed, which is what RequestSimulatorSession
    /// relies on. An invalid transport makes TransportForPrinter throw here.
    /// </summary>
    string SimulatorProfile(string target) => JsonSerializer.Serialize(new { Label = labelPreferences?.Load(target), Transport = TransportForPrinter(target) });

    public void StopSimulatorSession() => simulatorSession = null;

    /// <summary>
    /// Reads simulatorSession once, so all four fields come from the same object. Session data is
    /// returned only when a session exists and its Id equals expectedId. Otherwise the id, expiry
    /// and printer are null and Remaining is 0, so a caller holding a stale id learns only the
    /// result text.
    /// </summary>
    public SimulatorSessionReply SimulatorSessionState(string result, string expectedId = null)
    {
        var session = simulatorSession;
        return new()
        {
            Result = result,
            SessionId = session != null && session.Id == expectedId ? session.Id : null,
            Remaining = session != null && session.Id == expectedId ? session.Remaining : 0,
            ExpiresAt = session != null && session.Id == expectedId ? session.Expires : null,
            Printer = session != null && session.Id == expectedId ? session.Printer : null
        };
    }

    /// <summary>
    /// Asks the user, or the approval test hook, to allow a time-limited batch of simulator prints
    /// on the selected printer. The reply is one of "blocked", "unavailable", "stopped", "busy",
    /// "cancelled" or "authorized" with the session data. RunContinuationsAsynchronously keeps
    /// awaiting callers from running inside the UI-thread callback that sets the result.
    /// </summary>
    public Task<SimulatorSessionReply> RequestSimulatorSession(SimulatorSessionRequest request)
    {
        var completion = new TaskCompletionSource<SimulatorSessionReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The device must be a GUID in the hyphenated "D" format. Anything else is refused before
        // the UI thread is touched.
        if (!Guid.TryParseExact(request.Device, "D", out _))
        {
            completion.SetResult(new SimulatorSessionReply { Result = "blocked" });
            return completion.Task;
        }
        // BeginInvoke needs a live window handle, so a disposed form, or one not yet shown,
        // answers at once instead.
        if (IsDisposed || !IsHandleCreated)
        {
            completion.SetResult(new SimulatorSessionReply { Result = "unavailable" });
            return completion.Task;
        }
        try
        {
            BeginInvoke(() =>
            {
                // A stop request ends the session only when both the session id and the device
                // match, but it always answers "stopped". A stale or foreign stop therefore
                // reveals nothing.
                if (request.Stop)
                {
                    var active = simulatorSession;
                    if (active != null && active.Id == request.SessionId && active.Device == request.Device) StopSimulatorSession();
                    completion.TrySetResult(new() { Result = "stopped" });
                    return;
                }
                // The busy check comes before the safety checks, so a request that arrives while
                // the approval prompt of another one is open gets "busy".
                if (simulatorRequest || printing || updating || rangePrinting || manualEntryOpen)
                {
                    completion.TrySetResult(new() { Result = "busy" });
                    return;
                }
                // A session is refused under maintenance, an emergency stop, a safety pause or a
                // license pause, or when there are unsaved label edits. It is also refused when
                // the selected printer is not a string or has no stored label preferences. The
                // pattern also binds the printer name as sessionPrinter.
                if (core.Maintenance || emergencyStopped || automaticSafetyPaused || LicensePauseReason() != null || labelDraftDirty || printer.SelectedItem is not string sessionPrinter || labelPreferences?.Load(sessionPrinter) == null)
                {
                    completion.TrySetResult(new() { Result = "blocked" });
                    return;
                }
                // Both flags stay raised while the prompt is open. This blocks other requests and
                // manual printing, and UpdatePrintButton refreshes the button to match.
                simulatorRequest = true; manualEntryOpen = true; UpdatePrintButton();
                try
                {
                    // The profile is captured before the prompt so that changes made while the
                    // modal dialog is open can be detected afterwards.
                    var profile = SimulatorProfile(sessionPrinter);
                    // When the test hook is set and returns true or false, that answer replaces
                    // the dialog. A null result from the hook, or no hook at all, falls back to
                    // asking the user.
                    var authorized = simulatorSessionApprovalTest?.Invoke(request.Device, sessionPrinter);
                    if (authorized == null)
                    {
                        // The window is brought forward and restored from minimized, so the modal
                        // prompt is visible to the user.
                        Show();
                        WindowState = FormWindowState.Normal;
                        Activate();
                        authorized = MessageBox.Show(this, "Разрешить тренажёру печатать до 20 учебных этикеток без отдельных подтверждений?\nПринтер: " + sessionPrinter + "\nРазрешение действует 10 минут, только для этого тренажёра и текущих настроек.\nОстановить сессию можно в тренажёре или через значок ЯчейкаПро возле часов.", "Тестовая сессия печати", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                    }
                    if (authorized != true) { completion.TrySetResult(new() { Result = "cancelled" }); return; }
                    // After approval, the request is rejected if the selected printer, its profile
                    // or the emergency-stop state changed while the prompt was open. This keeps
                    // the session bound to the settings the user actually saw.
                    if (sessionPrinter != printer.SelectedItem?.ToString() || profile != SimulatorProfile(sessionPrinter) || emergencyStopped) { completion.TrySetResult(new() { Result = "blocked" }); return; }
                    // The session records the device, printer, profile snapshot and the current
                    // UTC time it starts from.
                    simulatorSession = new(request.Device, sessionPrinter, profile, DateTimeOffset.UtcNow);
                    completion.TrySetResult(SimulatorSessionState("authorized", simulatorSession.Id));
                }
                catch { completion.TrySetResult(new() { Result = "blocked" }); }
                finally { simulatorRequest = false; manualEntryOpen = false; UpdatePrintButton(); CaptureAutomaticJobs(); }
            });
        }
        catch { completion.TrySetResult(new() { Result = "unavailable" }); }
        // The outer catch covers BeginInvoke failing, for example when the handle is gone after
        // the earlier check. TrySetResult is used throughout so that only the first answer counts.
        return completion.Task;
    }

    /// <summary>
    /// Returns "unavailable" at once when the form has no live handle or cannot accept the posted
    /// callback. Otherwise the task completes when the UI-thread print finishes.
    /// </summary>
    public Task<string> PrintFromSimulator(VirtualCard card, string sessionId)
    {
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (IsDisposed || !IsHandleCreated)
        {
            completion.SetResult("unavailable");
            return completion.Task;
        }
        try
        {
            // The UI-thread body is PrintSimulatorCard; CardSession carries this call's card, session
            // and completion to it.
            BeginInvoke(new CardSession { form = this, completion = completion, card = card, sessionId = sessionId }.Print);
        }
        catch { completion.TrySetResult("unavailable"); }
        return completion.Task;
    }

    /// <summary>
    /// Reports one runtime state to the core, chosen by the first condition that holds in this
    /// priority order. For example, a form that is updating while its license is paused reports
    /// "updating". A last contact from the extension more than two minutes old reports
    /// "waiting_extension" only if nothing above it applies. The queue count is passed as null when
    /// there is no automatic queue.
    /// </summary>
    void PublishDiagnosticStatus()
    {
        var state = updating ? "updating"
            : LicensePauseReason() != null ? "license_required"
            : core.StorageFault || automaticPersistenceBroken ? "storage_error"
            : emergencyStopped || automaticSafetyPaused ? "safety_paused"
            : setupOpen || rangePrinting || recoveryPrinting || manualEntryOpen ? "manual_operation"
            : labelBroken ? "settings_error"
            : labelDraftDirty || !labelInitialized || layoutPrinter != printer.SelectedItem?.ToString() || transportPrinter != printer.SelectedItem?.ToString() ? "settings_pending"
            : printer.SelectedItem == null || automaticTargetNeedsChoice || automaticPrinterWait || !AutomaticPrinterReady() ? "waiting_printer"
            : !core.AutomaticClientReady || core.LastContact is not { } contact || DateTimeOffset.UtcNow - contact > TimeSpan.FromMinutes(2) ? "waiting_extension"
            : automaticRequested ? "ready"
            : "automatic_off";
        core.SetRuntimeStatus(state, automaticQueue?.Count);
    }

    /// <summary>
    /// Writes a journal entry with "program" as its source, tying the code to the card's id and
    /// cell and to an optional error id.
    /// </summary>
    void RecordJobDiagnostic(VirtualCard card, string code, string errorId = null) => core.Journal.Record(code, "program", null, card.Id, card.Cell, errorId);

    /// <summary>
    /// For the selected printer (names compared case-insensitively), returns the in-memory
    /// currentTransport. For any other printer, loads its stored transport, or uses the Windows
    /// mode with 203 dpi, speed 2 and gap 0 when nothing is stored or there is no store. A
    /// transport that fails Valid() raises an exception instead of being returned.
    /// </summary>
    PrintTransport TransportForPrinter(string name)
    {
        var transport = !string.Equals(printer.SelectedItem?.ToString(), name, StringComparison.OrdinalIgnoreCase) ? transportPreferences?.Load(name) ?? new PrintTransport("windows", 203, 2, 0) : currentTransport;
        return transport.Valid() ? transport : throw new InvalidOperationException("Проверьте параметры выбранного принтера.");
    }

    void InitializeTransport(bool test)
    {
        // In test mode there is no preferences store, so every printer other than the selected one
        // resolves to the default transport.
        transportPreferences = test ? null : new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmevexLocalVirtual"));
        transportMode.Items.AddRange(new object[] { "Обычная печать Windows", "Прямая печать TSPL" });
        transportDpi.Items.AddRange(new object[] { "203 dpi", "300 dpi" });
        transportSpeed.Items.AddRange(new object[] { "Как настроено в принтере", "Около 50 мм/с (2 ips)", "Около 100 мм/с (4 ips)", "Около 150 мм/с (6 ips)" });
        // Changing the printer reloads its transport. Every change to mode, dpi, gap or speed is
        // saved straight away, so each printer keeps its own transport settings.
        printer.SelectedIndexChanged += (_, _) => LoadTransportSelection();
        transportMode.SelectedIndexChanged += (_, _) => SaveTransport();
        transportDpi.SelectedIndexChanged += (_, _) => SaveTransport();
        transportGap.ValueChanged += (_, _) => SaveTransport();
        transportSpeed.SelectedIndexChanged += (_, _) => SaveTransport();
        LoadTransportSelection();
    }

    void UpdateTransportControls()
    {
        // The combo items are filled in InitializeTransport. Before that runs, there is nothing to
        // enable or describe.
        if (transportMode.Items.Count == 0) return;
        bool safe = !printing && !updating;
        transportMode.Enabled = safe && printer.SelectedItem != null;
        // Resolution, gap and speed apply only to direct TSPL printing, so they stay disabled in
        // Windows mode. Every transport control is disabled while printing or updating.
        transportDpi.Enabled = transportGap.Enabled = transportSpeed.Enabled = safe && currentTransport.Mode == "tspl";
        transportHint.Text = currentTransport.Mode == "tspl" ? "Только для принтеров с поддержкой TSPL. Готовая этикетка напрямую в очередь RAW. XP-370B: 203 dpi. Сначала проверьте одну этикетку. Начните со скорости около 100 мм/с. После смены проверьте одну этикетку; выбранный режим автопечати сохраняется. «Как настроено» не отправляет команду скорости и не сбрасывает последнюю настройку принтера." : "Печать через драйвер Windows для принтеров разных марок. TSPL выбирайте только при поддержке этого языка принтером. Настройки сохраняются отдельно для каждого принтера.";
    }

    /// <summary>
    /// The binding object keeps the test flag and the controls for its handlers. Refreshing on
    /// every Activated event picks up startup changes made outside the program once the user
    /// returns to the window. The last call sets the initial state.
    /// </summary>
    void InitializeStartupControl(CheckBox startup, bool test)
    {
        var binding = new StartupSettingsBinding { test = test, form = this, startup = startup };
        StyleButton(startupWindowsSettings, false);
        startup.CheckedChanged += binding.OnStartupChanged;
        startupWindowsSettings.Click += binding.OnStartupAction;
        Activated += binding.OnRefresh;
        binding.Refresh();
    }

    /// <summary>
    /// labelSync suppresses this while the form itself is loading values into the controls. A real
    /// edit ends any simulator session, because the session was approved for a profile snapshot.
    /// The edit also marks the draft dirty, which blocks new sessions and reports
    /// "settings_pending" until the parameters are applied.
    /// </summary>
    void MarkLabelChanged()
    {
        if (labelSync) return;
        StopSimulatorSession();
        labelDraftDirty = true;
        labelNote.Text = "Есть несохранённые изменения. Нажмите «Применить параметры».";
        RenderLabelDraft();
    }

    /// <summary>
    /// Shell execution is what lets a link open in the default handler. Exceptions reach the
    /// caller, as the driver button's own catch shows.
    /// </summary>
    internal static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// The simulator target is ready only when the selected printer is the one that was last
    /// checked, is not marked unavailable, and its health text is neither the unknown state nor the
    /// in-progress check.
    /// </summary>
    bool SimulatorTargetReady()
    {
        var target = printer.SelectedItem as string;
        return target != null && checkedPrinter == target && !printerHealth.Unavailable && printerHealth.Text != "Состояние принтера неизвестно" && printerHealth.Text != "Проверяем принтер";
    }
    bool SetupVerificationOpen() => setupState.TrialId != null && manual.Status(SetupTrial()) == "Submitted";
    /// <summary>
    /// With no setup trial, reprinting is always allowed. Otherwise SetupProgress decides from the
    /// trial's manual status and its known queue outcome.
    /// </summary>
    bool SetupReprintQueueReady() => setupState.TrialId == null || SetupProgress.SafeTrialRetry(manual.Status(SetupTrial()), KnownQueueOutcome(SetupTrial()));
    void PersistSetupState() => setupStore?.Save(setupState);
    void OpenSetupMarketplace() => OpenUrl("https://setup.example/site/ozon");
    /// <summary>
    /// Puts the pairing token on the clipboard behind a fixed prefix.
    /// </summary>
    void CopyPairToken() => Clipboard.SetText("YLV1." + core.State.PairToken);
}
