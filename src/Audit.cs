using System.Net;
using System.Net.Sockets;

namespace GarmeTor
{
    /// <summary>
    /// The kinds of audit events and the machine address they are recorded with.
    /// </summary>
    public static class Audit
    {
        public enum EventItems
        {
        }

        public enum EventPriorities
        {
        }

        public enum EventTypes
        {
        }

        public struct NexIPAddress
        {
            public byte Octet1;
            public byte Octet2;
            public byte Octet3;
            public byte Octet4;
        }

        /// <summary>
        /// This machine's first IPv4 address, or 0.0.0.0 when it has none.
        /// </summary>
        public static NexIPAddress GetIPAddress()
        {
            NexIPAddress addr = new NexIPAddress();
            foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    byte[] bytes = address.GetAddressBytes();
                    addr.Octet1 = bytes[0];
                    addr.Octet2 = bytes[1];
                    addr.Octet3 = bytes[2];
                    addr.Octet4 = bytes[3];
                    break;
                }
            }
            return addr;
        }
    }
}
