/*
 * Verifies an embedded zip payload against a fixed SHA-256 digest, checks every entry name and the
 * total size, then extracts it into a new folder and runs the extracted installer with
 * "--install". Main can run in one of two modes. With the verification switch it only extracts.
 * Otherwise it shows a window whose worker thread extracts the payload, hides the window, waits
 * for the installer and returns the installer's exit code as the process exit code. Path checks
 * walk each existing ancestor folder and reject any reparse point along the way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
internal static class Setup {
 const string Hash="7b35d5727ee291f756823f7826565b3b9a3bb8322641550e0fb1d470fd27303a";
 sealed class SetupWindow:Form {
  /// <summary>
  /// Starts at 1 so that any path that never reaches the installer reports failure; Run overwrites
  /// it with the installer's exit code.
  /// </summary>
  public static int ExitCode=1;
  bool done;readonly Label status;
  public SetupWindow() {
   Text="ЯчейкаПро — Установка 0.9.13"; ClientSize=new System.Drawing.Size(510,130);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;ControlBox=false;Font=new System.Drawing.Font("Segoe UI",11F);BackColor=System.Drawing.Color.FromArgb(246,249,249);
   using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")) if(s!=null)Icon=new System.Drawing.Icon(s);
   status=new Label{Text="Подготавливаем установку программы…",AutoSize=false,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter};
   // Closing is cancelled until Run sets done, so the window cannot be dismissed during setup; the
   // worker is a foreground thread, so the process stays alive while it runs.
   Controls.Add(status);Controls.Add(new ProgressBar{Dock=DockStyle.Bottom,Height=8,Style=ProgressBarStyle.Marquee});FormClosing+=(s,e)=>{if(!done)e.Cancel=true;};Shown+=(s,e)=>new Thread(Run){IsBackground=false}.Start();
  }
  /// <summary>
  /// Each run extracts into a new GUID-named subfolder under the shared temp root, so Extract's
  /// check that the folder does not yet exist normally passes.
  /// </summary>
  void Run(){string target=null;try{string root=Path.Combine(Path.GetTempPath(),"GarmevexProSetup");ValidatePlainPath(root);Directory.CreateDirectory(root);target=Path.Combine(root,Guid.NewGuid().ToString("N"));Extract(target);
   BeginInvoke(new Action(delegate{status.Text="Подтвердите установку в открывшемся окне…";Hide();}));
   using(Process p=Process.Start(new ProcessStartInfo(Path.Combine(target,"VallaLix.exe"),"--install"){UseShellExecute=false,WorkingDirectory=target}))
   {if(p==null)throw new IOException("Не удалось запустить установку.");p.WaitForExit();ExitCode=p.ExitCode;}
  }catch(Exception e){ExitCode=1;Invoke(new Action(delegate{Show();MessageBox.Show(this,"Установка не завершена.\n"+e.Message,"ЯчейкаПро",MessageBoxButtons.OK,MessageBoxIcon.Error);}));}finally{if(target!=null)try{ValidatePlainPath(target);if(Directory.Exists(target))Directory.Delete(target,true);}catch{}BeginInvoke(new Action(delegate{done=true;Close();}));}}
 }
 [STAThread] static int Main(string[] args) {
  // Only with exactly two arguments and this switch: extracts into args[1] and writes a marker
  // file there, returning 0 on success and 2 on any error.
  if(args.Length==2 && args[0]=="--verify-package-only"){try{Extract(args[1]);File.WriteAllText(Path.Combine(args[1],"setup-verification.txt"),"0.9.13: embedded SHA256 verified; payload extracted; installation not started");return 0;}catch(Exception e){Console.Error.WriteLine(e.Message);return 2;}}
  // Any other non-empty argument list exits with 2 without showing a window.
  if(args.Length!=0)return 2;
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);using(SetupWindow w=new SetupWindow())Application.Run(w);return SetupWindow.ExitCode;
 }
 /// <summary>
 /// Climbs from the full path up to the root; levels that do not exist yet are skipped, so a target
 /// that has not been created still passes.
 /// </summary>
 static void ValidatePlainPath(string path){var d=new DirectoryInfo(Path.GetFullPath(path));while(d!=null){if(d.Exists && (d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Папка установки содержит перенаправление.");d=d.Parent;}}
 internal static void Extract(string target){target=Path.GetFullPath(target);ValidatePlainPath(target);if(Directory.Exists(target))throw new IOException("Папка распаковки уже существует.");
  // The stream is hashed to its end, so it is rewound to position 0 before ZipArchive reads it.
  using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")){if(input==null)throw new IOException("Вложенная программа не найдена.");using(SHA256 sha=SHA256.Create()){string h=BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();if(h!=Hash)throw new IOException("Установочный файл повреждён. Скачайте его заново.");}input.Position=0;
  // All entries are checked before anything is written. Names must be case-insensitively unique,
  // use only '/' separators, and contain no segment that is empty, ".", "..", holds ':' or ends
  // with '.' or a space. The declared uncompressed sizes are summed and capped at 800,000,000
  // bytes.
  using(ZipArchive z=new ZipArchive(input,ZipArchiveMode.Read)){long total=0;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);if(z.Entries.Count>1000)throw new IOException("Неверный состав программы.");foreach(ZipArchiveEntry e in z.Entries){string n=e.FullName;if(n.Length==0||n.Length>240||n.Contains("\\")||Path.IsPathRooted(n)||!names.Add(n))throw new IOException("Неверный путь файла.");foreach(string part in n.Split(new[]{'/'})){if(part.Length==0||part=="."||part==".."||part.Contains(":")||part.EndsWith(".")||part.EndsWith(" "))throw new IOException("Неверный путь файла.");}total+=e.Length;if(total>800000000||e.Length<0)throw new IOException("Неверный размер программы.");}
  foreach(string required in new[]{"VallaLix.exe","VallaLix.exe.config","installation-files.json"})if(!names.Contains(required))throw new IOException("Неполный установочный файл.");
  // FileMode.CreateNew makes a write fail instead of overwriting an existing file.
  Directory.CreateDirectory(target);foreach(ZipArchiveEntry e in z.Entries){string dest=Path.Combine(target,e.FullName);Directory.CreateDirectory(Path.GetDirectoryName(dest));using(Stream s=e.Open())using(FileStream f=new FileStream(dest,FileMode.CreateNew,FileAccess.Write))s.CopyTo(f);}
  }}}
}
