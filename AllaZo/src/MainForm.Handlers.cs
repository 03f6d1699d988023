/*
 * Event handlers for the main window's helper dialogs and the settings page. The range dialog
 * confirms a numbered label range, warns when it overlaps a range already sent to the same
 * printer, and submits it through the form's range journal. The attention dialog lists saved
 * questions and either records an operator decision or resends one label, rechecking the job state
 * just before it acts. The busy and running flags block repeated actions and, in the attention
 * dialog, closing the window while a send runs. The other handlers run update checks on timers,
 * react to a printer change, and keep the scrolled two-column settings layout sized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AllaZo;

public sealed partial class MainForm : Form
{
    private sealed partial class RangeDialog
    {
        /// <summary>
        /// Runs as an async void click handler, so the outer catch reports any failure that escapes
        /// the inner handling instead of letting it reach the message loop.
        /// </summary>
        internal async void SendRange(object? sender, EventArgs e)
        {
            try
            {
                // Ignores repeated clicks while a send from this dialog is still in progress.
                if (running)
                {
                    return;
                }
                var first = (int)start.Value;
                var total = (int)count.Value;
                int last;
                try
                {
                    // An ArgumentException from computing the last number is shown in the status
                    // label, and nothing is sent.
                    last = RangeEnd(first, total);
                }
                catch (ArgumentException ex)
                {
                    state.Text = ex.Message;
                    return;
                }
                // The overlap warning is built only for a new operation. A saved operation
                // overlaps when it is on this printer, has submitted labels, and its range [Start,
                // Start+Count−1] meets [first, last]. For example, Start 100 and Count 50 cover
                // 100–149, so first 140 and last 160 trigger the warning.
                var warning = selectedOperation == null && allOperations.Any(x =>
                    x.Printer == owner.name && x.Submitted > 0 && first <= x.Start + x.Count - 1 && !(last < x.Start))
                    ? "\nВНИМАНИЕ: номера пересекаются с прежним диапазоном. Это новый тираж: уже переданные номера будут напечатаны повторно."
                    : "";
                if (MessageBox.Show(dialog,
                        $"Передать {total} этикеток: {first}–{last}?\nПринтер: {owner.name}\nБез QR. Автопечать приёмки временно подождёт и возобновится после закрытия окна, если нет защитной остановки." + warning,
                        "Подтверждение диапазона", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                // A saved operation can be resumed only on the printer it was stored with, and
                // only after ResolveRangeUnknown agrees to continue.
                if (selectedOperation != null)
                {
                    if (selectedOperation.Printer != owner.name)
                    {
                        state.Text = "Выберите сохранённый принтер в настройках: " + selectedOperation.Printer;
                        return;
                    }
                    if (!owner.form.ResolveRangeUnknown(selectedOperation))
                    {
                        return;
                    }
                }
                // The inputs stay locked until the finally block. The stop flag is read through
                // the lambda passed below, so setting it later is seen during the send.
                running = true;
                stop = false;
                go.Enabled = start.Enabled = count.Enabled = recovery.Enabled = abandon.Enabled = false;
                close.Text = "Остановить";
                try
                {
                    // Resumes the selected operation or creates a journal entry. Its device comes
                    // from the first current job's card, or is null when there are no jobs.
                    var operation = selectedOperation
                        ?? owner.form.RangeJournal().Create(first, total, owner.name, settings,
                            owner.form.core.Jobs().FirstOrDefault()?.Card.Device);
                    await owner.form.SendRangeOperation(operation, () => stop,
                        n => state.Text = $"Передано в очередь: {n} из {total}");
                    // Submitted and State are read from the operation after the send returns. The
                    // second part of the message depends on whether the state became "complete".
                    state.Text = $"Передано в очередь: {operation.Submitted} из {total}. "
                        + (operation.State == "complete" ? "Операция завершена." : "Остаток сохранён для продолжения.");
                }
                catch (Exception ex)
                {
                    state.Text = "Отправка остановлена: " + ex.Message;
                }
                finally
                {
                    // Only Close is re-enabled. Go stays disabled and is labelled as finished, so
                    // this dialog cannot start a second send.
                    running = false;
                    close.Enabled = true;
                    close.Text = "Закрыть";
                    go.Text = "Завершено";
                    go.Enabled = false;
                }
            }
            catch (Exception)
            {
                // Reached when an exception escapes the inner handling, for example from a status
                // update.
                owner.form.ReportPrintError("Операция диапазона остановлена. Проверьте журнал и сохраните диагностику. Автоматического повтора нет.");
            }
        }
    }

    private sealed class PrinterSelection
    {
        public PrinterPreferences preferences;
        public MainForm form;

        internal void SavePreference()
        {
            // Saves only when a preferences object exists and the selection is a string.
            if (preferences != null && form.printer.SelectedItem is string name)
            {
                try
                {
                    preferences.Save(name);
                }
                catch
                {
                    // A failed save leaves the current selection in effect; only persistence
                    // across restarts is lost.
                    MessageBox.Show("Принтер выбран, но сохранить выбор не удалось. После перезапуска выберите его снова.");
                }
            }
        }

        /// <summary>
        /// Stops any simulator session before the new printer is saved and used. The print button
        /// is refreshed last, after health and label layout are reloaded.
        /// </summary>
        internal void Printer_Changed(object? sender, EventArgs e)
        {
            form.StopSimulatorSession();
            SavePreference();
            form.PrinterTargetChanged();
            form.RefreshPrinterHealth();
            form.LoadLabelLayout();
            form.UpdatePrintButton();
        }
    }

    private sealed class UpdateTimers
    {
        public System.Windows.Forms.Timer startupUpdate;
        public System.Windows.Forms.Timer updateTimer;
        public PrinterSelection selection;

        internal async void StartupUpdate_Tick(object? sender, EventArgs e)
        {
            // The startup timer is stopped on its first tick, so it fires only once after
            // Form_Shown starts it.
            startupUpdate.Stop();
            // The form may close before the tick arrives; no check runs then.
            if (selection.form.IsDisposed)
            {
                return;
            }
            await selection.form.CheckUpdate(false);
        }

        internal void Form_Shown(object? sender, EventArgs e)
        {
            startupUpdate.Start();
        }

        internal async void UpdateTimer_Tick(object? sender, EventArgs e)
        {
            // The next interval is 21,600,000 ms (6 hours) plus a random 0–900,000 ms, because
            // GetInt32's upper bound is exclusive. It is set before the await. For example,
            // 450,000 gives 22,050,000 ms, about 6 h 7.5 min.
            updateTimer.Interval = 21600000 + RandomNumberGenerator.GetInt32(0, 900001);
            await selection.form.CheckUpdate(false);
        }

        /// <summary>
        /// Both timers are disposed when the form closes, so no tick runs after that.
        /// </summary>
        internal void Form_FormClosed(object? sender, FormClosedEventArgs e)
        {
            startupUpdate.Dispose();
            updateTimer.Dispose();
        }
    }

    private sealed class AttentionDialog
    {
        public ListView list;
        public Button send;
        public bool busy;
        public Button exists;
        public Button dismiss;
        public Label explanation;
        public Label note;
        public Form dialog;
        public Button close;
        public MainForm form;

        /// <summary>
        /// Returns null unless exactly one row is selected, and also when that row's Tag is not an
        /// AttentionItem.
        /// </summary>
        internal AttentionItem? Selected()
        {
            if (list.SelectedItems.Count != 1)
            {
                return null;
            }
            return list.SelectedItems[0].Tag as AttentionItem;
        }

        internal void UpdateButtons()
        {
            var item = Selected();
            // Sending needs a known result and a chosen printer. Recording "exists" or "dismiss"
            // needs neither, so unknown rows can still be resolved. All three are blocked while
            // busy or after an emergency stop.
            send.Enabled = !busy && item != null && !item.Unknown && form.printer.SelectedItem != null && !form.emergencyStopped;
            exists.Enabled = dismiss.Enabled = !busy && !form.emergencyStopped && item != null;
            // The text shows the diagnostic's message and action, then a hint chosen for an
            // unknown result, a missing printer, or a note about the recheck before sending.
            explanation.Text = item == null
                ? "Выберите строку для подробностей."
                : form.CardDiagnostic(item.Card, item.Entry.Decision).Message + "\n"
                    + form.CardDiagnostic(item.Card, item.Entry.Decision).Action + "\n"
                    + (item.Unknown
                        ? "Кнопки ниже записывают решение оператора, но не меняют неизвестный ответ принтера."
                        : form.printer.SelectedItem == null
                            ? "Для печати выберите принтер в настройках. Решение без печати можно записать сейчас."
                            : "Перед отправкой программа повторно проверит актуальность товара и ячейки.");
        }

        internal void Reload()
        {
            // Remembers the selected card's Id so the same row can be selected again after the
            // list is rebuilt.
            var selectedId = Selected()?.Card.Id;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var row in form.AttentionRows())
            {
                var item = new ListViewItem(new[]
                {
                    row.Card.ObservedAt.ToLocalTime().ToString("dd.MM HH:mm:ss"),
                    row.Card.Pvz?.Name ?? "Не определён",
                    row.Card.Cell,
                    row.Unknown ? "Результат неизвестен" : row.Message
                })
                { Tag = row };
                // Rows with an unknown printer result get a distinct background and text colour.
                if (row.Unknown)
                {
                    item.BackColor = Color.FromArgb(255, 244, 220);
                    item.ForeColor = Color.FromArgb(130, 76, 16);
                }
                list.Items.Add(item);
                if (row.Card.Id == selectedId)
                {
                    item.Selected = true;
                }
            }
            list.EndUpdate();
            // When the previous card is gone, the first row is selected so the explanation has
            // something to show.
            if (list.SelectedItems.Count == 0 && list.Items.Count > 0)
            {
                list.Items[0].Selected = true;
            }
            form.recoveryRevision = -1L;
            UpdateButtons();
            // Runs after UpdateButtons so that, for an empty list, this text replaces the "select
            // a row" prompt.
            if (list.Items.Count == 0)
            {
                explanation.Text = "Все сохранённые вопросы разобраны. История отправок сохранена.";
            }
        }

        internal void StorageFailed()
        {
            // Stops printing on the form and disables all three action buttons. The note tells the
            // operator that the decision was not saved.
            form.StopAfterStorageFailure();
            note.Text = "Не удалось сохранить решение. Печать остановлена. Данные сохранены; проверьте диск и подготовьте диагностику.";
            send.Enabled = exists.Enabled = dismiss.Enabled = false;
        }

        internal void Resolve(string outcome)
        {
            var item = Selected();
            if (busy || item == null)
            {
                return;
            }
            // Only the two outcome strings "paper_exists" and "not_needed" are passed in; any
            // other value gets the "not needed" question.
            var question = outcome == "paper_exists"
                ? "Подтверждаете, что этикетка уже есть на нужном товаре?"
                : "Убрать эту этикетку из списка без печати?";
            if (MessageBox.Show(dialog,
                    question + "\nПВЗ: " + (item.Card.Pvz?.Name ?? "Не определён") + " · ячейка " + item.Card.Cell + "\nИстория передачи принтеру сохранится.",
                    "Решение оператора", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                // The recheck and both writes happen under the core's Gate lock, so the job state
                // cannot change between CanResolve and the save.
                lock (form.core.Gate)
                {
                    var queued = form.FindQueued(item.Card);
                    // The job may have changed since the list was drawn. When the policy refuses,
                    // the list is reloaded and nothing is written.
                    if (!AttentionPolicy.CanResolve(queued, form.manual.Status(item.Card)))
                    {
                        note.Text = "Состояние задания изменилось. Список обновлён; решение не записано.";
                        Reload();
                        return;
                    }
                    // Only a held queue entry without a manual status is marked dismissed in the
                    // queue. The operator's decision is saved to the attention store in every case
                    // that reaches this point.
                    if (queued.State == "held" && form.manual.Status(item.Card) == null)
                    {
                        form.core.Queue.Set(item.Card, "dismissed", outcome == "paper_exists"
                            ? "Оператор подтвердил: этикетка уже есть"
                            : "Оператор решил: этикетка не нужна");
                    }
                    form.AttentionStore().Save(item.Card, outcome);
                }
                // Reloading and refreshing jobs happen after the lock is released.
                Reload();
                form.RefreshJobs();
            }
            catch
            {
                // Any exception from the recheck, the writes or the reload is treated as a storage
                // failure.
                StorageFailed();
            }
        }

        internal void Exists_Click(object? sender, EventArgs e)
        {
            Resolve("paper_exists");
        }

        internal void Dismiss_Click(object? sender, EventArgs e)
        {
            Resolve("not_needed");
        }

        internal void List_SelectedIndexChanged(object? sender, EventArgs e)
        {
            UpdateButtons();
        }

        internal async void Send_Click(object? sender, EventArgs e)
        {
            var item = Selected();
            // Repeats UpdateButtons' guard, because the state may have changed since the button
            // was enabled. The printer name is captured here for the confirmation and the send.
            if (busy || item == null || item.Unknown || form.printer.SelectedItem is not string printerName)
            {
                return;
            }
            var settings = form.CardForPrinter(item.Card, printerName, false).LabelSettings;
            if (MessageBox.Show(dialog,
                    $"Напечатать одну этикетку {item.Card.Cell}?\nПВЗ: {item.Card.Pvz?.Name ?? "Не определён"}\nПринтер: {printerName} · {settings.Width} × {settings.Height} мм\nПроверьте товар и отсутствие этикетки. Автопечать временно подождёт до закрытия окна.",
                    "Восстановление этикетки", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            // The busy flag disables the actions and blocks closing the dialog through
            // Dialog_FormClosing. The form's recoveryPrinting flag is raised at the same time and
            // lowered together with it in the finally block.
            busy = form.recoveryPrinting = true;
            UpdateButtons();
            close.Enabled = false;
            try
            {
                try
                {
                    var queued = form.FindQueued(item.Card);
                    // Rechecks, after the confirmation, that the same printer is still selected
                    // and that the policy still allows a restore. The early return still runs the
                    // finally block, which reloads the list.
                    if (printerName != form.printer.SelectedItem?.ToString()
                        || !AttentionPolicy.CanRestore(queued, form.manual.Status(item.Card),
                            form.core.NewerKnownPositionReason(item.Card), form.AttentionStore().Find(item.Card)))
                    {
                        note.Text = "Задание или принтер изменились. Этикетка не отправлена; список обновлён.";
                        return;
                    }
                    await form.SendOne(item.Card, printerName, null);
                    // A "Submitted" manual status only means the job reached the print queue; the
                    // printout itself is not confirmed.
                    note.Text = form.manual.Status(item.Card) == "Submitted"
                        ? "Задание передано в очередь. Выход бумаги не подтверждается."
                        : "Отправка не подтверждена. Проверьте причину в списке; автоматического повтора нет.";
                }
                catch (LicensePrintDeniedException ex)
                {
                    // A licence refusal sends nothing and is no storage failure; its reason is shown.
                    note.Text = ex.Message;
                }
                catch
                {
                    // Any failure other than a licence refusal is handled as a storage failure.
                    StorageFailed();
                }
            }
            finally
            {
                // Flags are cleared before the reload, so UpdateButtons inside Reload can enable
                // the actions again.
                busy = form.recoveryPrinting = false;
                close.Enabled = true;
                try
                {
                    // A failed reload is also reported as a storage failure rather than escaping
                    // the async void handler.
                    Reload();
                }
                catch
                {
                    StorageFailed();
                }
                form.UpdatePrintButton();
            }
        }

        internal void Close_Click(object? sender, EventArgs e)
        {
            dialog.Close();
        }

        internal void Dialog_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Keeps the dialog open while a send is in progress.
            if (busy)
            {
                e.Cancel = true;
            }
        }
    }

    private sealed class SettingsLayout
    {
        public bool repeatSync;
        public AppearanceCombo repeatWindow;
        public MainForm form;
        public int[] intervals;
        public Label repeatHelp;
        public FlowLayoutPanel advancedFields;
        public bool sizing;
        public Panel scroll;
        public TableLayoutPanel content;
        public FlowLayoutPanel left;
        public FlowLayoutPanel right;
        public Panel advancedCard;
        public Button advancedButton;

        internal void RepeatWindow_Changed(object? sender, EventArgs e)
        {
            // repeatSync is raised while the handler puts back the old index itself, so that
            // change is not saved again.
            if (repeatSync || repeatWindow.SelectedIndex < 0)
            {
                return;
            }
            try
            {
                // intervals holds the seconds for each combo entry, in the same order as the
                // entries.
                form.core.SetRepeatWindowSeconds(intervals[repeatWindow.SelectedIndex]);
                repeatHelp.Text = "После интервала новый скан печатается снова. Пробел и кнопка повтора работают сразу.";
            }
            catch
            {
                // On a failed save, the combo is put back to the entry matching the interval the
                // core still holds.
                repeatSync = true;
                repeatWindow.SelectedIndex = Array.IndexOf(intervals, form.core.RepeatWindowSeconds);
                repeatSync = false;
                MessageBox.Show(form, "Не удалось сохранить интервал повторного сканирования. Прежний параметр сохранён.", "Настройки");
            }
        }

        internal void AdvancedFields_Resize(object? sender, EventArgs e)
        {
            foreach (Control field in advancedFields.Controls)
            {
                // Each advanced field fills the panel width but never goes below 100 pixels.
                field.Width = Math.Max(100, advancedFields.ClientSize.Width - 2);
            }
        }

        internal void OpenExtensionFolder_Click(object? sender, EventArgs e)
        {
            form.OpenInstalledExtensionFolder();
        }

        internal void OpenExtensionUpdates_Click(object? sender, EventArgs e)
        {
            form.OpenChromeExtensionUpdates();
        }

        internal void Arrange()
        {
            // The sizing flag stops re-entry, because resizing children raises the Layout and
            // Resize events that call Arrange again.
            if (sizing || scroll.IsDisposed)
            {
                return;
            }
            sizing = true;
            try
            {
                // AutoScrollPosition reads back negative offsets, which is why the saved Y is
                // negated when it is restored below.
                var position = scroll.AutoScrollPosition;
                scroll.AutoScroll = false;
                scroll.AutoScrollMinSize = Size.Empty;
                content.Location = Point.Empty;
                // Height is the taller column's sum of child heights plus vertical margins, plus
                // 62. For example, children summing to 618 on the left and 500 on the right give
                // 680.
                var height = Math.Max(
                    left.Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical),
                    right.Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical)) + 62;
                // Width is at least 850 and leaves room for the vertical scroll bar, so no
                // horizontal bar is needed at normal sizes.
                content.Size = new Size(Math.Max(850, scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2), height);
                foreach (var column in new[] { left, right })
                {
                    foreach (Control control in column.Controls)
                    {
                        control.Width = Math.Max(260, column.ClientSize.Width - 2);
                    }
                }
                // Scrolling is re-enabled only after the new minimum size is set. The layout then
                // runs before the old position is restored, so that position fits the new extent.
                scroll.AutoScrollMinSize = new Size(0, height);
                scroll.AutoScroll = true;
                scroll.PerformLayout();
                scroll.AutoScrollPosition = new Point(0, -position.Y);
            }
            finally
            {
                sizing = false;
            }
        }

        internal void AdvancedButton_Click(object? sender, EventArgs e)
        {
            var visible = !advancedFields.Visible;
            advancedFields.Visible = visible;
            // The card is 650 pixels tall when open and 90 when closed, scaled by the button
            // height over 38. For example, a 57-pixel button gives a ratio of 1.5, so 975 or 135.
            advancedCard.Height = (int)Math.Ceiling((visible ? 650 : 90) * (advancedButton.Height / 38d));
            advancedButton.Text = visible ? "Дополнительные параметры  −" : "Дополнительные параметры  +";
            advancedButton.AccessibleName = visible ? "Скрыть дополнительные параметры" : "Показать дополнительные параметры";
            Arrange();
        }

        internal void Scroll_Resize(object? sender, EventArgs e)
        {
            Arrange();
        }

        internal void Left_Layout(object? sender, EventArgs e)
        {
            Arrange();
        }

        internal void Right_Layout(object? sender, EventArgs e)
        {
            Arrange();
        }

        internal void Form_Resize(object? sender, EventArgs e)
        {
            // Arranges only when the settings view is visible.
            if (form.settingsView.Visible)
            {
                Arrange();
            }
        }
    }

    private sealed class RepeatRestore
    {
        public Button restoreRepeat;
        public SettingsLayout layout;

        internal void RestoreRepeat_Click(object? sender, EventArgs e)
        {
            try
            {
                // Saves the interval currently selected in the combo. The button is disabled only
                // after the save succeeds, so a failure leaves it available to try again.
                layout.form.core.SetRepeatWindowSeconds(layout.intervals[layout.repeatWindow.SelectedIndex]);
                layout.repeatHelp.Text = "Интервал восстановлен. Прежний повреждённый файл сохранён отдельно.";
                restoreRepeat.Enabled = false;
            }
            catch
            {
                MessageBox.Show(layout.form, "Не удалось восстановить параметр. Прежний файл не удалён.", "Настройки");
            }
        }
    }

    private sealed partial class CardSession
    {
        public MainForm form;
        public TaskCompletionSource<string> completion;
        public VirtualCard card;
        public string sessionId;

        internal void Print() => form.PrintSimulatorCard(card, sessionId, completion);

        /// <summary>
        /// A receipt matches only when both the card Id and the Device are equal.
        /// </summary>
        internal bool IsCard(Receipt r)
        {
            return r.Card.Id == card.Id && r.Card.Device == card.Device;
        }
    }
}
