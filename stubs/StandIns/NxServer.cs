// Stand-in for NxServer's table checker (TCP 11983), which cannot be had here. It takes each packet
// NxServerClient sends (it sends no replies), decodes it and prints it.
using System;
using System.IO;
using System.Linq;
using System.Text;
using PacketType = GarmeTor.NxSocket.PacketType;

namespace GarmeTor.StandIns
{
    public class NxServer : TcpStandIn
    {
        public const int Port = 11983;

        public NxServer(int port = Port)
            : base(port)
        {
        }

        protected override void Serve(int port, Stream stream)
        {
            Packet packet;
            while ((packet = Packet.Read(stream)) != null)
                Print(Decode(packet));
        }

        static string Decode(Packet packet)
        {
            byte[] data = packet.Payload;
            switch (packet.Type)
            {
                case PacketType.PACKET_TYPE_DATABASE_NAME:
                    return "database " + Packet.Text(data, 0);

                case PacketType.PACKET_TYPE_REFRESH_TABLE:
                    return string.Format("refresh table={0} id={1} ip={2}{3}",
                        (NxServerClient.RefreshTableType)BitConverter.ToInt32(data, 8), BitConverter.ToInt32(data, 4),
                        Packet.IPv4(BitConverter.ToUInt32(data, 0)), DecodeDetails(data, 12));

                case PacketType.PACKET_TYPE_ALERT:
                {
                    var resources = Enumerable.Range(0, 5).Select(i => BitConverter.ToUInt32(data, 8 + 4 * i));
                    return string.Format("alert type={0} appointment={1} resources={2} cut short={3} ip={4} message='{5}'",
                        BitConverter.ToUInt32(data, 4), BitConverter.ToUInt32(data, 32), string.Join(",", resources),
                        BitConverter.ToUInt32(data, 28) != 0, Packet.IPv4(BitConverter.ToUInt32(data, 0)), Packet.Text(data, 36));
                }

                case PacketType.PACKET_TYPE_HL7_EXPORT_REQUEST:
                    return string.Format("hl7 export request guid='{0}' group={1} message type={2} send table checker={3} location={4} '{5}' user={6} '{7}' login token='{8}' record={9} record2={10} extra code={11} send primary image={12}",
                        Packet.Text(data, 0, 33), BitConverter.ToInt32(data, 33), BitConverter.ToInt32(data, 37), data[41] != 0,
                        BitConverter.ToInt32(data, 42), Packet.Text(data, 46, 256), BitConverter.ToInt32(data, 302), Packet.Text(data, 306, 51),
                        Packet.Text(data, 357, 50), BitConverter.ToInt32(data, 407), BitConverter.ToInt32(data, 411), BitConverter.ToInt32(data, 415), data[419] != 0);

                case PacketType.PACKET_TYPE_CONFIGRT_UPDATE:
                    return "configrt update size=" + data.Length;
            }
            return string.Format("{0} size={1}", packet.Type, data.Length);
        }

        /// <summary>
        /// Walks the detail records after the refresh struct: id(2), size(2), type(2), then size
        /// bytes of value (type 3 Int32, 7 OLE date, 8 NUL-ended UTF-16 text).
        /// </summary>
        static string DecodeDetails(byte[] data, int offset)
        {
            var text = new StringBuilder();
            while (offset < data.Length)
            {
                if (offset + 6 > data.Length)
                    return text + " [detail header runs past the end]";
                int id = BitConverter.ToUInt16(data, offset), size = BitConverter.ToUInt16(data, offset + 2), type = BitConverter.ToUInt16(data, offset + 4);
                offset += 6;
                if (offset + size > data.Length)
                    return text + string.Format(" [detail {0} of size {1} runs past the end]", id, size);
                switch (type)
                {
                    case 3: text.AppendFormat(" {0}:int={1}", id, BitConverter.ToInt32(data, offset)); break;
                    case 7: text.AppendFormat(" {0}:date={1:yyyy-MM-dd HH:mm:ss}", id, DateTime.FromOADate(BitConverter.ToDouble(data, offset))); break;
                    case 8: text.AppendFormat(" {0}:string='{1}'", id, Encoding.Unicode.GetString(data, offset, size).TrimEnd('\0')); break;
                    default: text.AppendFormat(" {0}:type{1}[{2}]", id, type, size); break;
                }
                offset += size;
            }
            return text.ToString();
        }
    }
}
