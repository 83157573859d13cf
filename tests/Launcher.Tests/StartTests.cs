/*
 * Checks launcher start: CleanupOld removes the .old and .new launcher copies beside the exe, and
 * the window opens showing version 1.0.0 and the host from settings.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class StartTests {
    [Fact]
    public void StartRemovesLeftoversAndOpensTheWindowWithTheSetHost() {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cc_start")).FullName;
        string exe = Path.Combine(dir, "CC_Launcher.exe");
        foreach (string n in new string[] { "CC_Launcher.exe", "CC_Launcher.old.exe", "CC_Launcher.new.exe" }) File.WriteAllText(Path.Combine(dir, n), n);
        // Only the running exe should remain afterwards.
        Updater.CleanupOld(exe);
        Assert.Equal(new string[] { exe }, Directory.GetFiles(dir));

        using (Launcher l = Ui.Open("")) {
            Assert.StartsWith("CrimeCraft GangWars launcher 1.0.0", l.Text);
            Assert.True(l.Visible);
            Assert.Equal("127.0.0.1", Ui.Prop(l, "Host"));
        }
    }
}
