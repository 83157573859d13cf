/*
 * Checks that PLAY starts the game with the right command line. GameFiles builds a folder holding
 * Binaries/CrimeCraft.exe, copied from the test build's game folder, which one test names as game=
 * and the other publishes as a patch. EndGame waits for the launcher's private gameProc and for
 * the game to write its arguments to Log, then kills it and waits for the button to read PLAY
 * again. Both tests share Log, so each resets it first.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class PlayTests {
    /// <summary>
    /// The game writes its arguments to the file named by -ABSLOG=, and the tests expect that to be
    /// this path, so this file is how they see the command line.
    /// </summary>
    static readonly string Log = Path.Combine(Ui.Dir, "CC_friend_client.log");

    // a folder holding the game stand-in as Binaries/CrimeCraft.exe
    static string GameFiles(string name) {
        string d = Directory.CreateDirectory(Path.Combine(Site.Fresh(name), "Binaries")).FullName;
        File.Copy(Path.Combine(Ui.Dir, "game", "CrimeCraft.exe"), Path.Combine(d, "CrimeCraft.exe"));
        // Gives the new folder itself, not Binaries, so callers add Binaries/CrimeCraft.exe or
        // publish the whole folder as the game root.
        return Path.GetDirectoryName(d);
    }

    // waits for the game to start and write its arguments, ends it and waits for PLAY to come back
    static string EndGame(Launcher l) {
        Assert.True(Ui.Pump(delegate { return Ui.Get<Process>(l, "gameProc") != null; }, 15000));
        Process p = Ui.Get<Process>(l, "gameProc");
        try {
            // A non-empty log shows the game has started and parsed its arguments, so killing it
            // now cannot cut that short.
            Assert.True(Ui.Pump(delegate { return File.Exists(Log) && new FileInfo(Log).Length > 0; }, 15000));
            Assert.Equal("RUNNING", Ui.Get<Button>(l, "btnPlay").Text);
            p.Kill();
            Assert.True(Ui.Pump(delegate { return Ui.Get<Button>(l, "btnPlay").Text == "PLAY"; }, 10000));
            return File.ReadAllText(Log);
        } finally {
            // Kills the game if an assert failed first, so its window does not outlive the test.
            if (!p.HasExited) p.Kill();
        }
    }

    [Fact]
    public void PlayOnStartRunsTheGameWithTheHostAndRotatesTheLog() {
        string game = Path.Combine(GameFiles("cc_game"), "Binaries", "CrimeCraft.exe");
        // Old content that the launcher is expected to move to CC_friend_client_previous.log
        // before the game writes a new log.
        File.WriteAllText(Log, "last run");
        // Sets the private static flag by reflection; this test does not reset it.
        typeof(Launcher).GetField("PlayOnStart", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true); // as --play does
        using (Launcher l = Ui.Open("game=" + game + "\r\nsteam=1\r\n")) {
            string args = EndGame(l);
            Assert.Contains("-YAKAADDRESS=127.0.0.1 -YAKAPORT=1111 -OVERRIDEYAKAADDRESS -STEAM", args);
            Assert.Contains("-ABSLOG=" + Log, args);
            Assert.Equal("last run", File.ReadAllText(Path.Combine(Ui.Dir, "CC_friend_client_previous.log")));
        }
    }

    [Fact]
    public void PlayWithoutTheGameDownloadsItThenStartsIt() {
        // Removes any log from an earlier test, so EndGame waits for the one this run writes.
        File.Delete(Log);
        using (Site site = new Site()) {
            EZPatch.Publish(site.Dir, GameFiles("cc_files"), 1, true, "The game", new string[0], null, null, Site.Key);
            try {
                using (Launcher l = Ui.Open("site=" + site.Url + "\r\n")) {
                    string offer = null;
                    // Says Yes to the install offer and keeps its text, read from the dialog's
                    // private msgbox_text field.
                    Ui.Answer(delegate(Form f) { offer = Ui.Get<string>(f, "msgbox_text"); f.DialogResult = DialogResult.Yes; });
                    Assert.True(Ui.Pump(delegate { return Ui.Get<Button>(l, "btnUpdate").Text == "Update now"; }, 10000));
                    Assert.Equal("PLAY", Ui.Get<Button>(l, "btnPlay").Text);
                    Ui.Get<Button>(l, "btnPlay").PerformClick();
                    Assert.Contains("-YAKAADDRESS=127.0.0.1", EndGame(l));
                    Assert.StartsWith("CrimeCraft is not installed in:", offer);
                    Assert.Contains("patch=1", File.ReadAllLines(Ui.Cfg));
                }
            } finally {
                // The game is installed into the test folder, so it is removed here for later
                // tests that expect no game there.
                Directory.Delete(Path.Combine(Ui.Dir, "Binaries"), true);
            }
        }
    }
}
