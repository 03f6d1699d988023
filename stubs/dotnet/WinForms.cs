// Stands in for TextBox.PlaceholderText (.NET Core 3.0+), which net48 and Mono's Windows Forms lack:
// a grey hint label inside the box, shown while the box is empty and not focused.
namespace System.Windows.Forms
{
    public static class NetCoreWinFormsMembers
    {
        static readonly Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> Hints = new();
        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
                set
                {
                    if (!Hints.TryGetValue(box, out var hint))
                    {
                        hint = new Label { AutoSize = true, Location = new Drawing.Point(1, 1), ForeColor = Drawing.SystemColors.GrayText, BackColor = Drawing.Color.Transparent, Cursor = Cursors.IBeam };
                        hint.Click += (_, _) => box.Focus();
                        void Sync(object? sender, EventArgs e) { hint.Font = box.Font; hint.Visible = box.TextLength == 0 && !box.Focused; }
                        box.TextChanged += Sync; box.GotFocus += Sync; box.LostFocus += Sync; box.FontChanged += Sync;
                        box.Controls.Add(hint);
                        Hints.Add(box, hint);
                        Sync(null, EventArgs.Empty);
                    }
                    hint.Text = value;
                }
            }
        }
    }
}
