// Stand-in for the CrimeCraft game client (Binaries\CrimeCraft.exe), which is not part of this project.
// It writes the arguments it got to the file named by -ABSLOG= and stays open in a small window until closed.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal class CrimeCraft {
    [STAThread]
    static void Main(string[] args) {
        string all = String.Join(" ", args);
        foreach (string a in args)
            if (a.StartsWith("-ABSLOG=", StringComparison.OrdinalIgnoreCase)) File.WriteAllText(a.Substring(8).Trim('"'), all + "\r\n");
        Form f = new Form();
        f.Text = "CrimeCraft (stand-in)";
        f.ClientSize = new Size(420, 120);
        Label l = new Label();
        l.Dock = DockStyle.Fill;
        l.Text = "The game stand-in is running. Close this window to end it.\r\n\r\n" + all;
        f.Controls.Add(l);
        Application.Run(f);
    }
}
