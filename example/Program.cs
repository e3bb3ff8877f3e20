using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lidgren.Network;
using Lidgren.Network.Steam;
using ManagedSteam.SteamTypes;

/// <summary>
/// Sends the text given as arguments between two ConnSockets on 127.0.0.1, first by UDP, then
/// through the Steam relay (the in-process stand-in of stubs/ManagedSteam).
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        byte[] text = Encoding.UTF8.GetBytes(args.Length > 0 ? string.Join(" ", args) : "hello");
        ConnSocket a = new ConnSocket(new NetPeerConfiguration { LocalAddress = IPAddress.Loopback, Port = FreePort() });
        ConnSocket b = new ConnSocket(new NetPeerConfiguration { LocalAddress = IPAddress.Loopback, Port = FreePort() });
        byte[] buffer = new byte[1500];
        ConnEndPoint from = null;

        a.SendTo(text, text.Length, b.LocalEndPoint);
        // The datagram arrives on its own schedule, so b polls for readability before ReceiveFrom.
        b.Poll(1000000, SelectMode.SelectRead);
        int size = b.ReceiveFrom(buffer, ref from);
        Console.WriteLine("UDP: \"" + Encoding.UTF8.GetString(buffer, 0, size) + "\" from " + from);

        SteamID userA = new SteamID(76561190000000001UL);
        SteamID userB = new SteamID(76561190000000002UL);
        // The stub keeps one queue per SteamID, shared by every Steam object. A packet sent as
        // userA therefore waits in userB's queue until a Steam for userB is set.
        ConnSocket.Steam = new ManagedSteam.Steam(userA);
        a.SendTo(text, text.Length, new ConnEndPoint(userB));
        ConnSocket.Steam = new ManagedSteam.Steam(userB);
        // No Poll is needed: the stub's SendP2PPacket has already queued the packet when SendTo
        // returns.
        size = b.ReceiveFrom(buffer, ref from);
        Console.WriteLine("Relay: \"" + Encoding.UTF8.GetString(buffer, 0, size) + "\" from SteamID " + from.SteamID);

        ConnSocket.Steam = null;
        a.Close(0);
        b.Close(0);
    }

    /// <summary>
    /// A UDP port on 127.0.0.1 that is free now.
    /// </summary>
    private static int FreePort()
    {
        // Binding to port 0 lets the system choose a port. Disposing the probe releases the port
        // so a ConnSocket can bind it next.
        using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.LocalEndPoint).Port;
        }
    }
}
