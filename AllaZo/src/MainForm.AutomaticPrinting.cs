/*
 * Builds the details panel, switches between the four main panels and repaints the header badges,
 * banner, selection labels and journal row colours from core, printer and license state. It also
 * runs the automatic-printing mode. At start-up it loads the saved on/off choice, target printer
 * and safety-stop state from disk. It wires the toggle, resume button and printer list so that
 * each change is written to disk before the in-memory flags change. A safety stop turns
 * core.AutomaticPrinting off, is saved as blocked, and is cleared only through a confirmed resume.
 * AutomaticPauseReason lists the reasons holding printing back in a fixed order; the header banner
 * and the mode badge both read it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace AllaZo;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Built once into detailsView: a padded card holding a single scrolling column with the title,
    /// the shared detail label, the four selection labels and the status line.
    /// </summary>
    void BuildDetailsAppearance()
    {
        var view = Surface();
        view.Dock = DockStyle.Fill;
        view.Padding = new Padding(20);
        detailsView.Controls.Add(view);
        // With wrapping off and AutoScroll on, the children stay in one vertical column that
        // scrolls instead of spilling into a second column.
        FlowLayoutPanel flow = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };
        view.Controls.Add(flow);
        Label title = Heading("Подробности выбранной этикетки", 18);
        title.Height = 46;
        flow.Controls.Add(title);
        detail.Dock = DockStyle.None;
        detail.AutoSize = true;
        detail.Font = new Font("Segoe UI", 11);
        detail.ForeColor = Ink;
        detail.Padding = new Padding(0, 12, 0, 20);
        flow.Controls.Add(detail);
        foreach (Label label in new[] { selectionTitle, selectionResult, selectionTime, observerReason })
        {
            // AutoSize with a maximum width of 800 and a height of 0 lets these labels wrap and
            // grow downward instead of sideways.
            label.AutoSize = true;
            label.ForeColor = Muted;
            label.MaximumSize = new Size(800, 0);
            label.Margin = new Padding(0, 4, 0, 4);
            flow.Controls.Add(label);
        }
        status.Dock = DockStyle.None;
        status.AutoSize = true;
        status.Font = new Font("Segoe UI", 10);
        status.ForeColor = Muted;
        flow.Controls.Add(status);
        // Keeps the title, detail and status labels as wide as the usable client area but never
        // narrower than 420 px; for example, a client width of 900 with no padding gives 896. The
        // zero-height MaximumSize makes the AutoSize labels wrap at that width.
        flow.ClientSizeChanged += (_, _) =>
        {
            int width = Math.Max(420, flow.ClientSize.Width - flow.Padding.Horizontal - 4);
            title.Width = width;
            detail.MaximumSize = new Size(width, 0);
            detail.Width = width;
            status.Width = width;
            status.MaximumSize = new Size(width, 0);
        };
        // The status text is rebuilt only when the panel becomes visible, so its counts are a
        // snapshot from that moment; the queue count reads 0 before automaticQueue exists.
        detailsView.VisibleChanged += (_, _) =>
        { if (detailsView.Visible) status.Text = $"Записей в журнале: {core.Jobs().Length}    ·    Ожидают автопечати: {automaticQueue?.Count ?? 0}    ·    {(currentTransport.Mode == "tspl" ? "TSPL / RAW" : "Windows")}"; };
    }
    /// <summary>
    /// Shows exactly one panel, chosen by reference identity. The license button appears only on
    /// settings, the print-page button everywhere except main, and the settings button only on
    /// main. RefreshHeaderAppearance runs last and resets detailsButton.Text, replacing the caption
    /// set just before it.
    /// </summary>
    void ShowAppearanceView(Panel view)
    {
        foreach (Panel candidate in new[] { mainView, settingsView, detailsView, journalView })
            candidate.Visible = ReferenceEquals(candidate, view);
        view.BringToFront();
        licenseButton.Visible = ReferenceEquals(view, settingsView);
        manualMenuButton.Visible = true;
        printPageButton.Visible = !ReferenceEquals(view, mainView);
        settingsButton.Visible = ReferenceEquals(view, mainView);
        detailsButton.Text = ReferenceEquals(view, detailsView) ? "К этикетке" : "Подробнее";
        RefreshHeaderAppearance();
    }
    void RefreshHeaderAppearance()
    {
        RefreshLicenseAppearance();
        RefreshLastCell();
        lastCellTitle.Text = "Последняя ячейка";
        // With no contact yet the age is TimeSpan.MaxValue, so it counts as stale; more than two
        // minutes since the last exchange is also stale and turns the badge amber.
        TimeSpan age = core.LastContact.HasValue ? DateTimeOffset.UtcNow - core.LastContact.Value : TimeSpan.MaxValue;
        bool stale = age > TimeSpan.FromMinutes(2);
        connectionBadge.Text = core.LastContact.HasValue
            ? (stale ? "Нет обмена · " : "Связь · ") + ContactAgeCaption(core.LastContact.Value, DateTimeOffset.UtcNow)
            : "Расширение · ждём подключения";
        connectionBadge.ForeColor = stale ? Amber : Ink;
        appearanceTip.SetToolTip(connectionBadge, core.LastContact.HasValue ? $"Последний локальный обмен: {core.LastContact.Value.ToLocalTime():dd.MM.yyyy HH:mm:ss}" : "Вставьте код связи в расширение и проверьте подключение.");
        string printerText = PrinterCaption();
        // A printer fault counts only when the last health check was for the printer selected now,
        // so a result left over from another printer does not colour the badge.
        bool problem = printerHealth.Unavailable && checkedPrinter == printer.SelectedItem?.ToString();
        printerBadge.Text = $"{printer.SelectedItem?.ToString() ?? "Принтер не выбран"} · {printerText}";
        printerBadge.ForeColor = problem ? Amber : Ink;
        appearanceTip.SetToolTip(printerBadge, printerBadge.Text);
        modeBadge.Text = "Автопечать " + AutoStateCaption();
        modeBadge.ForeColor = core.AutomaticPrinting ? Teal : Amber;
        // The first matching case wins, in this order: update in progress, license pause, printer
        // fault, pause reason while the mode is requested, no printer, mode off, extension not
        // ready, stale contact, and finally the ready message.
        string banner;
        if (updating) banner = "Обновление программы. Дождитесь завершения.";
        else if (LicensePauseReason() is { } licensePause) banner = licensePause;
        else if (problem) banner = printerText + ". Проверьте принтер, бумагу и подключение.";
        else if (automaticRequested && AutomaticPauseReason() is { } reason) banner = reason;
        else if (printer.SelectedItem == null) banner = "Выберите принтер в настройках. Если его нет в списке — установите драйвер производителя.";
        else if (!automaticRequested) banner = "Автопечать выключена. Включите её в настройках программы.";
        else if (!core.AutomaticClientReady) banner = "Автопечать ожидает совместимое расширение. Проверьте связь в настройках расширения.";
        else if (stale) banner = "Автопечать включена, но обмен с расширением давно не поступал. Проверьте Chrome и связь с программой.";
        else banner = "Автопечать включена. Новые подтверждённые карточки отправляются выбранному принтеру.";
        // The banner is green only when core prints automatically, the printer is fine, contact is
        // fresh and no pause reason applies; every other state uses the amber palette.
        bool ready = core.AutomaticPrinting && !problem && !stale && AutomaticPauseReason() is null;
        workflowBanner.Text = banner;
        workflowBanner.BackColor = ready ? Color.FromArgb(232, 246, 240) : Color.FromArgb(255, 245, 224);
        workflowBanner.ForeColor = ready ? Teal : Color.FromArgb(132, 76, 17);
        appearanceTip.SetToolTip(workflowBanner, banner);
        appearanceTip.SetToolTip(lastCellNumber, lastPrintedCard?.Cell ?? "Этикетки ещё не передавались");
        lastTransferCaption.Text = lastPrintedCard == null ? "Этикетки ещё не передавались" : "Задание передано в очередь принтера";
        // The main view shows a fixed tagline; other views show the journal count, the pending
        // automatic queue count and the transport mode.
        footerCount.Text = mainView.Visible ? "ЯчейкаПро · автоматическая печать для Ozon" : $"Записей в журнале: {core.Jobs().Length}    ·    Ожидают автопечати: {automaticQueue?.Count ?? 0}    ·    {(currentTransport.Mode == "tspl" ? "TSPL / RAW" : "Windows")}";
        settingsButton.Text = "Настройки";
        // The "active" tag is read by the Paint handler installed in StyleButton to fill the
        // button in teal; Invalidate repaints it with the new tag.
        printPageButton.Tag = mainView.Visible ? "active" : null;
        settingsButton.Tag = settingsView.Visible ? "active" : null;
        printPageButton.Invalidate();
        settingsButton.Invalidate();
        detailsButton.Text = "Подробнее";
    }
    void RefreshSelectionAppearance()
    {
        RefreshLastCell();
        lastCellTitle.Text = "Последняя ячейка";
        // The selection comes from the first selected journal row, whose Tag is cast to Receipt;
        // with no selection, every label falls back to its placeholder text.
        Receipt? receipt = jobs.SelectedItems.Count > 0 ? (Receipt?)jobs.SelectedItems[0].Tag : null;
        selectionTitle.Text = receipt == null ? "Нет этикеток" : "Ячейка " + receipt.Card.Cell;
        selectionResult.Text = receipt == null ? "Ожидаем данные от расширения" : ResultCaption(receipt);
        selectionTime.Text = receipt?.Received.ToLocalTime().ToString("dd.MM.yyyy · HH:mm:ss") ?? "";
        // The journal caption repeats the three selection texts separated by blank lines; the time
        // is empty when nothing is selected.
        journalSelectionCaption.Text = selectionTitle.Text + "\n\n" + selectionResult.Text + "\n\n" + selectionTime.Text;
        print.Text = "Напечатать выбранную";
        reprint.Text = "Повторить этикетку";
        if (receipt == null) paperCaption.Text = "Выберите запись в журнале";
        else
        {
            // The size shown is the effective layout for the card as it will be previewed, so
            // per-card barcode policy can differ from the saved settings; for example, width 58,
            // height 40 and Qr "right" read "58 × 40 мм · QR справа · cell".
            LabelSettings layout = BarcodePolicy.EffectiveSettings(CardForPreview(receipt.Card));
            paperCaption.Text = $"{layout.Width} × {layout.Height} мм · {(layout.Qr == "right" ? "QR справа" : "Без QR")} · {receipt.Card.Cell}";
        }
        // The placeholder appears whenever the picture box has no image, whatever the selection.
        emptyPreview.Visible = picture.Image == null;
        appearanceTip.SetToolTip(print, receipt == null ? "Выберите запись в журнале" : selectionTitle.Text + " · " + selectionResult.Text);
        appearanceTip.SetToolTip(reprint, lastPrintedCard == null ? "Повтор доступен после передачи задания принтеру" : "Повтор ячейки " + lastPrintedCard.Cell + " на " + (printer.SelectedItem?.ToString() ?? "невыбранном принтере"));
    }
    void FitHistoryAppearance()
    {
        // fittingHistory blocks re-entry when resizing the columns raises another layout event
        // that calls back here; the method does nothing unless the list has exactly four columns.
        if (fittingHistory || jobs.IsDisposed || jobs.Columns.Count != 4) return;
        fittingHistory = true;
        try
        {
            jobs.Columns[0].Width = 86;
            jobs.Columns[1].Width = 145;
            jobs.Columns[2].Width = 90;
            // The last column takes what remains after the fixed 86+145+90 = 321 px, the scrollbar
            // and 8 px of slack, never less than 260. For example, a client width of 800 with a 17
            // px scrollbar gives 800−321−17−8 = 454.
            jobs.Columns[3].Width = Math.Max(260, jobs.ClientSize.Width - 86 - 145 - 90 - SystemInformation.VerticalScrollBarWidth - 8);
            // Iterates a snapshot array of the items, and skips rows whose Tag is not a Receipt
            // with a card.
            foreach (ListViewItem item in jobs.Items.Cast<ListViewItem>().ToArray())
            {
                if (item?.Tag is not Receipt receipt || receipt.Card == null) continue;
                // Rows whose manual status is "Uncertain" or whose decision is "older" get the
                // amber palette; every other row is reset to white, so a row that no longer needs
                // attention loses its highlight.
                bool attention = manual.Status(receipt.Card) == "Uncertain" || receipt.Decision == "older";
                item.BackColor = attention ? Color.FromArgb(255, 244, 220) : Color.White;
                item.ForeColor = attention ? Color.FromArgb(130, 76, 16) : Ink;
            }
        }
        finally { fittingHistory = false; }
    }
    /// <summary>
    /// A timestamp in the future is clamped to zero age. For example, 150 minutes gives
    /// TotalMinutes ≥ 60 and TotalHours 2.5, so "2 ч назад". The clock part is HH:mm:ss on the same
    /// local day and dd.MM HH:mm otherwise.
    /// </summary>
    public static string ContactAgeCaption(DateTimeOffset last, DateTimeOffset now)
    {
        TimeSpan age = now - last;
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        string relative = age.TotalSeconds < 60 ? "только что" : age.TotalMinutes < 60 ? $"{(int)age.TotalMinutes} мин назад" : age.TotalHours < 24 ? $"{(int)age.TotalHours} ч назад" : $"{(int)age.TotalDays} дн назад";
        return relative + " · " + last.ToLocalTime().ToString(last.ToLocalTime().Date == now.ToLocalTime().Date ? "HH:mm:ss" : "dd.MM HH:mm");
    }
    static Panel Surface()
    {
        return new AppearanceCard();
    }
    /// <summary>
    /// Fixed 32 px height with AutoSize off; callers may change Height afterwards, as the details
    /// title does with 46.
    /// </summary>
    static Label Heading(string text, float size)
    {
        return new Label
        {
            Text = text,
            ForeColor = Ink,
            Font = new Font("Segoe UI", size, FontStyle.Bold),
            AutoSize = false,
            Height = 32,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0)
        };
    }
    /// <summary>
    /// Replaces the flat button's drawing with a rounded custom paint. The hover and pressed flags
    /// are locals captured by the handlers, so each styled button keeps its own state, and every
    /// state change triggers a repaint.
    /// </summary>
    static void StyleButton(Button button, bool primary)
    {
        button.AutoSize = false;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = primary ? Teal : Color.White;
        button.ForeColor = primary ? Color.White : Ink;
        button.Font = new Font("Segoe UI", 10, primary ? FontStyle.Bold : FontStyle.Regular);
        button.Cursor = Cursors.Hand;
        button.Height = 40;
        bool hover = false, pressed = false;
        button.MouseEnter += (_, _) => { hover = true; button.Invalidate(); };
        button.MouseLeave += (_, _) => { hover = false; pressed = false; button.Invalidate(); };
        button.MouseDown += (_, _) => { pressed = true; button.Invalidate(); };
        button.MouseUp += (_, _) => { pressed = false; button.Invalidate(); };
        button.EnabledChanged += (_, _) => button.Invalidate();
        button.Paint += (_, e) =>
        {
            // Below 3 px the rounded rectangle would have a zero or negative size, so painting is
            // skipped.
            if (button.Width < 3 || button.Height < 3) return;
            // Clearing to the parent's background colour (or Canvas without a parent) makes the
            // corners outside the rounded shape blend in.
            e.Graphics.Clear(button.Parent?.BackColor ?? Canvas);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Primary buttons always draw as active; other buttons do so only while their Tag is
            // "active".
            bool active = primary || button.Tag as string == "active";
            // Disabled overrides everything; otherwise pressed beats hover, which beats the
            // resting colour of the active or plain palette.
            Color body = !button.Enabled ? Color.FromArgb(237, 241, 243) : active ? (pressed ? Color.FromArgb(9, 90, 90) : hover ? Color.FromArgb(12, 116, 118) : Teal) : (pressed ? Color.FromArgb(226, 235, 239) : hover ? Color.FromArgb(243, 247, 250) : Color.White);
            using GraphicsPath path = AppearanceShapes.Round(new RectangleF(1, 1, button.Width - 3, button.Height - 3), 7);
            using SolidBrush fill = new(body);
            e.Graphics.FillPath(fill, path);
            // Only non-active buttons get an outline, since their white fill would otherwise merge
            // with the background.
            if (!active)
            {
                using Pen line = new(Line);
                e.Graphics.DrawPath(line, path);
            }
            TextRenderer.DrawText(e.Graphics, button.Text, button.Font, new Rectangle(10, 2, Math.Max(1, button.Width - 20), button.Height - 4), !button.Enabled ? Muted : active ? Color.White : Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            if (button.Focused) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(5, 5, button.Width - 10, button.Height - 10));
        };
    }
    private void InitializeAutomaticPrinting(bool test)
    {
        // The queue is created from the current journal in both modes; in test mode no stores are
        // created, so later Save calls through ?. do nothing.
        automaticQueue = new(core.Jobs(), core.Queue);
        if (!test)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmevexLocalVirtual");
            automaticPreferences = new AutomaticPrintPreferences(folder);
            automaticSafetyStore = new AutomaticSafetyStore(folder);
            // The preferences are read before the safety state, but the safety state is applied
            // first. This way a block raised while restoring the preference (an interrupted
            // transfer) is not overwritten by the blocked flag loaded from disk.
            try
            {
                var saved = automaticPreferences.Load();
                automaticRequested = saved.Enabled; automaticPrinter = saved.Printer;
                var safety = automaticSafetyStore.Load();
                RestoreAutomaticSafety(safety);
                RestoreAutomaticPreference(saved);
            }
            catch
            {
                // Any failure reading or validating either file leaves the mode stopped:
                // persistence is marked broken, the safety pause is set and core printing is
                // turned off.
                automaticPersistenceBroken = true;
                automaticSafetyPaused = true;
                automaticSafetyNote = "Не удалось прочитать сохранённый режим автопечати. Файлы сохранены; подготовьте диагностику.";
                core.AutomaticPrinting = false;
            }
        }
        // automaticSync filters out the event raised by SyncAutomaticToggle itself. During
        // printing, an update or range printing, a user click is undone by resyncing the box from
        // automaticRequested.
        automaticToggle.CheckedChanged += (_, _) => { if (!automaticSync) { if (printing || updating || rangePrinting) SyncAutomaticToggle(); else SetAutomaticPrinting(automaticToggle.Checked, true); } };
        resumeAutomaticButton.Click += (_, _) => ResumeAutomaticAfterSafetyCheck();
        // Any printer change clears the printer wait and the pending explicit choice, records the
        // new name, saves it if the mode is requested, and turns core printing off until the
        // deferred CaptureAutomaticJobs re-evaluates.
        printer.SelectedIndexChanged += (_, _) => { automaticPrinterWait = false; automaticTargetNeedsChoice = false; automaticPrinter = printer.SelectedItem?.ToString() ?? ""; if (automaticRequested) { try { automaticPreferences?.Save(true, automaticPrinter); } catch { automaticPersistenceBroken = true; BlockAutomaticSafety("Не удалось сохранить выбранный принтер.", "storage_error"); } } core.AutomaticPrinting = false; QueueAutomaticRefresh(); };
        // Acts only while an explicit printer choice is pending from a restored preference whose
        // saved printer differed from the selection.
        printer.SelectionChangeCommitted += (_, _) => { if (!automaticTargetNeedsChoice) return; automaticTargetNeedsChoice = false; automaticPrinter = printer.SelectedItem?.ToString() ?? ""; if (automaticRequested) { try { automaticPreferences?.Save(true, automaticPrinter); } catch { automaticPersistenceBroken = true; BlockAutomaticSafety("Не удалось сохранить выбранный принтер.", "storage_error"); } } QueueAutomaticRefresh(); };
        SyncAutomaticToggle();
        CaptureAutomaticJobs();
    }
    private void RestoreAutomaticSafety(AutomaticSafetyState state)
    {
        // An invalid state throws, so during start-up it lands in the catch that blocks the mode.
        if (!state.Valid()) throw new InvalidDataException("Неверное состояние защитной остановки");
        automaticSafetyPaused = state.Blocked;
        automaticSafetyNote = state.Blocked ? AutomaticSafetyState.Caption(state.Code) : "";
    }
    private void RestoreAutomaticPreference(AutomaticPrintSetting saved)
    {
        automaticRequested = saved.Enabled; automaticPrinter = saved.Printer;
        // A saved, enabled mode whose printer differs (ignoring case) from the current selection
        // waits for the user to choose rather than printing to another device.
        automaticTargetNeedsChoice = saved.Enabled && !string.Equals(saved.Printer, printer.SelectedItem?.ToString(), StringComparison.OrdinalIgnoreCase);
        automaticQueue?.Reset(saved.Enabled, core.Jobs());
        // An in-flight transfer recovered by the manual printer has an unknown outcome, so the
        // mode is blocked with code unknown_result instead of continuing.
        if (saved.Enabled && manual.RecoveredInFlight) BlockAutomaticSafety("Предыдущая передача прервалась. Проверьте бумагу и очередь Windows.", "unknown_result");
        SyncAutomaticToggle();
    }
    private void QueueAutomaticRefresh()
    {
        // Defers CaptureAutomaticJobs to the UI message loop; it is skipped before the handle
        // exists or after disposal, and the exception raised when the handle goes away between the
        // check and the call is swallowed.
        if (IsHandleCreated && !IsDisposed) { try { BeginInvoke(new Action(CaptureAutomaticJobs)); } catch (InvalidOperationException) { } }
    }
    private void PublishAutomaticState()
    {
        PublishDiagnosticStatus();
        core.AutomaticRequested = automaticRequested;
        // A wait reason is published only while the mode is requested and a note exists; otherwise
        // it is null.
        core.AutomaticWaitReason = automaticRequested && automaticNote.Length > 0 ? automaticNote : null;
    }
    private void SyncAutomaticToggle()
    {
        // automaticSync is raised around the assignment so the CheckedChanged handler does not
        // treat it as user input.
        automaticSync = true; automaticToggle.Checked = automaticRequested; automaticSync = false;
        PublishAutomaticState();
    }
    private void SetAutomaticPrinting(bool enabled, bool interactive)
    {
        if (automaticQueue == null) return;
        // Enabling is refused once persistence is broken; the box is resynced to the unchanged
        // request. Disabling still goes through.
        if (enabled && automaticPersistenceBroken) { SyncAutomaticToggle(); if (interactive) MessageBox.Show("Сохранённый режим недоступен. Подготовьте диагностику; автопечать безопасно остановлена."); return; }
        try
        {
            bool changed = automaticRequested != enabled;
            string target = printer.SelectedItem?.ToString() ?? "";
            // Saving comes before the flags change, so a failed write leaves the in-memory request
            // as it was and switches to a storage_error block.
            automaticPreferences?.Save(enabled, target);
            automaticRequested = enabled; automaticPrinter = target; automaticTargetNeedsChoice = false;
            // A real on/off change resets the queue against the current journal; repeating the
            // same value only updates its enabled flag.
            if (changed) automaticQueue.Reset(enabled, core.Jobs()); else automaticQueue.SetEnabled(enabled);
            SyncAutomaticToggle();
            CaptureAutomaticJobs();
        }
        catch
        {
            automaticPersistenceBroken = true; BlockAutomaticSafety("Не удалось сохранить режим автопечати.", "storage_error"); SyncAutomaticToggle();
            if (interactive) MessageBox.Show(automaticSafetyNote);
        }
    }
    private void PauseAutomatic(string note)
    {
        BlockAutomaticSafety(note, "needs_check");
    }
    /// <summary>
    /// The note shown comes from the caption for code. The block is saved with the current UTC
    /// time; if that save fails, persistence is marked broken and a disk message is shown instead.
    /// The mode stays requested, but core printing is off until a confirmed resume.
    /// </summary>
    private void BlockAutomaticSafety(string note, string code = "needs_check")
    {
        automaticSafetyPaused = true;
        automaticSafetyNote = AutomaticSafetyState.Caption(code);
        core.AutomaticPrinting = false;
        try { automaticSafetyStore?.Save(new(true, code, DateTimeOffset.UtcNow)); }
        catch { automaticPersistenceBroken = true; automaticSafetyNote = "Не удалось сохранить защитную остановку. Проверьте диск и подготовьте диагностику."; }
        automaticNote = automaticSafetyNote;
        SyncAutomaticToggle();
        UpdateAutomaticResumeControl();
        RefreshHeaderAppearance();
    }
    /// <summary>
    /// Unlike a safety block, nothing is saved and the request stays on. AutomaticPauseReason lifts
    /// the wait only after a printer check later than this timestamp reports the printer ready.
    /// </summary>
    private void WaitForAutomaticPrinter(string note)
    {
        automaticPrinterWait = true;
        automaticPrinterWaitAfter = DateTimeOffset.UtcNow;
        core.AutomaticPrinting = false;
        automaticNote = "Ждём восстановления принтера. Режим автопечати сохранён.";
        SyncAutomaticToggle();
        RefreshHeaderAppearance();
    }
    private void ResumeAutomaticAfterSafetyCheck()
    {
        // Resume is possible only from a safety pause with working persistence and no emergency
        // stop, print, update, range print or manual entry in progress; the user must then confirm
        // the warning.
        if (!automaticSafetyPaused || automaticPersistenceBroken || emergencyStopped || printing || updating || rangePrinting || manualEntryOpen) return;
        if (MessageBox.Show(this, "Проверьте бумагу и очередь Windows. Продолжить автопечать НОВЫХ заданий?\nЗадания с неизвестным результатом повторно не отправляются. Неотправленные исторические карточки остаются в разделе «Требуют внимания».", "Продолжить после проверки", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        ClearAutomaticSafetyAfterCheck();
    }
    private void ClearAutomaticSafetyAfterCheck()
    {
        // Repeats the guards so the method is safe to call on its own, including after the modal
        // dialog has returned.
        if (automaticPersistenceBroken || emergencyStopped || printing || updating || rangePrinting || manualEntryOpen) return;
        // The cleared state is written before the in-memory pause is lifted; a failed write
        // re-blocks with storage_error.
        try { automaticSafetyStore?.Save(new(false, "none", DateTimeOffset.UtcNow)); automaticSafetyPaused = false; automaticSafetyNote = ""; CaptureAutomaticJobs(); }
        catch { automaticPersistenceBroken = true; BlockAutomaticSafety("Не удалось сохранить проверку.", "storage_error"); }
    }
    private bool AutomaticPrinterReady()
    {
        // No selected printer name means not ready.
        if ((printer.SelectedItem as string) is not { } selected) return false;
        // When submit is set and no printerProbe exists, no health check is available and the
        // printer is treated as ready.
        if (submit != null && printerProbe == null) return true;
        // Otherwise the last check must be for this same printer, must not report it unavailable,
        // and must not still show the unknown or in-progress text.
        return checkedPrinter == selected && !printerHealth.Unavailable && printerHealth.Text != "Состояние принтера неизвестно" && printerHealth.Text != "Проверяем принтер";
    }
    private string? AutomaticPauseReason()
    {
        // Returns the first reason in a fixed order, or null when printing may proceed. Earlier
        // reasons such as the license, storage, emergency stop and safety pause hide the later
        // ones.
        if (!automaticRequested) return null;
        if (LicensePauseReason() is { } licensePause) return licensePause;
        if (core.StorageFault) return "Ошибка сохранения данных. Проверьте диск и код ошибки в диагностике.";
        if (emergencyStopped) return "Аварийная остановка. Проверьте журнал и перезапустите программу после устранения ошибки.";
        if (automaticPersistenceBroken) return automaticSafetyNote;
        if (automaticSafetyPaused) return automaticSafetyNote;
        if (updating) return "Обновление программы. Автопечать возобновится после запуска.";
        if (setupOpen) return "Настройка подключения. Автопечать возобновится после закрытия мастера.";
        if (rangePrinting) return "Печать диапазона. Автопечать приёмки временно ожидает.";
        if (recoveryPrinting || manualEntryOpen) return "Ручная операция. Новые задания сохраняются в очереди.";
        if (automaticTargetNeedsChoice) return "Сохранённый принтер недоступен. Явно выберите принтер; режим автопечати сохранён.";
        if (printer.SelectedItem is not string selected) return "Ждём выбор принтера. Режим автопечати сохранён.";
        if (labelBroken) return "Параметры этикетки недоступны. Проверьте файл настроек.";
        if (labelDraftDirty) return "Есть несохранённые параметры этикетки. Сохраните их или верните прежние.";
        // The label layout and the transport settings must both have been loaded for the printer
        // selected now.
        if (!labelInitialized || transportMode.Items.Count == 0 || layoutPrinter != selected || transportPrinter != selected) return "Загружаем параметры выбранного принтера.";
        if (!core.AutomaticClientReady) return "Ждём совместимое расширение. Режим автопечати сохранён.";
        // Uses the same two-minute staleness limit as the header badge.
        if (!core.LastContact.HasValue || DateTimeOffset.UtcNow - core.LastContact.Value > TimeSpan.FromMinutes(2)) return "Ждём связь с расширением. Режим автопечати сохранён.";
        if (automaticPrinterWait)
        {
            // This check clears automaticPrinterWait as a side effect once a newer printer check
            // reports ready.
            if (printerCheckedAt > automaticPrinterWaitAfter && AutomaticPrinterReady()) automaticPrinterWait = false;
            else return "Ждём повторной проверки принтера. Режим автопечати сохранён.";
        }
        if (!AutomaticPrinterReady()) return printerHealth.Unavailable ? printerHealth.Text : "Проверяем принтер. Режим автопечати сохранён.";
        return null;
    }
    private string AutoStateCaption()
    {
        // Three outcomes: off, on, or on but waiting whenever AutomaticPauseReason returns any
        // reason.
        if (!automaticRequested) return "Выключена";
        return AutomaticPauseReason() == null ? "Включена" : "Включена · ожидание";
    }
    private void UpdateAutomaticResumeControl()
    {
        // Visible during any safety pause, but enabled only under the same conditions that
        // ResumeAutomaticAfterSafetyCheck checks before acting.
        resumeAutomaticButton.Visible = automaticSafetyPaused;
        resumeAutomaticButton.Enabled = automaticSafetyPaused && !automaticPersistenceBroken && !emergencyStopped && !printing && !updating && !rangePrinting && !manualEntryOpen;
    }
}
