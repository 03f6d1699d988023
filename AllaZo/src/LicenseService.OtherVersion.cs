/*
 * Manages this machine's print license. At construction it loads credentials (key, random proof,
 * account-link secret and renewal URL) from a protected file, or imports them from a legacy path.
 * Activation and checks post the key, device id and proof to the license service, verify the
 * signed lease, and install an in-memory permit that CanPrint tests against both wall and
 * monotonic clocks. RefreshAsync, ActivateAsync and BeginAccountLinkAsync take turns on one
 * semaphore and save credentials before they publish an active permit. Start launches a one-second
 * timer that refreshes only after the deadline set by PlanRefresh, plus a long-poll watch loop
 * whose revision answers trigger refreshes. Failures go through Revoke, which clears the permit
 * and records the status code that Snapshot and EnsureValid report.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AllaZo;

public sealed class LicenseService:IDisposable
{
 const string Prefix="/api/print-license/v1/";
 readonly string file;
 readonly HttpClient http;
 readonly HttpClient watchHttp;
 readonly Func<string> device;
 readonly Func<DateTimeOffset> now;
 /// <summary>
 /// Monotonic seconds source; a permit's lifetime is also measured on it, so setting the wall clock
 /// back cannot stretch a lease.
 /// </summary>
 readonly Func<double> mono;
 readonly string pin;
 readonly SemaphoreSlim gate=new(1,1);
 readonly CancellationTokenSource lifetime=new();
 Credentials credentials=new();
 Permit? permit;
 Timer? timer;
 /// <summary>
 /// Highest wall-clock Unix second seen while a permit was valid; a later reading more than 60
 /// seconds below it is treated as the clock being turned back.
 /// </summary>
 long lastSeen;
 /// <summary>
 /// Environment.TickCount64 deadline in milliseconds before which timer ticks skip refreshing;
 /// PlanRefresh writes it, WatchUnavailable pulls it forward and BeginAccountLinkAsync clears it.
 /// </summary>
 long nextRefresh;
 /// <summary>
 /// Revision from the last verified claim; the watch loop sends it so the service can answer when a
 /// newer one exists.
 /// </summary>
 long revision;
 /// <summary>
 /// Kept as ints so Interlocked.Exchange can test and set them atomically: started and disposed
 /// make Start and Dispose act once, refreshing stops timer ticks from overlapping, and
 /// watchHealthy records whether the last watch request succeeded.
 /// </summary>
 int started;
 int disposed;
 int refreshing;
 int watchHealthy;
 /// <summary>
 /// durable is true once the current credentials are on disk, and Require saves them when it is
 /// false, as with a fresh proof or imported legacy credentials.
 /// </summary>
 bool durable;
 /// <summary>
 /// unreadable makes every save fail, so a damaged file is never overwritten.
 /// </summary>
 bool unreadable;
 string status="unlinked";
 public LicenseService(string root,LicenseServiceOptions? options=null)
 {
  options??=new();
  file=Path.Combine(Path.GetFullPath(root),"commercial-license-073.dpapi");
  var handler=options.Handler??new HttpClientHandler { AllowAutoRedirect=false };
  http=new(handler){Timeout=TimeSpan.FromSeconds(8)};
  // Built with disposeHandler false, so disposing this long-poll client leaves the shared handler
  // to http; its 32-second timeout outlasts the 8 seconds used for ordinary calls.
  watchHttp=new(handler,false){Timeout=TimeSpan.FromSeconds(32)};
  device=options.Device??LicenseProtocol.CurrentWindowsDevice;
  now=options.UtcNow??(()=>DateTimeOffset.UtcNow);
  mono=options.MonotonicSeconds??(()=>Stopwatch.GetTimestamp()/(double)Stopwatch.Frequency);
  pin=options.TrustedFingerprint;
  // An existing current file wins, and legacy paths are read only when it is absent.
  if(File.Exists(file))
  {
   try
   {
    credentials=Read(file);
    durable=true;
    // A stored key still needs an online check before printing, while a link secret alone means an
    // account link is pending.
    status=credentials.Key.Length>0
     ?"online_required"
     :credentials.AccountSecret.Length>0?"pending":"unlinked";
   }
   catch
   {
    // Leave the problem on disk. Never replay an old key or delete evidence.
    unreadable=true;
    status="credentials_unreadable";
   }
  }
  else
  {
   // Legacy files are tried in order, and the first holding a key or link secret is imported.
   // Because durable stays false, the first Require writes it to the current file.
   var paths=options.LegacyPaths??new[]
   {
    Path.Combine(
     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
     "CellPrintCommercialHttpsTest",
     "license-v1.dat")
   };
   foreach(var item in paths)
   {
    if(!File.Exists(item))continue;
    try
    {
     var old=Read(item,true);
     if(old.Key.Length==0&&old.AccountSecret.Length==0)continue;
     credentials=old with{ImportedLegacy=true};
     status="online_required";
    }
    catch
    {
     // A broken legacy file only sets a status, and the loop moves on; a later good file replaces
     // that status.
     status="legacy_unreadable";
     continue;
    }
    break;
   }
  }
 }
 /// <summary>
 /// Decrypts and validates one credential file. A size outside 1..65536 bytes, a Format other than
 /// 1 (not checked for legacy files), or a malformed proof, key or secret throws
 /// credentials_unreadable. The decrypted bytes are zeroed on every path.
 /// </summary>
 static Credentials Read(string path,bool legacy=false)
 {
  var info=new FileInfo(path);
  if(info.Length is<1 or>65536)throw new LicenseException("credentials_unreadable");
  var raw=Dpapi.Unprotect(File.ReadAllBytes(path));
  try
  {
   var item=JsonSerializer.Deserialize<Credentials>(raw)??throw new LicenseException("credentials_unreadable");
   if(!legacy&&item.Format!=1||!LicenseProtocol.ValidSecret(item.Proof)
    ||(item.Key.Length>0&&!LicenseProtocol.ValidKey(item.Key))
    ||(item.AccountSecret.Length>0&&!LicenseProtocol.ValidSecret(item.AccountSecret)))
    throw new LicenseException("credentials_unreadable");
   // Called only to validate the stored renewal URL; its result is discarded.
   if(item.RenewUrl.Length>0)LicenseProtocol.AccountUrl(item.RenewUrl);
   return item;
  }
  finally{CryptographicOperations.ZeroMemory(raw);}
 }
 /// <summary>
 /// Serializes, protects, writes to a .tmp file with write-through and a flushed buffer, and then
 /// moves it over the target. In-memory credentials change only after the move succeeds.
 /// </summary>
 void Save(Credentials value)
 {
  if(unreadable)throw new LicenseException("credentials_unreadable");
  var raw=JsonSerializer.SerializeToUtf8Bytes(value);
  try
  {
   Directory.CreateDirectory(Path.GetDirectoryName(file)!);
   var protectedBytes=Dpapi.Protect(raw);
   var temporary=file+".tmp";
   using(var stream=new FileStream(
    temporary,
    FileMode.Create,
    FileAccess.Write,
    FileShare.None,
    4096,
    FileOptions.WriteThrough))
   {
    stream.Write(protectedBytes);
    stream.Flush(true);
   }
   File.Move(temporary,file,true);
   credentials=value;
   durable=true;
  }
  catch(LicenseException){throw;}
  catch{Revoke("storage_error");throw new LicenseException("storage_error");}
  finally{CryptographicOperations.ZeroMemory(raw);}
 }
 /// <summary>
 /// Dropping the permit makes CanPrint false at once; status records why.
 /// </summary>
 void Revoke(string code){Volatile.Write(ref permit,null);Volatile.Write(ref status,code);}
 /// <summary>
 /// Accepts only exactly 64 lowercase hex characters. A throwing supplier or a failed format check
 /// both revoke with device_error.
 /// </summary>
 string Device()
 {
  try
  {
   var value=device();
   if(!System.Text.RegularExpressions.Regex.IsMatch(value,"\\A[a-f0-9]{64}\\z"))
    throw new LicenseException("device_error");
   return value;
  }
  catch{Revoke("device_error");throw new LicenseException("device_error");}
 }
 /// <summary>
 /// Guard for every gated operation: it refuses after Dispose or when the file is unreadable, and
 /// it persists credentials not yet on disk.
 /// </summary>
 void Require()
 {
  if(Volatile.Read(ref disposed)!=0)throw new LicenseException("disposed");
  if(unreadable)throw new LicenseException("credentials_unreadable");
  if(!durable)Save(credentials);
 }
 /// <summary>
 /// Tests the permit against two clocks. It gives clock_changed when wall time is more than 60
 /// seconds below lastSeen or monotonic time ran backwards. It gives expired when wall time reaches
 /// ExpiresAt or monotonic elapsed time reaches Duration. Example: with Duration 3600, setting the
 /// wall clock back two hours still ends the permit after 3600 monotonic seconds.
 /// </summary>
 bool ValidPermit()
 {
  var current=Volatile.Read(ref permit);
  if(current is null)return false;
  var utc=now().ToUnixTimeSeconds();
  var previous=Interlocked.Read(ref lastSeen);
  var elapsed=mono()-current.ReceivedMonotonic;
  if(utc<previous-60||elapsed<0){Revoke("clock_changed");return false;}
  if(utc>=current.ExpiresAt||elapsed>=current.Duration){Revoke("expired");return false;}
  // Compare-exchange loop that raises lastSeen to the current second. If another thread stored a
  // higher value meanwhile, the 60-second check is repeated against it.
  while(utc>previous)
  {
   var observed=Interlocked.CompareExchange(ref lastSeen,utc,previous);
   if(observed==previous)break;
   previous=observed;
   if(utc<previous-60){Revoke("clock_changed");return false;}
  }
  return true;
 }
 public bool CanPrint=>Volatile.Read(ref disposed)==0&&ValidPermit();
 public LicenseWorkerPermit WorkerPermit
 {
  get
  {
   // The permit is read again after EnsureValid because another thread may have revoked it in
   // between.
   EnsureValid();
   var value=Volatile.Read(ref permit)?.Worker;
   return value is null?throw new LicenseException("expired"):value;
  }
 }
 public LicenseStatus Snapshot
 {
  get
  {
   // Values are read separately and not under the gate, so they can describe slightly different
   // moments.
   var active=CanPrint;var item=credentials;var value=Volatile.Read(ref permit);
   var code=Volatile.Read(ref status);
   return new(code,LicenseProtocol.Message(code),active,
     item.Key.Length>0,item.AccountSecret.Length>0,value?.ExpiresAt,item.ImportedLegacy);
  }
 }
 public string RenewUrl=>credentials.RenewUrl.Length==0?"https://account.example/account/":LicenseProtocol.AccountUrl(credentials.RenewUrl);
 public void EnsureValid(){if(!CanPrint)throw new LicenseException(Volatile.Read(ref status));}
 public void Start()
 {
  // Acts at most once and never after Dispose. The timer fires at once and then every second, and
  // the watch loop runs on the thread pool until lifetime is cancelled.
  if(Interlocked.Exchange(ref started,1)!=0||Volatile.Read(ref disposed)!=0)return;
  timer=new(_=>_=RefreshBackground(),null,TimeSpan.Zero,TimeSpan.FromSeconds(1));
  _=Task.Run(()=>WatchChanges(lifetime.Token));
 }
 async Task RefreshBackground()
 {
  // Returns cheaply until nextRefresh passes, and the refreshing flag keeps a slow refresh from
  // overlapping later ticks; expected license, cancellation and disposal errors are swallowed.
  if(Environment.TickCount64<Interlocked.Read(ref nextRefresh))return;
  if(Interlocked.Exchange(ref refreshing,1)!=0)return;
  try{await RefreshAsync(lifetime.Token);}
  catch(Exception ex) when(ex is LicenseException or OperationCanceledException or ObjectDisposedException){}
  finally{Volatile.Write(ref refreshing,0);}
 }
 /// <summary>
 /// Picks the next background refresh delay. The default is 60 seconds. An active permit with a
 /// healthy watch waits until 600 seconds before expiry, or at least 1 second. A link secret
 /// without a key, or a pending link, polls every 3 seconds. Example: expiry in 3600 seconds gives
 /// 3000, and expiry in 300 gives 300.
 /// </summary>
 void PlanRefresh()
 {
  var value=Volatile.Read(ref permit);
  long seconds=60;
  if(value is not null&&Volatile.Read(ref watchHealthy)!=0
   &&Volatile.Read(ref status)=="active")
  {
   var remaining=value.ExpiresAt-now().ToUnixTimeSeconds();
   seconds=Math.Max(1,remaining>600?remaining-600:remaining);
  }
  else if(credentials.AccountSecret.Length>0)
  {
   if(credentials.Key.Length==0||Volatile.Read(ref status)=="pending")seconds=3;
  }
  Interlocked.Exchange(ref nextRefresh,Environment.TickCount64+seconds*1000);
 }
 void WatchUnavailable()
 {
  // Acts only on a healthy-to-unhealthy change. It pulls nextRefresh to at most 60 seconds ahead,
  // because a long expiry-based delay relied on the watch, and the compare-exchange keeps any
  // value another thread wrote meanwhile.
  if(Interlocked.Exchange(ref watchHealthy,0)==0)return;
  var guard=Environment.TickCount64+60_000;
  var previous=Interlocked.Read(ref nextRefresh);
  if(previous>guard)Interlocked.CompareExchange(ref nextRefresh,guard,previous);
 }
 /// <summary>
 /// Long-poll loop. With no key, or while the link is pending, it idles for one second. 204 marks
 /// the watch healthy, and 200 with a positive revision triggers a refresh. 403 refreshes and then
 /// waits 60 seconds. Other statuses or listed errors mark the watch unavailable and wait 10
 /// seconds.
 /// </summary>
 async Task WatchChanges(CancellationToken token)
 {
  var previousKey="";
  var seen=0L;
  while(!token.IsCancellationRequested)
  {
   var pause=0;
   try
   {
    var current=credentials;
    if(current.Key.Length==0||Volatile.Read(ref status)=="pending"){await Task.Delay(1000,token);continue;}
    // When the key changes, the loop restarts from the revision of the latest verified claim.
    if(current.Key!=previousKey){previousKey=current.Key;seen=Interlocked.Read(ref revision);}
    using var response=await watchHttp.PostAsJsonAsync(
     "https://print-license.example"+Prefix+"watch",
     new{key=current.Key,device=Device(),proof=current.Proof,revision=seen},token);
    // A response for a key replaced during the request is discarded.
    if(credentials.Key!=current.Key)continue;
    if(response.StatusCode==HttpStatusCode.NoContent)
    {
     Volatile.Write(ref watchHealthy,1);
     continue;
    }
    if(response.StatusCode==HttpStatusCode.OK)
    {
     using var document=await response.Content.ReadFromJsonAsync<JsonDocument>(token)??
      throw new JsonException();
     if(!document.RootElement.TryGetProperty("revision",out var item)||
      !item.TryGetInt64(out var updated)||updated<=0)throw new JsonException();
     Volatile.Write(ref watchHealthy,1);
     await RefreshAsync(token);
     // seen advances only after the refresh succeeds, so a failed refresh is retried with the old
     // revision.
     seen=updated;
     continue;
    }
    WatchUnavailable();
    if(response.StatusCode==HttpStatusCode.Forbidden)await RefreshAsync(token);
    pause=response.StatusCode==HttpStatusCode.Forbidden?60_000:10_000;
   }
   catch(OperationCanceledException) when(token.IsCancellationRequested){break;}
   catch(Exception ex) when(ex is HttpRequestException or JsonException or LicenseException
     or IOException or OperationCanceledException or ObjectDisposedException)
   {
    WatchUnavailable();
    pause=10_000;
   }
   if(pause>0)
   {
    try{await Task.Delay(pause,token);}
    catch(OperationCanceledException){break;}
   }
  }
 }
 /// <summary>
 /// Statuses taken as a final refusal; every other failure is reported as a transient
 /// HttpRequestException.
 /// </summary>
 static bool Permanent(HttpStatusCode code)=>code is
  HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
  or HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity;
 /// <summary>
 /// Returns the parsed JSON body, capped at 65536 bytes both by the declared length and while
 /// reading, because the header can be absent. Oversize or unparsable bodies revoke with
 /// invalid_response.
 /// </summary>
 async Task<JsonDocument> Post(string route,object body,CancellationToken cancellation)
 {
  using var response=await http.PostAsJsonAsync("https://print-license.example"+Prefix+route,body,cancellation);
  if(!response.IsSuccessStatusCode)
  {
   if(Permanent(response.StatusCode)){Revoke("rejected");throw new LicenseException("rejected");}
   throw new HttpRequestException("Subscription service temporarily unavailable.");
  }
  if(response.Content.Headers.ContentLength>65536)
  {Revoke("invalid_response");throw new LicenseException("invalid_response");}
  using var input=await response.Content.ReadAsStreamAsync(cancellation);
  using var output=new MemoryStream();
  var buffer=new byte[4096];
  int read;
  while((read=await input.ReadAsync(buffer,cancellation))>0)
  {
   if(output.Length+read>65536)
   {Revoke("invalid_response");throw new LicenseException("invalid_response");}
   output.Write(buffer,0,read);
  }
  try{return JsonDocument.Parse(output.ToArray());}
  catch(JsonException){Revoke("invalid_response");throw new LicenseException("invalid_response");}
 }
 /// <summary>
 /// Posts to activate or check and verifies the signed lease against the device, key, proof, pinned
 /// fingerprint and time. It then saves the candidate and publishes a permit. Example: ExpiresAt
 /// 10000 at wall time 6400 gives Duration 3600, counted from the monotonic reading taken here.
 /// </summary>
 async Task Check(Credentials candidate,bool activate,CancellationToken token)
 {
  if(!LicenseProtocol.ValidKey(candidate.Key))throw new LicenseException("unlinked");
  var identifier=Device();
  using var document=await Post(activate?"activate":"check",
   new {key=candidate.Key,device=identifier,proof=candidate.Proof,device_name=Environment.MachineName},token);
  try
  {
   var root=document.RootElement;
   var lease=root.GetProperty("lease").GetString()!;
   var signature=root.GetProperty("signature").GetString()!;
   var publicKey=root.GetProperty("public_key").GetString()!;
   var claim=LicenseProtocol.Verify(lease,signature,publicKey,identifier,
     candidate.Key,candidate.Proof,pin,now());
   // Cancellation is honored before anything is saved, so a cancelled call leaves storage
   // unchanged.
   token.ThrowIfCancellationRequested();
   Require();
   // A key-first response persists key+proof before account binding exists.
   Save(candidate);
   var utc=now().ToUnixTimeSeconds();
   var duration=claim.ExpiresAt-utc;
   if(duration<=0)throw new LicenseException("expired");
   var worker=new LicenseWorkerPermit(
    lease,signature,publicKey,LicenseProtocol.Hash(candidate.Key),LicenseProtocol.Hash(candidate.Proof));
   Interlocked.Exchange(ref revision,claim.Revision);
   Interlocked.Exchange(ref lastSeen,utc);
   Volatile.Write(ref permit,new(claim.ExpiresAt,mono(),duration,worker));
   Volatile.Write(ref status,"active");
  }
  catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
  catch(LicenseException ex){Revoke(ex.Code);throw;}
  catch{Revoke("invalid_response");throw new LicenseException("invalid_response");}
 }
 /// <summary>
 /// Advances an account link when a secret is held and returns whether Check should follow. expired
 /// drops the secret and continues only if a key remains. pending and payment_required stop. active
 /// stores the key sent by the service.
 /// </summary>
 async Task<bool> Poll(CancellationToken token)
 {
  if(credentials.AccountSecret.Length==0)return true;
  using var document=await Post("device/poll",
   new{secret=credentials.AccountSecret,device=Device(),proof=credentials.Proof},token);
  var root=document.RootElement;
  try
  {
   var state=root.GetProperty("state").GetString();
   if(state=="expired"){Revoke("link_expired");Save(credentials with{AccountSecret=""});return credentials.Key.Length>0;}
   if(state=="pending"){Revoke("pending");return false;}
   Credentials changed=credentials;
   // A renew_url is validated and kept for both payment_required and active states.
   if(root.TryGetProperty("renew_url",out var renew))
    changed=changed with{RenewUrl=LicenseProtocol.AccountUrl(renew.GetString())};
   if(state=="payment_required")
   {
    Revoke("payment_required");
    Save(changed);
    return false;
   }
   if(state!="active")throw new LicenseException("invalid_response");
   var key=root.GetProperty("key").GetString();
   if(!LicenseProtocol.ValidKey(key))throw new LicenseException("invalid_response");
   // A different key revokes the old permit before the new key is checked.
   if(changed.Key!=key)Revoke("checking");
   Save(changed with{Key=key!});
   return true;
  }
  catch(LicenseException ex){Revoke(ex.Code);throw;}
  catch{Revoke("invalid_response");throw new LicenseException("invalid_response");}
 }
 /// <summary>
 /// Polls the link, then checks the key. License errors revoke and rethrow, while transient errors
 /// keep the existing permit.
 /// </summary>
 public async Task RefreshAsync(CancellationToken cancellationToken=default)
 {
  using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,lifetime.Token);
  await gate.WaitAsync(linked.Token);
  try
  {
   Require();
   if(credentials.Key.Length==0&&credentials.AccountSecret.Length==0)
   {
    Volatile.Write(ref status,"unlinked");return;
   }
   Volatile.Write(ref status,"checking");
   if(!await Poll(linked.Token))return;
   if(credentials.Key.Length==0){Revoke("unlinked");return;}
   await Check(credentials,false,linked.Token);
  }
  catch(Exception ex) when(ex is HttpRequestException or OperationCanceledException or IOException)
  {
   // Cancellation by the caller or by Dispose is rethrown rather than reported as an outage.
   if(linked.IsCancellationRequested)throw;
   // Preserve a still-valid signed lease through a transient service outage.
   Volatile.Write(ref status,ValidPermit()?"offline":"online_required");
  }
  catch(LicenseException ex){Revoke(ex.Code);throw;}
  finally{PlanRefresh();gate.Release();}
 }
 /// <summary>
 /// The key is trimmed and validated before waiting on the gate. A network failure leaves no permit
 /// and surfaces as online_required.
 /// </summary>
 public async Task ActivateAsync(string key,CancellationToken cancellationToken=default)
 {
  key=key?.Trim()??"";
  if(!LicenseProtocol.ValidKey(key))throw new LicenseException("unlinked");
  using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,lifetime.Token);
  await gate.WaitAsync(linked.Token);
  try
  {
   Require();
   Revoke("checking");
   // Check stores the new key only after the lease verifies, so a rejected key leaves the saved
   // credentials unchanged.
   await Check(credentials with{Key=key},true,linked.Token);
  }
  catch(Exception ex) when(ex is HttpRequestException or OperationCanceledException or IOException)
  {Revoke("online_required");throw new LicenseException("online_required");}
  catch(LicenseException ex){Revoke(ex.Code);throw;}
  finally{PlanRefresh();gate.Release();}
 }
 /// <summary>
 /// Sends the device, proof and any current key, stores the returned secret, sets pending, and
 /// returns the validated URL.
 /// </summary>
 public async Task<string> BeginAccountLinkAsync(CancellationToken cancellationToken=default)
 {
  using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,lifetime.Token);
  await gate.WaitAsync(linked.Token);
  try
  {
   Require();
   using var document=await Post("device/start",
    new{device=Device(),proof=credentials.Proof,device_name=Environment.MachineName,
      key=credentials.Key},linked.Token);
   try
   {
    var root=document.RootElement;
    var url=LicenseProtocol.AccountUrl(root.GetProperty("url").GetString());
    var secret=root.GetProperty("secret").GetString();
    if(!LicenseProtocol.ValidSecret(secret))throw new LicenseException("invalid_response");
    Save(credentials with{AccountSecret=secret!});
    Revoke("pending");
    // Zeroing the deadline makes the next tick poll right away; PlanRefresh then polls every 3
    // seconds while pending.
    Interlocked.Exchange(ref nextRefresh,0);
    return url;
   }
   catch(LicenseException){throw;}
   catch{Revoke("invalid_response");throw new LicenseException("invalid_response");}
  }
  catch(Exception ex) when(ex is HttpRequestException or OperationCanceledException or IOException)
  {
   // Network failures do not revoke here, so an existing permit stays usable.
   throw new LicenseException("online_required");
  }
  catch(LicenseException ex){Revoke(ex.Code);throw;}
  finally{gate.Release();}
 }
 /// <summary>
 /// Runs once. Revoking first makes CanPrint false immediately; cancelling lifetime then ends the
 /// watch loop and aborts gated calls.
 /// </summary>
 public void Dispose()
 {
  if(Interlocked.Exchange(ref disposed,1)!=0)return;
  Revoke("disposed");
  timer?.Dispose();
  lifetime.Cancel();
  watchHttp.Dispose();
  http.Dispose();
 }
 /// <summary>
 /// Immutable; changes are made with with-expressions and go through Save, so memory follows disk.
 /// </summary>
 sealed record Credentials
 {
  /// <summary>
  /// Persistent local credential format.
  /// </summary>
  public int Format{get;init;}=1;
  public string Key{get;init;}="";
  /// <summary>
  /// New records get a random 32-byte proof as unpadded base64url; deserialization overwrites it
  /// with the stored value when one is present.
  /// </summary>
  public string Proof{get;init;}=
   Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
    .TrimEnd('=').Replace('+','-').Replace('/','_');
  public string AccountSecret{get;init;}="";
  public string RenewUrl{get;init;}="";
  public bool ImportedLegacy{get;init;}
 }
 /// <summary>
 /// ExpiresAt is wall-clock Unix seconds, while ReceivedMonotonic and Duration bound the same
 /// lifetime on the monotonic clock.
 /// </summary>
 sealed record Permit(long ExpiresAt,double ReceivedMonotonic,double Duration,LicenseWorkerPermit Worker);
}
