/*
 * Reads a printer's status from the Win32 spooler and passes it to PrinterHealth.From. Read opens
 * the printer and asks GetPrinter for the level-2 buffer size. It then allocates and fills that
 * buffer and reads the status, attributes and job count from it. Every failed step returns the
 * same unknown-state result. The buffer and the handle are released in nested finally blocks.
 */
using System.Runtime.InteropServices;

namespace AllaZo;

public static class PrinterHealthQuery
{
    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool OpenPrinter(string name, out nint handle, nint defaults);
    [DllImport("winspool.drv", EntryPoint = "GetPrinter", SetLastError = true)] private static extern bool GetPrinter(nint handle, uint level, nint buffer, uint size, out uint needed);
    [DllImport("winspool.drv", EntryPoint = "ClosePrinter")] private static extern bool ClosePrinter(nint handle);

    public static PrinterHealth Read(string name)
    {
        if (!OpenPrinter(name, out var handle, 0)) return new(false, "Состояние принтера неизвестно", 0);
        try
        {
            // This call passes no buffer, so only the size it reports is used and its return value
            // is ignored.
            GetPrinter(handle, 2, 0, 0, out var size);
            // A size below Info2's size or above the cap is rejected before allocation, so
            // PtrToStructure stays inside the buffer.
            if (size < Marshal.SizeOf<Info2>() || size > 1048576) return new(false, "Состояние принтера неизвестно", 0);
            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (!GetPrinter(handle, 2, buffer, size, out _)) return new(false, "Состояние принтера неизвестно", 0);
                var info = Marshal.PtrToStructure<Info2>(buffer);
                return PrinterHealth.From(info.Status, info.Attributes, info.Jobs);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { ClosePrinter(handle); }
    }
    /// <summary>
    /// Mirrors the level-2 printer info layout: thirteen pointer fields, then eight 32-bit fields,
    /// so the field order must stay as it is.
    /// </summary>
    private struct Info2
    {
        public nint Server, Name, Share, Port, Driver, Comment, Location, DevMode, Separator, Processor, Datatype, Parameters, Security;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, Average;
    }
}
