// Stand-in for the CrimeCraft game server (CC_Server.exe), which is not part of this project.
// It answers the launcher's status ping ("CCPING" on UDP 127.0.0.1:1111) with "CCPONG " and
// a status line of its own until it is killed.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

internal class CCServer {
    static void Main() {
        Stopwatch up = Stopwatch.StartNew();
        int pings = 0;
        using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1111))) {
            while (true) {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                if (Encoding.ASCII.GetString(u.Receive(ref from)) != "CCPING") continue;
                pings++;
                byte[] a = Encoding.ASCII.GetBytes("CCPONG Stand-in server, up " + (int)up.Elapsed.TotalSeconds + " s, " + pings + " pings");
                u.Send(a, a.Length, from);
            }
        }
    }
}
