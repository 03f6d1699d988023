/*
 * Finds, stages and installs program updates that come with a signed manifest, and clears out old
 * staging folders. Check fetches the signed envelope and Download stores it as manifest.json in a
 * new GUID-named stage folder, then fetches the package and unpacks it into candidate.
 * StageAutomatic saves that folder's path in a pointer file, and TryApplyAutomatic reads the
 * pointer later to call Launch. Launch writes plan.json and starts candidate's executable, which
 * runs Apply; Apply rechecks everything, swaps the files, and confirms the new version through
 * WriteReady's token. The files in each stage folder (manifest, plan, prepared, ready, result,
 * changed) are the state these steps share.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace AllaZo;

public static class Updates
{
    /// <summary>
    /// Manifest address that Check reads. Http does not follow redirects, so the response must come
    /// from this address itself.
    /// </summary>
    public const string Feed = "https://updates.example/extension-lab/local-program-update/manifest.json";
    /// <summary>
    /// The default key for Verify. CleanupStagesAt uses it directly.
    /// </summary>
    public const string PublicKey = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdgvZpxsNXacBBvrd81JAwWK8z20Y\r\n9kPwR21r6yh/VX4e29EOa9EHOyFF1Dvx0mQLJSwSNk0TSNQwNOGa+Zl9mQ==\r\n-----END PUBLIC KEY-----";
    public static readonly Version Current = BuildVersion.Current;
    /// <summary>
    /// Names match case-insensitively and are written in camel case. Any JSON member with no
    /// matching property makes deserialization throw, so an envelope, manifest or plan with extra
    /// fields is rejected.
    /// </summary>
    static readonly JsonSerializerOptions Json=new JsonSerializerOptions{PropertyNameCaseInsensitive=true,PropertyNamingPolicy=JsonNamingPolicy.CamelCase,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
    /// <summary>
    /// Redirects are turned off. The ten-minute client timeout sits above the shorter per-call
    /// tokens in Check and Download.
    /// </summary>
    static readonly HttpClient Http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10)};

    /// <summary>
    /// Checks the signature over the raw payload bytes before parsing them, then applies the
    /// release rules. Every rejection is an exception, so a caller that gets a result holds a
    /// manifest that passed every check. key replaces the built-in PEM key.
    /// </summary>
    public static UpdateManifest Verify(byte[] envelope,string? key=null)
    {
        // The same 16 KB cap that Check enforces while reading.
        if(envelope.Length>16384)throw new InvalidDataException("Слишком большой манифест");
        var signed=JsonSerializer.Deserialize<SignedUpdate>(envelope,Json)??throw new InvalidDataException();
        // Malformed base64 throws FormatException here, not InvalidDataException.
        var payload=Convert.FromBase64String(signed.Payload);
        var signature=Convert.FromBase64String(signed.Signature);
        using var ecdsa=ECDsa.Create();
        ecdsa.ImportFromPem(key??PublicKey);
        // The signature must be DER-encoded ECDSA over a SHA-256 hash of the payload.
        if(!ecdsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("Подпись обновления не подтверждена");
        var m=JsonSerializer.Deserialize<UpdateManifest>(payload,Json)??throw new InvalidDataException();
        // The version must be three numeric parts of 1–3 digits each, such as "1.4.12". The hash
        // must be 64 lowercase hex characters, and the size must fall between 1000 and 300,000,000
        // bytes.
        if(m.Channel!="garmevex-local-print-win-x64"||!System.Text.RegularExpressions.Regex.IsMatch(m.Version,@"^\d{1,3}\.\d{1,3}\.\d{1,3}$")||!Version.TryParse(m.Version,out _)||!System.Text.RegularExpressions.Regex.IsMatch(m.Sha256,"^[a-f0-9]{64}$")||m.Size<1000||m.Size>300_000_000)throw new InvalidDataException("Неверный выпуск");
        // The package address is derived from the version, so version 1.4.12 must point to
        // "1.4.12.zip" under the fixed package prefix and nowhere else.
        if(m.Url!="https://updates.example/extension-lab/local-program-update/packages/"+m.Version+".zip")
            throw new InvalidDataException("Неверный адрес пакета");
        // Published may be up to 10 minutes ahead of the clock. Expiry must still be in the
        // future, must come after published, and must lie within 93 days of it, so a manifest
        // published on day 0 that expires on day 94 is rejected.
        if(!DateTimeOffset.TryParse(m.Published,out var published)||!DateTimeOffset.TryParse(m.Expires,out var expires)||published>DateTimeOffset.UtcNow.AddMinutes(10)||expires<=DateTimeOffset.UtcNow||expires<=published||expires-published>TimeSpan.FromDays(93))
            throw new InvalidDataException("Манифест истёк или имеет неверную дату");
        return m;
    }

    public static async Task<(UpdateManifest Manifest,byte[] Envelope)> Check()
    {
        // One 15-second token covers both the headers and the whole body.
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var response=await Http.GetAsync(Feed,HttpCompletionOption.ResponseHeadersRead,timeout.Token); response.EnsureSuccessStatusCode();
        using var input=await response.Content.ReadAsStreamAsync(timeout.Token);
        using var ms=new MemoryStream();
        var chunk=new byte[4096];
        int n;
        while((n=await input.ReadAsync(chunk,timeout.Token))>0)
        {
            // The check runs before each write, so the buffer never grows past 16384 bytes.
            if(ms.Length+n>16384)throw new InvalidDataException();
            ms.Write(chunk,0,n);
        }
        // The raw envelope is returned as well, because Download and StageAutomatic store it and
        // verify it again from disk later.
        var envelope=ms.ToArray();return (Verify(envelope),envelope);
    }

    public static void CheckPackage(string zip,UpdateManifest m)
    {
        using var s=File.OpenRead(zip);
        // The cheap size check runs first, then a SHA-256 of the whole file. ToHexString produces
        // uppercase, so the comparison ignores case.
        if(s.Length!=m.Size||!Convert.ToHexString(SHA256.HashData(s)).Equals(m.Sha256,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Пакет повреждён");
    }

    public static void Extract(string zip,string target)
    {
        Directory.CreateDirectory(target);
        // Extraction goes only into a new or empty folder, so a stage's verified folder can be
        // filled only once.
        if(Directory.EnumerateFileSystemEntries(target).Any())throw new InvalidDataException("Папка распаковки занята");
        using var archive=ZipFile.OpenRead(zip);
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;int count=archive.Entries.Count;
        // A package with fewer than 3 or more than 1000 entries is rejected.
        if(count<3||count>1000)throw new InvalidDataException("Неверный состав пакета");
        foreach(var entry in archive.Entries)
        {
            // Each path must be at most 240 characters and use forward slashes only. Every segment
            // must be 1–150 letters, digits, underscores, dots, spaces, parentheses or hyphens,
            // and must not be "." or ".." or end in a dot or space. Because a directory entry such
            // as "a/" ends in an empty segment, only file entries pass. Names must be unique
            // ignoring case. Unix mode type 0xA000 (symlink) and attribute 0x400 (reparse point)
            // are refused, and the uncompressed total must stay within 800,000,000 bytes.
            if(entry.FullName.Length>240||entry.FullName.Contains('\\')||entry.FullName.Split('/').Any(n=>n is "."or".."||!System.Text.RegularExpressions.Regex.IsMatch(n,@"^[\p{L}\p{N}_. ()-]{1,150}$")||n.EndsWith('.')||n.EndsWith(' '))||!names.Add(entry.FullName)||((entry.ExternalAttributes>>16)&0xF000)==0xA000||(entry.ExternalAttributes&0x400)!=0||entry.Length<0||(total+=entry.Length)>800_000_000)
                throw new InvalidDataException("Недопустимый файл пакета");
        }
        // The required names are looked up in the case-insensitive set built above.
        foreach(var required in new[]{"VallaLix.exe","VallaLix.exe.config"})
            if(!names.Contains(required))throw new InvalidDataException("Неполный пакет");
        // Writing starts only after every entry has passed, so nothing is unpacked from a package
        // that is rejected.
        foreach(var entry in archive.Entries)
        {
            var path=Path.Combine(target,entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path,false);
        }
    }

    /// <summary>
    /// The pointer holds one stage folder's full path. Its directory is the root that
    /// TryApplyAutomatic and CleanupStages accept.
    /// </summary>
    public static string AutomaticPointer=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VallaLix","updates","next-start.txt");

    public static async Task StageAutomatic(byte[] envelope)
    {
        // Only a version strictly newer than the running build is staged.
        var manifest=Verify(envelope); if(Version.Parse(manifest.Version)<=Current)return;
        try
        {
            var old=File.ReadAllText(AutomaticPointer);
            var previousManifest=Verify(File.ReadAllBytes(Path.Combine(old,"manifest.json")));
            // If the pointer already names this version and its package still matches the hash,
            // nothing is downloaded. Any failure on the way, such as a missing pointer, a bad
            // manifest or a hash mismatch, falls through to a fresh download.
            if(previousManifest.Version==manifest.Version){CheckPackage(Path.Combine(old,"package.zip"),previousManifest);return;}
        }catch{}
        // The path is written to a temporary file and moved into place, so a reader never sees
        // half a path.
        var folder=await Download(envelope);Directory.CreateDirectory(Path.GetDirectoryName(AutomaticPointer)!);File.WriteAllText(AutomaticPointer+".tmp",folder);File.Move(AutomaticPointer+".tmp",AutomaticPointer,true);
    }

    /// <summary>
    /// The pointer is deleted before any check, so a staged update that fails is not tried again at
    /// the next start. Any exception yields false.
    /// </summary>
    public static bool TryApplyAutomatic(string target,string? pointer=null)
    {
        pointer??=AutomaticPointer;
        try
        {
            if(!File.Exists(pointer))return false;
            var folder=File.ReadAllText(pointer);File.Delete(pointer);
            // root ends with a separator, so a sibling folder such as "updates2" cannot pass the
            // prefix test for "updates".
            var root=Path.GetFullPath(Path.GetDirectoryName(pointer)!)+Path.DirectorySeparatorChar;
            folder=Path.GetFullPath(folder);
            if(!folder.StartsWith(root,StringComparison.OrdinalIgnoreCase))return false;
            var manifest=Verify(File.ReadAllBytes(Path.Combine(folder,"manifest.json")));
            // Checked again because the running build may have changed since the update was
            // staged.
            if(Version.Parse(manifest.Version)<=Current)return false;
            CheckPackage(Path.Combine(folder,"package.zip"),manifest);
            Launch(folder,target);
            return true;
        }catch{return false;}
    }

    public static async Task<string> Download(byte[] envelope)
    {
        // Each call makes a new GUID-named stage folder. The envelope is saved first, so later
        // steps verify it again from disk.
        var m=Verify(envelope);if(Version.Parse(m.Version)<=Current)throw new InvalidDataException("Более новой версии нет");
        var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VallaLix","updates",Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);File.WriteAllBytes(Path.Combine(root,"manifest.json"),envelope);
        var path=Path.Combine(root,"package.zip");
        using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(10));
        using var response=await Http.GetAsync(m.Url,HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();
        // The length header is compared only when it is present. CopyBounded enforces the size
        // either way.
        if(response.Content.Headers.ContentLength is long length&&length!=m.Size)throw new InvalidDataException("Размер пакета не совпал");
        using(var input=await response.Content.ReadAsStreamAsync(timeout.Token))
        using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            await CopyBounded(input,output,m.Size,timeout.Token,TimeSpan.FromSeconds(30));
        // candidate is the unpacked copy that Launch runs as the update helper.
        CheckPackage(path,m);Extract(path,Path.Combine(root,"candidate"));
        return root;
    }

    /// <summary>
    /// Every read gets its own linked token that fires after idleTimeout, so a stream that goes
    /// silent fails while the overall token still limits the whole transfer. With expected 5000,
    /// chunks of 3000 then end-of-stream throw "interrupted", and chunks of 3000 and 3000 throw at
    /// 6000 before the second chunk is written.
    /// </summary>
    public static async Task CopyBounded(Stream input,Stream output,long expected,CancellationToken cancellation,TimeSpan idleTimeout)
    {
        var buffer=new byte[128*1024];long received=0;
        while(true)
        {
            using var idle=CancellationTokenSource.CreateLinkedTokenSource(cancellation);idle.CancelAfter(idleTimeout);
            int n=await input.ReadAsync(buffer,idle.Token);if(n==0)break;
            received+=n;if(received>expected)throw new InvalidDataException("Пакет слишком большой");
            await output.WriteAsync(buffer.AsMemory(0,n),cancellation);
        }
        if(received!=expected)throw new InvalidDataException("Загрузка прервана");
    }

    public static void ValidateTarget(string target,string stage)
    {
        target=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);stage=Path.GetFullPath(stage);
        var drive=Path.GetPathRoot(target)!;
        // Rejects a drive root such as "C:\", a stage inside the target, a target inside the
        // stage, or the two being the same folder.
        if(target.TrimEnd(Path.DirectorySeparatorChar).Equals(drive.TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)||
            stage.StartsWith(target+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||
            target.StartsWith(stage+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||target.Equals(stage,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Недопустимая папка установки");
        // Every existing ancestor up to the drive root is checked, and any reparse point (symlink
        // or junction) is refused.
        for(var d=new DirectoryInfo(target);d!=null;d=d.Parent)
            if(d.Exists&&d.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException("Ссылки в пути установки запрещены");
        if(!File.Exists(Path.Combine(target,"VallaLix.exe"))||!File.Exists(Path.Combine(target,"VallaLix.exe.config")))
            throw new InvalidDataException("Программа в папке не найдена");
        // Creates and deletes a uniquely named file, so missing write access shows up before
        // anything is launched.
        var probe=Path.Combine(target,".update-write-"+Guid.NewGuid().ToString("N"));
        using(File.Open(probe,FileMode.CreateNew,FileAccess.Write,FileShare.None)){}File.Delete(probe);
    }

    /// <summary>
    /// The plan records this process's id and start time, so the helper can tell whether that id
    /// still belongs to this process. Polls every 100 ms for up to 20 seconds for prepared.txt,
    /// which Apply writes after its checks. Returning the helper signals the caller that it may
    /// exit.
    /// </summary>
    public static Process Launch(string stage,string target)
    {
        ValidateTarget(target,stage);var self=Process.GetCurrentProcess();
        var plan=new UpdatePlan{Target=Path.GetFullPath(target),ParentPid=self.Id,ParentStarted=self.StartTime.ToUniversalTime().Ticks};
        File.WriteAllBytes(Path.Combine(stage,"plan.json"),JsonSerializer.SerializeToUtf8Bytes(plan,Json));
        var helper=Process.Start(new ProcessStartInfo(Path.Combine(stage,"candidate","VallaLix.exe")){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=stage,ArgumentList={"--apply-update",stage}})??throw new IOException("Обновлятор не запущен");
        var deadline=DateTime.UtcNow.AddSeconds(20);
        while(DateTime.UtcNow<deadline)
        {
            if(File.Exists(Path.Combine(stage,"prepared.txt")))return helper;
            if(helper.HasExited)throw new IOException("Обновлятор отклонил пакет. Текущая версия сохранена.");
            Thread.Sleep(100);
        }
        throw new IOException("Обновлятор не подтвердил готовность; программа не закрыта");
    }

    public static int Apply(string stage)
    {
        // result.txt records the outcome: "installed <version>" with code 0, "rolled_back" with
        // code 2, or "not_installed: <message>" with code 1.
        stage=Path.GetFullPath(stage);var result=Path.Combine(stage,"result.txt");
        try
        {
            var manifest=Verify(File.ReadAllBytes(Path.Combine(stage,"manifest.json")));
            var plan=JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllBytes(Path.Combine(stage,"plan.json")),Json)??throw new InvalidDataException();
            ValidateTarget(plan.Target,stage);
            // Apply goes on only when it runs from the stage's candidate folder, which is where
            // Launch starts it.
            if(!Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.Combine(stage,"candidate"),StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Неверная папка обновлятора");
            CheckPackage(Path.Combine(stage,"package.zip"),manifest);
            // The package is hashed again and unpacked afresh into verified, and only verified's
            // files are installed.
            var verified=Path.Combine(stage,"verified");Extract(Path.Combine(stage,"package.zip"),verified);
            var installed=FileVersionInfo.GetVersionInfo(Path.Combine(plan.Target,"VallaLix.exe"));
            var oldVersion=new Version(installed.FileMajorPart,installed.FileMinorPart,installed.FileBuildPart);
            // Only the first three parts of the installed file version are compared. An equal
            // version is refused as well as an older one.
            if(Version.Parse(manifest.Version)<=oldVersion)throw new InvalidDataException("Откат версии через обновление запрещён");
            var next=FileVersionInfo.GetVersionInfo(Path.Combine(verified,"VallaLix.exe"));
            // The packaged executable must carry exactly the version in the manifest.
            if(new Version(next.FileMajorPart,next.FileMinorPart,next.FileBuildPart)!=Version.Parse(manifest.Version))
                throw new InvalidDataException("Версия DLL не совпала с манифестом");
            // Tells Launch that the checks passed. From here on, the parent is expected to exit.
            File.WriteAllText(Path.Combine(stage,"prepared.txt"),"ready");
            try
            {
                // ArgumentException, or InvalidOperationException once the process is found, means the
                // parent has already exited, which is the expected case. A different start time
                // means the PID was reused by another process, so nothing is touched.
                using var parent=Process.GetProcessById(plan.ParentPid);
                if(parent.StartTime.ToUniversalTime().Ticks!=plan.ParentStarted)throw new InvalidDataException("Процесс изменился");
                if(!parent.WaitForExit(60000))throw new IOException("Программа не завершилась; файлы не менялись");
            }catch(Exception exited) when(exited is ArgumentException or InvalidOperationException){}
            // owned is false when another instance already holds the mutex. Probe runs skip that
            // check, and the mutex is released at once because it is only tested here.
            using var singleton=new Mutex(true,InstanceActivation.MutexName,out var owned);
            if(!plan.Probe&&!owned)throw new IOException("Другая копия программы запущена");
            if(owned)singleton.ReleaseMutex();
            var backup=Path.Combine(stage,"previous");Directory.CreateDirectory(backup);
            // Records each replaced file in order, noting whether it existed before. Rollback
            // walks this list in reverse.
            var changed=new List<(string Relative,bool Existed)>();Process? started=null;
            try
            {
                foreach(var source in Directory.GetFiles(verified,"*",SearchOption.AllDirectories))
                {
                    var relative=Path.GetRelativePath(verified,source);var target=Path.Combine(plan.Target,relative);
                    // Every existing parent folder of the destination is checked for reparse
                    // points before anything is written there.
                    for(var parent=new DirectoryInfo(Path.GetDirectoryName(target)!);parent!=null;parent=parent.Parent)
                        if(parent.Exists&&parent.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException("Ссылка в папке установки");
                    var existed=File.Exists(target);
                    if(existed)
                    {
                        if(File.GetAttributes(target).HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException("Файл установки является ссылкой");
                        var previous=Path.Combine(backup,relative);Directory.CreateDirectory(Path.GetDirectoryName(previous)!);
                        // Overwrite is off, so a backup that already exists makes the install fail
                        // before the target is touched.
                        File.Copy(target,previous,false);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    var temporary=Path.Combine(Path.GetDirectoryName(target)!,".garmevex-update-"+Guid.NewGuid().ToString("N")+".tmp");
                    try
                    {
                        // The copy goes to a temporary file in the same folder and then replaces
                        // the target with one move. The entry is added only after the move, so
                        // rollback never touches a file that was not replaced.
                        File.Copy(source,temporary,false);File.Move(temporary,target,true);
                        changed.Add((relative,existed));
                    }
                    finally{if(File.Exists(temporary))File.Delete(temporary);}
                }
                File.WriteAllBytes(Path.Combine(stage,"changed.json"),JsonSerializer.SerializeToUtf8Bytes(changed.Select(x=>new{x.Relative,x.Existed})));
                var readyFile=Path.Combine(stage,"ready.txt");var token=Guid.NewGuid().ToString("N");
                var startInfo=new ProcessStartInfo(Path.Combine(plan.Target,"VallaLix.exe")){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=plan.Target};
                // The new version gets the ready-file path and a random 32-hex token, which it is
                // expected to write back through WriteReady. "fail" is appended for FailProbe.
                startInfo.ArgumentList.Add(plan.Probe?"--update-probe":"--updated");startInfo.ArgumentList.Add(readyFile);startInfo.ArgumentList.Add(token);if(plan.FailProbe)startInfo.ArgumentList.Add("fail");
                started=Process.Start(startInfo)??throw new IOException("Новая версия не запустилась");
                // Waits up to 8 seconds for a probe and 40 seconds otherwise, and stops early if
                // the new process exits.
                var deadline=DateTime.UtcNow.AddSeconds(plan.Probe?8:40);var confirmed=false;
                while(DateTime.UtcNow<deadline)
                {
                    // The new version may be writing the file at this moment; the next pass reads it again.
                    try{if(File.Exists(readyFile)&&File.ReadAllText(readyFile)==token){confirmed=true;break;}}catch(IOException){}
                    if(started.HasExited)break;Thread.Sleep(100);
                }
                if(!confirmed)throw new IOException("Новая версия не подтвердила запуск");
                File.WriteAllText(result,"installed "+manifest.Version);
                return 0;
            }
            catch
            {
                // The new process is stopped first, then files are restored newest-first: replaced
                // files come back from backup and added files are deleted.
                if(started!=null&&!started.HasExited){started.Kill();started.WaitForExit(10000);}
                foreach(var item in changed.AsEnumerable().Reverse())
                {
                    var target=Path.Combine(plan.Target,item.Relative);
                    if(item.Existed)File.Copy(Path.Combine(backup,item.Relative),target,true);
                    else File.Delete(target);
                }
                // The previous version is started again unless this was a probe.
                if(!plan.Probe)Process.Start(new ProcessStartInfo(Path.Combine(plan.Target,"VallaLix.exe")){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=plan.Target});
                File.WriteAllText(result,"rolled_back");
                return 2;
            }
        }
        catch(Exception ex){File.WriteAllText(result,"not_installed: "+ex.Message);return 1;}
    }

    /// <summary>
    /// Uses the pointer's directory as root and protects the stage this program runs from.
    /// </summary>
    public static void CleanupStages()=>CleanupStagesAt(Path.GetDirectoryName(AutomaticPointer)!,AppContext.BaseDirectory);

    /// <summary>
    /// Works only on an existing folder named "updates". Non-GUID folders, the pointer's stage and
    /// the stage holding currentPath are never deleted. Stages without a valid signed manifest are
    /// skipped rather than deleted. Any error is logged and ends the run.
    /// </summary>
    internal static void CleanupStagesAt(string root,string currentPath)
    {
        try
        {
            root=Path.GetFullPath(root);
            if(!Path.GetFileName(root).Equals("updates",StringComparison.OrdinalIgnoreCase)||!Directory.Exists(root))return;
            Installer.ValidatePlainPath(root);
            string? nextStart=null;
            // If the pointer cannot be read, no stage is exempted on its account.
            try{nextStart=Path.GetFullPath(File.ReadAllText(Path.Combine(root,"next-start.txt")));}catch{}
            var stages=new List<(string Path,DateTime Time,bool Success)>();
            foreach(var dir in Directory.GetDirectories(root))
            {
                try
                {
                    if(!Guid.TryParseExact(Path.GetFileName(dir),"N",out _))continue;
                    var full=Path.GetFullPath(dir);
                    if(full.Equals(nextStart,StringComparison.OrdinalIgnoreCase)||
                       Path.GetFullPath(currentPath).StartsWith(full+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
                        continue;
                    Installer.ValidatePlainPath(full);
                    var manifestPath=Path.Combine(full,"manifest.json");
                    // The manifest's size, signature, channel and version format are checked
                    // inline without Verify's date window, so stages whose manifests have expired
                    // can still be cleaned.
                    if(!File.Exists(manifestPath)||new FileInfo(manifestPath).Length>16384)
                        continue;
                    var signed=JsonSerializer.Deserialize<SignedUpdate>(
                        File.ReadAllBytes(manifestPath),Json);
                    if(signed==null)continue;
                    var payload=Convert.FromBase64String(signed.Payload);
                    using var signatureKey=ECDsa.Create();
                    signatureKey.ImportFromPem(PublicKey);
                    if(!signatureKey.VerifyData(payload,Convert.FromBase64String(signed.Signature),
                            HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence))
                        continue;
                    var manifest=JsonSerializer.Deserialize<UpdateManifest>(payload,Json);
                    if(manifest==null||manifest.Channel!="garmevex-local-print-win-x64"||
                        !System.Text.RegularExpressions.Regex.IsMatch(
                            manifest.Version,@"^\d{1,3}\.\d{1,3}\.\d{1,3}$"))
                        continue;
                    var resultPath=Path.Combine(full,"result.txt");
                    // A stage counts as a success only when result.txt reads exactly "installed "
                    // followed by the manifest version.
                    var success=(File.Exists(resultPath)?File.ReadAllText(resultPath):"")=="installed "+manifest.Version;
                    // A plan without a result may still be in progress. Such a stage is kept for 7
                    // days, and after that it is kept while the recorded parent id is still
                    // running with the same start time. ArgumentException (no such process) lets
                    // the stage be cleaned, and any other error keeps it.
                    if(File.Exists(Path.Combine(full,"plan.json"))&&!File.Exists(resultPath))
                    {
                        if(File.GetLastWriteTimeUtc(Path.Combine(full,"plan.json"))>
                            DateTime.UtcNow.AddDays(-7))
                            continue;
                        try
                        {
                            var plan=JsonSerializer.Deserialize<UpdatePlan>(
                            File.ReadAllBytes(Path.Combine(full,"plan.json")),Json);
                            if(plan!=null)
                            {
                                using var other=Process.GetProcessById(plan.ParentPid);
                                 if(!other.HasExited&&
                                     other.StartTime.ToUniversalTime().Ticks==plan.ParentStarted)
                                    continue;
                            }
                        }catch(ArgumentException){}
                        catch{continue;}
                    }
                    // The age comes from result.txt when present, otherwise from manifest.json.
                    var time=File.Exists(resultPath)?File.GetLastWriteTimeUtc(resultPath):File.GetLastWriteTimeUtc(manifestPath);
                    stages.Add((full,time,success));
                }
                catch{}
            }
            var keep=stages.Where(x=>x.Success).OrderByDescending(x=>x.Time).Take(2)
                .Select(x=>x.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The two newest successes are always kept. A failure is kept while it is under 20
            // minutes old, or while it is among the two newest failures and under 7 days old. For
            // example, failures aged 1 hour, 2 days and 10 days keep the first two and delete the
            // third.
            var keepFailed=stages.Where(x=>!x.Success).OrderByDescending(x=>x.Time).Take(2)
                .Select(x=>x.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach(var stage in stages)
            {
                if(keep.Contains(stage.Path))continue;
                if(!stage.Success)
                {
                    if(stage.Time>DateTime.UtcNow.AddMinutes(-20))continue;
                    if(keepFailed.Contains(stage.Path)&&stage.Time>DateTime.UtcNow.AddDays(-7))continue;
                }
                // An exception from here reaches the outer catch, so the remaining stages are left
                // for a later run.
                DeleteOwnedStage(root,stage.Path);
            }
        }
        catch(Exception ex){StartupLog.Write("update",ex);}
    }

    /// <summary>
    /// Deletes only a GUID-named folder directly inside root. The whole tree is walked first and
    /// deletion is called off on any reparse point or beyond 8000 entries, so nothing is removed in
    /// those cases. Files are deleted first, then folders in reverse discovery order, which puts
    /// children before parents.
    /// </summary>
    static void DeleteOwnedStage(string root,string folder)
    {
        var rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        var stageFull=Path.GetFullPath(folder);
        if(!stageFull.StartsWith(rootFull,StringComparison.OrdinalIgnoreCase)||
            !Path.GetDirectoryName(stageFull)!.Equals(Path.GetFullPath(root),StringComparison.OrdinalIgnoreCase)||
            !Guid.TryParseExact(Path.GetFileName(stageFull),"N",out _))
            return;
        Installer.ValidatePlainPath(stageFull);
        var dirs=new List<string>();var files=new List<string>();
        var stack=new Stack<string>();stack.Push(stageFull);
        while(stack.Count>0)
        {
            var current=stack.Pop();dirs.Add(current);
            foreach(var item in Directory.EnumerateFileSystemEntries(current))
            {
                if(File.GetAttributes(item).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("Ссылка в кэше обновлений; очистка пропущена.");
                if (Directory.Exists(item))stack.Push(item);else files.Add(item);
                if(files.Count+dirs.Count+stack.Count>8000)
                    throw new IOException("Нестандартный состав кэша; очистка пропущена.");
            }
        }
        foreach(var file in files)File.Delete(file);
        foreach(var dir in dirs.AsEnumerable().Reverse())Directory.Delete(dir,false);
    }

    public static void WriteReady(string path,string token)
    {
        // The token must be 32 lowercase hex characters, the format Apply generates. Otherwise
        // nothing is written.
        if(!System.Text.RegularExpressions.Regex.IsMatch(token,"^[a-f0-9]{32}$"))throw new InvalidDataException();
        File.WriteAllText(path,token);
    }
}
