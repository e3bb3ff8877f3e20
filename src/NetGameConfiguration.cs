/*
 * Pairs an IP address with an address family, both set through the constructor and read-only
 * outside the struct.
 */
using System.Net;
using System.Net.Sockets;

public struct NetGameConfiguration
{
    public IPAddress NetIPAddress { get; private set; }
    public AddressFamily NetAddressFamily { get; private set; }

    /// <summary>
    /// Chaining to this() zero-fills the struct so its auto-properties can be assigned here.
    /// </summary>
    public NetGameConfiguration(IPAddress netIPAddress, AddressFamily netAddressFamily)
        : this()
    {
        NetIPAddress = netIPAddress;
        NetAddressFamily = netAddressFamily;
    }
}
