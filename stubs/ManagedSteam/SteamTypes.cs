// Stand-in for the ManagedSteam wrapper and the Steam client: the Steam types that ConnSocket uses.
namespace ManagedSteam.SteamTypes
{
    /// <summary>
    /// Identifies one Steam user; equal by value.
    /// </summary>
    public struct SteamID
    {
        private readonly ulong m_id;

        public SteamID(ulong id)
        {
            m_id = id;
        }

        public static bool operator ==(SteamID a, SteamID b)
        {
            return a.m_id == b.m_id;
        }

        public static bool operator !=(SteamID a, SteamID b)
        {
            return a.m_id != b.m_id;
        }

        public override bool Equals(object obj)
        {
            return obj is SteamID && ((SteamID)obj).m_id == m_id;
        }

        public override int GetHashCode()
        {
            return m_id.GetHashCode();
        }

        public override string ToString()
        {
            return m_id.ToString();
        }
    }

    /// <summary>
    /// How a peer-to-peer packet is sent.
    /// </summary>
    public enum P2PSend
    {
        Unreliable = 0
    }
}
