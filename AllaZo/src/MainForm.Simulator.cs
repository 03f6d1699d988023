/*
 * Handles a simulator request to physically print one training label: it checks form state, card,
 * an optional simulator session and operator approval, then sends the job and reports the outcome
 * as a short status string through a TaskCompletionSource. Small helper classes keep the Windows
 * startup checkbox matched to the stored preference, measure lap times during a print, forward a
 * submit call into a task, and size the detail labels to the panel width. A printer health result
 * is reused for two seconds to avoid repeated checks.
 */
using System.Diagnostics;

namespace AllaZo;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Each return path ends in TrySetResult, so the awaiting caller gets one string such as
    /// "busy", "blocked", "cancelled", "repeat", "submitted", "uncertain", a session code or
    /// "license_required".
    /// </summary>
    private async void PrintSimulatorCard(VirtualCard card, string? sessionId, TaskCompletionSource<string> completion)
    {
        // This returns before the try block, so the finally does not run and flags owned by
        // another active flow are left set.
        if (simulatorRequest || printing || updating || rangePrinting || manualEntryOpen) { completion.TrySetResult("busy"); return; }
        // target stays null unless maintenance is off, the card is synthetic, valid and from the
        // SIMULATOR point, and there is no emergency stop; it is also null if the selected printer
        // item is not a string.
        string? target = !core.Maintenance && card.Synthetic && card.Pvz?.Id == "SIMULATOR" && card.Valid() && !emergencyStopped ? printer.SelectedItem as string : null;
        if (target == null) { completion.TrySetResult("blocked"); return; }
        // Setting both flags makes a concurrent request fail the busy check above; the finally
        // block clears them again.
        simulatorRequest = true;
        manualEntryOpen = true;
        UpdatePrintButton();
        try
        {
            if (sessionId != null)
            {
                // A null result means the session accepts this card, printer and profile at this
                // moment.
                string? preflight = simulatorSession == null ? "session_inactive" : simulatorSession.Check(sessionId, card, target, SimulatorProfile(target), DateTimeOffset.UtcNow);
                // Only a changed or expired session is stopped; other issues are reported back
                // while the session keeps running.
                if (preflight != null) { if (preflight is "session_changed" or "session_expired") StopSimulatorSession(); completion.TrySetResult(preflight); return; }
                if (automaticSafetyPaused) { StopSimulatorSession(); completion.TrySetResult("blocked"); return; }
            }
            string result = core.Accept(card, false);
            // A "duplicate" still continues, so a repeated request is answered from the existing
            // manual status instead of being rejected.
            if (result is not ("accepted" or "duplicate")) { completion.TrySetResult(result); return; }
            string? status = manual.Status(card);
            // A status that already exists means this card was sent before; anything other than
            // Submitted is reported as uncertain, and the session is stopped.
            if (status != null) { if (sessionId != null && status != "Submitted") StopSimulatorSession(); completion.TrySetResult(status == "Submitted" ? "submitted" : "uncertain"); return; }
            Receipt? active = core.Jobs().FirstOrDefault(r => r.Card.Id == card.Id && r.Card.Device == card.Device);
            // A missing job also gives "repeat", because its null Decision is not "ready".
            if (active?.Decision != "ready") { completion.TrySetResult("repeat"); return; }
            // Session requests count as approved. Otherwise the test hook decides, and a null
            // result falls through to the dialog.
            bool? approved = sessionId != null ? true : simulatorApprovalTest?.Invoke(card, target);
            if (approved is null)
            {
                // The window is restored and brought forward so the dialog is seen; its default
                // button is No.
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
                approved = MessageBox.Show(this, $"Тренажёр просит напечатать ОДНУ этикетку {card.Cell}.\nПринтер: {target}\nКод: {card.Barcode}\nЭто физическая печать учебной этикетки.", "Печать из тренажёра", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
            if (approved is not true) { completion.TrySetResult("cancelled"); return; }
            // This is checked again because the printer selection or emergency stop can change
            // while the dialog is open.
            if (target != printer.SelectedItem?.ToString() || emergencyStopped) { completion.TrySetResult("blocked"); return; }
            if (sessionId != null)
            {
                // The session is checked again after the wait, then the card id is claimed before
                // anything is sent.
                string? claimIssue = simulatorSession == null ? "session_inactive" : simulatorSession.Check(sessionId, card, target, SimulatorProfile(target), DateTimeOffset.UtcNow);
                if (claimIssue != null) { if (claimIssue is "session_changed" or "session_expired") StopSimulatorSession(); completion.TrySetResult(claimIssue); return; }
                simulatorSession!.Claim(card.Id);
            }
            string? guardIssue = null;
            // For session requests SendOne receives a callback that checks the session again,
            // stores any issue in guardIssue and returns false when there is one.
            await SendOne(card, target, sessionId == null ? null : () => { guardIssue = simulatorSession == null ? "session_inactive" : simulatorSession.Check(sessionId, card, target, SimulatorProfile(target), DateTimeOffset.UtcNow); return guardIssue == null; });
            if (guardIssue != null) { if (guardIssue is "session_changed" or "session_expired") StopSimulatorSession(); completion.TrySetResult(guardIssue); return; }
            if (sessionId != null && manual.Status(card) != "Submitted") StopSimulatorSession();
            // The result is read from manual status after the send: Submitted gives "submitted",
            // Submitting or Uncertain give "uncertain", and anything else gives "blocked".
            completion.TrySetResult(manual.Status(card) == "Submitted" ? "submitted" : manual.Status(card) is "Submitting" or "Uncertain" ? "uncertain" : "blocked");
        }
        catch (LicensePrintDeniedException) { if (sessionId != null) StopSimulatorSession(); completion.TrySetResult("license_required"); }
        catch { if (sessionId != null) StopSimulatorSession(); completion.TrySetResult("uncertain"); }
        finally { simulatorRequest = false; manualEntryOpen = false; UpdatePrintButton(); CaptureAutomaticJobs(); }
    }

    /// <summary>
    /// In test mode it changes no Windows startup setting and only shows a note.
    /// </summary>
    private sealed class StartupSettingsBinding
    {
        public bool test; public MainForm form;
        public StartupStatus? state; public bool syncing; public CheckBox startup;

        internal void Refresh()
        {
            if (test)
            {
                form.startupStatusNote.Text = "Изолированная проверка: настройки автозапуска Windows не изменяются.";
                form.startupWindowsSettings.Visible = false;
                return;
            }
            state = StartupPreferences.ReadStatus();
            // syncing is set while Checked is assigned, so OnStartupChanged ignores this change
            // and does not write it back to the preferences.
            syncing = true;
            try
            {
                startup.Checked = state.Requested;
                startup.Enabled = state.CanChangePreference;
            }
            finally { syncing = false; }
            form.startupStatusNote.Text = state.Message;
            // "enabled" is shown in teal, "off" in muted grey, and every other code in amber.
            form.startupStatusNote.ForeColor = state.Code == "enabled" ? Teal : state.Code == "off" ? Muted : Amber;
            form.startupWindowsSettings.Visible = state.Action != StartupAction.None;
            form.startupWindowsSettings.Text = state.Action switch { StartupAction.RepairRegistration => "Восстановить автозапуск", StartupAction.DisableRegistration => "Применить выключение", _ => "Открыть автозагрузку Windows" };
        }

        internal void OnStartupChanged(object? sender, EventArgs e)
        {
            if (test || syncing) return;
            try { StartupPreferences.Set(startup.Checked, StartupPreferences.InstalledExecutable); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { MessageBox.Show(form, "Не удалось изменить автозапуск. " + ex.Message, "Автозапуск ЯчейкаПро"); }
            // Refresh runs whether Set succeeded or failed, so the checkbox shows the status read
            // back afterwards.
            Refresh();
        }

        internal void OnStartupAction(object? sender, EventArgs e)
        {
            // state is null until the first Refresh; the action used is the one read at the last
            // Refresh.
            if (test || state is null) return;
            try
            {
                if (state.Action == StartupAction.RepairRegistration) StartupPreferences.Set(true, StartupPreferences.InstalledExecutable);
                else if (state.Action == StartupAction.DisableRegistration) StartupPreferences.Set(false, StartupPreferences.InstalledExecutable);
                else if (state.Action == StartupAction.WindowsSettings) Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or System.ComponentModel.Win32Exception) { MessageBox.Show(form, "Не удалось выполнить действие автозапуска. " + ex.Message, "Автозапуск ЯчейкаПро"); }
            Refresh();
        }

        internal void OnRefresh(object? sender, EventArgs e) => Refresh();
    }

    private sealed class PrintStopwatch
    {
        public Stopwatch total; public double mark; public MainForm form;
        public VirtualCard card;
        public string name;

        /// <summary>
        /// Returns the milliseconds since the previous mark and moves the mark; with 250 ms elapsed
        /// and mark 100 it returns 150 and sets mark to 250.
        /// </summary>
        internal double Lap()
        {
            double now = total.Elapsed.TotalMilliseconds;
            double result = now - mark;
            mark = now;
            return result;
        }
    }

    private sealed class NativeSubmit
    {
        public TaskCompletionSource<bool> done; public PrintStopwatch timing;

        /// <summary>
        /// An exception from submit is stored in done, so whoever awaits the task sees it.
        /// </summary>
        internal void Submit() { try { timing.form.submit(timing.card, timing.name); done.TrySetResult(true); } catch (Exception error) { done.TrySetException(error); } }
    }

    private sealed class DetailsLayout
    {
        public FlowLayoutPanel flow; public Label title; public MainForm form;

        internal void Fit()
        {
            // For example, a client width of 500 and a scrollbar width of 17 give 467; the width
            // never drops below 200.
            int width = Math.Max(200, flow.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 16);
            title.Width = width;
            foreach (Label control in new[] { form.detail, form.status })
            {
                // A height of 0 in MaximumSize means no height limit, so only the width is
                // bounded.
                control.MaximumSize = new Size(width, 0);
                control.Width = width;
            }
        }

        internal void OnResize(object? sender, EventArgs e) => Fit();

        internal void OnLayoutChanged(object? sender, EventArgs e)
        {
            // Layout changes cause a fit only while the details view is visible.
            if (form.detailsView.Visible)
                Fit();
        }
    }

    private async Task<(PrinterHealth Health, bool Reused)> CurrentPrinterHealth(string? name)
    {
        TimeSpan age = DateTimeOffset.UtcNow - printerCheckedAt;
        // A cached result is reused only for the same printer, a reusable health and a check under
        // two seconds old; a negative age, as when the clock moves back, forces a new check.
        if (checkedPrinter == name && ReusablePrinterHealth(printerHealth) && age >= TimeSpan.Zero && age < TimeSpan.FromSeconds(2)) return (printerHealth, true);
        return (await CheckPrinter(name, true), false);
    }
}
