/*
 * Checks a signed file list on the update server and installs what differs from the local game
 * folder. Check downloads the list, verifies its RSA signature, and compares its embedded key with
 * the one stored in settings. It then parses file, remove and launcher entries, and hashes local
 * files through a disk cache to build a PatchInfo. Apply takes that PatchInfo, downloads every
 * needed file into a temp folder, then copies the files over with backups it can roll back.
 * SwapLauncher and CleanupOld handle the launcher exe, which Apply only downloads beside itself as
 * CC_Launcher.new.exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// Self-update: pulls the file list from /patches/, verifies its RSA signature,
// fetches only files whose checksum differs, and swaps the launcher exe itself.
// Everything the patch will write is checked against the size announced in
// the signed list, hashed, and kept until the end, so a slow or broken network
// can never leave a half-written game file.
internal class PatchEntry { public string Rel, Sha; public long Size; }

internal class PatchInfo
{
    public int Version;
    public bool Required;
    public string Date = "";
    public string Notes = "";
    public List<PatchEntry> Todo = new List<PatchEntry>();
    public List<string> RemoveTodo = new List<string>();
    public bool LauncherNew;
    public string LauncherVersion = "";
    public string LauncherSha = "";
    public long LauncherSize;
    public long DownloadBytes;
    /// <summary>
    /// True if anything is left to do: a file to fetch, a file to delete, or a newer launcher.
    /// </summary>
    public bool Pending { get { return Todo.Count > 0 || RemoveTodo.Count > 0 || LauncherNew; } }
}

internal class Updater
{
    public string SiteUrl, GameRoot, BaseDir;
    public Version CurrentVersion;
    public Func<string, string> GetCfg;
    public Action<string, string> SetCfg;
    /// <summary>
    /// Maps "lowercased full path|length|last write ticks" to a lowercase hex SHA-256, so an edited
    /// file misses the cache automatically.
    /// </summary>
    private Dictionary<string, string> cache = new Dictionary<string, string>();

    public Updater(string siteUrl, string gameRoot, string baseDir,
                   Func<string, string> getCfg, Action<string, string> setCfg)
    {
        SiteUrl = siteUrl.EndsWith("/") ? siteUrl : siteUrl + "/";
        GameRoot = gameRoot; BaseDir = baseDir; GetCfg = getCfg; SetCfg = setCfg;
        CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version;
    }

    // ----- file cache so repeat checks do not re-read every file -----
    private string CachePath() { return Path.Combine(BaseDir, "CC_patch_cache.txt"); }
    private void LoadCache()
    {
        cache.Clear();
        try
        {
            if (File.Exists(CachePath()))
                foreach (string ln in File.ReadAllLines(CachePath()))
                {
                    // Splits on the last '=' because the key is a path that may itself contain
                    // '=', while the hex value never does.
                    int eq = ln.LastIndexOf('=');
                    if (eq > 0) cache[ln.Substring(0, eq)] = ln.Substring(eq + 1);
                }
        }
        catch { }
    }
    private void SaveCache()
    {
        try
        {
            List<string> ls = new List<string>();
            foreach (KeyValuePair<string, string> kv in cache) ls.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(CachePath(), ls.ToArray());
        }
        catch { }
    }
    private static string Hex(byte[] b)
    {
        StringBuilder sb = new StringBuilder();
        // Lowercase hex, matching the only form IsSha accepts from the list, so string comparison
        // with list hashes works.
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }
    private string ShaOfFile(string full)
    {
        FileInfo fi = new FileInfo(full);
        // A file of 1024 bytes changes its key when rewritten with a new timestamp, so a stale
        // hash is never returned for it.
        string key = full.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        string sha;
        if (cache.TryGetValue(key, out sha)) return sha;
        using (SHA256 h = SHA256.Create())
        using (FileStream fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            sha = Hex(h.ComputeHash(fs));
        cache[key] = sha;
        return sha;
    }
    private void RememberSha(string full, string sha)
    {
        // Called right after a file is installed, so its new length and timestamp map to the known
        // hash and the next Check skips hashing it.
        try { FileInfo fi = new FileInfo(full); cache[full.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks] = sha; }
        catch { }
    }

    // a file inside the game folder, with the path checked first
    public string SafeFull(string rel)
    {
        if (rel == null) return null;
        string r = rel.Replace('\\', '/').Trim();
        // A leading slash would make Path.Combine ignore GameRoot, so it is refused along with
        // empty or over-long paths.
        if (r.Length == 0 || r.Length > 220 || r.StartsWith("/")) return null;
        string[] parts = r.Split('/');
        foreach (string p in parts)
        {
            // Rejects "..", ".", empty segments such as in "a//b", and names ending in a dot or
            // space, which Windows would silently trim.
            if (p.Length == 0 || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ") || p.StartsWith(" ")) return null;
            foreach (char ch in p) if (ch < 32 || ":*?\"<>|".IndexOf(ch) >= 0) return null;
            // Only the part before the first dot is compared, so "con.txt" and "COM1.dat" are
            // refused like the bare device names.
            if (Array.IndexOf(Reserved, p.Split('.')[0].ToLowerInvariant()) >= 0) return null;
        }
        string first = parts[0].ToLowerInvariant();
        // The temp and undo folders Apply uses cannot be targets of a list entry.
        if (first == "cc_patch_undo" || first == "cc_patch_tmp") return null;
        // Top-level launcher and settings files are off limits, so a file entry cannot replace the
        // launcher outside the launcher entry.
        if (parts.Length == 1 && (first == "cc_launcher.txt" || first == "cc_launcher.exe" || first == "cc_launcher.old.exe" || first == "cc_launcher.new.exe")) return null;
        string full = Path.GetFullPath(Path.Combine(GameRoot, string.Join(Path.DirectorySeparatorChar.ToString(), parts)));
        // Compares against the root plus a separator so that "C:\Game2\x" is not accepted for a
        // root of "C:\Game". For example, "maps/a.pak" gives "<GameRoot>\maps\a.pak".
        if (!full.StartsWith(Path.GetFullPath(GameRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        return full;
    }
    private static bool IsSha(string s)
    {
        if (s == null || s.Length != 64) return false;
        foreach (char ch in s) if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) return false;
        return true;
    }
    private static string Unesc(string s)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // "\n" becomes a newline and any other escaped character stands for itself, so "\|"
            // yields "|".
            if (s[i] == '\\' && i + 1 < s.Length) { char c = s[++i]; sb.Append(c == 'n' ? '\n' : c); }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }
    private static byte[] ReadAll(Stream s, int max)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            byte[] b = new byte[16 * 1024]; int r;
            while ((r = s.Read(b, 0, b.Length)) > 0)
            {
                ms.Write(b, 0, r);
                // Stops as soon as the total passes max (4 MB for the list) instead of buffering
                // an unbounded body.
                if (ms.Length > max) throw new Exception("The update list is too big.");
            }
            return ms.ToArray();
        }
    }
    private HttpWebRequest Req(string url)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        // Timeout bounds getting the response (15 s); ReadWriteTimeout bounds each stream read (30
        // s).
        r.Timeout = 15000; r.ReadWriteTimeout = 30000;
        r.Proxy = null; r.UserAgent = "CrimeCraftLauncher";
        // Together with the ?t= query in the URLs, this asks caches along the way for a fresh
        // copy.
        r.Headers.Add("Cache-Control", "no-cache");
        return r;
    }

    // Check the server. Returns null plus a message for a real error; returns
    // an empty (not Pending) PatchInfo when the server has no patch set.
    public PatchInfo Check(out string err)
    {
        err = null;
        PatchInfo info = new PatchInfo();
        if (!Directory.Exists(GameRoot)) { err = "The game folder was not found: " + GameRoot; return null; }
        byte[] data;
        try
        {
            // The ticks query makes each request URL unique.
            using (WebResponse w = Req(SiteUrl + "patches/manifest.txt?t=" + DateTime.UtcNow.Ticks).GetResponse())
            using (Stream st = w.GetResponseStream()) data = ReadAll(st, 4 * 1024 * 1024);
        }
        catch (WebException we)
        {
            HttpWebResponse rsp = we.Response as HttpWebResponse;
            if (rsp != null && rsp.StatusCode == HttpStatusCode.NotFound) return info;
            err = "Could not reach the update server (" + we.Message + ")";
            return null;
        }
        catch (Exception ex) { err = "Could not read the update list: " + ex.Message; return null; }

        string text = Encoding.UTF8.GetString(data);
        int sigPos = text.LastIndexOf("\nsig|", StringComparison.Ordinal);
        if (sigPos < 0) { err = "The update list is not signed. Ignored."; return null; }
        // For text ending "...\nsig|ABC", signed keeps everything through that newline and sig is
        // "ABC"; 5 is the length of "\nsig|".
        string signed = text.Substring(0, sigPos + 1);
        string sig = text.Substring(sigPos + 5).Trim();
        // The key line must sit between two newlines inside the signed part, so it cannot be the
        // first line and is covered by the signature.
        Match km = Regex.Match(signed, @"\nkey\|([A-Za-z0-9+/=]+)\n");
        if (!km.Success) { err = "The update list has no key. Ignored."; return null; }
        string keyB64 = km.Groups[1].Value;
        try
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                // The key is Base64 of an RSA key in XML form; the signature is checked over the
                // exact UTF-8 bytes of the signed part.
                rsa.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(keyB64)));
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed), "SHA256", Convert.FromBase64String(sig)))
                { err = "The update list has a wrong signature. Ignored."; return null; }
            }
        }
        catch (Exception ex) { err = "The update list could not be verified: " + ex.Message; return null; }

        string pinned = (GetCfg("patchkey") ?? "").Trim();
        // On the first successful check the key is stored; every later list must carry the same
        // key string.
        if (pinned.Length == 0) SetCfg("patchkey", keyB64);
        else if (pinned != keyB64)
        { err = "The update key changed, so updates are blocked for safety. If the server owner really made a new key, delete the line patchkey= in CC_launcher.txt."; return null; }

        List<PatchEntry> files = new List<PatchEntry>();
        List<string> removes = new List<string>();
        foreach (string line in signed.Split('\n'))
        {
            string ln = line.TrimEnd('\r');
            if (ln.Length == 0) continue;
            // The limit of 5 keeps any '|' inside the notes of a patch line as part of f[4].
            string[] f = ln.Split(new char[] { '|' }, 5);
            if (f[0] == "patch" && f.Length >= 5)
            {
                int.TryParse(f[1], out info.Version);
                info.Required = f[2] == "1";
                info.Date = f[3];
                info.Notes = Unesc(f[4]);
            }
            else if (f[0] == "file" && f.Length >= 4)
            {
                long size;
                // A single bad file line rejects the whole list rather than skipping that entry.
                if (!long.TryParse(f[3], out size) || size < 0 || !IsSha(f[2]) || SafeFull(f[1]) == null)
                { err = "The update list contains an unsafe entry (" + f[1] + "). Ignored."; return null; }
                files.Add(new PatchEntry { Rel = f[1], Sha = f[2], Size = size });
            }
            else if (f[0] == "remove" && f.Length >= 2)
            {
                if (SafeFull(f[1]) == null) { err = "The update list contains an unsafe entry (" + f[1] + "). Ignored."; return null; }
                removes.Add(f[1]);
            }
            else if (f[0] == "launcher" && f.Length >= 4)
            {
                long sz;
                if (!long.TryParse(f[3], out sz) || !IsSha(f[2])) { err = "The update list has a bad launcher entry. Ignored."; return null; }
                // The launcher version is not parsed here; a version that fails to parse later
                // simply leaves LauncherNew false.
                info.LauncherVersion = f[1]; info.LauncherSha = f[2]; info.LauncherSize = sz;
            }
        }

        LoadCache();
        foreach (PatchEntry pe in files)
        {
            string full = SafeFull(pe.Rel);
            bool ok = false;
            try
            {
                // Comparing the length first avoids hashing files that cannot match; a missing
                // file or any read error leaves ok false, so the file is fetched.
                if (File.Exists(full) && new FileInfo(full).Length == pe.Size)
                    ok = (ShaOfFile(full) == pe.Sha);
            }
            catch { }
            if (!ok) { info.Todo.Add(pe); info.DownloadBytes += pe.Size; }
        }
        foreach (string rel in removes)
        {
            // Only files that still exist go into RemoveTodo, so an already removed file does not
            // keep Pending true.
            try { if (File.Exists(SafeFull(rel))) info.RemoveTodo.Add(rel); } catch { }
        }
        if (info.LauncherSha.Length > 0)
        {
            try
            {
                Version lv = new Version(info.LauncherVersion);
                // Only a strictly newer launcher counts, compared with the running assembly
                // version.
                if (lv > CurrentVersion) { info.LauncherNew = true; info.DownloadBytes += info.LauncherSize; }
            }
            catch { }
        }
        // Saves hashes computed during this check for the next run.
        SaveCache();
        return info;
    }

    // Download one file by its content address, checking length (never more
    // bytes than the signed list said) and checksum. Writes a temp file only.
    private bool Download(string sha, long size, string dest, long[] done, long total, Action<double> progress, out string err)
    {
        err = null;
        try
        {
            // Files are fetched by their hash, so the same content is one URL whatever path it
            // installs to.
            using (WebResponse w = Req(SiteUrl + "patches/files/" + sha + ".bin").GetResponse())
            using (Stream st = w.GetResponseStream())
            using (SHA256 h = SHA256.Create())
            using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] b = new byte[64 * 1024]; int r;
                long got = 0;
                while ((r = st.Read(b, 0, b.Length)) > 0)
                {
                    got += r;
                    // Aborts on the first byte past the announced size; the partial temp file is
                    // left for the caller to delete.
                    if (got > size) { err = "A download is bigger than announced."; return false; }
                    h.TransformBlock(b, 0, r, null, 0);
                    fs.Write(b, 0, r);
                    // done is a shared one-element array so the running byte count carries across
                    // calls and progress spans all files.
                    done[0] += r;
                    if (progress != null && total > 0) progress((double)done[0] / total);
                }
                h.TransformFinalBlock(b, 0, 0);
                // got != size catches a body that ended early; the hash check catches changed
                // content.
                if (got != size || Hex(h.Hash) != sha)
                { err = "A downloaded file is damaged (checksum does not match). Nothing was installed."; return false; }
            }
            return true;
        }
        catch (Exception ex) { err = "Download failed: " + ex.Message; return false; }
    }

    // Install: download everything first, then swap files, keeping a backup so
    // a failure part way through puts the old files back.
    public bool Apply(PatchInfo info, Action<string> status, Action<double> progress, out string err, out bool needAdmin)
    {
        err = null;
        needAdmin = false;
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(GameRoot));
            DriveInfo di = new DriveInfo(root);
            // Asks for twice the download plus 64 MB; 100 MB to fetch needs 264 MB free.
            long need = info.DownloadBytes * 2 + 64L * 1024 * 1024;
            long freeB = di.AvailableFreeSpace;
            if (freeB < need) { err = "Not enough free disk space on " + root + ": about " + (need / 1048576) + " MB are needed, " + (freeB / 1048576) + " MB are free."; return false; }
        }
        catch { }

        string tmp = Path.Combine(GameRoot, "CC_patch_tmp");
        string undo = Path.Combine(GameRoot, "CC_patch_undo");
        List<string[]> undoLog = new List<string[]>(); // {destination, backup or null}
        try
        {
            // Starts from an empty temp folder so no earlier partial download is reused.
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            long[] done = new long[] { 0 };
            long total = info.DownloadBytes;
            Dictionary<string, string> got = new Dictionary<string, string>();
            int n = 0;
            foreach (PatchEntry pe in info.Todo)
            {
                n++;
                if (status != null) status("Downloading " + n + " of " + info.Todo.Count + ": " + Path.GetFileName(pe.Rel));
                // Entries sharing a hash are downloaded once; the status line still counts every
                // entry.
                if (got.ContainsKey(pe.Sha)) continue;
                string part = Path.Combine(tmp, pe.Sha + ".part");
                if (!Download(pe.Sha, pe.Size, part, done, total, progress, out err)) return false;
                got[pe.Sha] = part;
            }
            string newLauncher = null;
            if (info.LauncherNew)
            {
                if (status != null) status("Downloading the new launcher");
                newLauncher = Path.Combine(BaseDir, "CC_Launcher.new.exe");
                if (!Download(info.LauncherSha, info.LauncherSize, newLauncher, done, total, progress, out err))
                { try { File.Delete(newLauncher); } catch { } return false; }
            }

            if (status != null) status("Installing");
            // The undo folder from the previous install is only cleared now, once every download
            // has succeeded.
            try { if (Directory.Exists(undo)) Directory.Delete(undo, true); } catch { }
            try
            {
                foreach (PatchEntry pe in info.Todo)
                {
                    string dest = SafeFull(pe.Rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    string bak = null;
                    if (File.Exists(dest))
                    {
                        // Backups mirror the relative path under the undo folder so two files with
                        // the same name do not collide.
                        bak = Path.Combine(undo, pe.Rel.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(bak));
                        File.Copy(dest, bak, true);
                    }
                    // A null backup marks a newly created file, which rollback deletes instead of
                    // restoring.
                    undoLog.Add(new string[] { dest, bak });
                    // Copying rather than moving lets one downloaded file serve several entries
                    // with the same hash.
                    File.Copy(got[pe.Sha], dest, true);
                    RememberSha(dest, pe.Sha);
                }
                foreach (string rel in info.RemoveTodo)
                {
                    string dest = SafeFull(rel);
                    if (!File.Exists(dest)) continue;
                    string bak = Path.Combine(undo, rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(bak));
                    File.Copy(dest, bak, true);
                    undoLog.Add(new string[] { dest, bak });
                    File.Delete(dest);
                }
            }
            catch
            {
                // Undone in reverse order so the last change is reverted first; each step is
                // attempted even if an earlier one fails.
                for (int i = undoLog.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        if (undoLog[i][1] != null) File.Copy(undoLog[i][1], undoLog[i][0], true);
                        else File.Delete(undoLog[i][0]);
                    }
                    catch { }
                }
                if (newLauncher != null) { try { File.Delete(newLauncher); } catch { } }
                // Rethrown so the outer handlers below turn the exception into needAdmin or a
                // message.
                throw;
            }
            // Persists the hashes recorded by RememberSha for the installed files.
            SaveCache();
            return true;
        }
        catch (UnauthorizedAccessException ex) { needAdmin = true; err = "Windows does not allow changes in this folder (" + ex.Message + ")."; return false; }
        catch (IOException ex) { err = "A file could not be replaced. Close the game and try again. (" + ex.Message + ")"; return false; }
        catch (Exception ex) { err = ex.Message; return false; }
        finally
        {
            // Runs on success and failure alike, removing the downloaded .part files.
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
        }
    }

    // Swap the running launcher for the new one. The current exe moves to
    // .old (Windows allows renaming a running exe, not deleting it).
    public static bool SwapLauncher(string selfExe, string newExe, out string err)
    {
        err = null;
        // For "CC_Launcher.exe" this gives "CC_Launcher.old.exe".
        string oldExe = Path.ChangeExtension(selfExe, ".old.exe");
        try
        {
            if (File.Exists(oldExe)) File.Delete(oldExe);
            File.Move(selfExe, oldExe);
            try { File.Move(newExe, selfExe); }
            catch (Exception) { File.Move(oldExe, selfExe); throw; }
            return true;
        }
        catch (UnauthorizedAccessException ex) { err = "NEEDADMIN " + ex.Message; return false; }
        catch (Exception ex) { err = ex.Message; return false; }
    }
    // delete old exe leftovers after a successful start (handle released by then)
    public static void CleanupOld(string selfExe)
    {
        string[] paths = new string[] { Path.ChangeExtension(selfExe, ".old.exe"), Path.Combine(Path.GetDirectoryName(selfExe), "CC_Launcher.new.exe") };
        foreach (string p in paths)
        {
            // Tries up to 12 times, 500 ms apart, so about 6 seconds per file while the old
            // process releases it.
            for (int i = 0; i < 12; i++)
            {
                try { if (File.Exists(p)) File.Delete(p); break; } catch { Thread.Sleep(500); }
            }
        }
    }

    /// <summary>
    /// Windows device names, checked by SafeFull against the part of each path segment before its
    /// first dot.
    /// </summary>
    private static readonly string[] Reserved = new string[] { "con", "prn", "aux", "nul", "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9", "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9" };
}
