/*
 * Holds one destination endpoint plus a time value and attempt counter, both starting at zero.
 */
using System.Net;

namespace Lidgren.Network
{
	internal class PunchThrough
	{
		public IPEndPoint m_destination;
		public double m_lastPunch;
		public byte m_punchAttempts;

		public PunchThrough(IPEndPoint endPoint)
		{
			m_destination = endPoint;
			m_lastPunch = 0.0;
			m_punchAttempts = 0;
		}
	}
}
