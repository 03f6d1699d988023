/*
 * Persists the automatic-printing safety stop, made of a blocked flag, a code and a time, as a
 * Dpapi-protected file replaced through a flushed temp file. Load returns an unblocked default
 * when no file exists and throws on invalid content. Save refuses invalid states.
 */
using System.Text.Json;
namespace AllaZo;
public sealed record AutomaticSafetyState(bool Blocked=false,string Code="none",DateTimeOffset At=default)
{public bool Valid()=>new[]{"none","needs_check","unknown_result","storage_error","queue_error","settings_error"}.Contains(Code)&&(!Blocked||Code!="none");
 /// <summary>
 /// "needs_check", "none" and any other unmatched code get the generic stop text.
 /// </summary>
 public static string Caption(string code)=>code switch{"unknown_result"=>"Результат предыдущей отправки неизвестен. Проверьте бумагу и очередь Windows, затем нажмите «Продолжить после проверки».","storage_error"=>"Ошибка сохранения. Проверьте диск и подготовьте диагностику.","queue_error"=>"Не удалось сохранить очередь. Проверьте журнал и свободное место.","settings_error"=>"Не удалось прочитать параметры печати. Проверьте настройки.",_=>"Защитная остановка. Проверьте принтер и журнал, затем нажмите «Продолжить после проверки»."};}
public sealed class AutomaticSafetyStore{
 private string root;private readonly string path;
 public AutomaticSafetyStore(string root){this.root=root;path=Path.Combine(root,"auto-safety-071.dpapi");}
 /// <summary>
 /// A file that deserializes to null fails the same way as an invalid state.
 /// </summary>
 public AutomaticSafetyState Load(){if(!File.Exists(path))return new();var value=JsonSerializer.Deserialize<AutomaticSafetyState>(Dpapi.Unprotect(File.ReadAllBytes(path)),StateStore.Json);if(value==null||!value.Valid())throw new InvalidDataException("Журнал защитной остановки повреждён");return value;}
 public void Save(AutomaticSafetyState state){if(!state.Valid())throw new InvalidDataException("Неверное состояние защитной остановки");Directory.CreateDirectory(root);using(var file=new FileStream(path+".tmp",FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){file.Write(Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(state,StateStore.Json)));file.Flush(true);}File.Move(path+".tmp",path,true);}
}
