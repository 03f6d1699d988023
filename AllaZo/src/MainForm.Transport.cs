/*
 * Builds the card-style settings panels and keeps the per-printer print settings (mode, DPI, label
 * gap, speed) in sync with their controls. LoadTransportSelection fills the controls from the
 * stored settings for the selected printer. SaveTransport writes the controls back to storage. The
 * transportSync flag is raised while the controls are filled, so that SaveTransport ignores those
 * changes instead of saving half-loaded values.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Text.Json;
using System.Runtime.Versioning;
using Microsoft.Win32;
using QRCoder;
using WinFormsTimer = System.Windows.Forms.Timer;
using ZXing;
using ZXing.Common;

namespace AllaZo;

public sealed partial class MainForm : Form
{
    private void OpenDrivers() => OpenUrl("https://print-test.labelbridge.example/extension-lab/local-program-update/packages/Xprinter_12.6-driver.zip");
    /// <summary>
    /// Matches on both device and card id against a snapshot of the queue, and returns null when no
    /// queued entry matches.
    /// </summary>
    private QueuedPrint? FindQueued(VirtualCard card) =>
        core.Queue.Snapshot().FirstOrDefault(r => r.Card.Device == card.Device && r.Card.Id == card.Id);
    /// <summary>
    /// Adds a padded surface with a heading to the column and hands back its inner top-down stack
    /// through body; callers add their rows there.
    /// </summary>
    internal static Panel EntityPanel(FlowLayoutPanel column, string heading, int height, out FlowLayoutPanel body)
    {
        var entity = Surface();
        entity.Padding = new Padding(20, 16, 20, 16);
        entity.Height = height;
        entity.Margin = new Padding(0, 0, 0, 14);
        body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
        body.Controls.Add(Heading(heading, 16f));
        entity.Controls.Add(body);
        column.Controls.Add(entity);
        // A local copy is needed because a lambda cannot capture an out parameter.
        var stack = body;
        // Width is determined after the layout has a real viewport; fixed construction widths clipped controls.
        body.ClientSizeChanged += (_, _) => { foreach (Control child in stack.Controls) child.Width = Math.Max(100, stack.ClientSize.Width - 2); };
        return entity;
    }

    internal static Label EntityText(string text, int height = 32) => new() { Text = text, ForeColor = Muted, Font = new Font("Segoe UI", 9f), Height = height, Margin = new Padding(0, 4, 0, 4) };
    /// <summary>
    /// Dock is cleared so that the width set by the panel's resize handler takes effect instead of
    /// docking.
    /// </summary>
    internal static void EntityAdd(FlowLayoutPanel body, Control control, int height = 40) { control.Dock = DockStyle.None; control.Height = height; control.Margin = new Padding(0, 5, 0, 7); body.Controls.Add(control); }
    internal static Control EntityField(string text, Control control)
    {
        // 66 px holds the 24 px label above the 38 px control, leaving a 4 px gap between them.
        var box = new Panel { Height = 66, Margin = new Padding(0, 0, 0, 4) };
        var label = new Label { Text = text, ForeColor = Muted, Dock = DockStyle.Top, Height = 24, Font = new Font("Segoe UI", 9f) };
        control.Dock = DockStyle.Bottom;
        control.Margin = new Padding(0);
        control.Height = 38;
        box.Controls.Add(control);
        box.Controls.Add(label);
        return box;
    }
    /// <summary>
    /// Each field gets half the row, and the 8 px inner margins leave 16 px between the two fields.
    /// </summary>
    internal static Control EntityTwoFields(string firstLabel, Control first, string secondLabel, Control second)
    {
        var row = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Height = 68, Margin = new Padding(0, 2, 0, 4) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var left = EntityField(firstLabel, first);
        var right = EntityField(secondLabel, second);
        left.Dock = right.Dock = DockStyle.Fill;
        left.Margin = new Padding(0, 0, 8, 0);
        right.Margin = new Padding(8, 0, 0, 0);
        row.Controls.Add(left, 0, 0);
        row.Controls.Add(right, 1, 0);
        return row;
    }
    private void LoadTransportSelection()
    {
        // SaveTransport returns at once while this flag is set, so filling the controls below does
        // not trigger a save.
        transportSync = true;
        transportPrinter = printer.SelectedItem?.ToString();
        // Without a selected printer string, without a preference store or with nothing stored,
        // the defaults apply: windows mode, 203 DPI, a 2.0 gap and speed 0.
        currentTransport = printer.SelectedItem is string selectedPrinter ? transportPreferences?.Load(selectedPrinter) ?? new PrintTransport("windows", 203, 2.0, 0) : new PrintTransport("windows", 203, 2.0, 0);
        transportMode.SelectedIndex = currentTransport.Mode == "tspl" ? 1 : 0;
        transportDpi.SelectedIndex = currentTransport.Dpi == 300 ? 1 : 0;
        transportGap.Value = (decimal)currentTransport.Gap;
        // The speed list index is the speed divided by two, so 4 becomes index 2; SaveTransport
        // multiplies it back.
        transportSpeed.SelectedIndex = currentTransport.SpeedIps / 2;
        transportSync = false;
        UpdateTransportControls();
    }
    private void SaveTransport()
    {
        if (transportSync) return;
        // During printing or updating, changes are discarded by reloading the stored settings into
        // the controls.
        if (printing || updating) { LoadTransportSelection(); return; }
        if (printer.SelectedItem is not string selectedPrinter) return;
        StopSimulatorSession();
        try
        {
            var chosen = new PrintTransport(transportMode.SelectedIndex == 1 ? "tspl" : "windows",
                transportDpi.SelectedIndex == 1 ? 300 : 203,
                (double)transportGap.Value, Math.Max(0, transportSpeed.SelectedIndex) * 2);
            transportPreferences?.Save(selectedPrinter, chosen);
            // The current settings are replaced only after the save succeeds; on failure the
            // controls are reloaded from storage.
            currentTransport = chosen;
            UpdateTransportControls();
        }
        catch (Exception ex) { LoadTransportSelection(); MessageBox.Show("Не удалось сохранить способ печати: " + ex.Message); }
    }
}
