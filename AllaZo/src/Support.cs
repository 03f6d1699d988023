/*
 * Records crash details as size-capped, rotated JSON lines, reads them back through strict filters
 * for export, installs process-wide exception handlers, manages the per-user Windows autostart
 * entry, and packs support data into a ZIP. StartupLog.Write is the one writer the handlers call,
 * ReadSafe re-checks every stored line on read, and SupportArchive puts ReadSafe's result beside a
 * state snapshot and the journal. Autostart changes go through Set, which writes the Run value
 * first and the stored preference second, undoing the Run change if the second write fails.
 */
namespace AllaZo;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class StartupLog {
    static readonly object Gate = new();
    /// <summary>
    /// Exception type names outside this set are exported by ReadSafe as System.Exception.
    /// </summary>
    static readonly HashSet<string> KnownExceptions = new(StringComparer.Ordinal) {
        "System.Exception", "System.InvalidOperationException", "System.IO.IOException", "System.IO.InvalidDataException",
        "System.UnauthorizedAccessException", "System.Text.Json.JsonException", "System.NullReferenceException", "System.ArgumentException",
        "System.ArgumentOutOfRangeException", "System.TimeoutException", "System.Threading.Tasks.TaskCanceledException", "System.OperationCanceledException",
        "System.ComponentModel.Win32Exception", "System.OutOfMemoryException", "System.NotSupportedException", "System.ObjectDisposedException",
        "System.Security.Cryptography.CryptographicException", "System.Reflection.TargetInvocationException", "System.IO.FileNotFoundException", "System.IO.DirectoryNotFoundException"
    };
    /// <summary>
    /// Default log folder under per-user local application data, used by Write when no folder is
    /// passed.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VallaLix", "logs");
    public static string Write(string phase, Exception error, string? folder = null) {
        // Twelve lowercase hex characters, the exact shape ReadSafe's id check requires. It is
        // returned even if logging fails, so the caller can still show a code.
        var id = Guid.NewGuid().ToString("N")[..12];
        // The lock serializes rotation and appends within this process. Every failure is swallowed
        // so logging never throws inside a crash handler.
        try { lock (Gate) {
            folder ??= Folder; Directory.CreateDirectory(folder); var file = Path.Combine(folder, "application.jsonl");
            // Size is checked before appending, so the live file can pass 2,000,000 bytes by one
            // record. ReadSafe's 2,100,000 limit leaves room for that.
            if (File.Exists(file) && new FileInfo(file).Length > 2000000) {
                // Shifts oldest first (.3 to .4 overwriting, then .2 to .3, then .1 to .2), so at
                // most four old files plus the live one remain.
                for (var i = 3; i >= 1; i--) { var old = file + "." + i; if (File.Exists(old)) File.Move(old, file + "." + (i + 1), true); }
                File.Move(file, file + ".1", true);
            }
            // Keeps only declaring type and method names for up to 20 frames, no message text.
            // This is the same "Type.Method" form KnownFrames builds, so names can match on read.
            var frames = new System.Diagnostics.StackTrace(error, false).GetFrames()?.Take(20).Select(f => { var m = f.GetMethod(); return m?.DeclaringType?.FullName + "." + m?.Name; }).ToArray() ?? [];
            // Unknown phases are stored as "application", and this list matches the phases
            // ReadSafe accepts.
            var record = new { at = DateTimeOffset.UtcNow, id, phase = phase is "startup" or "ui" or "background" or "update" or "install" ? phase : "application", version = Updates.Current.ToString(), exception = error.GetType().FullName, hresult = error.HResult, frames };
            File.AppendAllText(file, JsonSerializer.Serialize(record) + Environment.NewLine);
            var extra = file + ".5"; if (File.Exists(extra)) File.Delete(extra);
        } } catch { }
        return id;
    }
    public sealed record SafeLogRecord(DateTimeOffset At, string Id, string Phase, string Version, string Exception, int Hresult, string[] Frames);
    public sealed record SafeLogExport(SafeLogRecord[] Records, int Skipped, bool Available);
    /// <summary>
    /// Builds the allow-list of frame names from every method and constructor in this assembly
    /// under the namespace prefix. If reflection throws partway, the names gathered so far are
    /// returned, so unmatched frames are dropped on read instead of failing the export.
    /// </summary>
    static HashSet<string> KnownFrames() {
        var values = new HashSet<string>(StringComparer.Ordinal);
        try {
            foreach (var type in typeof(StartupLog).Assembly.GetTypes()) foreach (var member in type.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Cast<System.Reflection.MethodBase>().Concat(type.GetConstructors(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))) { var name = member.DeclaringType?.FullName + "." + member.Name; if (name.StartsWith("AllaZo.", StringComparison.Ordinal)) values.Add(name); }
        } catch {}
        return values;
    }
    public static SafeLogExport ReadSafe(string folder) {
        var records = new List<SafeLogRecord>(); var skipped = 0; var available = true;
        var frames = KnownFrames();
        try {
            // A missing folder means nothing was logged yet and counts as available. A file at
            // that path makes the export unavailable.
            if (!Directory.Exists(folder)) return new([], 0, !File.Exists(folder));
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return new([], 0, false);
            // Reads oldest to newest so records come out in time order and the trim below drops
            // the oldest ones.
            foreach (var suffix in new[] { ".4", ".3", ".2", ".1", "" }) {
                var file = Path.Combine(folder, "application.jsonl" + suffix);
                if (!File.Exists(file)) continue;
                // An oversize or reparse-point file is skipped whole and counted once.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0 || new FileInfo(file).Length > 2100000) { skipped++; continue; }
                foreach (var line in File.ReadLines(file)) {
                    try {
                        // Any line failing the size, parse, property or type checks adds one to
                        // skipped without stopping the remaining lines.
                        if (line.Length > 16384) { skipped++; continue; }
                        using var json = JsonDocument.Parse(line);
                        var root = json.RootElement;
                        var at = root.GetProperty("at").GetDateTimeOffset();
                        var id = root.GetProperty("id").GetString() ?? "";
                        var phase = root.GetProperty("phase").GetString() ?? "";
                        var version = root.GetProperty("version").GetString() ?? "";
                        var exception = root.GetProperty("exception").GetString() ?? "";
                        var hresult = root.GetProperty("hresult").GetInt32();
                        // Drops a record whose id differs from Write's format, whose time is over
                        // 365 days old or more than 5 minutes ahead, whose phase is unknown, or
                        // whose version is not three or four dotted numbers of 1 to 3 digits. For
                        // example, "2.14.0" passes and "2.14" fails.
                        if (!Regex.IsMatch(id, "^[a-f0-9]{12}$") || at < DateTimeOffset.UtcNow.AddDays(-365) || at > DateTimeOffset.UtcNow.AddMinutes(5) || !("startup,ui,background,update,install,application".Split(',').Contains(phase)) || !Regex.IsMatch(version, @"^\d{1,3}\.\d{1,3}\.\d{1,3}(?:\.\d{1,3})?$")) { skipped++; continue; }
                        // Only frame names that match a method or constructor of this assembly
                        // under AllaZo are kept, so text in the file that was edited or foreign
                        // never reaches the export.
                        string[] safeFrames = root.TryGetProperty("frames", out var framesValue) && framesValue.ValueKind == JsonValueKind.Array ? framesValue.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(frames.Contains).Take(20).ToArray() : Array.Empty<string>();
                        records.Add(new(at, id, phase, version, KnownExceptions.Contains(exception) ? exception : "System.Exception", hresult, safeFrames));
                        // Keeps at most the 2000 newest records, since index 0 is always the
                        // oldest added.
                        if (records.Count > 2000) records.RemoveAt(0);
                    } catch { skipped++; }
                }
            }
        } catch { available = false; }
        return new(records.ToArray(), skipped, available);
    }
    /// <summary>
    /// Hook run before a UI failure is logged. Its exceptions are ignored.
    /// </summary>
    public static Action? BeforeUiFailure;
    /// <summary>
    /// 0 until the first UI failure, then set atomically to 1.
    /// </summary>
    static int failing;
    public static void InstallHandlers() {
        // Must run before the first window is created, because WinForms throws otherwise. It
        // routes UI-thread exceptions to ThreadException.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // A second UI failure during handling exits at once with code 1. Otherwise it runs the
        // hook, logs, shows the error code and log folder, then exits with code 1.
        Application.ThreadException += (_, e) => { if (Interlocked.Exchange(ref failing, 1) != 0) Environment.Exit(1); try { BeforeUiFailure?.Invoke(); } catch { } var id = Write("ui", e.Exception); MessageBox.Show("Произошла ошибка интерфейса. Новые задания остановлены. Программа будет закрыта.\nПроверьте бумагу и очередь принтера перед повтором.\nКод ошибки: " + id + "\nЖурнал: " + Folder, "TeltaTec — ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); Environment.Exit(1); };
        // Background failures are only logged and do not end the process here.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) Write("background", ex); };
        TaskScheduler.UnobservedTaskException += (_, e) => Write("background", e.Exception);
    }
}

public static partial class StartupPreferences {
    const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run", RunName = "VallaLix"; const string PreferencePath = @"Software\GarmevexPro\LocalPrint", PreferenceName = "StartupEnabled"; const string ApprovalPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    public static string InstalledExecutable => Path.Combine(Installer.Target, "VallaLix.exe");
    /// <summary>
    /// A saved choice always wins. Without one, autostart is on if a Run entry existed or this is a
    /// first install: (null, false, false) gives true and (null, true, false) gives false.
    /// </summary>
    public static bool ResolveInstallChoice(bool? savedChoice, bool previousInstallation, bool runEnabled) => savedChoice ?? (runEnabled || !previousInstallation);
    /// <summary>
    /// An unknown (null) effective state counts as disabled.
    /// </summary>
    public static bool IsEnabled() => ReadStatus().EffectiveEnabled == true;
    /// <summary>
    /// Null when the installed file's version cannot be read, leaving the mismatch undecided.
    /// </summary>
    static bool? InstalledVersionMatches() { try { return StartupStatus.SameVersion(System.Diagnostics.FileVersionInfo.GetVersionInfo(InstalledExecutable).FileVersion, BuildVersion.Text); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or ArgumentException) { return null; } }
    public static StartupStatus ReadStatus() => StartupStatus.Evaluate(ReadSnapshot() with { VersionMatches = InstalledVersionMatches() }, InstalledExecutable, Environment.ProcessPath ?? Application.ExecutablePath, File.Exists);
    /// <summary>
    /// Both reads must succeed, or it throws before any write. Only a non-blank string counts as an
    /// existing Run entry.
    /// </summary>
    public static void ConfigureInstalled(string executable, bool previousInstallation) { var snapshot = ReadSnapshot(); if (!snapshot.PreferenceReadable || !snapshot.RunReadable) throw new IOException("Не удалось прочитать прежний выбор автозапуска. Настройки Windows не изменены."); var hadRun = snapshot.RunValue is string s && !string.IsNullOrWhiteSpace(s); Set(ResolveInstallChoice(snapshot.SavedChoice, previousInstallation, hadRun), executable); }
    public static void Set(bool enabled, string executable) {
        // Only the fully qualified installed path is accepted, so a portable copy can never
        // register itself.
        if (!Path.IsPathFullyQualified(executable) || !StartupStatus.SamePath(executable, InstalledExecutable)) throw new IOException("Для автозапуска используется только установленная копия TeltaTec.");
        if (enabled && (!File.Exists(executable) || !File.Exists(executable + ".config"))) throw new IOException("Сначала установите полную программу в постоянную папку пользователя.");
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunPath);
        // Keeps the prior value and its kind (String when absent) for rollback.
        var oldValue = key.GetValue(RunName); var oldKind = oldValue is null ? Microsoft.Win32.RegistryValueKind.String : key.GetValueKind(RunName);
        // The Run command is the quoted path plus --background. Disabling deletes the value and
        // tolerates its absence.
        if (enabled) key.SetValue(RunName, "\"" + executable + "\" --background", Microsoft.Win32.RegistryValueKind.String); else key.DeleteValue(RunName, false);
        // If writing the preference fails, the Run value is restored or deleted to match its
        // earlier state and the error is rethrown, keeping both in step.
        try { using var prefKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(PreferencePath); prefKey.SetValue(PreferenceName, enabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord); }
        catch { if (oldValue is null) key.DeleteValue(RunName, false); else key.SetValue(RunName, oldValue, oldKind); throw; }
    }
}

/// <summary>
/// One ZIP for support: the state snapshot, the connection journal and the safe error records.
/// Keys and barcodes are not part of any of them. Any failure throws to the caller.
/// </summary>
public static class SupportArchive {
    public static void Write(Stream output, object snapshot, EventJournal journal, string logsFolder) {
        // leaveOpen keeps the caller's stream open. The archive is only finalized when disposed at
        // method end, so output is complete only after Write returns.
        using var zip = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create, true);
        // Serializes by runtime type so anonymous objects and records write all their properties,
        // using StateStore.Json options.
        void Add(string name, object value) { using var entry = zip.CreateEntry(name).Open(); JsonSerializer.Serialize(entry, value, value.GetType(), StateStore.Json); }
        Add("snapshot.json", snapshot);
        Add("journal.json", new { status = journal.Status, events = journal.Snapshot() });
        // Holds ReadSafe's filtered records along with the skipped count and the availability
        // flag.
        Add("errors.json", StartupLog.ReadSafe(logsFolder));
    }
}
