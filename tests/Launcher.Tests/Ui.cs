using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the real Launcher form in this process (under Xvfb); its folder is this test folder.
internal static class Ui {
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Cfg = Path.Combine(Dir, "CC_launcher.txt");

    // a Launcher beside a CC_launcher.txt holding these lines (host=127.0.0.1 always comes first)
    public static Launcher Open(string cfgLines) {
        File.WriteAllText(Cfg, "host=127.0.0.1\r\n" + cfgLines);
        Launcher l = new Launcher();
        l.Show();
        // The wait result is ignored; Open returns even if the window is not shown after 5 s.
        Pump(delegate { return l.Visible; }, 5000);
        return l;
    }

    /// <summary>
    /// Returns false on timeout; DoEvents keeps timers and dialogs working while the test waits.
    /// </summary>
    public static bool Pump(Func<bool> done, int ms) {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!done()) {
            if (DateTime.Now > end) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    // answers the modal dialogs as they come up, one step each, on this thread's message loop
    public static void Answer(params Action<Form>[] steps) {
        int i = 0;
        Form last = null;
        bool lastHidden = false;
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
        t.Interval = 100;
        t.Tick += delegate {
            if (i >= steps.Length) { t.Stop(); return; }
            // A dialog is only handled again after it has been hidden, so a reshown dialog gets
            // the next step while one still open from the last step is skipped.
            if (last != null && !last.Visible) lastHidden = true;
            Form top = null;
            // The last visible modal form in OpenForms is taken as the top one.
            foreach (Form f in Application.OpenForms) if (f.Modal && f.Visible) top = f;
            if (top == null || (top == last && !lastHidden)) return;
            last = top; lastHidden = false;
            steps[i++](top);
        };
        t.Start();
    }

    // clicks a button of a dialog once the current timer tick is over
    public static void Click(Form f, string text) {
        foreach (Control c in f.Controls) {
            Button b = c as Button;
            // BeginInvoke lets the tick handler return first, so a dialog opened by the click does
            // not run inside the tick.
            if (b != null && b.Text == text) { f.BeginInvoke((MethodInvoker)delegate { b.PerformClick(); }); return; }
        }
        throw new Exception("No button " + text + " on " + f.Text);
    }

    public static List<Control> Find(Form f, Type type) {
        List<Control> found = new List<Control>();
        foreach (Control c in f.Controls) if (type.IsInstanceOfType(c)) found.Add(c);
        return found;
    }

    public static T Get<T>(object o, string name) {
        // GetField gives null for a wrong name, so the call then throws; names must match the
        // launcher's private fields.
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static object Prop(object o, string name) {
        return o.GetType().GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o, null);
    }

    public static object Call(object o, string name, params object[] args) {
        return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
    }
}
