// Stands in for the .NET 5-8 base-library members that the sources call and net48 (as Mono runs it)
// lacks: same names and meaning, as C# 14 extension members over the net48 types. Only members that
// a line of the build calls are here.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

namespace System
{
    public static class NetCoreMembers
    {
        extension(Convert)
        {
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
            public static byte[] FromHexString(string hex)
            {
                if (hex.Length % 2 != 0) throw new FormatException();
                var bytes = new byte[hex.Length / 2];
                // HexNumber lets a pair such as " f" pass here, where .NET's Convert.FromHexString
                // throws FormatException on any non-hex character.
                for (var i = 0; i < bytes.Length; i++) bytes[i] = byte.Parse(hex.Substring(i * 2, 2), Globalization.NumberStyles.HexNumber, Globalization.CultureInfo.InvariantCulture);
                return bytes;
            }
        }
        extension(Environment)
        {
            public static int ProcessId => Process.GetCurrentProcess().Id;
            // The entry assembly's own file: under Mono the process itself is the mono binary.
            public static string? ProcessPath => Reflection.Assembly.GetEntryAssembly()?.Location;
        }
        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }
        extension(char)
        {
            public static bool IsAsciiHexDigit(char c) => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
        }
        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }
        extension(string text)
        {
            public bool EndsWith(char value) => text.Length > 0 && text[text.Length - 1] == value;
            public string[] Split(char separator, StringSplitOptions options) => text.Split(new[] { separator }, options);
        }
    }

    public static class NetCoreIoMembers
    {
        extension(File)
        {
            /// <summary>Replacing an existing target is a rename, so it never leaves half a file.</summary>
            public static void Move(string source, string destination, bool overwrite)
            {
                if (overwrite && File.Exists(destination)) File.Replace(source, destination, null);
                else File.Move(source, destination);
            }
        }
        extension(Path)
        {
            // On Windows this treats "//server" as not fully qualified and accepts any character
            // before the colon, where .NET counts two forward slashes as qualified and wants a
            // drive letter.
            public static bool IsPathFullyQualified(string path)
                => Path.DirectorySeparatorChar == '/' ? path.StartsWith("/", StringComparison.Ordinal) : path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/') || path.StartsWith(@"\\", StringComparison.Ordinal);
            public static string GetRelativePath(string relativeTo, string path)
            {
                var from = Path.GetFullPath(relativeTo).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var to = Path.GetFullPath(path);
                var comparison = Path.DirectorySeparatorChar == '/' ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                // A path equal to relativeTo but ending in a separator gives an empty string here,
                // where .NET gives ".".
                if (to.StartsWith(from, comparison)) return to.Substring(from.Length);
                return Uri.UnescapeDataString(new Uri(from).MakeRelativeUri(new Uri(to)).ToString()).Replace('/', Path.DirectorySeparatorChar);
            }
        }
        extension(Stream stream)
        {
            public void Write(byte[] bytes) => stream.Write(bytes, 0, bytes.Length);
            public Threading.Tasks.Task<int> ReadAsync(byte[] buffer, Threading.CancellationToken token) => stream.ReadAsync(buffer, 0, buffer.Length, token);
            // Memory not backed by an array throws NotSupportedException here and in WriteAsync
            // below; .NET copies through a pooled array.
            public async Threading.Tasks.ValueTask<int> ReadAsync(Memory<byte> buffer, Threading.CancellationToken token)
                => Runtime.InteropServices.MemoryMarshal.TryGetArray<byte>(buffer, out var array) ? await stream.ReadAsync(array.Array!, array.Offset, array.Count, token).ConfigureAwait(false) : throw new NotSupportedException();
            public async Threading.Tasks.ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, Threading.CancellationToken token)
            {
                if (!Runtime.InteropServices.MemoryMarshal.TryGetArray(buffer, out var array)) throw new NotSupportedException();
                await stream.WriteAsync(array.Array!, array.Offset, array.Count, token).ConfigureAwait(false);
            }
        }
        extension(IO.Pipes.PipeOptions)
        {
            // net48 has no such flag (an unknown one throws); the pipe is created without it.
            public static IO.Pipes.PipeOptions CurrentUserOnly => IO.Pipes.PipeOptions.None;
        }
    }

    public static class NetCoreCollectionMembers
    {
        extension<TKey, TValue>(Dictionary<TKey, TValue> values)
        {
            public TValue? GetValueOrDefault(TKey key) => values.TryGetValue(key, out var value) ? value : default;
            public TValue GetValueOrDefault(TKey key, TValue fallback) => values.TryGetValue(key, out var value) ? value : fallback;
            public bool Remove(TKey key, out TValue value) => values.TryGetValue(key, out value!) && values.Remove(key);
        }
    }

    public static class NetCoreLinqMembers
    {
        extension<T>(IEnumerable<T> source)
        {
            // An empty source gives default here even for a value type, where .NET's MinBy and
            // MaxBy throw InvalidOperationException.
            public T? MinBy<TKey>(Func<T, TKey> key) => source.OrderBy(key).FirstOrDefault();
            public T? MaxBy<TKey>(Func<T, TKey> key) => source.OrderByDescending(key).FirstOrDefault();
        }
    }

    public static class NetCoreThreadingMembers
    {
        extension(Volatile)
        {
            public static int Read(in int location) => Volatile.Read(ref Unsafe.AsRef(in location));
        }
        extension<T>(Threading.Tasks.Task<T> task)
        {
            public Threading.Tasks.Task<T> WaitAsync(CancellationToken token) => task.WaitAsync(Timeout.InfiniteTimeSpan, token);
            public Threading.Tasks.Task<T> WaitAsync(TimeSpan timeout) => task.WaitAsync(timeout, CancellationToken.None);
            /// <summary>Ends with TimeoutException or OperationCanceledException; the task itself runs on.</summary>
            public async Threading.Tasks.Task<T> WaitAsync(TimeSpan timeout, CancellationToken token)
            {
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
                var finished = await Threading.Tasks.Task.WhenAny(task, Threading.Tasks.Task.Delay(timeout, stop.Token)).ConfigureAwait(false);
                if (finished != task) { token.ThrowIfCancellationRequested(); throw new TimeoutException(); }
                stop.Cancel();
                return await task.ConfigureAwait(false);
            }
        }
    }

    public static class NetCoreProcessMembers
    {
        extension(Process process)
        {
            /// <summary>With the tree, the process's children (found through pgrep) are ended first.</summary>
            public void Kill(bool entireProcessTree)
            {
                if (entireProcessTree)
                    try
                    {
                        // If pgrep cannot start, the Win32Exception is swallowed and only the
                        // process itself is killed, unlike .NET, which ends the whole tree.
                        using var children = Process.Start(new ProcessStartInfo("pgrep", "-P " + process.Id) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true })!;
                        foreach (var line in children.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            try { using var child = Process.GetProcessById(int.Parse(line)); child.Kill(true); } catch (ArgumentException) { }
                    }
                    catch (ComponentModel.Win32Exception) { }
                process.Kill();
            }
        }
        extension(ProcessStartInfo info)
        {
            /// <summary>Each added argument is quoted onto Arguments as the Windows rules read it.</summary>
            public Collection<string> ArgumentList => new ArgumentCollection(info);
        }
        /// <summary>
        /// Each read of ArgumentList gives a new empty collection that only appends to Arguments,
        /// so Remove and Clear change nothing; .NET keeps one list and will not start with both
        /// set.
        /// </summary>
        sealed class ArgumentCollection(ProcessStartInfo info) : Collection<string>
        {
            protected override void InsertItem(int index, string item)
            {
                base.InsertItem(index, item);
                var quoted = item.Length > 0 && item.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? item : "\"" + Text.RegularExpressions.Regex.Replace(Text.RegularExpressions.Regex.Replace(item, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
                info.Arguments = info.Arguments.Length == 0 ? quoted : info.Arguments + " " + quoted;
            }
        }
    }

    public static class NetCoreHttpMembers
    {
        extension(HttpContent content)
        {
            // The token is ignored here, unlike .NET's overload.
            public Threading.Tasks.Task<IO.Stream> ReadAsStreamAsync(Threading.CancellationToken token) => content.ReadAsStreamAsync();
        }
    }

    public static class NetCoreCryptoMembers
    {
        extension(SHA256)
        {
            public static byte[] HashData(byte[] data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
            public static byte[] HashData(IO.Stream data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
        }
        extension(RandomNumberGenerator)
        {
            public static byte[] GetBytes(int count) { var bytes = new byte[count]; using var random = RandomNumberGenerator.Create(); random.GetBytes(bytes); return bytes; }
            // Uniform in [fromInclusive, toExclusive): draws that fall in the last incomplete span are drawn again.
            public static int GetInt32(int fromInclusive, int toExclusive)
            {
                if (fromInclusive >= toExclusive) throw new ArgumentException("Range of random number does not contain at least one possibility.");
                uint range = (uint)(toExclusive - fromInclusive), limit = uint.MaxValue - uint.MaxValue % range, value;
                do value = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4), 0); while (value >= limit);
                return (int)(fromInclusive + value % range);
            }
        }
    }
}

namespace System.Security.Cryptography
{
    public static class CryptographicOperations
    {
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static bool FixedTimeEquals(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
        {
            if (left.Length != right.Length) return false;
            var difference = 0;
            for (var i = 0; i < left.Length; i++) difference |= left[i] ^ right[i];
            return difference == 0;
        }
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void ZeroMemory(Span<byte> buffer) => buffer.Clear();
    }
}
