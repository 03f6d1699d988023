/*
 * Persists an on/off auto-print setting with a printer name, and filters observed receipts into an
 * in-memory queue of labels to print automatically. Observe walks rows in reverse of the given
 * order and skips keys already seen. When a DurablePrintQueue journal is supplied, it records each
 * decision: in-flight or closed rows are skipped, stale rows are dismissed or held, ineligible
 * rows are held, and the rest are marked "queued" and enqueued. Take later dequeues a row,
 * rechecking journal state, freshness and the caller's printStatus. Reset holds any still-pending
 * rows in the journal and adds history keys to the seen set.
 */
using System.Text.Json;
namespace AllaZo;
public sealed record AutomaticPrintSetting(bool Enabled = false,string Printer="");
public sealed class AutomaticPrintPreferences{
 private string root;private readonly string path;
 public AutomaticPrintPreferences(string root){this.root=root;path=Path.Combine(root,"automatic-print.json");}
 /// <summary>
 /// A missing file gives a disabled setting with an empty printer. A file that deserializes to null
 /// throws instead of falling back.
 /// </summary>
 public AutomaticPrintSetting Load()=>File.Exists(path)?JsonSerializer.Deserialize<AutomaticPrintSetting>(File.ReadAllBytes(path))??throw new InvalidDataException("Режим автопечати повреждён"):new(false,"");
 /// <summary>
 /// The new contents go to a write-through ".tmp" file and are flushed before it is moved over the
 /// target.
 /// </summary>
 public void Save(bool enabled,string printer){Directory.CreateDirectory(root);using(var file=new FileStream(path+".tmp",FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){file.Write(JsonSerializer.SerializeToUtf8Bytes(new AutomaticPrintSetting(enabled,printer)));file.Flush(true);}File.Move(path+".tmp",path,true);}
}
public sealed class AutomaticPrintQueue{
 public bool Enabled{get;private set;}
 private readonly DurablePrintQueue? durable;
 /// <summary>
 /// DurablePrintQueue reuses this text when it dismisses stale jobs at startup.
 /// </summary>
 public const string ExpiredReason="Истекло время ожидания: задание автоматически закрыто без отправки принтеру";
 public AutomaticPrintQueue(IEnumerable<Receipt> history,DurablePrintQueue? journal=null){durable=journal;Reset(false,history);}
 /// <summary>
 /// Uses the same "Device:Id" form as DurablePrintQueue keys.
 /// </summary>
 static string Key(Receipt row)=>row.Card.Device+":"+row.Card.Id;
 public void SetEnabled(bool enabled)=>Enabled=enabled;
 readonly HashSet<string> seen=[];readonly Queue<string> seenOrder=new();readonly Queue<Receipt> pending=new();
 /// <summary>
 /// Keeps at most 5000 keys and evicts the earliest added, so a very old receipt can pass the seen
 /// check again. Re-adding an existing key does not refresh its place.
 /// </summary>
 void Remember(string key){if(seen.Add(key))seenOrder.Enqueue(key);while(seenOrder.Count>5000)seen.Remove(seenOrder.Dequeue());}
 public void Reset(bool enabled,IEnumerable<Receipt> history){Enabled=enabled;
  // Journal errors are swallowed so the reset always completes. With no journal, state is null and
  // the Set call does nothing.
  foreach(var row in pending)try{var state=durable?.State(row.Card);if(state is not("submitting"or"submitted"or"uncertain"or"dismissed"))durable?.Set(row.Card,"held","Автопечать остановлена: требуется подтверждение восстановления");}catch{}
  pending.Clear();foreach(var row in history)Remember(Key(row));}
 /// <summary>
 /// The key is remembered before any check, so a row held or dismissed here is never reconsidered.
 /// At 2000 pending rows, the current row is held and the throw stops the loop; later rows are not
 /// yet remembered and come back on the next call.
 /// </summary>
 public void Observe(IEnumerable<Receipt> rows,DateTimeOffset now){foreach(var row in rows.Reverse()){var key=Key(row);if(seen.Contains(key))continue;Remember(key);var state=durable?.State(row.Card);if(state is "submitting"or"submitted"or"uncertain"or"dismissed")continue;if(row.Decision!="ready"||row.Card.Synthetic)continue;if(!Fresh(row,now)){HoldExpired(row,now);continue;}if(!Enabled||!row.AutoEligible){durable?.Set(row.Card,"held",!Enabled?"Автопечать была выключена":"Клиент не разрешил автопечать");continue;}if(pending.Count>=2000){durable?.Set(row.Card,"held","Очередь автопечати заполнена. Проверьте и восстановите вручную.");throw new InvalidOperationException("Очередь автопечати заполнена. Проверьте журнал.");}durable?.Set(row.Card,"queued","Ожидает отправки принтеру");pending.Enqueue(row);}}
 /// <summary>
 /// With now at 10:00:00, ObservedAt 09:58:00 through 10:00:30 is fresh; 09:57:59 is old and
 /// 10:00:31 lies in the future.
 /// </summary>
 public static bool Fresh(Receipt row,DateTimeOffset now)=>row.Card.ObservedAt>=now.AddMinutes(-2)&&row.Card.ObservedAt<=now.AddSeconds(30);
 public int SkippedOld{get;private set;}
 /// <summary>
 /// A future-dated row is held for a clock check and not counted. An old row increments SkippedOld
 /// and is dismissed.
 /// </summary>
 void HoldExpired(Receipt row,DateTimeOffset now){if(row.Card.ObservedAt>now.AddSeconds(30)){durable?.Set(row.Card,"held","Время задания опережает часы Windows. Проверьте синхронизацию времени.");return;}SkippedOld++;durable?.Set(row.Card,"dismissed",ExpiredReason);}
 public int Count=>pending.Count;
 /// <summary>
 /// Rows that fail a check leave pending for good. A ready row whose printStatus is non-null is
 /// dropped with no journal change. Returns null once pending is empty.
 /// </summary>
 public Receipt? Take(DateTimeOffset now,Func<VirtualCard,string?> printStatus){while(pending.Count>0){var row=pending.Dequeue();
   var state=durable?.State(row.Card);if(state is "submitting"or"submitted"or"uncertain"or"dismissed")continue;
   if(!Fresh(row,now)){HoldExpired(row,now);continue;}
   if(row.Decision=="ready"&&!row.Card.Synthetic&&row.AutoEligible&&printStatus(row.Card)==null)return row;}
   return null;}
}
