/*
 * Coordinates replacing a running copy of the program with a freshly installed one and keeps one
 * instance per session. Run calls validation, lock acquisition, an optional handoff, install and
 * launch in that order, and records the stage reached so that any failure says where it happened.
 * A named mutex is held by InstanceLease in the running program and by InstallRuntimeLease during
 * install, so the two exclude each other. InstanceActivation serves a current-user local pipe that
 * answers SHOW and INSTALL_IF_IDLE by posting work to the bound form's UI thread. InstallProgress
 * runs a whole sequence on a background STA thread behind a marquee dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AllaZo;

/// <summary>
/// Started is true only after launch returns. Installed turns true once install returns, so a
/// launch failure gives Installed true with Started false. Blocked is set only when the lock is
/// still unavailable after the handoff. Stage is the last stage entered.
/// </summary>
public sealed record InstallLaunchResult(
    bool Started,
    bool Installed,
    InstallHandoff? Blocked,
    InstallLaunchStage Stage,
    Exception? Error = null);

public static class InstallLaunch
{
    /// <summary>
    /// No exception escapes. Each delegate's failure becomes a result carrying the stage that was
    /// current when it threw.
    /// </summary>
    public static InstallLaunchResult Run(
        Action validate,
        Func<TimeSpan, IDisposable?> acquire,
        Func<InstallHandoff> handoff,
        Action install,
        Action launch,
        Action<string>? report = null)
    {
        var stage = InstallLaunchStage.Validation;
        bool installed = false;
        try
        {
            report?.Invoke("Проверяем установочные файлы…");
            validate();
            stage = InstallLaunchStage.Lock;
            // A zero timeout makes this a probe, so it returns null at once if another holder owns
            // the lock.
            var runtime = acquire(TimeSpan.Zero);
            if (runtime == null)
            {
                stage = InstallLaunchStage.Handoff;
                report?.Invoke("Дожидаемся завершения текущей операции…");
                // A Ready answer earns a second attempt that waits up to 5 seconds for the holder
                // to let go. Any other answer gets only another instant probe.
                var result = handoff();
                stage = InstallLaunchStage.Lock;
                runtime = acquire(result == InstallHandoff.Ready
                    ? TimeSpan.FromSeconds(5)
                    : TimeSpan.Zero);
                // A holder that answered Ready but did not release within 5 seconds is reported as
                // Busy. Other handoff answers pass through unchanged, and Stage stays Lock.
                if (runtime == null)
                    return new InstallLaunchResult(false, false,
                        result == InstallHandoff.Ready ? InstallHandoff.Busy : result,
                        stage);
            }
            // The lease is disposed as soon as install returns, so the lock is already free while
            // launch runs. If install throws, the using still releases it before the catch builds
            // the result.
            using (runtime)
            {
                stage = InstallLaunchStage.Installation;
                report?.Invoke("Устанавливаем программу и ярлык…");
                install();
                installed = true;
            }
            stage = InstallLaunchStage.Launch;
            report?.Invoke("Открываем установленную программу…");
            launch();
            return new InstallLaunchResult(true, true, null, stage);
        }
        catch (Exception exception)
        {
            // For example, if launch throws, the result has Stage Launch, Installed true and
            // Started false.
            return new InstallLaunchResult(false, installed, null, stage, exception);
        }
    }

    /// <summary>
    /// Polls request in slices of at most one second until the timeout has elapsed. For example,
    /// with a 2.5 s timeout and 2.2 s elapsed, the last slice is 0.3 s. "exiting" yields Ready,
    /// while "busy" or "starting" keep polling after a 150 ms pause. Every other reply, including
    /// "unsupported" and "unavailable", yields LegacyRunning. A zero or negative timeout returns
    /// Busy without calling request.
    /// </summary>
    public static InstallHandoff WaitForIdle(
        Func<TimeSpan, string> request,
        TimeSpan timeout)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        do
        {
            var remaining = timeout - watch.Elapsed;
            if (remaining <= TimeSpan.Zero)
                return InstallHandoff.Busy;
            var attempt = remaining < TimeSpan.FromSeconds(1)
                ? remaining
                : TimeSpan.FromSeconds(1);
            var reply = request(attempt);
            if (reply == "exiting") return InstallHandoff.Ready;
            if (reply is "unsupported" or "unavailable")
                return InstallHandoff.LegacyRunning;
            if (reply is not ("busy" or "starting"))
                return InstallHandoff.LegacyRunning;
            if (watch.Elapsed < timeout)
                System.Threading.Thread.Sleep(150);
        }
        while (watch.Elapsed < timeout);
        return InstallHandoff.Busy;
    }

    /// <summary>
    /// Reruns install while it throws an IOException whose low 16 bits of HResult are Win32
    /// ERROR_SHARING_VIOLATION (32) or ERROR_LOCK_VIOLATION (33), sleeping 150 ms between tries.
    /// Other exceptions propagate at once. A sharing error raised after the timeout has passed also
    /// propagates.
    /// </summary>
    public static void WithSharingRetry(
        Action install,
        TimeSpan timeout)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                install();
                return;
            }
            catch (IOException exception) when
                ((exception.HResult & 0xFFFF) is 32 or 33
                    && watch.Elapsed < timeout)
            {
                System.Threading.Thread.Sleep(150);
            }
        }
    }
}

/// <summary>
/// Uses the same mutex name as InstanceLease, so an install and a running instance cannot hold it
/// at the same time.
/// </summary>
internal sealed class InstallRuntimeLease : IDisposable
{
    const string MutexName = InstanceActivation.MutexName;
    System.Threading.Mutex? mutex;
    InstallRuntimeLease(
        System.Threading.Mutex mutex)
    {
        this.mutex = mutex;
    }

    public static IDisposable? Acquire(TimeSpan timeout)
    {
        return AcquireNamed(timeout, MutexName);
    }

    /// <summary>
    /// Opens or creates the named mutex. On timeout the handle is disposed and null is returned. If
    /// anything else throws, ownership is released when it was gained, the handle is disposed and
    /// the exception is rethrown.
    /// </summary>
    internal static IDisposable? AcquireNamed(
        TimeSpan timeout,
        string name)
    {
        var value = new System.Threading.Mutex(false, name);
        var acquired = false;
        try
        {
            // An AbandonedMutexException means the previous owner exited while holding the mutex.
            // The wait still grants ownership, so it counts as acquired.
            try { acquired = value.WaitOne(timeout); }
            catch (System.Threading.AbandonedMutexException)
            { acquired = true; }
            if (acquired) return new InstallRuntimeLease(value);
            value.Dispose();
            return null;
        }
        catch
        {
            if (acquired)
            {
                try { value.ReleaseMutex(); }
                catch { }
            }
            value.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The field is cleared first, so a second Dispose does nothing. Mutex ownership belongs to a
    /// thread, so this must run on the thread that acquired it; Run does both on one thread. The
    /// finally disposes the handle even if the release throws.
    /// </summary>
    public void Dispose()
    {
        var value = mutex;
        mutex = null;
        if (value is null) return;
        try { value.ReleaseMutex(); }
        finally { value.Dispose(); }
    }
}

/// <summary>
/// A fixed-size dialog with no close box, showing a status label over a marquee progress bar.
/// </summary>
internal sealed class InstallProgress : System.Windows.Forms.Form
{
    readonly System.Windows.Forms.Label status = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        Text = "Подготовка установки…",
        Padding = new System.Windows.Forms.Padding(20, 12, 20, 4),
        TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
    };
    public InstallProgress()
    {
        Text = "ЯчейкаПро — установка";
        ClientSize = new(500, 120);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        ControlBox = false;
        Font = new("Segoe UI", 10);
        BackColor = System.Drawing.Color.White;
        Controls.Add(status);
        Controls.Add(new System.Windows.Forms.ProgressBar
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            Height = 16,
            Style = System.Windows.Forms.ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
        });
    }

    /// <summary>
    /// Runs its own message loop through Application.Run. After Shown, it starts action on a
    /// background thread and passes it a report callback that posts text into the label. The worker
    /// closes the form when it finishes. If the loop ends without a result, a failure carrying an
    /// IOException is returned.
    /// </summary>
    public InstallLaunchResult Execute(
        Func<Action<string>, InstallLaunchResult> action)
    {
        var result = new System.Threading.Tasks.TaskCompletionSource<InstallLaunchResult>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        FormClosing += (_, e) =>
        {
            // Refuses every close, including one from the user, until the result is set. The
            // worker's own Close then goes through.
            if (!result.Task.IsCompleted) e.Cancel = true;
        };
        Shown += (_, _) =>
        {
            var thread = new System.Threading.Thread(
                () =>
                {
                    InstallLaunchResult value;
                    try
                    {
                        value = action(text =>
                        {
                            // Reports that arrive after the form is disposed are dropped. The
                            // catch covers the handle disappearing between this check and
                            // BeginInvoke.
                            if (IsDisposed) return;
                            try
                            {
                                BeginInvoke(new System.Action(
                                    () => status.Text = text));
                            }
                            catch (InvalidOperationException) { }
                        });
                    }
                    catch (Exception exception)
                    {
                        // Exceptions that escape action are reported as Installation-stage
                        // failures with Installed false.
                        value = new InstallLaunchResult(
                            false, false, null,
                            InstallLaunchStage.Installation, exception);
                    }
                    // The result is set before Close is posted, so the FormClosing check sees a
                    // completed task and allows the close.
                    result.TrySetResult(value);
                    if (IsDisposed) return;
                    try { BeginInvoke(new System.Action(Close)); }
                    catch (InvalidOperationException) { }
                })
            { IsBackground = true };
            // The worker runs in a single-threaded apartment for any COM or Windows Forms work the
            // action does.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
        };
        System.Windows.Forms.Application.Run(this);
        // Application.Run returns only after the form closes, so normally the task is already
        // complete here.
        return result.Task.IsCompleted
            ? result.Task.GetAwaiter().GetResult()
            : new InstallLaunchResult(
                false, false, null,
                InstallLaunchStage.Installation,
                new IOException("Не получен результат установки."));
    }
}

/// <summary>
/// Mutual-exclusion lease for a single application instance.
/// </summary>
public sealed class InstanceLease : IDisposable
{
    const string MutexName = InstanceActivation.MutexName;
    readonly System.Threading.Mutex mutex;
    bool disposed;

    public bool IsOwner { get; private set; }
    /// <summary>
    /// Probes the mutex without waiting. IsOwner false means another holder has it. A non-owner
    /// still keeps its handle until Dispose.
    /// </summary>
    public InstanceLease(string? name = null)
    {
        mutex = new(false, name ?? MutexName);
        try { IsOwner = mutex.WaitOne(0); }
        catch (System.Threading.AbandonedMutexException) { IsOwner = true; }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Releases only when owned, and must run on the thread that constructed the lease.
        if (IsOwner) { mutex.ReleaseMutex(); IsOwner = false; }
        mutex.Dispose();
    }
}

/// <summary>
/// Single-instance activation through a current-user-only local pipe.
/// The pipe listener is independent of the UI thread and marshals operations to the
/// owning form thread. Keep the handle alive for the complete process lifetime.
/// </summary>
public sealed class InstanceActivation : IDisposable
{
    /// <summary>
    /// The Local prefix scopes the mutex to the current logon session. InstanceLease and
    /// InstallRuntimeLease both use this name.
    /// </summary>
    public const string MutexName = "Local\\GarmevexLocalVirtual_03";
    readonly string name;
    /// <summary>
    /// gate guards the form, the flags, active and the install delegates, which the listener task
    /// and the UI thread share.
    /// </summary>
    readonly object gate = new();
    readonly System.Threading.CancellationTokenSource stop = new();
    readonly System.Threading.CancellationToken stopped;
    readonly System.Threading.Tasks.Task listener;
    /// <summary>
    /// The pipe currently waiting for a client, kept so that Dispose can close it and break a
    /// pending wait.
    /// </summary>
    System.IO.Pipes.NamedPipeServerStream? active;
    System.Windows.Forms.Form? form;
    bool shown;
    bool foregroundRequested;
    /// <summary>
    /// Stays true while a show is queued on the UI thread, so repeated SHOW requests post only one.
    /// </summary>
    bool showPosted;
    bool closed;
    bool disposed;
    private Func<string>? prepareInstall;
    private Action? completeInstall;
    private Action? cancelInstall;
    private EventHandler? shownHandler;
    private System.Windows.Forms.FormClosedEventHandler? closedHandler;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern nint GetLastActivePopup(nint window);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint window);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(
        nint window,
        out uint process);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint window);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(uint process);

    /// <summary>
    /// Per user and per session: the first 24 hex characters of the SHA-256 of the user's SID, plus
    /// the session id. Different users or sessions on one machine therefore get different pipes,
    /// and the name passes the PipeName pattern.
    /// </summary>
    public static string DefaultPipeName
    {
        get
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var sid = identity.User?.Value
                ?? throw new IOException("Не удалось определить пользователя Windows.");
            var identityHash = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(sid)))[..24];
            return $"GarmevexPro_UI_v1_{identityHash}_{System.Diagnostics.Process.GetCurrentProcess().SessionId}";
        }
    }

    /// <summary>
    /// Accepts only ASCII letters, digits and underscores, 1 to 120 characters. Anything else
    /// throws ArgumentException before any pipe is touched.
    /// </summary>
    static string PipeName(string? value)
    {
        var result = value ?? DefaultPipeName;
        if (!System.Text.RegularExpressions.Regex.IsMatch(result,
                "^[A-Za-z0-9_]{1,120}$"))
            throw new ArgumentException("Недопустимое имя канала.");
        return result;
    }

    /// <summary>
    /// Returns null and logs when the pipe cannot be created, for example when the name is already
    /// being served with its single allowed instance.
    /// </summary>
    public static InstanceActivation? TryStart()
    {
        try { return new InstanceActivation(); }
        catch (Exception exception) when
            (exception is IOException or UnauthorizedAccessException or
                System.Security.SecurityException)
        { StartupLog.Write("startup", exception); return null; }
    }

    /// <summary>
    /// The first pipe is created synchronously, so a name conflict throws here rather than inside
    /// the listener task.
    /// </summary>
    public InstanceActivation(string? pipeName = null)
    {
        name = PipeName(pipeName);
        stopped = stop.Token;
        active = CreatePipe();
        var first = active;
        listener = System.Threading.Tasks.Task.Run(() => Listen(first));
    }

    /// <summary>
    /// Allows at most one server instance, uses 128-byte buffers, and CurrentUserOnly limits
    /// clients to the same user.
    /// </summary>
    System.IO.Pipes.NamedPipeServerStream CreatePipe()
    {
        return new(name,
            System.IO.Pipes.PipeDirection.InOut, 1,
            System.IO.Pipes.PipeTransmissionMode.Byte,
            System.IO.Pipes.PipeOptions.CurrentUserOnly |
                System.IO.Pipes.PipeOptions.Asynchronous,
            128, 128);
    }

    /// <summary>
    /// Turns true on the first accepted SHOW and is never reset.
    /// </summary>
    public bool ForegroundRequested
    {
        get { lock (gate) return foregroundRequested; }
    }

    /// <summary>
    /// Binds the window that receives activation requests. In background mode the
    /// window is hidden on its first Shown event unless a show request has arrived.
    /// </summary>
    public void Bind(
        System.Windows.Forms.Form window,
        bool background = false,
        Func<string>? prepare = null,
        Action? complete = null,
        Action? cancel = null)
    {
        // Only one form can be bound, and binding fails after Dispose.
        lock (gate)
        {
            if (disposed || form != null)
                throw new InvalidOperationException(
                    "Канал окна уже подключён.");
            form = window;
            prepareInstall = prepare;
            completeInstall = complete;
            cancelInstall = cancel;
        }
        // In background mode, the first Shown hides the window unless a SHOW has already arrived.
        // Otherwise a pending request brings the window forward.
        shownHandler = (_, _) =>
        {
            bool show;
            lock (gate) { shown = true; show = foregroundRequested; }
            if (background && !show)
            {
                window.Hide();
                return;
            }
            if (show) ShowWindow(window);
        };
        closedHandler = (_, _) =>
        {
            lock (gate) closed = true;
        };
        window.Shown += shownHandler;
        window.FormClosed += closedHandler;
        // If the window is already visible, its Shown event has fired before this point, so the
        // handler is run directly.
        if (window.Visible) shownHandler(window, EventArgs.Empty);
    }

    /// <summary>
    /// Records the request even before the form has been shown, so the Shown handler can honour it
    /// later. Returns false once the form is closed or disposed, and the client then receives
    /// "closed".
    /// </summary>
    bool RequestShow()
    {
        lock (gate)
        {
            if (disposed || closed || form?.IsDisposed == true)
                return false;
            foregroundRequested = true;
        }
        PostShow();
        return true;
    }

    /// <summary>
    /// Returns quietly before Shown, before a handle exists or while a show is queued. showPosted
    /// is cleared again if BeginInvoke fails or when the queued call runs.
    /// </summary>
    void PostShow()
    {
        Form? target;
        lock (gate)
        {
            target = form;
            if (disposed || closed || !shown || showPosted || target == null ||
                !target.IsHandleCreated || target.IsDisposed) return;
            showPosted = true;
        }
        try
        {
            target.BeginInvoke(new System.Action(() =>
            {
                lock (gate) showPosted = false;
                if (!target.IsDisposed) ShowWindow(target);
            }));
        }
        catch (InvalidOperationException) { lock (gate) showPosted = false; }
    }

    /// <summary>
    /// Walks the Owner chain, so a form owned indirectly through another owned form also counts.
    /// </summary>
    static bool BelongsTo(
        System.Windows.Forms.Form candidate,
        System.Windows.Forms.Form owner)
    {
        for (var current = candidate.Owner; current != null;
             current = current.Owner)
            if (current == owner) return true;
        return false;
    }

    /// <summary>
    /// Restores the owner, then picks the form to activate. An active form in the owner's chain
    /// comes first, then the last visible modal owned form, then the owner itself. A visible
    /// last-active popup of the owner that belongs to this process takes the foreground instead of
    /// the target.
    /// </summary>
    static void ShowWindow(System.Windows.Forms.Form owner)
    {
        if (owner.IsDisposed) return;
        owner.Show();
        if (owner.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            owner.WindowState = System.Windows.Forms.FormWindowState.Normal;
        var active = System.Windows.Forms.Form.ActiveForm;
        var activeBelongsToOwner = active != null && active != owner &&
            active.Visible && BelongsTo(active, owner);
        var target = activeBelongsToOwner
            ? active!
            : owner.OwnedForms.LastOrDefault(x =>
                x.Visible && x.Modal && !x.IsDisposed) ?? owner;
        if (target.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            target.WindowState = System.Windows.Forms.FormWindowState.Normal;
        target.BringToFront(); target.Activate();
        var popup = GetLastActivePopup(owner.Handle);
        if (popup != nint.Zero && IsWindowVisible(popup) &&
            GetWindowThreadProcessId(popup, out var process) != 0 &&
            process == Environment.ProcessId)
        {
            SetForegroundWindow(popup);
            return;
        }
        SetForegroundWindow(target.Handle);
    }

    /// <summary>
    /// Serves one client per pass. It waits for a connection, reads one command line, answers, then
    /// disposes the pipe and creates a fresh one. Listed I/O and security errors are logged and
    /// followed by a 250 ms pause. Cancelling stopped ends the loop.
    /// </summary>
    async System.Threading.Tasks.Task Listen(
        System.IO.Pipes.NamedPipeServerStream first)
    {
        System.IO.Pipes.NamedPipeServerStream? current = first;
        while (!stopped.IsCancellationRequested)
        {
            System.Threading.CancellationTokenSource? linked = null;
            try
            {
                if (current == null)
                {
                    var next = CreatePipe();
                    lock (gate)
                    {
                        // The disposed check runs under the lock, so a pipe created after Dispose
                        // is closed rather than left listening.
                        if (disposed) { next.Dispose(); return; }
                        active = current = next;
                    }
                }
                var stream = current;
                await stream.WaitForConnectionAsync(stopped).ConfigureAwait(false);
                linked = System.Threading.CancellationTokenSource
                    .CreateLinkedTokenSource(stopped);
                // Each client gets two seconds in total to send its command and receive the reply.
                linked.CancelAfter(System.TimeSpan.FromSeconds(2));
                var command = await ReadLine(
                    stream, 128, linked.Token).ConfigureAwait(false);
                if (command == "SHOW")
                {
                    // (uint)-1 is ASFW_ANY, which lets any process set the foreground window.
                    AllowSetForegroundWindow(unchecked((uint)-1));
                    await WriteLine(stream, RequestShow() ? "queued" : "closed",
                        linked.Token).ConfigureAwait(false);
                }
                else if (command == "INSTALL_IF_IDLE")
                    await InstallExit(stream, linked.Token).ConfigureAwait(false);
                else await WriteLine(stream, "invalid", linked.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stopped.IsCancellationRequested) { return; }
            // A client that used up its two seconds is dropped; the next pass serves a new one.
            catch (OperationCanceledException) { }
            catch (Exception ex) when
                (ex is IOException or System.Security.SecurityException or
                    UnauthorizedAccessException or ObjectDisposedException)
            {
                StartupLog.Write("background", ex);
                await System.Threading.Tasks.Task.Delay(250,
                    CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                linked?.Dispose();
                if (current != null)
                {
                    lock (gate)
                    {
                        // Clears active only if it still refers to this pipe, so Dispose never
                        // sees a pipe that is already closed.
                        if (ReferenceEquals(active, current)) active = null;
                    }
                    current.Dispose();
                    current = null;
                }
            }
        }
    }

    /// <summary>
    /// Replies "starting" when the form is not yet shown or lacks a handle, or when prepare or
    /// complete is unbound. Otherwise prepare runs on the UI thread, and any answer but "ready"
    /// gives "busy". "exiting" is written before Committed is set, so if the write fails the
    /// finally posts a cancel instead of complete.
    /// </summary>
    async System.Threading.Tasks.Task InstallExit(
        System.IO.Stream pipe,
        System.Threading.CancellationToken token)
    {
        Form? window;
        Action? complete;
        Func<string>? prepare;
        lock (gate)
        {
            window = form;
            prepare = prepareInstall;
            complete = completeInstall;
        }
        if (window == null || !shown || !window.IsHandleCreated ||
            window.IsDisposed || prepare == null || complete == null)
        {
            await WriteLine(pipe, "starting", token).ConfigureAwait(false);
            return;
        }
        var attempt = new InstallAttempt();
        try
        {
            // WaitAsync lets the two-second token end the wait even when the UI thread has not run
            // the callback.
            var state = await PrepareOnUi(window, prepare, attempt, token)
                .WaitAsync(token).ConfigureAwait(false);
            if (state != "ready")
            {
                await WriteLine(pipe, "busy", token).ConfigureAwait(false);
                return;
            }
            await WriteLine(pipe, "exiting", token).ConfigureAwait(false);
            Interlocked.Exchange(ref attempt.Committed, 1);
            PostUi(window, complete);
        }
        finally
        {
            if (Volatile.Read(in attempt.Committed) == 0)
                CancelAttempt(window, attempt);
        }
    }

    /// <summary>
    /// Started is set before prepare runs, so CancelAttempt knows there may be work to undo. If the
    /// token fires while prepare runs, the attempt is cancelled on the spot. If BeginInvoke fails,
    /// the reply becomes "busy".
    /// </summary>
    Task<string> PrepareOnUi(
        Form window, Func<string> prepare,
        InstallAttempt attempt, CancellationToken token)
    {
        var done = new TaskCompletionSource<string>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            window.BeginInvoke(new System.Action(() =>
            {
                if (token.IsCancellationRequested || window.IsDisposed)
                { done.TrySetCanceled(token); return; }
                try
                {
                    Interlocked.Exchange(ref attempt.Started, 1);
                    var result = prepare();
                    if (result == "ready") Interlocked.Exchange(
                        ref attempt.Prepared, 1);
                    if (token.IsCancellationRequested)
                    { CancelAttempt(window, attempt); done.TrySetCanceled(token); }
                    else done.TrySetResult(result);
                }
                catch (Exception exception)
                { CancelAttempt(window, attempt); done.TrySetException(exception); }
            }));
        }
        catch (InvalidOperationException) { done.TrySetResult("busy"); }
        return done.Task;
    }

    /// <summary>
    /// Does nothing unless prepare has started. CompareExchange lets only the first of the callers
    /// from PrepareOnUi and InstallExit post a cancel. The posted action checks Committed again
    /// before invoking cancelInstall.
    /// </summary>
    void CancelAttempt(Form window, InstallAttempt attempt)
    {
        if (Volatile.Read(in attempt.Started) == 0 ||
            Interlocked.CompareExchange(
                ref attempt.CancelPosted, 1, 0) != 0) return;
        PostUi(window, () =>
        {
            if (Volatile.Read(in attempt.Committed) == 0)
                cancelInstall?.Invoke();
        });
    }

    /// <summary>
    /// Exceptions thrown by action are logged instead of reaching the UI message loop.
    /// </summary>
    static void PostUi(Form window, Action action)
    {
        try
        {
            if (window.IsDisposed || !window.IsHandleCreated) return;
            window.BeginInvoke(new System.Action(() =>
            {
                if (window.IsDisposed) return;
                try { action(); }
                catch (Exception exception)
                { StartupLog.Write("background", exception); }
            }));
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Integers serve as 0/1 flags set through Interlocked, because the listener and the UI thread
    /// both touch them.
    /// </summary>
    sealed class InstallAttempt
    {
        public int Started;
        public int Prepared;
        public int Committed;
        public int CancelPosted;
    }

    /// <summary>
    /// Reads one byte at a time and returns null at end of stream. Bytes outside printable ASCII,
    /// such as a carriage return, throw. With limit 128, 128 characters followed by a newline
    /// succeed, but a 129th character ends the loop and throws.
    /// </summary>
    static async System.Threading.Tasks.Task<string?> ReadLine(
        System.IO.Stream stream,
        int limit,
        System.Threading.CancellationToken token)
    {
        var value = new System.Text.StringBuilder();
        var one = new byte[1];
        for (var i = 0; i <= limit; i++)
        {
            if (await stream.ReadAsync(one.AsMemory(), token)
                    .ConfigureAwait(false) == 0)
                return null;
            if (one[0] == '\n')
                return value.ToString();
            if (one[0] is < 32 or > 126)
                throw new IOException(
                    "Некорректный ответ локального канала.");
            value.Append((char)one[0]);
        }
        throw new IOException(
            "Слишком длинный ответ локального канала.");
    }

    /// <summary>
    /// Encodes as ASCII with a trailing newline and flushes, so the peer's ReadLine can finish.
    /// </summary>
    static async System.Threading.Tasks.Task WriteLine(
        System.IO.Stream stream,
        string text,
        System.Threading.CancellationToken token)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(text + "\n");
        await stream.WriteAsync(bytes.AsMemory(), token)
            .ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Компактная совместимость для кода, которому нужен только ответ
    /// "окно открыто", без причины таймаута.
    /// </summary>
    public static bool TryShowExisting(
        TimeSpan timeout,
        string? pipeName = null)
        => SendCommand("SHOW", timeout, pipeName)
            .GetAwaiter().GetResult() == "queued";

    /// <summary>
    /// Blocks the caller until the reply arrives. It returns the server's word, or "unavailable"
    /// when no answer was obtained.
    /// </summary>
    public static string TryRequestInstallExit(
        TimeSpan timeout,
        string? pipeName = null)
        => SendCommand("INSTALL_IF_IDLE", timeout, pipeName)
            .GetAwaiter().GetResult();

    /// <summary>
    /// A single timeout covers connecting, writing and reading. An invalid name throws
    /// ArgumentException before the try. A closed stream, a timeout, denied access or the listed
    /// cancellation and I/O failures all become "unavailable".
    /// </summary>
    static async Task<string> SendCommand(
        string command, TimeSpan timeout, string? requestedName)
    {
        var pipeName = PipeName(requestedName);
        string? state = null;
        try
        {
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(
                ".", pipeName,
                System.IO.Pipes.PipeDirection.InOut,
                System.IO.Pipes.PipeOptions.CurrentUserOnly |
                    System.IO.Pipes.PipeOptions.Asynchronous);
            using var cancel = new CancellationTokenSource(timeout);
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds, cancel.Token)
                .ConfigureAwait(false);
            cancel.Token.ThrowIfCancellationRequested();
            await WriteLine(pipe, command, cancel.Token)
                .ConfigureAwait(false);
            await pipe.FlushAsync(cancel.Token).ConfigureAwait(false);
            state = await ReadLine(pipe, 128, cancel.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (state is not ("busy" or "starting"))
        { state = null; }
        catch (IOException)
            when (state is not ("busy" or "starting"))
        { state = null; }
        catch (TimeoutException) { state = null; }
        catch (UnauthorizedAccessException) { state = null; }
        return state ?? "unavailable";
    }

    /// <summary>
    /// Marks the instance closed under the lock, cancels the listener and disposes the listening
    /// pipe to break its wait. It then unhooks the form handlers.
    /// </summary>
    public void Dispose()
    {
        Form? window;
        System.IO.Pipes.NamedPipeServerStream? pipe;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            closed = true;
            window = form;
            pipe = active;
        }
        stop.Cancel();
        pipe?.Dispose();
        if (window != null)
        {
            if (shownHandler != null)
                window.Shown -= shownHandler;
            if (closedHandler != null)
                window.FormClosed -= closedHandler;
        }
        // The token source is disposed only after the listener task ends, so the listener never
        // uses a disposed source.
        listener.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
    }
}
