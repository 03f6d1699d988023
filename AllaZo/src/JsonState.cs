/*
 * Encrypts byte arrays with Windows DPAPI and defines the print queue types: a queued print entry,
 * a revisioned snapshot of entries by key, and a single revisioned keyed change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace AllaZo
{
    internal static class Dpapi
    {
        [StructLayout(LayoutKind.Sequential)]
        struct Blob
        {
            public int Size;
            public IntPtr Data;
        }
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
        [DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr p);
        /// <summary>
        /// Copies the input into unmanaged memory and calls CryptProtectData or CryptUnprotectData
        /// without entropy. The input buffer is always freed with FreeHGlobal, and the
        /// system-allocated output is freed with LocalFree. On failure it throws Win32Exception
        /// with the last Win32 error.
        /// </summary>
        static byte[] Transform(byte[] data, bool encrypt)
        {
            Blob input = new Blob { Size = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
            try
            {
                Marshal.Copy(data, 0, input.Data, data.Length);
                // Flag 1 forbids any UI prompt. Without the local-machine flag, the data is bound
                // to the current user account.
                bool ok = encrypt ? CryptProtectData(ref input, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out Blob output) : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
                if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                try { byte[] result = new byte[output.Size]; Marshal.Copy(output.Data, result, 0, result.Length); return result; }
                finally { LocalFree(output.Data); }
            }
            finally { Marshal.FreeHGlobal(input.Data); }
        }
        public static byte[] Protect(byte[] b) { return Transform(b, true); }
        public static byte[] Unprotect(byte[] b) { return Transform(b, false); }
    }
    public sealed class QueuedPrint
    {
        public VirtualCard Card { get; set; } = new VirtualCard();
        /// <summary>
        /// These defaults describe an entry that has been accepted but not sent. The Reason text is
        /// Russian for "accepted, not yet sent".
        /// </summary>
        public string Decision { get; set; } = "ready";
        public string State { get; set; } = "accepted";
        public string Reason { get; set; } = "Принято, ещё не отправлено";
        /// <summary>
        /// Set when the object is constructed, so an entry whose JSON has no Updated value keeps
        /// its creation time.
        /// </summary>
        public DateTimeOffset Updated { get; set; } = DateTimeOffset.UtcNow;
    }
    public sealed class QueueImage
    {
        public long Revision { get; set; }
        /// <summary>
        /// Entries keyed by string, together with the Revision of this image.
        /// </summary>
        public Dictionary<string, QueuedPrint> Records { get; set; } = new Dictionary<string, QueuedPrint>();
    }
    public sealed class QueueMutation
    {
        /// <summary>
        /// A Revision plus one Key and its Entry, describing a change to a single record.
        /// </summary>
        public long Revision { get; set; }
        public string Key { get; set; } = "";
        public QueuedPrint Entry { get; set; } = new QueuedPrint();
    }
}
