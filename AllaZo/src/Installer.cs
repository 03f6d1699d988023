/*
 * Installs, updates, launches and uninstalls the program in a per-user folder under
 * LocalApplicationData, without administrator rights. RunInstall hands InstallLaunch the ordered
 * steps: validate the package beside the running executable, acquire a runtime lease, wait for a
 * running copy to exit, copy the payload and launch the installed copy. InstallPayloadCore checks
 * the hash manifest, builds a staging folder next to the target and swaps it in by directory
 * moves, keeping the replaced folder until the caller deletes it. A JSON marker in the install
 * folder and a product constant tie the folder, the uninstall registry entry and the uninstall
 * script together.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.ComponentModel;
using System.Security.Cryptography;

namespace AllaZo;

/// <summary>Per-user installer, shortcut, and Control Panel registration.</summary>
public static class Installer
{
    /// <summary>
    /// Written into the install marker and compared by RequireOwnedInstallation,
    /// RefreshInstalledVersion, RunUninstall and the uninstall script, which repeats the same
    /// literal.
    /// </summary>
    private const string Product = "GarmevexPro.LocalPrint";
    /// <summary>
    /// Key under HKCU, so the entry appears in the installed-programs list for this user only.
    /// </summary>
    private const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarmevexProLocalPrint";
    public static string Target => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "GarmevexPro");
    /// <summary>
    /// Desktop link written by InstallFrom and removed by RunUninstall.
    /// </summary>
    private static string Shortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ЯчейкаПро — Печать.lnk");

    /// <summary>
    /// Walks from the full path up through every parent to the drive root and throws if any
    /// existing level is a reparse point, such as a junction or symlink. Levels that do not exist
    /// yet are skipped, so it can vet staging paths before they are created.
    /// </summary>
    public static void ValidatePlainPath(string path)
    {
        for (DirectoryInfo? item = new(Path.GetFullPath(path)); item is not null; item = item.Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Ссылки и перенаправленные папки установки не поддерживаются.");
    }

    /// <summary>
    /// Returns 0 when the user declines or the installed copy started, and 1 for every blocked or
    /// failed outcome.
    /// </summary>
    public static int RunInstall()
    {
        if (MessageBox.Show("Установить или обновить ЯчейкаПро и открыть программу?\nПрава администратора не требуются. Ключи, связь с расширением и параметры сохраняются.", "Установка ЯчейкаПро", MessageBoxButtons.YesNo) != DialogResult.Yes) return 0;
        using InstallProgress progress = new();
        // Each step is passed as a delegate together with the progress reporter; how they are
        // sequenced and retried is up to InstallLaunch.Run, and the result carries Started,
        // Blocked, Installed and Error.
        InstallLaunchResult outcome = progress.Execute(report => InstallLaunch.Run(
            () => ValidatePackage(AppContext.BaseDirectory),
            InstallRuntimeLease.Acquire,
            () => InstallLaunch.WaitForIdle(timeout => InstanceActivation.TryRequestInstallExit(timeout, null), TimeSpan.FromSeconds(25)),
            () => InstallLaunch.WithSharingRetry(() => InstallFrom(AppContext.BaseDirectory), TimeSpan.FromSeconds(5)),
            LaunchInstalled,
            report));
        if (outcome.Started) return 0;
        // A running copy that did not confirm exit gets a request to show its window, so the user
        // can find and close it.
        if (outcome.Blocked == InstallHandoff.LegacyRunning)
        {
            _ = InstanceActivation.TryShowExisting(TimeSpan.FromSeconds(1), null);
            _ = MessageBox.Show("Работающая копия не подтвердила автоматическое завершение.\nЕсли она только запускается, дождитесь открытия окна и повторите установку. Для прежней версии завершите текущую операцию и закройте её через значок возле часов → Выйти. Затем снова запустите установку. Принудительного закрытия и замены файлов не было.", "ЯчейкаПро — завершите прежнюю версию");
            return 1;
        }
        if (outcome.Blocked == InstallHandoff.Busy)
        {
            _ = MessageBox.Show("ЯчейкаПро ещё выполняет операцию или завершает работу. Установка остановлена без принудительного закрытия.\nДождитесь завершения операции и повторите установку.", "ЯчейкаПро — установка ожидает");
            return 1;
        }
        // A result with no error and no start still gets a logged exception, so the user always
        // receives an error code and the log folder.
        Exception error = outcome.Error ?? new IOException("Установка не подтверждена.");
        string code = StartupLog.Write("install", error);
        // The wording depends on whether files were already installed, so the user knows whether
        // to use the desktop shortcut or rerun setup.
        _ = MessageBox.Show((outcome.Installed ? "Программа установлена, но автоматически открыть её не удалось. Попробуйте ярлык «ЯчейкаПро — Печать» на рабочем столе." : "Установка не завершена. Данные подключения не удалялись.") + "\nКод ошибки: " + code + "\nЖурнал: " + StartupLog.Folder, "ЯчейкаПро — установка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return 1;
    }

    /// <summary>
    /// Re-verifies the installed folder against its own manifest before starting it, so a damaged
    /// or redirected install is not executed.
    /// </summary>
    private static void LaunchInstalled()
    {
        string exe = Path.Combine(Target, "VallaLix.exe");
        ValidatePackage(Target);
        ValidatePlainPath(Target);
        if (!File.Exists(exe)) throw new IOException("Установленная программа не найдена.");
        // Started directly from the install folder as working directory; disposing the Process
        // object only releases the handle and leaves the program running.
        ProcessStartInfo info = new(exe) { UseShellExecute = false, WorkingDirectory = Target };
        using Process process = Process.Start(info) ?? throw new IOException("Windows не запустила установленную программу.");
    }

    /// <summary>
    /// Publishes the payload from source into Target, then writes the marker, the uninstall entry,
    /// the desktop shortcut and startup preferences.
    /// </summary>
    public static void InstallFrom(string source)
    {
        string target = Path.GetFullPath(Target);
        // Read before the payload swap, because after it the marker always exists; this tells
        // ConfigureInstalled whether this is a first install.
        bool wasInstalled = File.Exists(Path.Combine(target, ".garmevexpro-install.json"));
        // Returns null for a fresh install or when source already is the target; otherwise it
        // returns the ".previous-" folder holding the replaced files.
        string? previous = InstallPayload(source, target);
        // The new install is in place, so the folder it replaced is no longer needed for rollback.
        if (previous is not null) try { _ = CollectFiles(previous); Directory.Delete(previous, recursive: true); } catch (Exception error) { _ = StartupLog.Write("install", error); }
        // Overwrites the marker written during staging so it records Updates.Current instead of
        // BuildVersion.Text.
        File.WriteAllText(Path.Combine(target, ".garmevexpro-install.json"), JsonSerializer.Serialize(new { product = Product, version = Updates.Current.ToString() }));
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey)!)
        {
            key.SetValue("DisplayName", "ЯчейкаПро — Печать");
            key.SetValue("DisplayVersion", Updates.Current.ToString());
            key.SetValue("Publisher", "ЯчейкаПро");
            key.SetValue("InstallLocation", target);
            // Points the uninstall entry back at the installed executable with "--uninstall",
            // which reaches RunUninstall.
            key.SetValue("UninstallString", "\"" + Path.Combine(target, "VallaLix.exe") + "\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        // The shortcut is made through the WScript.Shell COM object; a missing ProgID becomes an
        // IOException instead of a null dereference.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Не удалось создать ярлык Windows."))!;
        dynamic link = shell.CreateShortcut(Shortcut);
        link.TargetPath = Path.Combine(target, "VallaLix.exe");
        link.WorkingDirectory = target;
        link.Description = "Печать этикеток ЯчейкаПро";
        link.Save();
        // Both COM objects are released explicitly rather than waiting for finalization.
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        StartupPreferences.ConfigureInstalled(Path.Combine(target, "VallaLix.exe"), wasInstalled);
    }

    /// <summary>
    /// One manifest entry: a path relative to the package using "/" separators and its SHA-256 as
    /// 64 lowercase hex digits.
    /// </summary>
    public sealed record InstallFile(string Path, string Sha256);

    /// <summary>Validates the hash-bound package manifest and returns its exact payload files.</summary>
    public static string[] ValidatePackage(string source)
    {
        // Trimming the trailing separator lets the prefix check below add exactly one separator.
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        ValidatePlainPath(source);
        string manifestPath = Path.Combine(source, "installation-files.json");
        // The manifest is capped at 1,000,000 bytes before being read fully into memory.
        if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 1_000_000)
            throw new IOException("Не найден список установочных файлов. Скачайте полный установочный архив.");
        InstallFile[]? files = JsonSerializer.Deserialize<InstallFile[]>(File.ReadAllBytes(manifestPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new IOException("Неверный список файлов.");
        // Between 3 and 2000 entries; two are the required VallaLix.exe and VallaLix.exe.config.
        if (files.Length < 3 || files.Length > 2000) throw new IOException("Неверный состав пакета.");
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<string> paths = [];
        long total = 0;
        foreach (InstallFile file in files)
        {
            // Rejects null fields, paths over 240 characters, backslashes, hashes not matching the
            // lowercase hex pattern, "." or ".." segments, segments outside letters, digits,
            // underscore, dot, space, parentheses and hyphen or longer than 150, segments ending
            // in dot or space, reserved device names such as "NUL" or "COM1.txt", and paths
            // already listed in another case. For example "lib/Data.dll" passes, while "lib/../x"
            // and "CON" fail.
            if (file.Path is null || file.Sha256 is null || file.Path.Length > 240 || file.Path.Contains('\\') || !System.Text.RegularExpressions.Regex.IsMatch(file.Sha256, "^[a-f0-9]{64}$") || file.Path.Split('/').Any(name => name is "." or ".." || !System.Text.RegularExpressions.Regex.IsMatch(name, @"^[\p{L}\p{N}_. ()-]{1,150}$") || name.EndsWith('.') || name.EndsWith(' ') || System.Text.RegularExpressions.Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) || !seen.Add(file.Path)) throw new IOException("Недопустимый установочный путь.");
            string path = Path.GetFullPath(Path.Combine(source, file.Path));
            // A second containment check on the resolved path, comparing against source plus one
            // separator so a sibling such as "…\pkg2" does not match "…\pkg".
            if (!path.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Путь вне пакета.");
            ValidatePlainPath(Path.GetDirectoryName(path)!);
            // The running total stops the package at 800,000,000 bytes; the file must also be a
            // real file rather than a link.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || (total += new FileInfo(path).Length) > 800_000_000) throw new IOException("Неполный или слишком большой пакет.");
            using FileStream stream = File.OpenRead(path);
            string actual = Convert.ToHexString(SHA256.HashData(stream));
            // ToHexString yields uppercase, so the comparison ignores case.
            if (!actual.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Установочный файл повреждён.");
            paths.Add(path);
        }
        // Required files must be listed at the package root under exactly these names, compared
        // case-insensitively.
        foreach (string required in new[] { "VallaLix.exe", "VallaLix.exe.config" })
            if (!seen.Contains(required)) throw new IOException("Неполный пакет программы.");
        return paths.ToArray();
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, throwing on any reparse point and once
    /// files plus pending folders exceed 2000. Callers discard the list and use the call as a gate
    /// before recursive deletion.
    /// </summary>
    private static string[] CollectFiles(string root)
    {
        List<string> files = [];
        Stack<string> pending = new([root]);
        while (pending.Count > 0)
        {
            string directory = pending.Pop();
            ValidatePlainPath(directory);
            foreach (string item in Directory.EnumerateFileSystemEntries(directory))
            {
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("В установочном пакете есть ссылка.");
                if (Directory.Exists(item)) pending.Push(item); else files.Add(item);
                if (files.Count + pending.Count > 2000) throw new IOException("Слишком большой состав установщика.");
            }
        }
        return [.. files];
    }

    /// <summary>
    /// Deletes only a folder named Target plus ".incoming-" plus a 32-digit "N" GUID; any other
    /// path, or any error, leaves the disk unchanged.
    /// </summary>
    private static void TryDeleteOwnStaging(string staging)
    {
        try
        {
            string parent = Path.GetFullPath(Target) + ".incoming-";
            string full = Path.GetFullPath(staging);
            if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParseExact(full[parent.Length..], "N", out _)) return;
            ValidatePlainPath(full);
            _ = CollectFiles(full);
            Directory.Delete(full, recursive: true);
        }
        catch { /* An immutable already-committed install remains authoritative. */ }
    }

    /// <summary>
    /// Updates DisplayVersion only when running from the install folder with a matching marker; an
    /// absent key is left alone, and errors are logged rather than thrown.
    /// </summary>
    public static void RefreshInstalledVersion()
    {
        try
        {
            string installed = Path.GetFullPath(Target);
            if (!Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(installed, StringComparison.OrdinalIgnoreCase)) return;
            ValidatePlainPath(installed);
            using JsonDocument marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(installed, ".garmevexpro-install.json")));
            if (marker.RootElement.GetProperty("product").GetString() != Product) return;
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKey, writable: true);
            key?.SetValue("DisplayVersion", Updates.Current.ToString());
        }
        catch (Exception error)
        {
            _ = StartupLog.Write("install", error);
        }
    }

    /// <summary>
    /// Allowed only from the installed copy, after the marker and link scan pass, and only while no
    /// other instance holds the shared mutex.
    /// </summary>
    public static int RunUninstall()
    {
        string installed = Path.GetFullPath(Target);
        if (!Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(installed, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Удаление доступно только из установленной копии.");
        ValidatePlainPath(installed);
        using (JsonDocument marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(installed, ".garmevexpro-install.json"))))
            if (marker.RootElement.GetProperty("product").GetString() != Product) throw new IOException("Папка установки не подтверждена.");
        CollectFiles(installed);
        using Mutex exclusive = new(true, InstanceActivation.MutexName, out bool owned);
        if (!owned)
        {
            _ = MessageBox.Show("Сначала полностью завершите ЯчейкаПро через значок возле часов → Выйти.");
            return 1;
        }
        if (MessageBox.Show("Удалить программу и ярлык?\nКлючи, профили, журнал и диагностические данные останутся в AppData. Драйвер принтера и расширение Chrome не удаляются.", "Удаление ЯчейкаПро", MessageBoxButtons.YesNo) != DialogResult.Yes) return 0;

        // The running executable cannot delete its own folder, so a PowerShell script with a
        // random name in the temp folder waits for this process to exit and then removes the
        // files.
        string helper = Path.Combine(Path.GetTempPath(), "garmevexpro-uninstall-" + Guid.NewGuid().ToString("N") + ".ps1");
        File.WriteAllText(helper, UninstallScript);
        ProcessStartInfo info = new("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        // Arguments are added one by one through ArgumentList, so the target path needs no manual
        // quoting.
        foreach (string arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", helper, "-ParentId", Environment.ProcessId.ToString(CultureInfo.InvariantCulture), "-Target", installed }) info.ArgumentList.Add(arg);
        if (Process.Start(info) is null) throw new IOException("Не удалось запустить удаление.");
        // Registry entries and the shortcut are removed here while the helper waits for this
        // process to end.
        using (RegistryKey? run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true)) run?.DeleteValue("VallaLix", throwOnMissingValue: false);
        Registry.CurrentUser.DeleteSubKeyTree(RegistryKey, throwOnMissingSubKey: false);
        if (File.Exists(Shortcut)) File.Delete(Shortcut);
        return 0;
    }

    /// <summary>
    /// Exit codes 2 to 6 mark the check that stopped it: target not the expected folder, parent
    /// still alive after 40 seconds, reparse point on the path, wrong marker product, or a link
    /// inside the tree. Only when all pass does it delete the folder and then the script itself.
    /// </summary>
    private const string UninstallScript = """
param([int]$ParentId,[string]$Target)
$ErrorActionPreference='Stop'
$expected=[IO.Path]::GetFullPath((Join-Path $env:LOCALAPPDATA 'Programs\GarmevexPro'))
if(-not [string]::Equals([IO.Path]::GetFullPath($Target),$expected,[StringComparison]::OrdinalIgnoreCase)){exit 2}
Wait-Process -Id $ParentId -Timeout 40 -ErrorAction SilentlyContinue
if(Get-Process -Id $ParentId -ErrorAction SilentlyContinue){exit 3}
for($d=[IO.DirectoryInfo]::new($expected);$null -ne $d;$d=$d.Parent){if($d.Exists -and (($d.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0)){exit 4}}
$marker=Get-Content -LiteralPath (Join-Path $expected '.garmevexpro-install.json') -Raw | ConvertFrom-Json
if($marker.product -ne 'GarmevexPro.LocalPrint'){exit 5}
$stack=[Collections.Generic.Stack[string]]::new();$stack.Push($expected)
while($stack.Count -gt 0){$dir=$stack.Pop();foreach($item in Get-ChildItem -LiteralPath $dir -Force){if(($item.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0){exit 6};if($item.PSIsContainer){$stack.Push($item.FullName)}}}
Remove-Item -LiteralPath $expected -Recurse -Force
Remove-Item -LiteralPath $PSCommandPath -Force
""";

    /// <summary>Atomically replaces only a verified Pro payload, preserving user data on failure.</summary>
    public static string? InstallPayload(string source, string target)
        => InstallPayloadCore(source, target, null);

    /// <summary>
    /// The beforeFinalMove hook runs between moving the old folder aside and moving staging into
    /// place; the public wrapper passes null.
    /// </summary>
    internal static string? InstallPayloadCore(string source, string target, Action? beforeFinalMove)
    {
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        ValidatePlainPath(source);
        ValidatePlainPath(target);
        string[] packageFiles = ValidatePackage(source);
        // Installing from the install folder onto itself copies nothing and only confirms
        // ownership.
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase))
        {
            RequireOwnedInstallation(target);
            return null;
        }
        // Nested source and target would copy the package into itself or move the source away, so
        // either nesting is refused.
        if (target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || source.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Пересекающиеся папки установки.");
        bool replaceExisting = Directory.Exists(target);
        // A non-empty target must carry this product's marker, and its executable version must be
        // no newer than the package's; equal versions reinstall, for example 2.1.0 over 2.1.0.
        if (replaceExisting && Directory.EnumerateFileSystemEntries(target).Any())
        {
            RequireOwnedInstallation(target);
            Version current = AssemblyName.GetAssemblyName(Path.Combine(target, "VallaLix.exe")).Version
                ?? throw new IOException("Версия установленной программы неизвестна.");
            Version incoming = AssemblyName.GetAssemblyName(Path.Combine(source, "VallaLix.exe")).Version
                ?? throw new IOException("Версия пакета неизвестна.");
            if (incoming < current)
                throw new IOException("Установка более старой версии запрещена. Сверьте очередь и обратитесь в поддержку.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Staging and backup folders are siblings of the target, so the Directory.Move swaps stay
        // within one parent folder.
        string incomingRoot = target + ".incoming-" + Guid.NewGuid().ToString("N");
        string? previous = replaceExisting ? target + ".previous-" + Guid.NewGuid().ToString("N") : null;
        ValidatePlainPath(incomingRoot);
        if (previous is not null) ValidatePlainPath(previous);
        Directory.CreateDirectory(incomingRoot);
        bool moved = false;
        try
        {
            foreach (string file in packageFiles)
            {
                string destination = Path.Combine(incomingRoot, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination);
            }
            // The manifest is copied so the staged folder can be verified on its own and later by
            // LaunchInstalled.
            File.Copy(Path.Combine(source, "installation-files.json"), Path.Combine(incomingRoot, "installation-files.json"));
            File.WriteAllText(Path.Combine(incomingRoot, ".garmevexpro-install.json"), JsonSerializer.Serialize(new { product = Product, version = BuildVersion.Text }));
            // Re-hashes the staged copy, so a copy that differs from the manifest fails before the
            // live folder is touched.
            _ = ValidatePackage(incomingRoot);
            ValidatePlainPath(target);
            if (replaceExisting)
            {
                // From here the old install is only at previous; moved tells the rollback to bring
                // it back.
                Directory.Move(target, previous!);
                moved = true;
            }
            beforeFinalMove?.Invoke();
            Directory.Move(incomingRoot, target);
            return previous;
        }
        catch
        {
            // Restores the old folder only when the new one did not reach the target name, then
            // removes the staging folder and rethrows.
            if (moved && !Directory.Exists(target) && Directory.Exists(previous)) Directory.Move(previous!, target);
            TryDeleteOwnStaging(incomingRoot);
            throw;
        }
    }

    /// <summary>
    /// The marker must exist, be at most 4096 bytes, not be a link, and name this product; a
    /// missing "product" property throws from GetProperty.
    /// </summary>
    private static void RequireOwnedInstallation(string target)
    {
        string marker = Path.Combine(target, ".garmevexpro-install.json");
        if (!File.Exists(marker) || new FileInfo(marker).Length > 4096 || (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Папка занята другой или неподтверждённой установкой. Её файлы не изменены.");
        using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(marker));
        if (document.RootElement.GetProperty("product").GetString() != Product)
            throw new IOException("Папка не принадлежит этой программе. Её файлы не изменены.");
    }

}
