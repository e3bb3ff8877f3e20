// Stand-in for the ManagedSteam wrapper and the Steam client: the peer-to-peer relay is kept
// inside this process, as one packet queue per SteamID shared by every Steam object.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ManagedSteam.SteamTypes;

namespace ManagedSteam
{
    /// <summary>
    /// The Steam client as seen by one signed-in user.
    /// </summary>
    public class Steam
    {
        public Steam(SteamID user)
        {
            Networking = new Networking(user);
        }

        public INetworking Networking { get; }
    }

    /// <summary>
    /// Peer-to-peer packets between Steam users.
    /// </summary>
    public interface INetworking
    {
        bool IsP2PPacketAvailable(out uint packetSize, int channel);
        bool ReadP2PPacket(byte[] buffer, out uint packetSize, out SteamID steamIDRemote, int channel);
        bool SendP2PPacket(SteamID steamIDRemote, IntPtr data, uint dataSize, P2PSend sendType, int channel);
    }

    internal class Networking : INetworking
    {
        private static readonly Dictionary<SteamID, Queue<KeyValuePair<SteamID, byte[]>>> s_queues = new Dictionary<SteamID, Queue<KeyValuePair<SteamID, byte[]>>>();
        private readonly SteamID m_user;

        public Networking(SteamID user)
        {
            m_user = user;
        }

        private static Queue<KeyValuePair<SteamID, byte[]>> QueueOf(SteamID user)
        {
            Queue<KeyValuePair<SteamID, byte[]>> queue;
            if (!s_queues.TryGetValue(user, out queue))
            {
                queue = new Queue<KeyValuePair<SteamID, byte[]>>();
                s_queues[user] = queue;
            }
            return queue;
        }

        /// <summary>
        /// Here the channel argument is ignored and one queue serves every channel; the Steam
        /// client keeps packets for each channel apart.
        /// </summary>
        public bool IsP2PPacketAvailable(out uint packetSize, int channel)
        {
            lock (s_queues)
            {
                Queue<KeyValuePair<SteamID, byte[]>> queue = QueueOf(m_user);
                packetSize = queue.Count > 0 ? (uint)queue.Peek().Value.Length : 0;
                return queue.Count > 0;
            }
        }

        public bool ReadP2PPacket(byte[] buffer, out uint packetSize, out SteamID steamIDRemote, int channel)
        {
            lock (s_queues)
            {
                Queue<KeyValuePair<SteamID, byte[]>> queue = QueueOf(m_user);
                packetSize = 0;
                steamIDRemote = default(SteamID);
                if (queue.Count == 0)
                    return false;

                KeyValuePair<SteamID, byte[]> packet = queue.Dequeue();
                packetSize = (uint)Math.Min(packet.Value.Length, buffer.Length);
                Array.Copy(packet.Value, buffer, (int)packetSize);
                steamIDRemote = packet.Key;
                return true;
            }
        }

        /// <summary>
        /// Here sendType and channel are ignored and any dataSize is queued; the Steam client sends
        /// by the given mode and channel.
        /// </summary>
        public bool SendP2PPacket(SteamID steamIDRemote, IntPtr data, uint dataSize, P2PSend sendType, int channel)
        {
            byte[] packet = new byte[dataSize];
            Marshal.Copy(data, packet, 0, (int)dataSize);
            lock (s_queues)
            {
                QueueOf(steamIDRemote).Enqueue(new KeyValuePair<SteamID, byte[]>(m_user, packet));
            }
            return true;
        }
    }
}
