using System.Net;
using System.Net.NetworkInformation;

namespace Lidgren.Network
{
	/// <summary>
	/// Provides a class to implement platform dependent utility methods
	/// </summary>
	public interface INetUtilityProvider
	{
		/// <summary>
		/// Determine the IPAddress to a broadcast address
		/// </summary>
		IPAddress GetBroadcastAddress();

		/// <summary>
		/// Gets IP address and mask from network interfaces.
		/// </summary>
		IPAddress GetMyAddress(out IPAddress mask);

		/// <summary>
		/// Gets the MAC address equivalent from the network interfaces.
		/// </summary>
		PhysicalAddress GetMacAddress();
	}
}
