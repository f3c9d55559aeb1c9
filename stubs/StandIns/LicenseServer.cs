// Stand-in for the product's licence server (TCP 11987) and licence activation server (TCP 11988),
// which cannot be had here. It reads the register packet and each request, prints each one decoded,
// and refuses every request in the form its client reads: it never grants anything. It keeps each
// connection open after answering, so the client's socket pooling can be seen.
using System;
using System.IO;
using System.Linq;
using System.Text;
using PacketType = GarmeTor.NxSocket.PacketType;

namespace GarmeTor.StandIns
{
    public class LicenseServer : TcpStandIn
    {
        public const int LicensePort = 11987;
        public const int ActivationPort = 11988;
        const uint Refusal = (uint)LicenseClient.ELicenseResponse.lrFailureLicenseNotFound;

        public LicenseServer(int licensePort = LicensePort, int activationPort = ActivationPort)
            : base(licensePort, activationPort)
        {
        }

        protected override void Serve(int port, Stream stream)
        {
            Packet packet;
            while ((packet = Packet.Read(stream)) != null)
            {
                byte[] response = Answer(port, packet);
                if (response != null)
                    Packet.Write(stream, packet.Type + 1, response);
            }
        }

        /// <summary>
        /// Prints the request and gives the refusal payload, or null for a packet with no reply.
        /// </summary>
        byte[] Answer(int port, Packet packet)
        {
            byte[] data = packet.Payload;
            switch (packet.Type)
            {
                case PacketType.PACKET_TYPE_LICENSE_REGISTER:
                    Print(string.Format("{0}: register server='{1}' database='{2}'", port, Packet.Text(data, 0, 33), Packet.Text(data, 33, 129)));
                    return null;

                case PacketType.PACKET_TYPE_LICENSE_REQUEST:
                    Print(string.Format("{0}: licence request feature={1} increment={2} extra='{3}' -> licence not found",
                        port, BitConverter.ToUInt32(data, 0), BitConverter.ToUInt32(data, 4) != 0, Packet.Text(data, 8)));
                    return Refuse(36, true);

                case PacketType.PACKET_TYPE_DATABASE_CREDENTIALS_REQUEST:
                {
                    int length = (int)BitConverter.ToUInt32(data, 4);
                    string server = Packet.Text(data, 8, length);
                    Print(string.Format("{0}: database credentials request version={1} sql server='{2}' -> refused", port, BitConverter.ToUInt32(data, 0), server));
                    byte[] error = Encoding.ASCII.GetBytes("The licence server refuses the database credentials for '" + server + "'.");
                    var response = new byte[13 + error.Length];
                    BitConverter.GetBytes(2u).CopyTo(response, 0);
                    BitConverter.GetBytes(error.Length).CopyTo(response, 9);
                    error.CopyTo(response, 13);
                    return response;
                }

                case PacketType.PACKET_TYPE_SECRET_PASSWORD_CHECK:
                {
                    int hashLength = (int)Math.Min(BitConverter.ToUInt32(data, 8), 32u);
                    string hash = string.Concat(data.Skip(12).Take(hashLength).Select(b => b.ToString("x2")));
                    Print(string.Format("{0}: secret password check licence key={1} hash version={2} hash={3} -> false",
                        port, BitConverter.ToUInt32(data, 0), BitConverter.ToUInt32(data, 4), hash));
                    return new byte[4];
                }

                case PacketType.PACKET_TYPE_LICENSE_KEY_REQUEST:
                    return Refused(port, packet, Refuse(12, false));
                case PacketType.PACKET_TYPE_LICENSE_ANCHOR_INFO:
                    return Refused(port, packet, Refuse(60, false));
                case PacketType.PACKET_TYPE_LICENSE_NUANCE_LICENSE_GUID:
                    return Refused(port, packet, Refuse(52, false));
            }

            string name = packet.Type.ToString();
            if (name.EndsWith("_LIST_REQUEST"))
                return Refused(port, packet, Refuse(4, true));
            if (name.StartsWith("PACKET_TYPE_LICENSE_INACTIVATE_"))
            {
                Print(string.Format("{0}: {1} id={2} -> licence not found", port, name, data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0));
                return Refuse(4, false);
            }
            return Refused(port, packet, Refuse(4, false));
        }

        byte[] Refused(int port, Packet packet, byte[] response)
        {
            Print(string.Format("{0}: {1} -> licence not found", port, packet.Type));
            return response;
        }

        /// <summary>
        /// A response struct of the given size holding the refusal code, with an empty extra string
        /// after it where the client reads one.
        /// </summary>
        static byte[] Refuse(int structSize, bool withString)
        {
            var response = new byte[structSize + (withString ? 1 : 0)];
            BitConverter.GetBytes(Refusal).CopyTo(response, 0);
            return response;
        }
    }
}
