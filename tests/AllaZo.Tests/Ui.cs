using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using static AllaZo.Tests.Programs;

namespace AllaZo.Tests;

/// <summary>
/// Drives the main window as a user does: finds controls by caption, clicks them and answers the
/// modal dialogs they open (a WinForms timer acts on the newest open form, so ShowDialog returns).
/// </summary>
static class Ui
{
    /// <summary>The program's own data folders (LocalApplicationData) go to one temporary folder.</summary>
    public static readonly string Local = Temp();

    /// <summary>
    /// Every test body runs on one STA thread, as the program has one UI thread: Mono's WinForms
    /// posts async continuations to the first thread that created its synchronization context.
    /// </summary>
    static readonly BlockingCollection<Action> Work = StartThread();

    static BlockingCollection<Action> StartThread()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Local);
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var item in work.GetConsumingEnumerable()) item(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public static void Run(Action body)
    {
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); } catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            finally { foreach (var f in Application.OpenForms.Cast<Form>().ToArray()) f.Dispose(); done.Set(); }
        });
        done.Wait();
        failure?.Throw();
    }

    public static Coordinator Core() { var root = Temp(); return new Coordinator(new StateStore(root), new EventJournal(root)); }

    /// <summary>The window in test mode (Smoke.Run's way), shown but not seen.</summary>
    public static MainForm Window(Coordinator core, Action<VirtualCard, string>? submit = null, LicenseService? license = null)
        => Shown(new MainForm(core, new ManualPrinter(Temp()), submit ?? ((_, _) => { }), license));

    /// <summary>The window as the program starts it, but with a licence service that the server always refuses.</summary>
    public static MainForm Installed(Coordinator core) => new(core, null, null, Refusing(core.DataRoot));

    public static LicenseService Refusing(string root) => new(root, new LicenseServiceOptions { Handler = new Refuse() });

    sealed class Refuse : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden));
    }

    public static MainForm Shown(MainForm form) { form.ShowInTaskbar = false; form.Opacity = 0; form.Show(); Application.DoEvents(); return form; }

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>The control of this type whose caption or accessible name is the given text.</summary>
    public static T Find<T>(Control root, string text) where T : Control
        => All(root).OfType<T>().FirstOrDefault(c => c.Text == text || c.AccessibleName == text) ?? throw new InvalidOperationException("No " + typeof(T).Name + " «" + text + "» in " + root.Text);

    public static void Click(Control root, string text) => Find<Button>(root, text).PerformClick();

    /// <summary>Opens the button's menu (which sets its items' states) and picks one item.</summary>
    public static void Menu(Control root, string button, string item)
    {
        var menu = Find<Button>(root, button); menu.PerformClick(); menu.ContextMenuStrip.Close();
        menu.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
    }

    /// <summary>A message box's text (Mono keeps it in the box's form), else the dialog's labels.</summary>
    public static string Message(Form form)
        => form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(form) as string
           ?? string.Join("\n", All(form).OfType<Label>().Select(l => l.Text));

    /// <summary>One step: when the newest open dialog has this title (and the condition holds), act on it.</summary>
    public sealed class Step(string title, Action<Form> act, Func<Form, bool>? when)
    {
        public readonly string Title = title; public readonly Action<Form> Act = act; public readonly Func<Form, bool> When = when ?? (_ => true);
    }

    public static Step On(string title, Action<Form> act, Func<Form, bool>? when = null) => new(title, act, when);

    /// <summary>
    /// Does what opens the dialogs and takes the steps in order while the dialogs run; returns the
    /// text of every dialog it acted on. Fails, closing what is still open, when a step does not come.
    /// Each action runs outside the timer's tick, so a dialog it opens does not stop the timer.
    /// </summary>
    public static List<string> Drive(Action open, params Step[] steps)
    {
        var seen = new List<string>(); int next = 0, running = 0; Exception? failure = null;
        var until = DateTime.UtcNow.AddSeconds(30);
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        void Fail(Exception ex)
        {
            timer.Stop(); failure ??= ex;
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f is not MainForm).Reverse().ToArray()) f.Close();
        }
        timer.Tick += (_, _) =>
        {
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f is not MainForm);
            if (next < steps.Length && DateTime.UtcNow > until) Fail(new TimeoutException("Waited for «" + steps[next].Title + "»; open: " + string.Join(" | ", Application.OpenForms.Cast<Form>().Where(f => f is not MainForm).Select(f => f.Text + ": " + Message(f)))));
            else if (next < steps.Length && top != null && top.Text == steps[next].Title && steps[next].When(top))
            {
                var step = steps[next++]; seen.Add(Message(top)); running++; timer.Stop();
                top.BeginInvoke(new Action(() => { timer.Start(); try { step.Act(top); } catch (Exception ex) { Fail(ex); } finally { running--; } }));
            }
        };
        timer.Start();
        open();
        Pump(() => next >= steps.Length && running == 0 || failure != null, 40);
        timer.Stop();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return seen;
    }

    /// <summary>Runs the message loop until the condition holds (or fails after the time).</summary>
    public static void Pump(Func<bool> done, int seconds = 15)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(10))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The window did not get there.");
            Application.DoEvents();
        }
    }
}
