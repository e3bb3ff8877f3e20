/*
 * These tests check ConnSocket over UDP and over the in-process relay stub, and check ConnEndPoint
 * equality, hashing and matching. Each socket test opens two sockets through Open on loopback. The
 * relay tests switch the static ConnSocket.Steam between a sending and a receiving user. They
 * reset it to null and close the sockets in finally, so a failed assertion cannot carry a user
 * into the next test.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Lidgren.Network;
using Lidgren.Network.Steam;
using ManagedSteam.SteamTypes;
using Xunit;

// ConnSocket.Steam is static and read by every ConnSocket, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConnSocketTests
{
    /// <summary>
    /// Opens a ConnSocket on 127.0.0.1, on a port that is free now.
    /// </summary>
    private static ConnSocket Open()
    {
        int port;
        using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            port = ((IPEndPoint)probe.LocalEndPoint).Port;
        }
        return new ConnSocket(new NetPeerConfiguration { LocalAddress = IPAddress.Loopback, Port = port });
    }

    [Fact]
    public void UdpDatagramArrivesWholeWithSender()
    {
        ConnSocket a = Open(), b = Open();
        byte[] buffer = new byte[100];
        ConnEndPoint from = null;

        // Only the count of 3 bytes is sent out of the 4-byte array. The fourth byte of the
        // receive buffer stays 0, which shows that byte was never sent.
        Assert.Equal(3, a.SendTo(new byte[] { 1, 2, 3, 4 }, 3, b.LocalEndPoint));
        Assert.True(b.Poll(1000000, SelectMode.SelectRead));
        Assert.Equal(3, b.Available);
        Assert.Equal(3, b.ReceiveFrom(buffer, ref from));
        Assert.Equal(new byte[] { 1, 2, 3, 0 }, buffer[0..4]);
        Assert.Equal(a.LocalEndPoint, from);

        // The only check made on the overload with a fourth argument of true is that the single
        // byte still arrives.
        a.SendTo(new byte[] { 9 }, 1, b.LocalEndPoint, true);
        Assert.True(b.Poll(1000000, SelectMode.SelectRead));
        Assert.Equal(1, b.ReceiveFrom(buffer, ref from));
        Assert.Equal(9, buffer[0]);
        a.Close(0);
        b.Close(0);
    }

    [Fact]
    public void RelayPacketReachesUserBeforeWaitingUdp()
    {
        // Each test uses its own SteamIDs because the stub's queues are static and shared.
        // Leftover packets for one test's users can then never reach another test.
        SteamID userA = new SteamID(11), userB = new SteamID(12);
        ConnSocket a = Open(), b = Open();
        byte[] buffer = new byte[100];
        ConnEndPoint from = null;
        try
        {
            a.SendTo(new byte[] { 7 }, 1, b.LocalEndPoint);
            // After this poll the UDP datagram is waiting before any relay packet exists.
            Assert.True(b.Poll(1000000, SelectMode.SelectRead));

            ConnSocket.Steam = new ManagedSteam.Steam(userA);
            Assert.Equal(2, a.SendTo(new byte[] { 5, 6 }, 2, new ConnEndPoint(userB)));
            ConnSocket.Steam = new ManagedSteam.Steam(userB);
            Assert.True(b.Poll(0, SelectMode.SelectRead));
            // Available is expected to count both the 2-byte relay packet and the 1-byte datagram:
            // 2 + 1 = 3.
            Assert.Equal(3, b.Available);

            // The relay packet is read first even though the datagram arrived earlier. The
            // datagram comes next, with the IP sender in from.
            Assert.Equal(2, b.ReceiveFrom(buffer, ref from));
            Assert.Equal(new byte[] { 5, 6 }, buffer[0..2]);
            Assert.Equal(userA, from.SteamID);

            Assert.Equal(1, b.ReceiveFrom(buffer, ref from));
            Assert.Equal(7, buffer[0]);
            Assert.Equal(a.LocalEndPoint, from);
        }
        finally
        {
            ConnSocket.Steam = null;
            a.Close(0);
            b.Close(0);
        }
    }

    [Fact]
    public void RelaySendLimits()
    {
        SteamID userA = new SteamID(21), userB = new SteamID(22);
        ConnSocket a = Open(), b = Open();
        try
        {
            // With ConnSocket.Steam null, a relay send returns 0 instead of throwing.
            Assert.Equal(0, a.SendTo(new byte[10], 10, new ConnEndPoint(userB)));

            ConnSocket.Steam = new ManagedSteam.Steam(userA);
            // A 1200-byte relay send throws ArgumentException while 1199 bytes are accepted, so
            // 1199 is the largest allowed size.
            Assert.Throws<ArgumentException>(() => a.SendTo(new byte[1200], 1200, new ConnEndPoint(userB)));
            Assert.Equal(1199, a.SendTo(new byte[1200], 1199, new ConnEndPoint(userB)));

            ConnSocket.Steam = new ManagedSteam.Steam(userB);
            Assert.Equal(1199, b.Available);
            ConnEndPoint from = null;
            b.ReceiveFrom(new byte[1500], ref from);
            // Reading the only packet empties userB's queue, so nothing is left to poll.
            Assert.False(b.Poll(0, SelectMode.SelectRead));
        }
        finally
        {
            ConnSocket.Steam = null;
            a.Close(0);
            b.Close(0);
        }
    }

    [Fact]
    public void EndPointsMatchAsKeysAndConnections()
    {
        Dictionary<ConnEndPoint, int> peers = new Dictionary<ConnEndPoint, int>();
        peers[new ConnEndPoint(IPAddress.Loopback, 5000)] = 1;
        peers[new ConnEndPoint(new SteamID(31))] = 2;

        // "localhost" finds the key made from IPAddress.Loopback, so the host is resolved before
        // comparing. Port 5001 misses, so the port is part of equality.
        Assert.Equal(1, peers[new ConnEndPoint("localhost", 5000)]);
        Assert.False(peers.ContainsKey(new ConnEndPoint("127.0.0.1", 5001)));
        Assert.Equal(2, peers[new ConnEndPoint(new SteamID(31))]);
        Assert.False(peers.ContainsKey(new ConnEndPoint(new SteamID(32))));

        // IsSameConnection ignores the port, compares the address, compares SteamIDs by value, and
        // never matches an IP end point with a SteamID end point.
        Assert.True(new ConnEndPoint("127.0.0.1", 5000).IsSameConnection(new ConnEndPoint("127.0.0.1", 5001)));
        Assert.False(new ConnEndPoint("127.0.0.1", 5000).IsSameConnection(new ConnEndPoint("127.0.0.2", 5000)));
        Assert.True(new ConnEndPoint(new SteamID(31)).IsSameConnection(new ConnEndPoint(new SteamID(31))));
        Assert.False(new ConnEndPoint(new SteamID(31)).IsSameConnection(new ConnEndPoint(new SteamID(32))));
        Assert.False(new ConnEndPoint("127.0.0.1", 5000).IsSameConnection(new ConnEndPoint(new SteamID(31))));

        Assert.True(new ConnEndPoint("255.255.255.255", 5000).IsBroadcast);
        Assert.False(new ConnEndPoint("127.0.0.1", 5000).IsBroadcast);

        // Reading SteamID from an IP end point throws instead of returning a default.
        Assert.Throws<InvalidOperationException>(() => new ConnEndPoint("127.0.0.1", 5000).SteamID);
    }
}
