using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class ServerTests {
    // pings until the status line starts with expect, answering each ping with reply when a socket is given
    static string Ping(Launcher l, UdpClient u, string reply, string expect) {
        Label status = Ui.Get<Label>(l, "lblStatus");
        // The result of Pump is ignored, so on timeout the caller's assert reports the status that
        // was actually shown.
        Ui.Pump(delegate {
            Ui.Call(l, "PingNow");
            if (u != null && u.Available > 0) {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("CCPING", Encoding.ASCII.GetString(u.Receive(ref from)));
                byte[] a = Encoding.ASCII.GetBytes(reply);
                u.Send(a, a.Length, from);
            }
            return status.Text.StartsWith(expect);
        }, 10000);
        return status.Text;
    }

    [Fact]
    public void StatusShowsOfflineOnlineOrUnexpected() {
        using (Launcher l = Ui.Open("")) {
            Assert.Equal("Server offline", Ping(l, null, null, "Server offline"));
            using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1111))) {
                // Text after "CCPONG " is expected as a second status line under the round-trip
                // time.
                Assert.Matches(@"^Server online \(\d+ ms\)\r\n3 players, map Docks$", Ping(l, u, "CCPONG 3 players, map Docks", "Server online"));
                Assert.Equal("Server answered, but not as expected", Ping(l, u, "HELLO", "Server answered"));
                // A bare CCPONG still counts as online and leaves an empty second line.
                Assert.Matches(@"^Server online \(\d+ ms\)\r\n$", Ping(l, u, "CCPONG", "Server online"));
            }
        }
    }

    [Fact]
    public void StartServerRunsCCServerAndStopServerEndsIt() {
        using (Launcher l = Ui.Open("")) {
            Button b = Ui.Get<Button>(l, "btnServer");
            Assert.True(b.Visible);
            b.PerformClick();
            Process p = Ui.Get<Process>(l, "serverProc");
            try {
                Assert.Equal("Stop server", b.Text);
                Assert.Contains("Stand-in server", Ping(l, null, null, "Server online"));
                b.PerformClick();
                Assert.True(p.WaitForExit(5000));
                Assert.Equal("Start server", b.Text);
            } finally {
                // Kills the server if an assert failed before Stop server ended it.
                if (!p.HasExited) p.Kill();
            }
        }
    }
}
