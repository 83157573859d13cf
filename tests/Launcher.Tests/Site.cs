using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// The update server for the tests: the publisher stand-in writes the site, an HttpListener serves it on 127.0.0.1.
internal class Site : IDisposable {
    /// <summary>
    /// Field initializers run first, so each Site starts from an emptied cc_site folder.
    /// </summary>
    public readonly string Dir = Fresh("cc_site"), Url;
    public static readonly string Key = Path.Combine(Path.GetTempPath(), "cc_test_key.xml");
    public readonly Dictionary<string, string> Cfg = new Dictionary<string, string>();
    HttpListener http = new HttpListener();

    public Site() {
        // Port 0 lets the system pick a free port, and stopping the listener frees that port for
        // HttpListener.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/crimecraft/";
        free.Stop();
        http.Prefixes.Add(Url);
        http.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve() {
        while (true) {
            HttpListenerContext c;
            // GetContext throws once Dispose closes the listener, and that ends this thread.
            try { c = http.GetContext(); } catch { return; }
            // Substring(12) drops "/crimecraft/", so "/crimecraft/patches/manifest.txt" maps to
            // Dir/patches/manifest.txt.
            string f = Path.Combine(Dir, c.Request.Url.AbsolutePath.Substring(12));
            if (File.Exists(f)) {
                byte[] b = File.ReadAllBytes(f);
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
            } else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    // a new empty folder in the temp folder
    public static string Fresh(string name) {
        string d = Path.Combine(Path.GetTempPath(), name);
        if (Directory.Exists(d)) Directory.Delete(d, true);
        return Directory.CreateDirectory(d).FullName;
    }

    // a new folder holding these path=content files
    public static string Game(string name, params string[] files) {
        string d = Fresh(name);
        foreach (string f in files) {
            // Content is only the part between the first and a second '=', so a value holding '='
            // is cut there.
            string[] p = f.Split('=');
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(d, p[0])));
            File.WriteAllText(Path.Combine(d, p[0]), p[1]);
        }
        return d;
    }

    // an Updater joined as the launcher's MakeUpdater joins it, with Cfg as its settings
    public Updater Updater(string gameRoot) {
        // Missing settings read as "" and writes land in Cfg, so tests can check patchkey.
        return new Updater(Url, gameRoot, gameRoot, delegate(string k) { string v; return Cfg.TryGetValue(k, out v) ? v : ""; },
            delegate(string k, string v) { Cfg[k] = v; });
    }

    public void Dispose() { http.Close(); }
}
