/*
 * Turns printer status flags, attribute bits and a job count into an availability flag and display
 * text.
 */
namespace AllaZo;

public sealed record PrinterHealth(bool Unavailable, string Text, uint Jobs = 0)
{
    public static PrinterHealth From(uint flags, uint attributes, uint jobs)
    {
        // Bits are tested in order and the first set one decides the text; the attribute bit and
        // the first flag share a message, and the last mask matches if any of its bits is set.
        string? problem =
            (attributes & 0x400u) != 0 ||
            (flags & 0x80u) != 0 ? "отключён в Windows" :
            (flags & 0x1u) != 0 ? "приостановлен" :
            (flags & 0x10u) != 0 ? "нет бумаги" :
            (flags & 0x8u) != 0 ? "замятие бумаги" :
            (flags & 0x400000u) != 0 ? "открыта крышка" :
            (flags & 0x101002u) != 0 ? "ошибка принтера" : null;
        return problem is null
            ? new(false, "Windows не сообщает об ошибке" + (jobs > 0 ? $" · заданий: {jobs}" : ""), jobs)
            : new(true, "Принтер недоступен: " + problem, jobs);
    }
}
