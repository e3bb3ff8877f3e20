using System.Net;

namespace Lidgren.Network
{
	/// <summary>
	/// Settings that a ConnSocket is opened with.
	/// </summary>
	public class NetPeerConfiguration
	{
		/// <summary>
		/// Local address to bind to.
		/// </summary>
		public IPAddress LocalAddress { get; set; } = IPAddress.Any;

		/// <summary>
		/// Local port to bind to; 0 lets the system pick one.
		/// </summary>
		public int Port { get; set; } = 0;

		/// <summary>
		/// Size of the socket's receive buffer in bytes.
		/// </summary>
		public int ReceiveBufferSize { get; set; } = 131071;

		/// <summary>
		/// Size of the socket's send buffer in bytes.
		/// </summary>
		public int SendBufferSize { get; set; } = 131071;
	}
}
