namespace Lidgren.Network
{
    /// <summary>
    /// IP-protocol used in game
    /// </summary>
    public enum IPProtocol
    {
        /// <summary>
        /// IP version 4
        /// </summary>
        IPv4 = 0,

        /// <summary>
        /// IP version 6
        /// </summary>
        IPv6 = 1
    }
}
