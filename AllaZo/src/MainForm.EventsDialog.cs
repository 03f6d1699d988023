/*
 * Shows the event journal in a single modeless window owned by the main form, with a summary
 * label, a five-column list, a detail area and a close button. A second request only brings the
 * open window forward. PopulateEvents fills the list once at opening and then every two seconds
 * from a WinForms timer. Selecting a row shows the event's message with its non-blank fields
 * beneath it. The window's lifetime is tied to the main form: disposing the main form closes it,
 * and closing it clears the stored reference and unhooks that handler.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace AllaZo
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Opens the local event journal. The dialog polls only while visible.
        /// </summary>
        void ShowEventsDialog()
        {
            // Only one journal window exists at a time, and a disposed one counts as absent.
            if (eventsDialog != null && !eventsDialog.IsDisposed)
            {
                eventsDialog.Activate();
                return;
            }
            Form dialog = new()
            {
                Text = "ЯчейкаПро · Журнал событий",
                ClientSize = new Size(1040, 620),
                MinimumSize = new Size(820, 500),
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                Font = Font,
                BackColor = Canvas,
                Padding = new Padding(16)
            };
            // Stored before the window is shown, so a later call finds and activates it.
            eventsDialog = dialog;
            TableLayoutPanel layout = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            // Row heights are 52 px for the summary, the remaining space for the list, 100 px for
            // the detail text and 42 px for the button row.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            dialog.Controls.Add(layout);
            Label summary = new()
            {
                Dock = DockStyle.Fill, ForeColor = Muted
            };
            layout.Controls.Add(summary, 0, 0);
            ListView list = new()
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                AccessibleName = "Журнал связи и состояния программы"
            };
            list.Columns.Add("Время события", 150);
            list.Columns.Add("Источник", 110);
            list.Columns.Add("Что произошло", 420);
            list.Columns.Add("В очереди", 90);
            list.Columns.Add("Ячейка", 90);
            layout.Controls.Add(list, 0, 1);
            Label detailText = new()
            {
                Dock = DockStyle.Fill,
                ForeColor = Ink,
                Padding = new Padding(0, 12, 0, 0)
            };
            layout.Controls.Add(detailText, 0, 2);
            Button close = new()
            {
                Text = "Закрыть",
                Dock = DockStyle.Right,
                Width = 130
            };
            StyleButton(close, false);
            layout.Controls.Add(close, 0, 3);
            close.Click += (_, _) => dialog.Close();
            list.SelectedIndexChanged += (_, _) =>
            {
                // Rows whose Tag is not a JournalEvent are ignored, leaving the detail text as it
                // was.
                if (list.SelectedItems.Count == 0
                    || list.SelectedItems[0].Tag is not JournalEvent item)
                    return;
                // Kind, Status, Mode, Code and Error are trimmed, blank ones dropped and the rest
                // joined by three spaces. For example, Kind "print" and Error " timeout " with the
                // others empty give "print   timeout". With all five blank, only the message is
                // shown.
                string detail = string.Join("   ", new[]
                {
                    item.Kind, item.Status, item.Mode, item.Code, item.Error
                }.Where(value => !string.IsNullOrWhiteSpace(value))
                 .Select(value => value!.Trim()));
                detailText.Text = detail == ""
                    ? item.Message
                    : item.Message + "\n" + detail;
            };
            System.Windows.Forms.Timer poll = new()
            {
                Interval = 2000
            };
            poll.Tick += (_, _) => PopulateEvents(dialog, list, summary);
            // Kept in a variable so the same delegate can be removed from Disposed when the window
            // closes.
            EventHandler closeWithOwner = (_, _) => dialog.Close();
            // Closing the window stops and disposes the timer, so no ticks reach a disposed list, and
            // drops the main form's hold on the closed window.
            dialog.FormClosed += (_, _) =>
            {
                poll.Stop();
                poll.Dispose();
                eventsDialog = null;
                Disposed -= closeWithOwner;
            };
            Disposed += closeWithOwner;
            // Filled once before the timer starts, so the list is not empty during the first two
            // seconds.
            PopulateEvents(dialog, list, summary);
            poll.Start();
            // Showing with this form as owner keeps the window modeless and above the main form.
            dialog.Show(this);
        }
    }
}
