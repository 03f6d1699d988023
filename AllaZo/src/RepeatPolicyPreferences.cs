/*
 * Stores the repeat-scan interval in seconds as a bare JSON number, limited to 0, 3, 10 or 20.
 * Load returns 3 when the file is missing. It also returns 3 when the content is unreadable or out
 * of range, and in that case it sets Warning. Save writes through a temp file and then clears
 * Warning.
 */
using System.Text.Json;
namespace AllaZo;
public sealed class RepeatPolicyPreferences
{
    readonly string file;
    public string? Warning { get; private set; }
    public RepeatPolicyPreferences(string root) => file = Path.Combine(root, "repeat-policy-090.json");
    public static bool Valid(int seconds) => seconds is 0 or 3 or 10 or 20;
    public int Load()
    {
        if (!File.Exists(file)) return 3;
        try
        {
            // Files over 1024 bytes are treated as corrupt.
            if (new FileInfo(file).Length > 1024) throw new InvalidDataException();
            var seconds = JsonSerializer.Deserialize<int>(File.ReadAllBytes(file));
            if (!Valid(seconds)) throw new InvalidDataException();
            return seconds;
        }
        catch (Exception e) when (e is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Warning = "Не удалось прочитать интервал повторного сканирования. Используется 3 секунды; выберите и сохраните нужный интервал в настройках.";
            return 3;
        }
    }
    public void Save(int seconds)
    {
        if (!Valid(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
        // While Warning is set, the unreadable file is copied aside under a unique name before it
        // is overwritten, so its contents are kept.
        if (Warning is not null && File.Exists(file)) File.Copy(file, file + ".invalid-" + Guid.NewGuid().ToString("N"), false);
        var data = JsonSerializer.SerializeToUtf8Bytes(seconds);
        using (var stream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            stream.Write(data);
            stream.Flush(true);
        }
        File.Move(file + ".tmp", file, true);
        Warning = null;
    }
}
