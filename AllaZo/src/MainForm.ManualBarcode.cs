/*
 * Lets the user type a product code, previews it as a barcode label and sends it, with a chosen
 * number of copies, to the selected printer. While it runs, manualEntryOpen and then printing are
 * set, so CanOpenBarcode is false and the print button is refreshed. Its finally block clears both
 * flags and calls CaptureAutomaticJobs. The layout comes from the printer's stored preferences,
 * else the core's legacy layout, else the editor draft. After the dialog closes with OK, the
 * printer target, its health and the license pause are each checked again before PrintWorker sends
 * the job, and a change aborts with an error instead of sending.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace AllaZo
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// True only when there is no emergency stop, print, update, range print or open manual
        /// entry, the label settings are readable and a printer is selected.
        /// </summary>
        bool CanOpenBarcode => !emergencyStopped
            && !printing && !updating && !rangePrinting && !manualEntryOpen
            && !labelBroken && printer.SelectedItem is string;

        /// <summary>
        /// Prints a barcode typed in by hand. It refuses while licensing is
        /// paused and re-checks the printer before sending.
        /// </summary>
        async Task PrintManualBarcode()
        {
            // The printer name is taken from the selection once here and used for the rest of the
            // call.
            if (!CanOpenBarcode || printer.SelectedItem is not string name)
                return;
            // Set only after the send returns, and read after the flags are cleared to show the
            // tray notice.
            bool submitted = false;
            manualEntryOpen = true;
            UpdatePrintButton();
            try
            {
                string? blocked = LicensePauseReason();
                if (blocked != null)
                {
                    ReportPrintError("Печать не начата: " + blocked);
                    return;
                }
                LabelSettings barcodeSettings = labelPreferences?.Load(name)
                    ?? core.LegacyLayout ?? DraftLabel();
                PrintTransport transport = TransportForPrinter(name);
                // The preview uses the transport's own dpi for tspl and 203 for any other mode.
                int dpi = transport.Mode == "tspl"
                    ? transport.Dpi : 203;
                using Form dialog = new()
                {
                    Text = "Печать штрихкода",
                    ClientSize = new Size(510, 410),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MinimizeBox = false, MaximizeBox = false,
                    ShowInTaskbar = false
                };
                dialog.AutoScaleMode = AutoScaleMode.Font;
                dialog.Font = Font;
                dialog.BackColor = BackColor;
                TableLayoutPanel layout = new()
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(18),
                    ColumnCount = 1, RowCount = 6
                };
                foreach (int height in new[] { 25, 34, 170, 53, 37, 45 })
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                dialog.Controls.Add(layout);
                layout.Controls.Add(new Label
                {
                    Text = "Код товара",
                    AutoSize = true, Margin = new Padding(3, 2, 3, 0)
                });
                // Declared ahead of the local functions that capture them and assigned below.
                // RefreshBarcodePreview is first called only after all of them exist.
                TextBox code;
                PictureBox preview;
                Label note;
                NumericUpDown copies;
                Button confirm;
                // The preview is redrawn on every edit. A code Render refuses shows Render's own
                // reason and disables the print button.
                void RefreshBarcodePreview()
                {
                    // The old image is disposed only after the picture box holds the new one or
                    // null.
                    Image? old = preview.Image;
                    try
                    {
                        preview.Image = CreateBarcodePrintJob(barcodeSettings, barcodeSettings.Qr != "none").Render(dpi);
                        note.Text = $"Этикетка {barcodeSettings.Width} × {barcodeSettings.Height} мм · {name}";
                        confirm.Enabled = true;
                    }
                    catch (ArgumentException exception)
                    {
                        // An ArgumentException from building or rendering the job means the code
                        // is refused. Its message is shown and printing is disabled. Other
                        // exception types are not caught here.
                        preview.Image = null;
                        note.Text = exception.Message;
                        confirm.Enabled = false;
                    }
                    old?.Dispose();
                }
                BarcodePrintJob CreateBarcodePrintJob(LabelSettings settings, bool qr)
                {
                    // The settings are copied so the Qr change never alters barcodeSettings. The
                    // copy count is read from the box at call time.
                    LabelSettings copy = LabelPreferences.Copy(settings);
                    copy.Qr = qr ? "right" : "none";
                    return new BarcodePrintJob(code.Text, copy, (int)copies.Value);
                }
                // Input is limited to 81 characters.
                code = new()
                {
                    Dock = DockStyle.Fill,
                    AccessibleName = "Код товара",
                    MaxLength = 81
                };
                layout.Controls.Add(code);
                preview = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle,
                    SizeMode = PictureBoxSizeMode.CenterImage,
                    AccessibleName = "Предпросмотр штрихкода"
                };
                layout.Controls.Add(preview);
                note = new Label { Dock = DockStyle.Fill, ForeColor = Muted, AutoEllipsis = true };
                layout.Controls.Add(note);
                copies = new NumericUpDown
                {
                    Minimum = 1, Maximum = BarcodePrintJob.MaximumCopies, Value = 1,
                    Width = 70, AccessibleName = "Копий"
                };
                FlowLayoutPanel copiesRow = new()
                {
                    Dock = DockStyle.Fill
                };
                copiesRow.Controls.Add(new Label
                {
                    Text = "Копий", AutoSize = true,
                    Margin = new Padding(3, 5, 10, 0)
                });
                copiesRow.Controls.Add(copies);
                layout.Controls.Add(copiesRow);
                FlowLayoutPanel buttons = new()
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft
                };
                confirm = new()
                {
                    Text = "Напечатать",
                    Width = 146,
                    Height = 36, DialogResult = DialogResult.OK
                };
                Button cancel = new()
                {
                    Text = "Отмена",
                    Width = 105,
                    Height = 36,
                    DialogResult = DialogResult.Cancel
                };
                StyleButton(confirm, true);
                StyleButton(cancel, false);
                buttons.Controls.Add(confirm);
                buttons.Controls.Add(cancel);
                layout.Controls.Add(buttons);
                // Enter and Escape map to the two buttons. Because confirm carries DialogResult
                // OK, pressing it closes the dialog with OK.
                dialog.AcceptButton = confirm;
                dialog.CancelButton = cancel;
                code.TextChanged += (_, _) => RefreshBarcodePreview();
                RefreshBarcodePreview();
                dialog.ActiveControl = code;
                try
                {
                    // The preview image is disposed whether the dialog is confirmed or cancelled.
                    // The using declaration disposes the dialog itself when the method ends.
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                }
                finally { preview.Image?.Dispose(); }
                // The job is rebuilt from the final text and copy count rather than taken from the
                // preview.
                var job = CreateBarcodePrintJob(barcodeSettings, barcodeSettings.Qr != "none");
                printing = true;
                UpdatePrintButton();
                // The generation taken before the await detects a printer change made during the
                // health query, even when the same name is selected again.
                long generation = printerTargetGeneration;
                var (health, _) = await CurrentPrinterHealth(name);
                if (generation != printerTargetGeneration
                    || name != printer.SelectedItem?.ToString()
                    || emergencyStopped)
                {
                    ReportPrintError("Принтер или состояние печати изменились. Штрихкод не отправлен.");
                    return;
                }
                if (health.Unavailable)
                {
                    ReportPrintError(health.Text + ". Штрихкод не отправлен.");
                    return;
                }
                // The license pause is checked a second time because it can change while the
                // dialog is open and while the health query runs.
                blocked = LicensePauseReason();
                if (blocked != null)
                {
                    ReportPrintError("Печать не начата: " + blocked);
                    return;
                }
                try
                {
                    await PrintWorker.SendBarcodeAsync(job, name,
                        transport,
                        license?.WorkerPermit);
                    submitted = true;
                }
                catch
                {
                    // A failed send drops the cached printer health, so the next check queries the
                    // printer again.
                    InvalidatePrinterHealth();
                    ReportPrintError("Передача штрихкода не подтверждена. Проверьте принтер и очередь Windows перед повтором.");
                }
            }
            catch (Exception exception)
            {
                ReportPrintError("Не удалось подготовить штрихкод: " + exception.Message);
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the flags never stay
                // set.
                printing = false;
                manualEntryOpen = false;
                UpdatePrintButton();
                CaptureAutomaticJobs();
            }
            // The notice appears only when SendBarcodeAsync returned without throwing.
            if (submitted)
                tray.ShowBalloonTip(3000, "ЯчейкаПро",
                    "Штрихкод передан в очередь печати Windows.", ToolTipIcon.Info);
        }
    }
}
