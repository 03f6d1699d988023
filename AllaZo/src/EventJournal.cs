/*
 * Keeps an append-only JSON Lines journal of diagnostic events on disk and mirrors its newest rows
 * in memory. The constructor replays the rotated files oldest first, then Record, Transition,
 * RecordClientSummary and RecordClient all funnel into Append, which writes one line before it
 * updates memory. A single lock guards the row list, the id index and the per-source and
 * per-device dedupe maps. Each write rotates the files by size, and Trim caps how much memory the
 * journal holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace AllaZo;
public sealed class EventJournal
{
    private readonly string folder;
    private readonly string path;
    private readonly object gate = new object();
    /// <summary>
    /// Newest events in file order, capped at MaxRows by Trim; Snapshot returns a copy of this
    /// list.
    /// </summary>
    private readonly List<DiagnosticEvent> rows = new List<DiagnosticEvent>();
    /// <summary>
    /// Index by Id used to reject duplicates. Trim caps it separately, so it can still hold ids
    /// that have already left rows.
    /// </summary>
    private readonly Dictionary<string, DiagnosticEvent> known = new Dictionary<string, DiagnosticEvent>();
    /// <summary>
    /// Last code recorded for each source. It is not rebuilt on load, so the first Transition for a
    /// source after a restart is always written.
    /// </summary>
    private readonly Dictionary<string, string> lastCode = new Dictionary<string, string>();
    /// <summary>
    /// Last loss count per device, rebuilt on load so that an unchanged summary is not written
    /// again after a restart.
    /// </summary>
    private readonly Dictionary<string, int> clientLost = new Dictionary<string, int>();
    private bool available = true;
    private long dropped;
    private int readErrors;
    private const long FileLimit = 512L * 1024L;
    private const int MaxRows = 2000;
    public EventJournal(string root)
    {
        folder = System.IO.Path.Combine(root, "diagnostics-072");
        path = System.IO.Path.Combine(folder, "events.jsonl");
        try
        {
            if (System.IO.Directory.Exists(folder))
                for (int i = 3; i >= 0; i--)
                {
                    // Reads .3, .2, .1 and then the live file, so rows come out oldest first. On a
                    // duplicate Id, the first copy seen is kept.
                    string p = i == 0 ? path : path + "." + i;
                    if (!System.IO.File.Exists(p)) continue;
                    // A file bigger than the rotation limit plus one maximum line cannot be one
                    // this class wrote, so it is counted as an error and skipped.
                    if (new System.IO.FileInfo(p).Length > FileLimit + 4096L) { readErrors++; continue; }
                    foreach (string line in System.IO.File.ReadLines(p))
                    {
                        if (line.Length > 4096) { readErrors++; continue; }
                        try
                        {
                            var r = System.Text.Json.JsonSerializer.Deserialize<DiagnosticEvent>(line, StateStore.Json);
                            if (r == null || !r.Valid()) { readErrors++; continue; }
                            if (!known.ContainsKey(r.Id)) { known[r.Id] = r; rows.Add(r); }
                        }
                        catch
                        {
                            readErrors++;
                        }
                    }
                }
            Trim();
            // Replays in ReceivedAt order so that the latest loss summary for each device ends up
            // in clientLost.
            foreach (var e in known.Values.OrderBy(x => x.ReceivedAt))
                if (e.Code == "diagnostics_loss" && e.Device != null && e.DiagnosticLost is int lost)
                    clientLost[e.Device] = lost;
        }
        catch
        {
            // Any failure while loading, such as an unreadable folder, marks the journal
            // unavailable. A later successful Append sets it back to true.
            available = false;
            readErrors++;
        }
    }
    public DiagnosticJournalStatus Status { get { lock (gate) return new DiagnosticJournalStatus(available, dropped, rows.Count, readErrors); } }
    private void Trim()
    {
        // Drops the oldest entries. For example, 2003 rows lose their first 3.
        if (rows.Count > MaxRows) rows.RemoveRange(0, rows.Count - MaxRows);
        // Once the index passes 20000 entries, it keeps only the 15000 with the newest ReceivedAt.
        // The gap means this rebuild runs rarely.
        if (known.Count > 20000)
        {
            var kept = known.Values.OrderByDescending(r => r.ReceivedAt).Take(15000).ToArray();
            known.Clear(); foreach (var r in kept) known[r.Id] = r;
        }
    }
    public DiagnosticEvent[] Snapshot() { lock (gate) return rows.ToArray(); }
    private static bool Same(DiagnosticEvent a, DiagnosticEvent b)
    {
        return a.Id == b.Id && a.At == b.At && a.Source == b.Source && a.Code == b.Code && a.Device == b.Device && a.QueueCount == b.QueueCount && a.LabelId == b.LabelId && a.Cell == b.Cell && a.ErrorId == b.ErrorId && a.HttpStatus == b.HttpStatus && a.DiagnosticLost == b.DiagnosticLost;
    }
    private bool Append(DiagnosticEvent row)
    {
        lock (gate)
        {
            if (!row.Valid()) { dropped++; return false; }
            // A repeated Id is not written again. It reports success only when every compared
            // field matches the stored event, so a client can resend the same record without harm.
            if (known.TryGetValue(row.Id, out var old)) return Same(old, row);
            string line = System.Text.Json.JsonSerializer.Serialize(row, StateStore.Json) + System.Environment.NewLine;
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                // Rotates before the write when the line would push the live file past 512 KiB: .2
                // becomes .3, .1 becomes .2, and the live file becomes .1. The old .3 is
                // overwritten.
                if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length + System.Text.Encoding.UTF8.GetByteCount(line) > FileLimit)
                {
                    for (int i = 2; i >= 1; i--)
                        if (System.IO.File.Exists(path + "." + i)) System.IO.File.Move(path + "." + i, path + "." + (i + 1), true);
                    System.IO.File.Move(path, path + ".1", true);
                }
                bool needSeparator = false;
                // If the file does not end in a newline byte, for example after an interrupted
                // write, a newline is added first. Only the broken line then fails to parse on
                // load, not the new one as well.
                if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 0)
                    using (var check = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        check.Seek(-1, System.IO.SeekOrigin.End);
                        needSeparator = check.ReadByte() != 10;
                    }
                // WriteThrough together with Flush(true) pushes the bytes to the disk before
                // memory is updated.
                using (var f = new System.IO.FileStream(path, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read, 4096, System.IO.FileOptions.WriteThrough))
                {
                    if (needSeparator) f.WriteByte(10);
                    byte[] b = System.Text.Encoding.UTF8.GetBytes(line);
                    f.Write(b); f.Flush(true);
                }
                // Memory changes only after the write succeeds, so a failed write leaves no event
                // that exists in memory but not on disk.
                known[row.Id] = row; rows.Add(row); Trim(); available = true; return true;
            }
            catch
            {
                available = false; dropped++; return false;
            }
        }
    }
    public bool Record(string code, string source = "program", int? queueCount = null, string labelId = null, string cell = null, string errorId = null)
    {
        return Append(new DiagnosticEvent { Code = code, Source = source, QueueCount = queueCount, LabelId = labelId, Cell = cell, ErrorId = errorId });
    }
    public bool Transition(string code, string source = "program", int? queueCount = null)
    {
        lock (gate)
        {
            // Nothing is written while the source's code is unchanged. Because Monitor locks are
            // reentrant, the nested lock taken in Append does not deadlock.
            if (lastCode.GetValueOrDefault(source) == code) return true;
            if (!Record(code, source, queueCount)) return false;
            // This is updated only after a successful write, so a failed transition is tried again
            // on the next call.
            lastCode[source] = code; return true;
        }
    }
    public bool RecordClientSummary(string device, int lost)
    {
        // The device must be a hyphenated GUID, and lost must be between 0 and 1000000000.
        if (!Guid.TryParseExact(device, "D", out _) || lost < 0 || lost > 1000000000) return false;
        lock (gate)
        {
            // The default of -1 can never equal a valid count, so the first summary for a device
            // is always written.
            if (clientLost.GetValueOrDefault(device, -1) == lost) return true;
            if (!Append(new DiagnosticEvent { Source = "extension", Device = device, Code = "diagnostics_loss", DiagnosticLost = lost })) return false;
            clientLost[device] = lost; return true;
        }
    }
    public bool RecordClient(string device, DiagnosticClientRecord row)
    {
        if (!Guid.TryParseExact(device, "D", out _) || row == null || !row.Valid()) return false;
        // Keeps the client's own Id and time, so a resend with identical fields is accepted by
        // Append without a second line being written.
        return Append(new DiagnosticEvent { Id=row.Id, At=row.ObservedAt, Source="extension", Device=device, Code=row.Code, QueueCount=row.QueueCount, HttpStatus=row.HttpStatus, ErrorId=row.ErrorId });
    }
}
