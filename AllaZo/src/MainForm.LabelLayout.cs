/*
 * Sets up the label layout editor. It opens the label preferences store, wires every editor
 * control so that edits mark the draft changed, and reloads the layout whenever the printer
 * selection changes. A failure to open the store sets labelBroken and blocks automatic printing,
 * but the wiring still goes on. DraftLabel reads the editor controls into a new LabelSettings
 * object.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace AllaZo
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Builds one 55 px row with two captioned 90 px numeric boxes side by side. The boxes are
        /// passed in and are only resized and placed.
        /// </summary>
        Panel LabelDimensions(string leftText, NumericUpDown left, string rightText, NumericUpDown right)
        {
            FlowLayoutPanel rows = new()
            {
                Height = 55,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new(0)
            };
            rows.Controls.Add(new Label { Text = leftText, AutoSize = true, Margin = new(0, 8, 8, 0) });
            left.Width = 90;
            rows.Controls.Add(left);
            rows.Controls.Add(new Label { Text = rightText, AutoSize = true, Margin = new(18, 8, 8, 0) });
            right.Width = 90;
            rows.Controls.Add(right);
            return rows;
        }
        void InitializeLabelLayout(bool test)
        {
            try
            {
                // In test mode the store goes to a fresh, uniquely named temp folder, so runs
                // share no state. Otherwise it goes under the user's local application data.
                labelPreferences = new(test
                    ? Path.Combine(Path.GetTempPath(), "GarmevexLayoutTest-" + Guid.NewGuid().ToString("N"))
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmevexLocalVirtual"));
            }
            catch
            {
                labelBroken = true;
                BlockAutomaticSafety("Не удалось прочитать параметры этикетки.", "settings_error");
            }
            labelRotation.Items.AddRange(new object[] { "0° — обычный", "180° — перевёрнутый" });
            foreach (var control in new[] { labelWidth, labelHeight, labelLeft, labelTop })
                control.ValueChanged += (_, _) => MarkLabelChanged();
            labelQr.CheckedChanged += (_, _) => MarkLabelChanged();
            labelRotation.SelectedIndexChanged += (_, _) => MarkLabelChanged();
            labelPreset.SizeEdited += (_, _) => MarkLabelChanged();
            labelSave.Click += (_, _) => SaveLabelDraft();
            labelProbe.Click += async (_, _) => await PrintLabelProbe();
            printer.SelectedIndexChanged += (_, _) => LoadLabelLayout();
            // Set before the first LoadLabelLayout call, which is made here with the current
            // printer.
            labelInitialized = true;
            LoadLabelLayout();
            // Disposes the last preview image when the form goes away.
            Disposed += (_, _) => labelPreview.Image?.Dispose();
        }
        /// <summary>
        /// The checkbox maps to Qr "right" or "none". Index 1 of the rotation list gives 180
        /// degrees, and any other index, including no selection, gives 0.
        /// </summary>
        LabelSettings DraftLabel() => new()
        {
            Width = (int)labelWidth.Value, Height = (int)labelHeight.Value,
            Left = (double)labelLeft.Value, Top = (double)labelTop.Value,
            Qr = labelQr.Checked ? "right" : "none",
            Rotation = labelRotation.SelectedIndex == 1 ? 180 : 0
        };
    }
}
