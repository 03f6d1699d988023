/*
 * Prints one label that carries only a cell number typed by the user, without a QR code.
 * PrintManualCell takes the label size from the selected job's card, else the first job's card,
 * else the stored layout for layoutPrinter, else default settings. It then builds a card with
 * CreateManualCell, records it through core.Accept and sends it through SendOne. The card is
 * marked as Synthetic, with the LOCAL-MANUAL pickup point and the MANUAL-CELL barcode, which is
 * exactly what IsManualCell tests. manualEntryOpen is held while this runs and cleared in finally,
 * followed by CaptureAutomaticJobs.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AllaZo
{
    public sealed partial class MainForm
    {
        async Task PrintManualCell()
        {
            // Returns quietly when stopped, printing, updating or when no printer is selected.
            if (emergencyStopped || printing || updating
                || printer.SelectedItem is not string printerName)
                return;
            manualEntryOpen = true;
            try
            {
                // The selected row's Tag is cast to Receipt to reach its card.
                VirtualCard? sample = jobs.SelectedItems.Count > 0
                    ? ((Receipt)jobs.SelectedItems[0].Tag!).Card
                    : core.Jobs().FirstOrDefault()?.Card;
                LabelSettings settings;
                if (sample != null)
                    settings = CardForPreview(sample).LabelSettings;
                else if (layoutPrinter != null)
                    settings = labelPreferences?.Load(layoutPrinter) ?? DraftLabel();
                else
                    settings = new LabelSettings();
                // QR is switched off for this label, whichever source supplied the settings.
                settings.Qr = "none";
                using Form dialog = new()
                {
                    Text = "Ручная ячейка",
                    ClientSize = new Size(420, 250),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false, MinimizeBox = false,
                    ShowInTaskbar = false,
                    Font = Font,
                    Padding = new Padding(20)
                };
                Label numberLabel = new()
                {
                    Text = "Номер ячейки",
                    Location = new Point(20, 20),
                    AutoSize = true
                };
                TextBox number = new()
                {
                    Location = new Point(20, 49),
                    Width = 380,
                    MaxLength = 17, Font = new Font("Segoe UI", 18),
                    PlaceholderText = "32-1"
                };
                Label note = new()
                {
                    Text = $"Только ячейка и сайт, без QR · {settings.Width} × {settings.Height} мм",
                    Location = new Point(20, 99),
                    Size = new Size(380, 40)
                };
                Label error = new()
                {
                    Location = new Point(20, 143),
                    Size = new Size(380, 35),
                    ForeColor = Color.DarkRed
                };
                Button ok = new()
                {
                    Text = "Напечатать одну",
                    Location = new Point(20, 190),
                    Size = new Size(225, 40)
                };
                Button cancel = new()
                {
                    Text = "Отмена",
                    Location = new Point(260, 190),
                    Size = new Size(140, 40),
                    DialogResult = DialogResult.Cancel
                };
                StyleButton(ok, true);
                StyleButton(cancel, false);
                ok.Click += (_, _) =>
                {
                    string value = number.Text.Trim().ToUpperInvariant();
                    // After trimming and upper-casing, accepted forms are 1–6 digits optionally
                    // followed by a dash and 1–6 more digits, with an optional КГТ- prefix, or П-
                    // with a number from 1 to 999999 without a leading zero. For example " 32-1 "
                    // becomes 32-1 and п-4 becomes П-4, but П-04 is rejected.
                    if (!Regex.IsMatch(value, @"^(?:(?:КГТ-)?\d{1,6}(?:-\d{1,6})?|П-[1-9][0-9]{0,5})$"))
                    {
                        error.Text = "Введите номер, например 32-1 или П-4.";
                        return;
                    }
                    // The normalized value is written back, so CreateManualCell receives the same
                    // text that passed the check.
                    number.Text = value;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                dialog.Controls.AddRange(new Control[] { numberLabel, number, note, error, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // Checked again after the modal dialog, since a print or update may have started
                // while it was open.
                if (printing || updating)
                    return;
                var job = CreateManualCell(number.Text, sample?.Device, settings);
                // The card must be recorded before sending. Any answer other than "accepted"
                // throws, and the catch below shows the message.
                if (core.Accept(job, false) != "accepted")
                    throw new InvalidOperationException("Не удалось сохранить ручную этикетку.");
                await SendOne(job, printerName, null);
            }
            catch (Exception exception)
            {
                // Any failure, including a rejection in CreateManualCell, ends in a message box
                // instead of propagating.
                MessageBox.Show("Ручная печать не завершена: " + exception.Message);
            }
            finally
            {
                manualEntryOpen = false;
                CaptureAutomaticJobs();
            }
        }

        static bool IsManualCell(VirtualCard card) =>
            card.Synthetic && card.Pvz?.Id == "LOCAL-MANUAL"
            && card.Barcode == "MANUAL-CELL";

        public static VirtualCard CreateManualCell(string cell, string? device,
            LabelSettings original)
        {
            // The same normalization and pattern as the dialog are applied again, so direct
            // callers are held to the same rule.
            cell = cell.Trim().ToUpperInvariant();
            if (!Regex.IsMatch(cell, @"^(?:(?:КГТ-)?\d{1,6}(?:-\d{1,6})?|П-[1-9][0-9]{0,5})$"))
                throw new ArgumentException("Неверный номер ячейки.");
            // A JSON round trip with the store's options yields a separate object, so setting Qr
            // does not change the caller's settings.
            var settings = JsonSerializer.Deserialize<LabelSettings>(
                JsonSerializer.SerializeToUtf8Bytes(original, StateStore.Json),
                StateStore.Json)!;
            settings.Qr = "none";
            // Each call gets a new id. The item hash is the lowercase hex SHA-256 of the id's
            // UTF-8 text, 64 characters long.
            string id = Guid.NewGuid().ToString();
            return new()
            {
                Id = id,
                Device = device ?? "ebc4accf-9494-42ef-bf72-102b88b8be7c",
                ItemHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant(),
                Cell = cell,
                Barcode = "MANUAL-CELL",
                Pvz = new("LOCAL-MANUAL", "РУЧНАЯ ЯЧЕЙКА"),
                Synthetic = true,
                CodeKind = "other_code",
                BarcodeSource = "request_only",
                PreparedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ObservedAt = DateTimeOffset.UtcNow,
                LabelSettings = settings
            };
        }
    }
}
