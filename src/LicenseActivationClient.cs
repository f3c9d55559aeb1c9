/*
 * Opens a TCP connection to a license activation server in the constructor and sends a
 * password-hash check over it. The server name comes from DockInfo for the given subkey and is
 * resolved through DNS. The first resolved address is used with a fixed port.
 * CheckSupportSecretPassword fills a packed, fixed-size request struct and passes it to
 * SendReceive from the NxSocket base, then returns the success flag of the response.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace GarmeTor
{
    public class LicenseActivationClient : NxSocket
    {
        private const int LicenseActivationServerPort = 11988;
        private readonly string subkey;

        // Secret password hashing algorithm will always be 32 bytes.
        private const byte maxSecretPasswordHashLength = 32;

        public LicenseActivationClient(string subkey)
            : base()
        {
            this.subkey = subkey;
            // Because the constructor connects, construction throws a DNS or socket exception when
            // the server can't be reached; no unconnected instance is returned.
            Connect();
        }

        private void Connect()
        {
            string server                   = DockInfo.GetLicenseActivationServerAddress(subkey);
            IPAddress[] ipAddresses         = Dns.GetHostAddresses(server);

            // Only the first resolved address is tried, and the others are ignored.
            if ((ipAddresses == null) || (ipAddresses.Length == 0))
                throw new Exception("Failed to resolve address: " + server);

            IPEndPoint address              = new IPEndPoint(ipAddresses[0], LicenseActivationServerPort);
            socket                          = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay                  = true;

            // 20 × 1000 = 20000 ms applies to each send and receive; the blocking Connect call is
            // not limited by these values.
            int connectionTimeoutSeconds    = 20;
            socket.SendTimeout = connectionTimeoutSeconds * 1000;
            socket.ReceiveTimeout = connectionTimeoutSeconds * 1000;

            socket.Connect(address);
        }

        public bool CheckSupportSecretPassword(int licenseKey, byte hashVersion, byte[] passwordHash, uint passwordHashLength)
        {
            SecretPasswordCheckRequest req;
            // The signed key is cast to uint, so a negative key wraps around, for example -1
            // becomes 4294967295.
            req.licenseKey = (uint)licenseKey;
            req.hashVersion = hashVersion;
            // The array is marshalled as exactly 32 bytes through SizeConst, and the count of
            // meaningful bytes travels separately in passwordHashLength.
            req.passwordHash = passwordHash;
            req.passwordHashLength = passwordHashLength;

            return SendReceive<SecretPasswordCheckResponse>(req, NxServerClient.PacketType.PACKET_TYPE_SECRET_PASSWORD_CHECK, NxServerClient.PacketType.PACKET_TYPE_SECRET_PASSWORD_CHECK_RESPONSE).success;
        }

        // SECRET_PASSWORD_CHECK client to server request
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 44)]
        private struct SecretPasswordCheckRequest
        {
            /// <summary>
            /// The struct is packed with no padding, so three 4-byte fields plus 32 hash bytes give
            /// the declared 44-byte size.
            /// </summary>
            public uint licenseKey;                          // straight 4 bytes
            public uint hashVersion;                         // straight 4 bytes
            public uint passwordHashLength;                  // straight 4 bytes
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = maxSecretPasswordHashLength)]
            public byte[] passwordHash;                      // 32 bytes
        }

        // SECRET_PASSWORD_CHECK server to client response
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 4)]
        private struct SecretPasswordCheckResponse
        {
            /// <summary>
            /// UnmanagedType.Bool marshals the flag as a 4-byte integer to match Size 4; any
            /// nonzero value reads as true.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool success;
        }
    }
}
