/*
 * Tests the patch system from publish to install. EZPatch.Publish writes a signed manifest and
 * file blobs into the Site folder, which is served over HTTP. Tests then go through the launcher
 * window or call Updater directly through site.Updater, which keeps settings in site.Cfg. Check
 * may overwrite the manifest with a tampered copy first and returns the error text of a fresh
 * check.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class UpdateTests {
    static readonly string[] None = new string[0];

    static Launcher OpenWithGame(Site site, string root) {
        return Ui.Open("site=" + site.Url + "\r\ngame=" + Path.Combine(root, "Binaries", "CrimeCraft.exe") + "\r\n");
    }

    /// <summary>
    /// A null manifest checks the list as published; otherwise the given text replaces it, for
    /// tampering tests.
    /// </summary>
    static string Check(Site site, string root, string manifest) {
        if (manifest != null) File.WriteAllText(Path.Combine(site.Dir, "patches", "manifest.txt"), manifest);
        string err;
        site.Updater(root).Check(out err);
        return err;
    }

    [Fact]
    public void CheckAtStartShowsARequiredPatchAndPinsTheKey() {
        using (Site site = new Site()) {
            string root = Site.Game("cc_game", "Binaries/CrimeCraft.exe=old");
            EZPatch.Publish(site.Dir, Site.Game("cc_files", "Binaries/CrimeCraft.exe=new game", "Data/map.dat=docks"), 2, true, "Docks map\nFixes", None, null, null, Site.Key);
            string key = File.ReadAllLines(Path.Combine(site.Dir, "patches", "manifest.txt"))[1].Substring(4);
            using (Launcher l = OpenWithGame(site, root)) {
                Label upd = Ui.Get<Label>(l, "lblUpdate");
                Assert.True(Ui.Pump(delegate { return upd.Text.Length > 0; }, 10000));
                Assert.Contains("patchkey=" + key, File.ReadAllLines(Ui.Cfg));
                // Both files differ from the installed game: 8 bytes of "new game" plus 5 of
                // "docks" make 13, expected to show as 1 KB, and only the first line of the notes
                // is shown.
                Assert.Equal("Update available: patch 2 (1 KB) - required\nDocks map", upd.Text);
                Assert.Equal("Update now", Ui.Get<Button>(l, "btnUpdate").Text);
                // A required patch blocks PLAY until it is installed.
                Assert.Equal("UPDATE FIRST", Ui.Get<Button>(l, "btnPlay").Text);
                Assert.False(Ui.Get<Button>(l, "btnPlay").Enabled);
            }
        }
    }

    [Fact]
    public void UpdateNowInstallsThePatchAndStoresItsNumber() {
        using (Site site = new Site()) {
            string root = Site.Game("cc_game", "Binaries/CrimeCraft.exe=old", "Old/gone.txt=x");
            // Patch 3 is optional, replaces one file, adds one and removes Old/gone.txt.
            EZPatch.Publish(site.Dir, Site.Game("cc_files", "Binaries/CrimeCraft.exe=new game", "Data/map.dat=docks"), 3, false, "", new string[] { "Old/gone.txt" }, null, null, Site.Key);
            using (Launcher l = OpenWithGame(site, root)) {
                Button update = Ui.Get<Button>(l, "btnUpdate");
                Assert.True(Ui.Pump(delegate { return update.Text == "Update now"; }, 10000));
                update.PerformClick();
                Label upd = Ui.Get<Label>(l, "lblUpdate");
                Assert.True(Ui.Pump(delegate { return upd.Text == "Patch 3 installed."; }, 10000), upd.Text);
                Assert.Equal("new game", File.ReadAllText(Path.Combine(root, "Binaries", "CrimeCraft.exe")));
                Assert.Equal("docks", File.ReadAllText(Path.Combine(root, "Data", "map.dat")));
                Assert.False(File.Exists(Path.Combine(root, "Old", "gone.txt")));
                Assert.Contains("patch=3", File.ReadAllLines(Ui.Cfg));
                Assert.Equal("PLAY", Ui.Get<Button>(l, "btnPlay").Text);
            }
        }
    }

    [Fact]
    public void ANewerLauncherIsDownloadedAndSwappedIn() {
        using (Site site = new Site()) {
            // The file here takes the place of the running launcher that will be swapped out.
            string dir = Site.Game("cc_base", "CC_Launcher.exe=running launcher");
            string newer = Path.Combine(Site.Game("cc_new", "CC_Launcher.exe=newer launcher"), "CC_Launcher.exe");
            string self = Path.Combine(dir, "CC_Launcher.exe"), err;
            bool admin;
            // 1.0.0 is the launcher's own version (see StartTests), so it is not offered as newer;
            // 1.0.1 below is.
            EZPatch.Publish(site.Dir, Site.Fresh("cc_files"), 4, false, "", None, newer, "1.0.0", Site.Key);
            Assert.False(site.Updater(dir).Check(out err).LauncherNew);
            EZPatch.Publish(site.Dir, Site.Fresh("cc_files"), 4, false, "", None, newer, "1.0.1", Site.Key);
            Updater u = site.Updater(dir);
            PatchInfo info = u.Check(out err);
            Assert.True(info.LauncherNew);
            // Apply is expected to download the new launcher as CC_Launcher.new.exe beside it, the
            // file SwapLauncher takes below.
            Assert.True(u.Apply(info, null, null, out err, out admin), err);
            Assert.True(Updater.SwapLauncher(self, Path.Combine(dir, "CC_Launcher.new.exe"), out err), err);
            Assert.Equal("newer launcher", File.ReadAllText(self));
            // SwapLauncher keeps the replaced launcher as CC_Launcher.old.exe, and CleanupOld
            // removes it later.
            Assert.Equal("running launcher", File.ReadAllText(Path.Combine(dir, "CC_Launcher.old.exe")));
            Updater.CleanupOld(self);
            Assert.False(File.Exists(Path.Combine(dir, "CC_Launcher.old.exe")));
        }
    }

    [Fact]
    public void OnlyAListSignedWithThePinnedKeyIsTakenAndNoListMeansNoPatch() {
        using (Site site = new Site()) {
            string root = Site.Fresh("cc_game"), err;
            // The site has no manifest yet, so its request gives 404; that is expected to mean no
            // patch and no error.
            PatchInfo none = site.Updater(root).Check(out err);
            Assert.Null(err);
            Assert.False(none.Pending);
            EZPatch.Publish(site.Dir, Site.Game("cc_files", "a.txt=1"), 5, false, "", None, null, null, Site.Key);
            string good = File.ReadAllText(Path.Combine(site.Dir, "patches", "manifest.txt"));
            // Cutting everything from "sig|" onward leaves the list unsigned.
            Assert.Equal("The update list is not signed. Ignored.", Check(site, root, good.Substring(0, good.IndexOf("sig|"))));
            // Changing the patch number from 5 to 6 breaks the signature over the signed text.
            Assert.Equal("The update list has a wrong signature. Ignored.", Check(site, root, good.Replace("patch|5|", "patch|6|")));
            // Rejected lists must not pin a key.
            Assert.Empty(site.Cfg);
            Assert.Null(Check(site, root, good));
            Assert.Equal(good.Split('\n')[1].Substring(4), site.Cfg["patchkey"]);
            // other.xml does not exist in the fresh folder, so Publish makes a new key and signs
            // with it.
            EZPatch.Publish(site.Dir, Site.Game("cc_files", "a.txt=1"), 5, false, "", None, null, null, Path.Combine(Site.Fresh("cc_key"), "other.xml"));
            Assert.StartsWith("The update key changed, so updates are blocked for safety.", Check(site, root, null));
        }
    }

    [Fact]
    public void UnsafePathsAreRefused() {
        using (Site site = new Site()) {
            string root = Site.Fresh("cc_game");
            Updater u = site.Updater(root);
            // Refused: parent steps, absolute paths, empty or dot segments, a segment ending in a
            // dot, a leading space, a colon, a device name, the launcher's own settings file and
            // exe, and the cc_patch_undo folder.
            foreach (string bad in new string[] { "../x", "/etc/passwd", "a/../../x", "a//b", "a/./b", "dir./x", "x/ a", "a:b", "con.txt", "CC_launcher.txt", "CC_Launcher.exe", "cc_patch_undo/x" })
                Assert.Null(u.SafeFull(bad));
            // Backslashes are accepted and mapped under the game root.
            Assert.Equal(Path.Combine(root, "Binaries", "CrimeCraft.exe"), u.SafeFull("Binaries\\CrimeCraft.exe"));
            EZPatch.Publish(site.Dir, Site.Fresh("cc_files"), 6, false, "", new string[] { "../evil" }, null, null, Site.Key);
            // One unsafe remove entry makes the whole list be refused.
            Assert.Equal("The update list contains an unsafe entry (../evil). Ignored.", Check(site, root, null));
        }
    }

    [Fact]
    public void ADamagedOrOversizedDownloadInstallsNothing() {
        using (Site site = new Site()) {
            string root = Site.Game("cc_game", "a.txt=old"), err;
            bool admin;
            EZPatch.Publish(site.Dir, Site.Game("cc_files", "a.txt=new", "b.txt=bee"), 7, false, "", None, null, null, Site.Key);
            Updater u = site.Updater(root);
            PatchInfo info = u.Check(out err);
            // The blob for b.txt is named by its announced SHA, so overwriting it damages the
            // download.
            string bin = Path.Combine(site.Dir, "patches", "files", info.Todo.Find(delegate(PatchEntry e) { return e.Rel == "b.txt"; }).Sha + ".bin");
            // "bex" is the announced 3 bytes but hashes differently; "beee" is 4 bytes, more than
            // announced.
            foreach (string bad in new string[] { "bex", "beee" }) {
                File.WriteAllText(bin, bad);
                Assert.False(u.Apply(info, null, null, out err, out admin));
                Assert.Equal(bad.Length == 3 ? "A downloaded file is damaged (checksum does not match). Nothing was installed." : "A download is bigger than announced.", err);
                // a.txt downloaded correctly but must stay old: nothing is installed unless every
                // download passes.
                Assert.Equal("old", File.ReadAllText(Path.Combine(root, "a.txt")));
                Assert.False(File.Exists(Path.Combine(root, "b.txt")));
            }
        }
    }

    [Fact]
    public void AFailurePartWayThroughPutsTheOldFilesBack() {
        using (Site site = new Site()) {
            // A file named b stands where the patch needs a folder b for b/c.txt, so that entry
            // cannot be written.
            string root = Site.Game("cc_game", "a.txt=old", "b=a file where a folder is needed"), err;
            bool admin;
            EZPatch.Publish(site.Dir, Site.Game("cc_files", "a.txt=new", "n.txt=new file", "b/c.txt=sub"), 8, false, "", None, null, null, Site.Key);
            Updater u = site.Updater(root);
            PatchInfo info = u.Check(out err);
            PatchEntry last = info.Todo.Find(delegate(PatchEntry e) { return e.Rel == "b/c.txt"; });
            info.Todo.Remove(last);
            // Moving b/c.txt to the end makes a.txt and n.txt go in first, so the failure needs a
            // real rollback: a.txt restored and n.txt removed.
            info.Todo.Add(last);
            Assert.False(u.Apply(info, null, null, out err, out admin));
            Assert.StartsWith("A file could not be replaced.", err);
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "a.txt")));
            Assert.False(File.Exists(Path.Combine(root, "n.txt")));
        }
    }
}
