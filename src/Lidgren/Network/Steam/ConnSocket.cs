/*
 * Carries Lidgren datagrams over either a non-blocking UDP socket or Steam peer-to-peer
 * networking, and picks the route by the kind of endpoint. ConnSocket checks Steam first when
 * polling, counting and receiving, then falls back to the UDP socket. Sends go to Steam when the
 * endpoint has no IP endpoint, and to UDP otherwise. ConnEndPoint holds an IP endpoint or a
 * SteamID, and its equality and hash follow whichever one is set, so it can key dictionaries.
 * While the static Steam setter has not been given a value, only UDP is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ManagedSteam;
using ManagedSteam.SteamTypes;

namespace Lidgren.Network.Steam
{
    /// <summary>
    /// Takes care of recs/sends for Lidgren network.
    /// Instantiated on server,
    /// and also on client when connecting.
    /// </summary>
    public class ConnSocket
    {
        /// <summary>
        /// Shared by every ConnSocket instance; when it is null, each Steam branch below is
        /// skipped.
        /// </summary>
        private static ManagedSteam.INetworking steamNet;

        internal Socket m_socket;
        /// <summary>
        /// Local endpoint.
        /// </summary>
        private ConnEndPoint m_endPt;

        public static ManagedSteam.Steam Steam
        {
            set
            {
                if (value == null)
                    steamNet = null;
                else
                    steamNet = value.Networking;
            }
        }

        public ConnSocket(NetPeerConfiguration conf)
        {
            // A bind failure closes the socket before rethrowing, so a half-built socket is not
            // left open.
            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_socket.ReceiveBufferSize = conf.ReceiveBufferSize;
            m_socket.SendBufferSize = conf.SendBufferSize;
            m_socket.Blocking = false;

            m_endPt = new ConnEndPoint(conf.LocalAddress, conf.Port);
            try
            {
                m_socket.Bind(m_endPt.IPEndPoint);
            }
            catch
            {
                m_socket.Close();
                throw;
            }

            try
            {
                // try to set connection reset to false
                const int SIO_UDP_CONNRESET = -1744830452; // 0x9800000C
                // Any failure of this control call is swallowed, so construction still succeeds
                // where the call is rejected.
                m_socket.IOControl(SIO_UDP_CONNRESET, new byte[] { Convert.ToByte(false) }, null);
            }
            catch
            {
                // sending can fail because the sent datagram might bounce back as an ICMP error
                // this disables that feature
            }
        }

        /// <summary>
        /// Local end point.
        /// </summary>
        public ConnEndPoint LocalEndPoint
        {
            get { return m_endPt; }
        }

        public int Available
        {
            get
            {
                int bytes = 0;
                if (steamNet != null)
                {
                    uint packetSize = 0;
                    // Only the size reported for the next pending Steam packet on channel 0 is
                    // added, not the total of all queued Steam packets.
                    steamNet.IsP2PPacketAvailable(out packetSize, 0);
                    bytes += (int)packetSize;
                }
                bytes += m_socket.Available;
                return bytes;
            }
        }

        public void Close(int timeout)
        {
            m_socket.Close(timeout);
        }

        public void Shutdown(SocketShutdown how)
        {
            m_socket.Shutdown(how);
        }

        public bool Poll(int microSeconds, SelectMode mode)
        {
            if (steamNet != null)
            {
                // A pending Steam packet returns true at once, whatever the mode; only without one
                // can the UDP poll wait up to microSeconds.
                if (steamNet.IsP2PPacketAvailable(out _, 0))
                    return true;
            }

            return m_socket.Poll(microSeconds, mode);
        }

        public int ReceiveFrom(byte[] buffer, ref ConnEndPoint remoteEP)
        {
            // A fresh Any:0 endpoint gives the UDP receive a field to write the sender into by
            // ref; a Steam read replaces it with the SteamID instead.
            remoteEP = new ConnEndPoint(IPAddress.Any, 0);

            uint size;
            SteamID steamIDRemote;
            // Steam is read before UDP, so queued Steam packets are handled ahead of waiting UDP
            // datagrams.
            if (steamNet != null && steamNet.ReadP2PPacket(buffer, out size, out steamIDRemote, 0))
            {
                remoteEP.Set(steamIDRemote);
                return (int)size;
            }

            return m_socket.ReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remoteEP.m_ipEndPt);
        }

        public unsafe int SendTo(byte[] buffer, int size, ConnEndPoint remoteEP, bool noFragment = false)
        {
            // An endpoint built from a SteamID has a null IP endpoint, which selects the Steam
            // path.
            if (remoteEP.IPEndPoint == null)
            {
                if (steamNet != null)
                {
                    // Sizes of 1200 bytes or more throw; for example, 1199 is sent and 1200 is
                    // rejected.
                    if (size >= 1200)
                        throw new ArgumentException("Too big send!");

                    // Pinning keeps the buffer address fixed during the native call. The send is
                    // unreliable on channel 0, its result is not checked, and size is reported as
                    // sent.
                    fixed (byte* pBuffer = buffer)
                    {
                        steamNet.SendP2PPacket(remoteEP.SteamID, new IntPtr(pBuffer), (uint)size, P2PSend.Unreliable, 0);
                    }
                    return size;
                }
            }
            else
            {
                // Broadcast and don't-fragment are switched on only for this call and reset in
                // finally, so they do not carry over to later sends, even when SendTo throws.
                if (remoteEP.IsBroadcast)
                    m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);

                if (noFragment)
                    m_socket.DontFragment = true;

                try
                {
                    return m_socket.SendTo(buffer, 0, size, SocketFlags.None, remoteEP.IPEndPoint);
                }
                finally
                {
                    if (remoteEP.IsBroadcast)
                        m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, false);

                    if (noFragment)
                        m_socket.DontFragment = false;
                }
            }
            // Reached only for a Steam endpoint while no Steam interface is set; it reports zero
            // bytes sent.
            return 0;
        }
    }

    public class ConnEndPoint : EndPoint
    {
        internal EndPoint m_ipEndPt;
        private SteamID? m_steamId;

        /// <summary>
        /// Copies the references to the other endpoint's IP endpoint and SteamID, so the new
        /// instance shares the IP endpoint object with the source.
        /// </summary>
        public ConnEndPoint(ConnEndPoint endPoint)
        {
            m_ipEndPt = endPoint.m_ipEndPt;
            m_steamId = endPoint.m_steamId;
        }

        public ConnEndPoint(string host, int port)
            : this(new IPEndPoint(NetUtility.Resolve(host), port))
        {
        }

        public ConnEndPoint(IPEndPoint ip)
        {
            this.Set(ip);
        }

        public ConnEndPoint(IPAddress ip, int port)
            : this(new IPEndPoint(ip, port))
        {
        }

        public ConnEndPoint(SteamID steamID)
        {
            this.Set(steamID);
        }

        /// <summary>
        /// Each Set clears the other field, so an endpoint made through Set holds either an IP
        /// endpoint or a SteamID, not both.
        /// </summary>
        public void Set(IPEndPoint newEP)
        {
            m_ipEndPt = newEP;
            m_steamId = null;
        }

        public void Set(SteamID steamID)
        {
            m_steamId = steamID;
            m_ipEndPt = null;
        }

        /// <summary>
        /// Compares the SteamID, or else only the IP address, with the port ignored; Equals instead
        /// compares the full IP endpoint, port included.
        /// </summary>
        public bool IsSameConnection(ConnEndPoint other)
        {
            if (m_steamId.HasValue)
                return other.m_steamId.HasValue && m_steamId.Value == other.m_steamId.Value;
            else
                return !other.m_steamId.HasValue && other.IPEndPoint.Address.Equals(this.IPEndPoint.Address);
        }

        public bool IsBroadcast
        {
            // A Steam endpoint is never broadcast; an IP endpoint is broadcast when its address is
            // 255.255.255.255.
            get { return !m_steamId.HasValue && IPEndPoint.Address.Equals(IPAddress.Broadcast); }
        }

        public IPEndPoint IPEndPoint
        {
            get { return (IPEndPoint)m_ipEndPt; }
        }

        public SteamID SteamID
        {
            // Reading this on an IP endpoint throws, because the nullable SteamID has no value.
            get { return m_steamId.Value; }
        }

        public override string ToString()
        {
            if (m_steamId.HasValue)
                return m_steamId.Value.ToString();
            else
                return m_ipEndPt.ToString();
        }

        // the following two functions are required or Dictionary/List behaviour will be get/modify the wrong value
        public override bool Equals(object obj)
        {
            // Endpoints of different kinds never compare equal, because the value on this side is
            // compared with the other side's null field.
            if (obj == null || (obj as ConnEndPoint) == null)
                return false;

            if (m_steamId.HasValue)
                return m_steamId.Equals(((ConnEndPoint)obj).m_steamId);
            else
                return m_ipEndPt.Equals(((ConnEndPoint)obj).m_ipEndPt);
        }
        public override int GetHashCode()
        {
            if (m_steamId.HasValue)
                return m_steamId.GetHashCode();
            else
                return m_ipEndPt.GetHashCode();
        }

        public override AddressFamily AddressFamily
        {
            // Reports IPv4 even for Steam endpoints.
            get { return AddressFamily.InterNetwork; }
        }

        public override EndPoint Create(SocketAddress socketAddress)
        {
            return new ConnEndPoint((IPEndPoint)IPEndPoint.Create(socketAddress));
        }

        public override SocketAddress Serialize()
        {
            // A Steam endpoint has no socket address, so null is returned.
            if (m_steamId.HasValue)
                return null;
            else
                return m_ipEndPt.Serialize();
        }
    }
}
