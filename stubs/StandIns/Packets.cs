// Reading and writing the product's own packets (a 14-byte header: dwVer, dwKey, wSize, PacketType,
// then the payload) for the licence server and NxServer stand-ins.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GarmeTor.StandIns
{
    public class Packet
    {
        public const int HeaderSize = 14;
        public NxSocket.PacketType Type;
        public byte[] Payload;

        /// <summary>
        /// Reads one packet, or returns null when the peer has closed the connection.
        /// </summary>
        public static Packet Read(Stream stream)
        {
            byte[] header = ReadExactly(stream, HeaderSize);
            if (header == null)
                return null;
            int size = BitConverter.ToUInt16(header, 8);
            if (size < HeaderSize)
                throw new InvalidDataException("Packet size " + size + " is smaller than its header");
            byte[] payload = ReadExactly(stream, size - HeaderSize);
            if (payload == null)
                throw new EndOfStreamException("The connection closed inside a packet");
            return new Packet { Type = (NxSocket.PacketType)BitConverter.ToUInt32(header, 10), Payload = payload };
        }

        public static void Write(Stream stream, NxSocket.PacketType type, byte[] payload)
        {
            var packet = new byte[HeaderSize + payload.Length];
            BitConverter.GetBytes((ushort)packet.Length).CopyTo(packet, 8);
            BitConverter.GetBytes((uint)type).CopyTo(packet, 10);
            payload.CopyTo(packet, HeaderSize);
            stream.Write(packet, 0, packet.Length);
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0 && read == 0)
                    return null;
                if (n <= 0)
                    throw new EndOfStreamException("The connection closed inside a packet");
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// The NUL-ended ASCII text at the offset (to the end when there is no NUL).
        /// </summary>
        public static string Text(byte[] data, int offset, int maxLength = int.MaxValue)
        {
            if (offset >= data.Length)
                return "";
            int end = offset;
            while (end < data.Length && end - offset < maxLength && data[end] != 0)
                end++;
            return Encoding.ASCII.GetString(data, offset, end - offset);
        }

        public static string IPv4(uint address)
        {
            return new IPAddress(address).ToString();
        }
    }
}
