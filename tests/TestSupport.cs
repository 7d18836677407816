using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

// The add-in keeps its host objects in statics (Globals, Ribbon1.Instance), as under Word: one host at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Shared test helpers: the repository's paths, the web-services stand-in, a watcher that answers dialogs, and small lookups.
static class Repo
{
    public static string Root => Path.GetDirectoryName(Dir());
    static string Dir([CallerFilePath] string self = "") => Path.GetDirectoryName(self);

    /// <summary>A fresh temp folder for a test's own copies.</summary>
    public static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "wa2test_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}

/// <summary>Starts stubs/services/services.py once for the test run and points the add-in's settings at it.</summary>
static class Services
{
    static readonly Lazy<int> Port = new Lazy<int>(Start);

    public static void Ensure() => _ = Port.Value;

    static int Start()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Repo.Root, "stubs", "services", "services.py")}\" {port}") { UseShellExecute = false });
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { p.Kill(); } catch { } };
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) break; } catch { Thread.Sleep(100); }
        }
        Environment.SetEnvironmentVariable("WORDADDIN2_LICENSE_URL", $"http://127.0.0.1:{port}/license");
        Environment.SetEnvironmentVariable("WORDADDIN2_GEMINI_URL", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("WORDADDIN2_KEYPOOL_URL", $"http://127.0.0.1:{port}/keypool");
        Environment.SetEnvironmentVariable("WORDADDIN2_UPDATE_URL", $"http://127.0.0.1:{port}/update");
        return port;
    }
}

/// <summary>
/// While alive, answers every form the code opens (message boxes and dialogs) on that form's own thread, and
/// records each message box's caption and text. The default answer presses the first button.
/// </summary>
sealed class DialogWatcher : IDisposable
{
    public readonly List<string> Messages = new List<string>();
    readonly Func<Form, DialogResult?> _answer;
    readonly HashSet<Form> _seen = new HashSet<Form>();
    volatile bool _stop;
    readonly Thread _thread;

    public DialogWatcher(Func<Form, DialogResult?> answer = null)
    {
        _answer = answer ?? (f => null);
        _thread = new Thread(Loop) { IsBackground = true };
        _thread.Start();
    }

    void Loop()
    {
        while (!_stop)
        {
            Form[] open;
            try { open = Application.OpenForms.Cast<Form>().ToArray(); } catch { open = new Form[0]; }
            foreach (Form f in open)
            {
                if (!f.Visible || !f.IsHandleCreated || !_seen.Add(f)) continue;
                try { f.BeginInvoke((Action)(() => Answer(f))); } catch { _seen.Remove(f); }
            }
            Thread.Sleep(50);
        }
    }

    void Answer(Form f)
    {
        var text = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if (text != null) lock (Messages) Messages.Add(f.Text + ": " + text.GetValue(f));
        DialogResult? r = _answer(f);
        if (r.HasValue) f.DialogResult = r.Value;
        else if (text != null) f.AcceptButton?.PerformClick();
        if (text != null && f.Visible) f.Close();
    }

    public void Dispose() { _stop = true; _thread.Join(); }
}

/// <summary>For jobs whose forms await: runs the code on a UI thread of its own, as the host's.</summary>
static class UiThread
{
    // Runs a press on its own UI thread whose awaits come back to it, as on the host's UI thread. Mono's own
    // WindowsFormsSynchronizationContext posts to the process's first UI thread, so it is kept from installing.
    public static void Run(Action press)
    {
        Exception error = null;
        var t = new Thread(() =>
        {
            var pump = new Control();
            pump.CreateControl();
            SynchronizationContext.SetSynchronizationContext(new ControlContext(pump));
            try { press(); } catch (Exception ex) { error = ex; }
        });
        t.SetApartmentState(ApartmentState.STA);
        bool auto = WindowsFormsSynchronizationContext.AutoInstall;
        WindowsFormsSynchronizationContext.AutoInstall = false;
        try { t.Start(); t.Join(); }
        finally { WindowsFormsSynchronizationContext.AutoInstall = auto; }
        Xunit.Assert.Null(error);
    }

    // Posts to the thread that created the control.
    sealed class ControlContext : SynchronizationContext
    {
        readonly Control _c;
        public ControlContext(Control c) { _c = c; }
        public override void Post(SendOrPostCallback d, object state) => _c.BeginInvoke(d, state);
    }
}

/// <summary>Small lookups the test classes share (imported with "using static Lookups").</summary>
static class Lookups
{
    /// <summary>The range of the first occurrence of text in the document.</summary>
    public static Word.Range At(Word.Document doc, string text)
    {
        int i = doc.Content.Text.IndexOf(text);
        Xunit.Assert.True(i >= 0, text);
        return doc.Range(i, i + text.Length);
    }

    /// <summary>A private instance field (a form's control, say).</summary>
    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o);

    /// <summary>A Gemini request with one text part.</summary>
    public static object Ask(string text) => new { contents = new[] { new { parts = new object[] { new { text } } } } };
}
