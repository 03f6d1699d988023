/*
 * Reads three per-user registry values (the saved start-up choice, the Run entry and the approval
 * bytes) into a snapshot, then turns that snapshot into a status code, a Russian message and a
 * suggested action. Each value is read in its own try block, so one failing read marks only that
 * part of the snapshot. Evaluate tests its cases in a fixed order and the first match wins, so
 * moving a branch changes which status is reported.
 */
namespace AllaZo;

public enum StartupApproval { Absent, Enabled, Disabled, Unknown }

public enum StartupAction { None, RepairRegistration, DisableRegistration, WindowsSettings }
public enum InstallHandoff { Ready, Busy, LegacyRunning }

public enum InstallLaunchStage { Validation, Lock, Handoff, Installation, Launch }

/// <summary>
/// What the registry says about start-up: the Run entry, the saved choice and Windows' own
/// approval flag. A value that can't be read is marked unreadable instead of throwing.
/// </summary>
public sealed record StartupSnapshot(bool PreferenceReadable, bool? SavedChoice, bool RunReadable, object? RunValue, StartupApproval Approval)
{
    /// <summary>
    /// Null means the version was not compared; only an explicit false leads to the "version"
    /// status.
    /// </summary>
    public bool? VersionMatches { get; init; }
}

public static partial class StartupPreferences
{
    public static StartupSnapshot ReadSnapshot()
    {
        // Approval stays Absent when the key, the value or its bytes are missing, and becomes
        // Unknown only when the read throws.
        bool preferenceReadable = true, runReadable = true; bool? saved = null; object? run = null; var approval = StartupApproval.Absent;
        // A saved value that is not an int leaves the choice null, so Evaluate falls back to
        // whether a Run entry exists.
        try { using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PreferencePath); if (key?.GetValue(PreferenceName) is int value) saved = value != 0; }
        catch { preferenceReadable = false; }
        try { using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunPath); run = key?.GetValue(RunName); }
        catch { runReadable = false; }
        // Windows keeps an odd first byte for an entry the user switched off in Task Manager.
        try { using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ApprovalPath); if (key?.GetValue(RunName) is byte[] { Length: > 0 } raw) approval = (raw[0] & 1) == 1 ? StartupApproval.Disabled : StartupApproval.Enabled; }
        catch { approval = StartupApproval.Unknown; }
        // Unreadable approval does not make the snapshot unreadable; Evaluate checks only the
        // preference and Run flags.
        return new(preferenceReadable, saved, runReadable, run, approval);
    }
}

public sealed record StartupStatus(bool Requested, bool CanChangePreference, bool? EffectiveEnabled, string Code, string Message, StartupAction Action)
{
    /// <summary>
    /// Both paths are made absolute, stripped of a trailing separator and compared ignoring case,
    /// so "C:\App\" and "c:\app" match.
    /// </summary>
    public static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The file version has four parts and the build text three, so only the first three count.
    /// </summary>
    public static bool? SameVersion(string? fileVersion, string buildText)
        => Version.TryParse(fileVersion, out var version) ? version.ToString(3) == buildText : null;
    /// <summary>
    /// fileExists is passed in, so the status can be computed without touching the disk.
    /// </summary>
    public static StartupStatus Evaluate(StartupSnapshot snapshot, string installedExecutable, string currentExecutable, Func<string, bool> fileExists)
    {
        // Unreadable settings give an unknown enabled state and forbid changing the preference.
        if (!snapshot.PreferenceReadable || !snapshot.RunReadable)
            return new(false, false, null, "unknown", "Не удалось прочитать настройки автозапуска Windows.", StartupAction.None);
        var entry = snapshot.RunValue as string;
        // An explicit saved choice wins; with none, any non-blank Run string counts as a request.
        var requested = snapshot.SavedChoice ?? !string.IsNullOrWhiteSpace(entry);
        // The entry must equal the quoted installed path plus " --background" exactly, for example
        // "\"C:\App\x.exe\" --background" for C:\App\x.exe, and that file must exist.
        var registered = entry == "\"" + installedExecutable + "\" --background" && fileExists(installedExecutable);
        // Absent or Unknown approval still counts as enabled; only Disabled turns it off.
        var enabled = registered && snapshot.Approval != StartupApproval.Disabled;
        // A copy running from anywhere else may only report, so this returns before any repair or
        // removal is offered.
        if (!SamePath(installedExecutable, currentExecutable))
            return new(requested, false, enabled, "not_installed", "Автозапуск настраивается только в установленной копии программы.", StartupAction.None);
        if (requested && !registered)
            return new(true, true, false, "repair", "Автозапуск включён, но запись Windows отсутствует или устарела.", StartupAction.RepairRegistration);
        // entry is the Run value cast to string, so a value of another type never counts as a
        // leftover entry here.
        if (!requested && entry is not null)
            return new(false, true, enabled, "stale", "Автозапуск выключен, но запись Windows осталась.", StartupAction.DisableRegistration);
        // Reaching this line with requested true means the entry is registered, so only Windows'
        // own switch blocks it.
        if (requested && snapshot.Approval == StartupApproval.Disabled)
            return new(true, true, false, "blocked", "Автозапуск отключён в автозагрузке Windows.", StartupAction.WindowsSettings);
        // Here enabled is true, because the entry is registered and not disabled, yet a different
        // installed version will start at login.
        if (requested && snapshot.VersionMatches == false)
            return new(true, true, enabled, "version", "Установленная копия другой версии: при входе в Windows запустится она.", StartupAction.None);
        return requested
            ? new(true, true, true, "enabled", "Программа запускается вместе с Windows.", StartupAction.None)
            : new(false, true, false, "off", "Автозапуск выключен.", StartupAction.None);
    }
}
