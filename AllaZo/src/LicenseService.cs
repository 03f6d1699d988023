/*
 * Manages this machine's print license. At construction it loads credentials from a protected
 * file, or imports them from a legacy path. Activation and checks post the key, device id and
 * proof to the license service, verify the signed lease, and install an in-memory permit that
 * CanPrint tests against both wall and monotonic clocks. RefreshAsync, ActivateAsync and
 * BeginAccountLinkAsync take turns on one semaphore and save credentials before they publish an
 * active permit. Start runs RefreshAsync from a 60-second timer, and Revoke clears the permit and
 * records the status that Snapshot and EnsureValid report.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AllaZo;

public sealed class LicenseService : IDisposable {
 private const string Prefix = "/api/print-license/v1/";
 private readonly string file;
 private readonly HttpClient http;
 private readonly Func<string> device;
 private readonly Func<DateTimeOffset> now;
 /// <summary>
 /// Monotonic seconds source; lease lifetime is measured on it too, so moving the wall clock back
 /// cannot extend a lease.
 /// </summary>
 private readonly Func<double> mono;
 private readonly string pin;
 private readonly SemaphoreSlim gate = new(1, 1);
 private readonly CancellationTokenSource lifetime = new();
 private Credentials credentials = new();
 private Permit? permit;
 private System.Threading.Timer? timer;
 /// <summary>
 /// Highest wall-clock second seen by a passing permit check; readings more than 60 seconds below
 /// it count as a clock change.
 /// </summary>
 private long lastSeen;
 /// <summary>
 /// Kept as ints so Interlocked.Exchange lets Start and Dispose act only once.
 /// </summary>
 private int started, disposed;
 /// <summary>
 /// durable means the current credentials are on disk. unreadable means the file exists but failed
 /// to load, so every save is refused and it is never overwritten.
 /// </summary>
 private bool durable, unreadable;
 private string status = "unlinked";

 public LicenseService(string root, LicenseServiceOptions? options = null) {
  options ??= new();
  file = Path.Combine(Path.GetFullPath(root), "commercial-license-073.dpapi");
  http = new(options.Handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };
  device = options.Device ?? LicenseProtocol.CurrentWindowsDevice;
  now = options.UtcNow ?? (() => DateTimeOffset.UtcNow);
  mono = options.MonotonicSeconds ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
  pin = options.TrustedFingerprint;
  // An existing file takes precedence, and legacy locations are read only when it is absent.
  if (File.Exists(file)) {
   try {
    credentials = Read(file);
    durable = true;
    status = credentials.Key.Length > 0 ? "online_required" : credentials.AccountSecret.Length > 0 ? "pending" : "unlinked";
   } catch {
    unreadable = true;
    status = "credentials_unreadable";
   }
  } else foreach (var path in options.LegacyPaths ?? new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CellPrintCommercialHttpsTest", "license-v1.dat") }) {
   // Legacy paths are tried in order, and the first with a key or link secret is imported. Since
   // durable stays false, the first Require writes it to the current file.
   if (!File.Exists(path)) continue;
   try {
    var imported = Read(path, true);
    if (imported.Key.Length == 0 && imported.AccountSecret.Length == 0) continue;
    credentials = imported with { ImportedLegacy = true };
    status = "online_required";
    break;
   } catch {
    // A damaged legacy file only sets a status; later paths are still tried and can replace it.
    status = "legacy_unreadable";
   }
  }
 }

 /// <summary>
 /// A size outside 1..65536 bytes, a Format other than 1 unless legacy, or a malformed proof, key
 /// or secret throws credentials_unreadable; the decrypted bytes are zeroed on every path.
 /// </summary>
 private static Credentials Read(string path, bool legacy = false) {
  var size = new FileInfo(path).Length;
  if (size < 1 || size > 65536) throw new LicenseException("credentials_unreadable");
  var payload = Dpapi.Unprotect(File.ReadAllBytes(path));
  try {
   var value = JsonSerializer.Deserialize<Credentials>(payload) ?? throw new LicenseException("credentials_unreadable");
   if ((!legacy && value.Format != 1) || !LicenseProtocol.ValidSecret(value.Proof) || (value.Key.Length > 0 && !LicenseProtocol.ValidKey(value.Key)) || (value.AccountSecret.Length > 0 && !LicenseProtocol.ValidSecret(value.AccountSecret))) throw new LicenseException("credentials_unreadable");
   // AccountUrl runs only to validate the stored renewal URL; its result is unused.
   if (value.RenewUrl.Length > 0) LicenseProtocol.AccountUrl(value.RenewUrl);
   return value;
  } finally { CryptographicOperations.ZeroMemory(payload); }
 }
 /// <summary>
 /// Writes a .tmp file flushed to disk and then moves it over the target. In-memory credentials
 /// change only after the move succeeds, and other failures revoke with storage_error.
 /// </summary>
 private void Save(Credentials value) {
  if (unreadable) throw new LicenseException("credentials_unreadable");
  var payload = JsonSerializer.SerializeToUtf8Bytes(value);
  try {
   Directory.CreateDirectory(Path.GetDirectoryName(file)!);
   var encrypted = Dpapi.Protect(payload);
   var next = file + ".tmp";
   using (var stream = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
    stream.Write(encrypted);
    stream.Flush(true);
   }
   File.Move(next, file, true);
   credentials = value;
   durable = true;
  } catch (LicenseException) {
   throw;
  } catch {
   Revoke("storage_error");
   throw new LicenseException("storage_error");
  } finally { CryptographicOperations.ZeroMemory(payload); }
 }
 /// <summary>
 /// Dropping the permit makes CanPrint false at once; status records why.
 /// </summary>
 private void Revoke(string code) { Volatile.Write(ref permit, null); Volatile.Write(ref status, code); }
 /// <summary>
 /// Accepts exactly 64 lowercase hex characters, and any failure, including one thrown by the
 /// supplier, revokes with device_error.
 /// </summary>
 private string Device() {
  try {
   var result = device();
   if (!System.Text.RegularExpressions.Regex.IsMatch(result, "\\A[a-f0-9]{64}\\z")) throw new LicenseException("device_error");
   return result;
  } catch {
   Revoke("device_error");
   throw new LicenseException("device_error");
  }
 }
 /// <summary>
 /// Refuses after Dispose or when the file is unreadable, then persists credentials not yet on
 /// disk.
 /// </summary>
 private void Require() {
  if (Volatile.Read(ref disposed) != 0) throw new LicenseException("disposed");
  if (unreadable) throw new LicenseException("credentials_unreadable");
  if (!durable) Save(credentials);
 }
 /// <summary>
 /// clock_changed is set when wall time falls more than 60 seconds below lastSeen or monotonic time
 /// runs backwards; expired when either clock passes the lease. Example: with Duration 3600,
 /// setting the wall clock back an hour still ends the permit after 3600 monotonic seconds.
 /// </summary>
 private bool ValidPermit() {
  var value = Volatile.Read(ref permit);
  if (value is null) return false;
  var current = now().ToUnixTimeSeconds();
  var previousWall = Interlocked.Read(ref lastSeen);
  var elapsed = mono() - value.ReceivedMonotonic;
  if (current < previousWall - 60 || elapsed < 0) {
   Revoke("clock_changed");
   return false;
  }
  if (current >= value.ExpiresAt || elapsed >= value.Duration) {
   Revoke("expired");
   return false;
  }

  // Raises lastSeen by compare-exchange; if another thread stored a higher value, the 60-second
  // check is repeated against it.
  for (var seen = previousWall; current > seen; seen = previousWall) {
   var updated = Interlocked.CompareExchange(ref lastSeen, current, seen);
   if (updated == seen) break;
   previousWall = updated;
   if (current < previousWall - 60) {
    Revoke("clock_changed");
    return false;
   }
  }
  return true;
 }
 public bool CanPrint => Volatile.Read(ref disposed) == 0 && ValidPermit();
 public LicenseWorkerPermit WorkerPermit {
  get {
   EnsureValid();
   // Read again after EnsureValid because another thread may have revoked it in between.
   return Volatile.Read(ref permit)?.Worker ?? throw new LicenseException("expired");
  }
 }
 public LicenseStatus Snapshot {
  get {
   // Fields are read separately and not under the gate, so they can describe slightly different
   // moments.
   var valid = CanPrint;
   var creds = credentials;
   var tokenExpiry = Volatile.Read(ref permit);
   var code = Volatile.Read(ref status);
   return new LicenseStatus(code, LicenseProtocol.Message(code), valid, creds.Key.Length > 0, creds.AccountSecret.Length > 0, tokenExpiry?.ExpiresAt, creds.ImportedLegacy);
  }
 }
 public string RenewUrl => credentials.RenewUrl.Length == 0 ? "https://account.license-service.example/account/" : LicenseProtocol.AccountUrl(credentials.RenewUrl);
 public void EnsureValid() { if (!CanPrint) throw new LicenseException(Volatile.Read(ref status)); }
 public void Start() {
  if (Interlocked.Exchange(ref started, 1) != 0 || Volatile.Read(ref disposed) != 0) return;
  // The service is passed as state to a static lambda. The first tick fires at once; overlapping
  // ticks wait their turn on the gate inside RefreshAsync.
  timer = new System.Threading.Timer(static state => _ = ((LicenseService)state!).RefreshBackground(), this, TimeSpan.Zero, TimeSpan.FromSeconds(60));
 }
 /// <summary>
 /// Exceptions are swallowed, and the outcome stays in status.
 /// </summary>
 private async Task RefreshBackground() { try { await RefreshAsync(lifetime.Token); } catch { } }
 /// <summary>
 /// (HttpStatusCode)422 is Unprocessable Entity; these codes count as final, others as transient.
 /// </summary>
 private static bool Permanent(HttpStatusCode code) => code is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Conflict or (HttpStatusCode)422;
 /// <summary>
 /// Caps the body at 65536 bytes both by declared length and while reading, since the header may be
 /// absent. Oversize or unparsable bodies revoke with invalid_response.
 /// </summary>
 private async Task<JsonDocument> Post(string route, object body, CancellationToken cancellation) {
  using var response = await http.PostAsJsonAsync("https://print-test.license-service.example" + Prefix + route, body, cancellation);
  if (!response.IsSuccessStatusCode) {
   if (Permanent(response.StatusCode)) {
    Revoke("rejected");
    throw new LicenseException("rejected");
   }

   throw new HttpRequestException("Subscription service temporarily unavailable.");
  }

  if (response.Content.Headers.ContentLength > 65536) {
   Revoke("invalid_response");
   throw new LicenseException("invalid_response");
  }

  using var input = await response.Content.ReadAsStreamAsync(cancellation);
  using var output = new MemoryStream();
  var buffer = new byte[4096];
  int read;
  while ((read = await input.ReadAsync(buffer, cancellation)) > 0) {
   if (output.Length + read > 65536) {
    Revoke("invalid_response");
    throw new LicenseException("invalid_response");
   }

   output.Write(buffer, 0, read);
  }

  try {
   return JsonDocument.Parse(output.ToArray());
  } catch (JsonException) {
   Revoke("invalid_response");
   throw new LicenseException("invalid_response");
  }
 }
 /// <summary>
 /// Verifies the signed lease against device, key, proof, pinned fingerprint and time, then saves
 /// the candidate. Example: ExpiresAt 10000 at wall time 6400 gives a 3600-second Duration counted
 /// from this monotonic reading.
 /// </summary>
 private async Task Check(Credentials candidate, bool activate, CancellationToken token) {
  if (!LicenseProtocol.ValidKey(candidate.Key)) throw new LicenseException("unlinked");
  var identifier = Device();
  using var document = await Post(activate ? "activate" : "check", new { key = candidate.Key, device = identifier, proof = candidate.Proof, device_name = Environment.MachineName }, token);
  try {
   var root = document.RootElement;
   var lease = root.GetProperty("lease").GetString()!;
   var signature = root.GetProperty("signature").GetString()!;
   var key = root.GetProperty("public_key").GetString()!;
   var claim = LicenseProtocol.Verify(lease, signature, key, identifier, candidate.Key, candidate.Proof, pin, now());
   // Cancellation is honored before saving, so a cancelled call leaves storage unchanged.
   token.ThrowIfCancellationRequested();
   Require();
   Save(candidate);
   var current = now().ToUnixTimeSeconds();
   var remaining = claim.ExpiresAt - current;
   if (remaining <= 0) throw new LicenseException("expired");
   var worker = new LicenseWorkerPermit(lease, signature, key, LicenseProtocol.Hash(candidate.Key), LicenseProtocol.Hash(candidate.Proof));
   Interlocked.Exchange(ref lastSeen, current);
   Volatile.Write(ref permit, new Permit(claim.ExpiresAt, mono(), remaining, worker));
   Volatile.Write(ref status, "active");
  } catch (OperationCanceledException) when (token.IsCancellationRequested) {
   throw;
  } catch (LicenseException error) {
   Revoke(error.Code);
   throw;
  } catch {
   Revoke("invalid_response");
   throw new LicenseException("invalid_response");
  }
 }
 /// <summary>
 /// Returns whether Check should follow. expired drops the secret and continues only if a key
 /// remains. pending and payment_required stop. active stores the service's key, keeping any
 /// validated renew_url.
 /// </summary>
 private async Task<bool> Poll(CancellationToken token) {
  if (credentials.AccountSecret.Length == 0) return true;
  using var document = await Post("device/poll", new { secret = credentials.AccountSecret, device = Device(), proof = credentials.Proof }, token);
  var root = document.RootElement;
  try {
   var state = root.GetProperty("state").GetString();
   if (state == "expired") {
    Revoke("link_expired");
    Save(credentials with { AccountSecret = "" });
    return credentials.Key.Length > 0;
   }
   if (state == "pending") {
    Revoke("pending");
    return false;
   }
   var updated = credentials;
   if (root.TryGetProperty("renew_url", out var renewElement)) updated = updated with { RenewUrl = LicenseProtocol.AccountUrl(renewElement.GetString()) };
   if (state!.Equals("payment_required", StringComparison.Ordinal)) {
    Revoke("payment_required");
    Save(updated);
    return false;
   }
   if (state != "active") throw new LicenseException("invalid_response");
   var key = root.GetProperty("key").GetString()!;
   if (!LicenseProtocol.ValidKey(key)) throw new LicenseException("invalid_response");
   // A different key revokes the old permit before it is checked.
   if (updated.Key != key) Revoke("checking");
   Save(updated with { Key = key });
   return true;
  } catch (LicenseException error) {
   Revoke(error.Code);
   throw;
  } catch {
   Revoke("invalid_response");
   throw new LicenseException("invalid_response");
  }
 }
 /// <summary>
 /// Transient failures keep the existing permit and report offline while it is still valid; license
 /// errors revoke and rethrow.
 /// </summary>
 public async Task RefreshAsync(CancellationToken cancellationToken = default) {
  using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
  await gate.WaitAsync(linked.Token);
  try {
   Require();
   if (credentials.Key.Length == 0 && credentials.AccountSecret.Length == 0) {
    Volatile.Write(ref status, "unlinked");
    return;
   }

   Volatile.Write(ref status, "checking");
   if (!await Poll(linked.Token)) return;
   if (credentials.Key.Length == 0) {
    Revoke("unlinked");
    return;
   }

   await Check(credentials, false, linked.Token);
  } catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException) {
   // Cancellation by the caller or by Dispose is rethrown, not reported as an outage.
   if (linked.IsCancellationRequested) throw;
   Volatile.Write(ref status, ValidPermit() ? "offline" : "online_required");
  } catch (LicenseException error) {
   Revoke(error.Code);
   throw;
  } finally {
   gate.Release();
  }
 }
 /// <summary>
 /// The key is validated before waiting on the gate. Check saves it only after the lease verifies,
 /// and network failures surface as online_required with no permit.
 /// </summary>
 public async Task ActivateAsync(string key, CancellationToken cancellationToken = default) {
  key = key?.Trim() ?? "";
  if (!LicenseProtocol.ValidKey(key)) throw new LicenseException("unlinked");
  using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
  await gate.WaitAsync(linked.Token);
  try {
   Require();
   Revoke("checking");
   await Check(credentials with { Key = key.Trim() }, true, linked.Token);
  } catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException) {
   Revoke("online_required");
   throw new LicenseException("online_required");
  } catch (LicenseException error) {
   Revoke(error.Code);
   throw;
  } finally {
   gate.Release();
  }
 }
 /// <summary>
 /// Stores the returned link secret, sets pending and returns the validated URL.
 /// </summary>
 public async Task<string> BeginAccountLinkAsync(CancellationToken cancellationToken = default) {
  using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
  await gate.WaitAsync(linked.Token);
  try {
   Require();
   using var document = await Post("device/start", new { device = Device(), proof = credentials.Proof, device_name = Environment.MachineName, key = credentials.Key }, linked.Token);

   try {
    var root = document.RootElement;
    var url = LicenseProtocol.AccountUrl(root.GetProperty("url").GetString());
    var secret = root.GetProperty("secret").GetString()!;
    if (!LicenseProtocol.ValidSecret(secret)) throw new LicenseException("invalid_response");
    Save(credentials with { AccountSecret = secret });
    Revoke("pending");
    return url;
   } catch (LicenseException) {
    throw;
   } catch {
    Revoke("invalid_response");
    throw new LicenseException("invalid_response");
   }
  } catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException) {
   // Network failures do not revoke here, so an existing permit stays usable.
   throw new LicenseException("online_required");
  } catch (LicenseException error) {
   Revoke(error.Code);
   throw;
  } finally {
   gate.Release();
  }
 }
 /// <summary>
 /// Revoking first makes CanPrint false; cancelling lifetime aborts calls waiting on the gate.
 /// </summary>
 public void Dispose() {
  if (Interlocked.Exchange(ref disposed, 1) != 0) return;
  Revoke("disposed");
  timer?.Dispose();
  lifetime.Cancel();
  http.Dispose();
 }
 /// <summary>
 /// Immutable; changes use with-expressions and go through Save, so memory follows disk.
 /// </summary>
 private sealed record Credentials {
  public int Format { get; init; } = 1;
  public string Key { get; init; } = "";
  /// <summary>
  /// A new record gets a random 32-byte proof as unpadded base64url; a stored value replaces it on
  /// deserialization.
  /// </summary>
  public string Proof { get; init; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  public string AccountSecret { get; init; } = "";
  public string RenewUrl { get; init; } = "";
  public bool ImportedLegacy { get; init; }
 }
 /// <summary>
 /// ExpiresAt is wall-clock Unix seconds, while ReceivedMonotonic and Duration bound the same
 /// lifetime on the monotonic clock.
 /// </summary>
 private sealed record Permit(long ExpiresAt, double ReceivedMonotonic, double Duration, LicenseWorkerPermit Worker);
}
