using System;
using System.Net;
using System.Net.Sockets;

namespace Lidgren.Network
{
	/// <summary>
	/// Utility methods for the network layer.
	/// </summary>
	public static class NetUtility
	{
		/// <summary>
		/// Gets the IPv4 address of a dotted address or a host name; a host name is looked up through DNS.
		/// </summary>
		public static IPAddress Resolve(string host)
		{
			IPAddress address;
			if (IPAddress.TryParse(host, out address))
				return address;

			return Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
		}
	}
}
