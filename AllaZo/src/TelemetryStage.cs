/*
 * Keeps a queue of stage records in one file, sealed with Dpapi.Protect, so that devices can poll
 * for their records and acknowledge them by id. Record adds a record, Poll drops the acknowledged
 * records and returns what is left, and Render times a label preview and records the timing. All
 * three share one in-memory state under a lock. Every change is written through a temporary file
 * and a replacing move, and a failed write undoes the in-memory change.
 */
using System.Buffers.Binary; using System.Diagnostics; using System.Drawing; using System.Text; using System.Text.Json;
namespace AllaZo;
public sealed class TelemetryData{public List<LocalStage> Pending{get;set;}=[];public List<string> Seen{get;set;}=[];public int Lost{get;set;}}
public sealed class TelemetryStore{
readonly string file;TelemetryData state;readonly object gate=new();
/// <summary>
/// An unreadable or undecryptable file throws here, while a missing file starts an empty store.
/// </summary>
public TelemetryStore(string root){Directory.CreateDirectory(root);file=Path.Combine(root,"stages-033.dpapi");state=File.Exists(file)?JsonSerializer.Deserialize<TelemetryData>(Dpapi.Unprotect(File.ReadAllBytes(file)),StateStore.Json)??throw new InvalidDataException():new();}
void Save(){var sealedBytes=Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(state,StateStore.Json));using(var f=new FileStream(file+".tmp",FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){f.Write(sealedBytes);f.Flush(true);}File.Move(file+".tmp",file,true);}
public bool Record(LocalStage stage){lock(gate){
 // A repeated id counts as success without being queued again. Seen is capped at 5000 entries by
 // dropping the oldest id, so an id older than that window can be queued again.
 if(state.Seen.Contains(stage.Id))return true;if(state.Pending.Count>=1000)return false;var oldSeen=state.Seen.ToList();state.Pending.Add(stage);state.Seen.Add(stage.Id);if(state.Seen.Count>5000)state.Seen.RemoveAt(0);
 try{Save();return true;}catch{state.Pending.Remove(stage);state.Seen=oldSeen;return false;}}}
/// <summary>
/// Only records for this device whose ids appear in ack are dropped. The file is rewritten only
/// when something was removed, and at most 20 of the device's remaining records are returned.
/// </summary>
public LocalStage[] Poll(string device,string[] ack){lock(gate){var old=state.Pending;state.Pending=old.Where(x=>x.Device!=device||!ack.Contains(x.Id)).ToList();
 try{if(old.Count!=state.Pending.Count)Save();}catch{state.Pending=old;throw;}return state.Pending.Where(x=>x.Device==device).Take(20).ToArray();}}
public void Render(VirtualCard card){var stage=LocalStage.For(card,"label_render","rendered");var watch=Stopwatch.StartNew();try{using(Labels.Preview(card,203)){}}catch{stage.Result="render_error";}watch.Stop();stage.RenderMs=Math.Round(watch.Elapsed.TotalMilliseconds,3);stage.TotalMs=stage.RenderMs;Record(stage);}
}
public sealed class StagePoll{public string Device{get;set;}="";public string[] Ack{get;set;}=[];}
