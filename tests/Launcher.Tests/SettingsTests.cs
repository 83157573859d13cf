/*
 * Checks the settings dialog, both on first start and when reopened. Ui.Answer is set up before
 * the dialog opens, and its steps fill in fields and click Save on each modal form as it appears,
 * including the message boxes that refuse a bad address. The first test reads the launcher's state
 * while the dialog is open, so it can show that pinging only starts after setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class SettingsTests {
    [Fact]
    public void FirstStartShowsSetupBeforeAnythingElseAndSavesTheHost() {
        // No settings file makes the launcher run its first-time setup.
        File.Delete(Ui.Cfg);
        string title = null, statusThen = null;
        // Starts true, so the false assert proves the step really saw the timer stopped.
        bool pingingThen = true;
        // Built directly rather than with Ui.Open, which would write a settings file.
        using (Launcher l = new Launcher()) {
            Ui.Answer(delegate(Form f) {
                title = f.Text;
                statusThen = Ui.Get<Label>(l, "lblStatus").Text;
                pingingThen = Ui.Get<System.Windows.Forms.Timer>(l, "pingTimer").Enabled;
                // The first text box is the server address.
                Ui.Find(f, typeof(TextBox))[0].Text = "127.0.0.1";
                Ui.Click(f, "Save");
            });
            l.Show();
            // The ping timer is expected to start only after setup is saved.
            Assert.True(Ui.Pump(delegate { return Ui.Get<System.Windows.Forms.Timer>(l, "pingTimer").Enabled; }, 10000));
            Assert.Equal("CrimeCraft launcher - first start", title);
            Assert.Equal("Server: checking...", statusThen);
            Assert.False(pingingThen);
            string[] saved = File.ReadAllLines(Ui.Cfg);
            Assert.Equal("# CrimeCraft launcher settings. Delete this file to run the first-time setup again.", saved[0]);
            Assert.Contains("host=127.0.0.1", saved);
            Assert.Equal("127.0.0.1", Ui.Prop(l, "Host"));
        }
    }

    /// <summary>
    /// One answer step: types host into the address box and clicks Save.
    /// </summary>
    static Action<Form> Enter(string host) {
        return delegate(Form f) { Ui.Find(f, typeof(TextBox))[0].Text = host; Ui.Click(f, "Save"); };
    }

    [Fact]
    public void SettingsForgetTheKeyRefuseABadAddressAndSaveTheRest() {
        using (Launcher l = Ui.Open("patchkey=OLDKEY\r\n")) {
            string before = null;
            List<string> refusals = new List<string>();
            // Records each refusal message box and closes it with OK, after which the settings
            // dialog is answered again.
            Action<Form> note = delegate(Form f) { refusals.Add(Ui.Get<string>(f, "msgbox_text")); f.DialogResult = DialogResult.OK; };
            // Steps in order: forget the key, confirm with Yes, then try an empty address, one
            // with a space and one with a slash, each refused, then fill everything in.
            Ui.Answer(delegate(Form f) { Ui.Click(f, "Forget update key"); },
                delegate(Form f) { f.DialogResult = DialogResult.Yes; },
                Enter(""), note, Enter("127.0.0.1 x"), note, Enter("127.0.0.1/x"), note,
                delegate(Form f) {
                    // Read while the dialog is still open, so it shows the file was already
                    // rewritten without patchkey once the key was forgotten.
                    before = File.ReadAllText(Ui.Cfg);
                    List<Control> boxes = Ui.Find(f, typeof(TextBox));
                    boxes[0].Text = "127.0.0.1";
                    // Text boxes in order: address, update site, game path; the only check box is
                    // saved as steam=1.
                    boxes[1].Text = "http://127.0.0.1:8123/crimecraft/";
                    boxes[2].Text = "/tmp/cc_game/CrimeCraft.exe";
                    ((CheckBox)Ui.Find(f, typeof(CheckBox))[0]).Checked = true;
                    Ui.Click(f, "Save");
                });
            // ShowSettings(false) is expected to return true when the dialog ends with Save.
            Assert.True((bool)Ui.Call(l, "ShowSettings", false));
            Assert.Equal(3, refusals.Count);
            foreach (string r in refusals) Assert.Equal("Enter the server address as an IP like 10.0.0.100 (no spaces or slashes).", r);
            Assert.DoesNotContain("patchkey", before);
            Assert.Contains("host=127.0.0.1\r\n", before);
            string[] saved = File.ReadAllLines(Ui.Cfg);
            foreach (string line in new string[] { "host=127.0.0.1", "site=http://127.0.0.1:8123/crimecraft/", "steam=1", "game=/tmp/cc_game/CrimeCraft.exe" })
                Assert.Contains(line, saved);
        }
    }
}
