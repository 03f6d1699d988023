using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AllaZo;

/// <summary>
/// IRawJob through the spooler: one RAW document whose bytes reach the printer unchanged.
/// Each failed call throws Win32Exception with the spooler's error code.
/// </summary>
public sealed class NativeRawJob : IRawJob
{
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool OpenPrinter(string name, out nint handle, nint defaults);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint StartDocPrinter(nint handle, uint level, in DocInfo1 info);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(nint handle);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(nint handle, byte[] bytes, int count, out int written);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(nint handle);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(nint handle);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool AbortPrinter(nint handle);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(nint handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1 { public string? DocName, OutputFile, Datatype; }

    private nint handle;

    // The error code is read right after the failing call, before another call can overwrite it.
    private static void Check(bool ok) { if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error()); }

    /// <summary>
    /// When the document cannot be started the printer stays open, and Dispose closes it.
    /// </summary>
    public void Open(string printer, string title)
    {
        if (handle != 0) throw new InvalidOperationException("Задание уже открыто.");
        Check(OpenPrinter(printer, out handle, 0));
        Check(StartDocPrinter(handle, 1, new DocInfo1 { DocName = title, Datatype = "RAW" }) != 0);
    }
    public void StartPage() => Check(StartPagePrinter(handle));
    public int Write(byte[] bytes) { Check(WritePrinter(handle, bytes, bytes.Length, out var written)); return written; }
    public void EndPage() => Check(EndPagePrinter(handle));
    public void EndDocument() => Check(EndDocPrinter(handle));
    public void Abort() => Check(AbortPrinter(handle));
    public void Dispose() { if (handle != 0) { ClosePrinter(handle); handle = 0; } }
}
