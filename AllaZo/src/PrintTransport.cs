using System.Diagnostics; using System.Text;
namespace AllaZo;
public sealed record PrintTransport(string Mode="windows",int Dpi=203,double Gap=2,int SpeedIps=0){
 /// <summary>
 /// Allowed ranges: mode windows or tspl, 203 or 300 dpi, gap 0 to 6 mm, speed 0, 2, 4 or 6, where
 /// 0 means no SPEED command.
 /// </summary>
 public bool Valid()=>new[]{"windows","tspl"}.Contains(Mode)&&new[]{203,300}.Contains(Dpi)&&double.IsFinite(Gap)&&Gap>=0&&Gap<=6&&(new[]{0,2,4,6}).Contains(SpeedIps);}
public sealed class TransportPreferences{
readonly string path;string root;
public TransportPreferences(string root){this.root=root;path=Path.Combine(this.root,"print-transport.json");}
/// <summary>
/// A missing or malformed file yields an empty map instead of an error; so does an unreadable one,
/// except for a save, which must not rewrite the file without the other printers' entries.
/// </summary>
Dictionary<string,PrintTransport> Read(bool saving=false){try{return !File.Exists(path)?[]:System.Text.Json.JsonSerializer.Deserialize<Dictionary<string,PrintTransport>>(File.ReadAllBytes(path))??[];}catch(Exception ex) when(ex is System.Text.Json.JsonException||!saving&&ex is IOException or UnauthorizedAccessException){return[];}}
/// <summary>
/// Printer names match case-insensitively; an invalid stored entry falls back to defaults.
/// </summary>
public PrintTransport Load(string printer){PrintTransport? value=Read().FirstOrDefault(x=>string.Equals(x.Key,printer,StringComparison.OrdinalIgnoreCase)).Value;return value?.Valid()==true?value:new();}
/// <summary>
/// Removes every case variant of the name before storing, so each printer keeps a single entry.
/// </summary>
public void Save(string printer,PrintTransport value){if(!PrinterPolicy.IsSupportedPrinter(printer)||!value.Valid())throw new InvalidDataException("Некорректные параметры печати.");Directory.CreateDirectory(root);var all=Read(true);foreach(var k in all.Keys.Where(x=>string.Equals(x,printer,StringComparison.OrdinalIgnoreCase)).ToArray())all.Remove(k);all[printer]=value;using(var f=new FileStream(path+".tmp",FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){f.Write(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(all));f.Flush(true);}File.Move(path+".tmp",path,true);}
}
