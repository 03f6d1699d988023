using System.Diagnostics;

namespace AllaZo.Tests;

/// <summary>Paths of the built programs and of the printer stand-in, and a way to run them.</summary>
static class Programs
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The base directory's parent folder name. For a base of .../bin/Release/net48/ this gives
    /// Release, which the other builds' paths reuse.
    /// </summary>
    public static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    public static string VallaLix => Path.Combine(Root, "AllaZo", "bin", Configuration, "net48", "VallaLix.exe");
    public static string Setup => Path.Combine(Root, "Setup", "bin", Configuration, "net48", "Setup.exe");
    public const string Printer = "XP-365B";
    public static string PrinterFolder => Environment.GetEnvironmentVariable("LABEL_PRINTER_OUT") ?? "/tmp/label-printer";

    static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "Setup"))) folder = folder.Parent!;
        return folder.FullName;
    }

    public static string Temp() { var path = Path.Combine(Path.GetTempPath(), "allazo-tests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }

    public static Process Start(string exe, params string[] args)
    {
        // Each argument is wrapped in double quotes, and all three streams are redirected so
        // callers can write to stdin and read stdout.
        var info = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        return Process.Start(info)!;
    }

    public static int Run(string exe, params string[] args)
    {
        using var process = Start(exe, args);
        // Closing stdin at once gives the child the end of its input. It then has 120 seconds
        // before it is killed and a TimeoutException is thrown.
        process.StandardInput.Close();
        if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(exe); }
        return process.ExitCode;
    }

    /// <summary>The jobs the printer stand-in has received so far.</summary>
    public static string[] PrinterJobs() => Directory.Exists(PrinterFolder) ? Directory.GetFiles(PrinterFolder, "*.prn") : [];

    /// <summary>Waits for the spooler to hand the next job to the stand-in.</summary>
    public static byte[] NextJob(string[] before)
    {
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(200))
        {
            var added = PrinterJobs().Except(before).ToArray();
            // Checks every 200 ms for up to 30 seconds. The first new file found is read after a
            // further 300 ms, giving its writer time to finish.
            if (added.Length > 0) { Thread.Sleep(300); return File.ReadAllBytes(added[0]); }
        }
        throw new TimeoutException("No job reached the printer stand-in.");
    }

    /// <summary>
    /// Each call gets a new Id and Device, so cards from separate calls never share either.
    /// </summary>
    public static VirtualCard Card(string cell = "325-11") => new()
    {
        Id = Guid.NewGuid().ToString(), Device = Guid.NewGuid().ToString(), ItemHash = new string('a', 64), Cell = cell, Barcode = "61305972-0133-1",
        PreparedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ObservedAt = DateTimeOffset.UtcNow, CodeKind = "product_barcode", BarcodeSource = "request_and_response",
    };
}
