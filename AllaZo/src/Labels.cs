/*
 * Keeps per-printer label settings in a JSON file and draws a label card into a bitmap.
 * LabelPreferences reads and validates the whole file when constructed, returns and stores deep
 * copies, and on each save rewrites the file through a temporary file under a lock. Apply gives a
 * card the printer's saved settings, or the card's own if none are saved. Preview then draws, in
 * millimetres at 203 or 300 dpi, either a three-line shelf label for cells starting with "П-" or a
 * cell code with an optional QR code and a footer.
 */
using System.Globalization;
using System.Drawing;
using System.Text.Json;
using QRCoder;

namespace AllaZo;

public sealed class LabelPreferences
{
    private readonly string file;
    private readonly object gate = new();
    private Dictionary<string, LabelSettings> values;
    public LabelPreferences(string root)
    {
        Directory.CreateDirectory(root);
        file = Path.Combine(root, "label-settings-050.json");
        values = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, LabelSettings>>(File.ReadAllBytes(file), StateStore.Json)
                ?? throw new InvalidDataException("Параметры этикеток повреждены")
            : new(StringComparer.OrdinalIgnoreCase);
        // Rebuilt so that printer lookups ignore case, since a dictionary from the deserializer
        // uses the default comparer.
        values = new(values, StringComparer.OrdinalIgnoreCase);
        // One unsupported printer or one invalid entry rejects the whole file rather than just
        // that entry.
        if (values.Any(p => !PrinterPolicy.IsSupportedPrinter(p.Key) || !p.Value.Valid()))
        {
            throw new InvalidDataException("Параметры этикеток повреждены");
        }
    }
    /// <summary>
    /// A JSON round-trip copy, so stored settings cannot be changed through an object a caller
    /// passed in or got back.
    /// </summary>
    public static LabelSettings Copy(LabelSettings value) =>
        JsonSerializer.Deserialize<LabelSettings>(JsonSerializer.SerializeToUtf8Bytes(value, StateStore.Json), StateStore.Json);
    public LabelSettings Load(string printer)
    {
        // An unknown printer gives null, which Apply takes as a signal to use the card's own
        // settings.
        lock (gate) return values.TryGetValue(printer, out var value) ? Copy(value) : null;
    }
    public void Save(string printer, LabelSettings value)
    {
        if (!PrinterPolicy.IsSupportedPrinter(printer) || !value.Valid())
        {
            throw new InvalidDataException("Проверьте принтер и размер этикетки");
        }
        lock (gate)
        {
            // The new map replaces values only after the file is written, so a failed write leaves
            // memory matching the file on disk.
            var next = new Dictionary<string, LabelSettings>(values, StringComparer.OrdinalIgnoreCase) { [printer] = Copy(value) };
            // The data is written and flushed to a .tmp file, which is then moved over the real
            // file, so the file is replaced in one move rather than overwritten in place.
            using (var stream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(JsonSerializer.SerializeToUtf8Bytes(next, StateStore.Json));
                stream.Flush(true);
            }
            File.Move(file + ".tmp", file, true);
            values = next;
        }
    }
    public VirtualCard Apply(VirtualCard card, string printer, bool import = false)
    {
        var settings = Load(printer);
        if (settings is null)
        {
            settings = Copy(card.LabelSettings);
            // With import set, the card's settings become the printer's saved settings; Save
            // throws if they are not valid.
            if (import) Save(printer, settings);
        }
        // The card is deep-copied, so the caller's card keeps its original settings.
        var next = JsonSerializer.Deserialize<VirtualCard>(JsonSerializer.SerializeToUtf8Bytes(card, StateStore.Json), StateStore.Json);
        next.LabelSettings = settings;
        return next;
    }
}

public static class Labels
{
    public static Bitmap Preview(VirtualCard card, int dpi = 203)
    {
        if (dpi is not (203 or 300)) throw new ArgumentOutOfRangeException(nameof(dpi));
        var settings = BarcodePolicy.EffectiveSettings(card);
        // Converts millimetres to pixels: 40 × 30 mm at 203 dpi gives round(319.69) = 320 by
        // round(239.76) = 240 pixels.
        var bitmap = new Bitmap((int)Math.Round(settings.Width / 25.4 * dpi), (int)Math.Round(settings.Height / 25.4 * dpi));
        bitmap.SetResolution(dpi, dpi);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            // The resolution set above makes millimetre page units map onto the right number of
            // pixels.
            graphics.PageUnit = GraphicsUnit.Millimeter;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            if (settings.Rotation == 180)
            {
                // Moving the origin to the far corner before rotating keeps the upside-down label
                // on the bitmap.
                graphics.TranslateTransform(settings.Width, settings.Height);
                graphics.RotateTransform(180);
            }
            // The origin moves by the left and top margins, so later coordinates subtract x and y
            // to stay within the label's right and bottom edges.
            graphics.TranslateTransform((float)settings.Left, (float)settings.Top);
            var w = (float)settings.Width; var h = (float)settings.Height; var x = (float)settings.Left; var y = (float)settings.Top;
            // footerY is the footer rule's y, 5 mm above the bottom edge; codeHeight is the height left for the
            // cell code and QR above that rule, less a 3 mm gap.
            var footerY = h - y - 5f; var codeHeight = footerY - 3f; var right = w - 3f - x;
            // The shelf label splits its height into bands of 65%, 16% and 19% for the cell, the
            // observation time and the footer text.
            if (card.Cell.StartsWith("П-", StringComparison.Ordinal))
            {
                var width = w - x - 2f; var canvasHeight = h - y - 1f;
                // The observation time is shifted to UTC+3 and formatted with the invariant
                // culture.
                var observed = card.ObservedAt.ToOffset(TimeSpan.FromHours(3)).ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                DrawShelfLine(graphics, card.Cell, new(1f, 0f, width, canvasHeight * .65f), FontStyle.Bold);
                DrawShelfLine(graphics, observed, new(1f, canvasHeight * .65f, width, canvasHeight * .16f), FontStyle.Regular);
                DrawShelfLine(graphics, "/// labels.example ///", new(1f, canvasHeight * .81f, width, canvasHeight * .19f), FontStyle.Bold);
                return bitmap;
            }
            // Shorter cell codes get a larger QR share of the width: 40% for up to 3 characters,
            // 34% up to 5, 30% up to 8, else 27%. With w = 40 and the code "A-12", the QR is 13.6
            // mm unless codeHeight is smaller.
            float ratio = card.Cell.Length <= 3 ? .4f : card.Cell.Length <= 5 ? .34f : card.Cell.Length <= 8 ? .3f : .27f;
            // The QR never exceeds codeHeight, so it stays a square above the footer rule.
            float qr = settings.Qr == "right" ? Math.Min(codeHeight, w * ratio) : 0f;
            // The text gets whatever lies left of the QR and a 1 mm gap.
            float textArea = right - (qr > 0 ? qr + 1f : 0f);
            using (var font = new Font("Arial", codeHeight / .73f, FontStyle.Bold, GraphicsUnit.Millimeter))
            using (var format = new StringFormat(StringFormat.GenericTypographic))
            {
                var natural = graphics.MeasureString(card.Cell, font, int.MaxValue, format);
                // The width scale is capped at 0.75 and only x is scaled, so short codes are
                // narrowed to 75% and centred, while long codes are squeezed to fit textArea at
                // full height.
                var scale = Math.Min(.75f, textArea / natural.Width);
                var left = (textArea - natural.Width * scale) / 2f;
                // Restoring the saved state keeps this scale from affecting the QR and footer
                // drawn after it.
                var state = graphics.Save();
                graphics.TranslateTransform(1.5f + left, 0f);
                graphics.ScaleTransform(scale, 1f);
                graphics.DrawString(card.Cell, font, Brushes.Black, 0f, -codeHeight * .16f, format);
                graphics.Restore(state);
            }
            if (qr > 0)
            {
                using var generator = new QRCodeGenerator();
                // ECC level M, with the true argument forcing UTF-8 encoding of the barcode text.
                using var data = generator.CreateQrCode(card.Barcode, QRCodeGenerator.ECCLevel.M, true);
                var matrix = data.ModuleMatrix;
                // Modules are squares of qr / count mm; a 13.6 mm QR over a 25-module matrix gives
                // 0.544 mm modules.
                var module = qr / matrix.Count;
                // Right-aligned 1.5 mm inside the label's right content edge.
                var left = w - x - 1.5f - qr;
                // The QR is centred vertically within the codeHeight-high band.
                var top = 1.5f + (codeHeight - qr) / 2f;
                for (var row = 0; row < matrix.Count; row++)
                {
                    for (var col = 0; col < matrix.Count; col++)
                    {
                        if (matrix[row][col]) graphics.FillRectangle(Brushes.Black, left + col * module, top + row * module, module, module);
                    }
                }
            }
            using (var pen = new Pen(Color.Black, .2f)) graphics.DrawLine(pen, 1.5f, footerY, w - x - 1.5f, footerY);
            // The footer font is 3.7 mm or a tenth of the usable width, whichever is smaller, and
            // the text is centred about the content's midpoint.
            using (var font = new Font("Arial", Math.Min(3.7f, right / 10f), FontStyle.Regular, GraphicsUnit.Millimeter))
            using (var format = new StringFormat { Alignment = StringAlignment.Center })
                graphics.DrawString("labels.example", font, Brushes.Black, new PointF((w - x) / 2f, h - y - 4.8f), format);
        }
        return bitmap;
    }
    /// <summary>
    /// Fits the text into the area by the smaller of the width and height scales, keeping its
    /// proportions, and centres it. For example, a 60 × 12 mm string in a 30 × 10 mm area scales by
    /// min(0.5, 0.83) = 0.5.
    /// </summary>
    private static void DrawShelfLine(Graphics graphics, string text, RectangleF area, FontStyle style)
    {
        using var font = new Font("Arial", 10f, style, GraphicsUnit.Millimeter);
        using var format = new StringFormat(StringFormat.GenericTypographic);
        var size = graphics.MeasureString(text, font, int.MaxValue, format);
        var scale = Math.Min(area.Width / size.Width, area.Height / size.Height);
        var state = graphics.Save();
        graphics.TranslateTransform(area.X + (area.Width - size.Width * scale) / 2f, area.Y + (area.Height - size.Height * scale) / 2f);
        graphics.ScaleTransform(scale, scale);
        graphics.DrawString(text, font, Brushes.Black, 0f, 0f, format);
        graphics.Restore(state);
    }
}
