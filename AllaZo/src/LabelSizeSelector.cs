/*
 * A label-size picker with two preset toggle buttons and a custom-size checkbox that drive a width
 * and a height number field supplied by the caller. The fields are enabled only while the custom
 * box is checked. Choosing a preset writes its numbers into the fields and raises SizeEdited. A
 * syncing flag mutes the checkbox handler while the selector changes its own controls, so LoadSize
 * and SetPreset do not set each other off.
 */
using System.Windows.Forms;

namespace AllaZo;

internal sealed class ScrollSafeNumber : NumericUpDown
{
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // The base call is skipped, so turning the wheel over the field leaves its value
        // unchanged.
        if (e is HandledMouseEventArgs handled) handled.Handled = true;
    }
}

internal sealed class LabelSizeSelector : FlowLayoutPanel
{
    private readonly RadioButton small = new() { Text = "30 × 20 мм", Appearance = Appearance.Button, AutoSize = true };
    private readonly RadioButton large = new() { Text = "40 × 30 мм", Appearance = Appearance.Button, AutoSize = true };
    private readonly CheckBox custom = new() { Text = "Свой размер", AutoSize = true };
    private readonly NumericUpDown width;
    private readonly NumericUpDown height;
    /// <summary>
    /// The last preset loaded or applied; unchecking the custom box restores it, and 40 × 30 is
    /// used until one is seen.
    /// </summary>
    private int presetWidth = 40, presetHeight = 30;
    private bool syncing;
    public event EventHandler SizeEdited;

    public LabelSizeSelector(NumericUpDown width, NumericUpDown height)
    {
        this.width = width;
        this.height = height;
        WrapContents = false;
        Controls.AddRange(new Control[] { small, large, custom });
        small.Click += (_, _) => SetPreset(30, 20);
        large.Click += (_, _) => SetPreset(40, 30);
        custom.CheckedChanged += (_, _) =>
        {
            if (syncing) return;
            // Checking custom clears both preset buttons and unlocks the fields; unchecking it
            // falls back to the remembered preset.
            if (custom.Checked) { small.Checked = large.Checked = false; RefreshFields(); }
            else SetPreset(presetWidth, presetHeight);
        };
        LoadSize();
    }
    /// <summary>
    /// A selector over its own fields, showing the preset that width × height matches.
    /// </summary>
    public static LabelSizeSelector Detect(int width, int height) =>
        new(new ScrollSafeNumber { Minimum = 30, Maximum = 100, Value = width }, new ScrollSafeNumber { Minimum = 20, Maximum = 100, Value = height });
    public void LoadSize()
    {
        syncing = true;
        try
        {
            small.Checked = width.Value == 30 && height.Value == 20;
            large.Checked = width.Value == 40 && height.Value == 30;
            custom.Checked = !small.Checked && !large.Checked;
            // Only a matching preset is remembered, so a custom size never becomes the fallback
            // when custom is unchecked.
            if (!custom.Checked) { presetWidth = (int)width.Value; presetHeight = (int)height.Value; }
            RefreshFields();
        }
        finally { syncing = false; }
    }
    public void RefreshFields() => width.Enabled = height.Enabled = Enabled && custom.Checked;
    private void SetPreset(int w, int h)
    {
        syncing = true;
        try
        {
            custom.Checked = false;
            presetWidth = w; presetHeight = h;
            small.Checked = w == 30;
            // A preset is told apart by width alone: 30 selects small and 40 selects large.
            large.Checked = w == 40;
            width.Value = w; height.Value = h;
            RefreshFields();
        }
        finally { syncing = false; }
        // SizeEdited is raised only here, so LoadSize and direct edits of the number fields do not
        // raise it.
        SizeEdited?.Invoke(this, EventArgs.Empty);
    }
}
