using System;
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
        Pump(delegate { return l.Visible; }, 5000);
        return l;
    }

    public static bool Pump(Func<bool> done, int ms) {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!done()) {
            if (DateTime.Now > end) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    public static T Get<T>(object o, string name) {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static object Prop(object o, string name) {
        return o.GetType().GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o, null);
    }

    public static object Call(object o, string name, params object[] args) {
        return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
    }
}
