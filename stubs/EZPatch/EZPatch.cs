// Stand-in for EZ Patch, the server owner's publishing tool, which is not part of this project.
// It writes what the launcher's Updater reads: SITE/patches/manifest.txt, signed with an RSA key
// that it makes on first use and keeps outside the served folder, and SITE/patches/files/SHA.bin.
//   mono EZPatch.exe SITE GAMEFILES NUMBER [--required] [--notes TEXT] [--remove REL]...
//                    [--launcher EXE VERSION] [--key KEYFILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public class EZPatch {
    static int Main(string[] args) {
        if (args.Length < 3) {
            Console.Error.WriteLine("Usage: EZPatch SITE GAMEFILES NUMBER [--required] [--notes TEXT] [--remove REL]... [--launcher EXE VERSION] [--key KEYFILE]");
            return 2;
        }
        bool required = false;
        string notes = "", launcher = null, launcherVersion = null;
        string key = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EZPatch_key.xml");
        List<string> removes = new List<string>();
        for (int i = 3; i < args.Length; i++) {
            if (args[i] == "--required") required = true;
            else if (args[i] == "--notes") notes = args[++i];
            else if (args[i] == "--remove") removes.Add(args[++i]);
            else if (args[i] == "--key") key = args[++i];
            else if (args[i] == "--launcher") { launcher = args[++i]; launcherVersion = args[++i]; }
        }
        Publish(args[0], args[1], int.Parse(args[2]), required, notes, removes.ToArray(), launcher, launcherVersion, key);
        Console.WriteLine("Patch " + args[2] + " published in " + Path.Combine(args[0], "patches"));
        return 0;
    }

    public static void Publish(string site, string game, int number, bool required, string notes,
                               string[] removes, string launcher, string launcherVersion, string keyFile) {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048)) {
            rsa.PersistKeyInCsp = false;
            if (File.Exists(keyFile)) rsa.FromXmlString(File.ReadAllText(keyFile));
            else File.WriteAllText(keyFile, rsa.ToXmlString(true));
            string dir = Path.Combine(site, "patches");
            Directory.CreateDirectory(Path.Combine(dir, "files"));
            StringBuilder sb = new StringBuilder();
            sb.Append("patch|" + number + "|" + (required ? "1" : "0") + "|" + DateTime.UtcNow.ToString("yyyy-MM-dd") + "|" +
                notes.Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n") + "\n");
            sb.Append("key|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(rsa.ToXmlString(false))) + "\n");
            string root = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string full in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                sb.Append("file|" + full.Substring(root.Length).Replace('\\', '/') + "|" + Store(dir, full) + "\n");
            foreach (string rel in removes) sb.Append("remove|" + rel + "\n");
            if (launcher != null) sb.Append("launcher|" + launcherVersion + "|" + Store(dir, launcher) + "\n");
            string signed = sb.ToString();
            string sig = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(signed), "SHA256"));
            File.WriteAllText(Path.Combine(dir, "manifest.txt"), signed + "sig|" + sig + "\n", new UTF8Encoding(false));
        }
    }

    // copies a file to files/SHA.bin and returns "SHA|SIZE" for its line
    static string Store(string dir, string full) {
        byte[] data = File.ReadAllBytes(full);
        StringBuilder sha = new StringBuilder();
        using (SHA256 h = SHA256.Create())
            foreach (byte x in h.ComputeHash(data)) sha.Append(x.ToString("x2"));
        File.WriteAllBytes(Path.Combine(dir, "files", sha + ".bin"), data);
        return sha + "|" + data.Length;
    }
}
