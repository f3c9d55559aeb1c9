/*
 * Frames and exchanges binary request/response packets over a blocking TCP socket. Each outgoing
 * packet is built as one byte array: a marshalled _NxHeader whose wSize holds the total length,
 * then the request structure or raw unmanaged bytes, then an optional appended string. A response
 * is read header first, then wSize minus the header length, and is rejected unless its packet type
 * is the one the caller expects. The SendReceive overloads pair one send with one receive on the
 * same socket and can marshal the payload into a structure plus a trailing string. Connect must
 * run before any send or receive.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;


namespace GarmeTor
{
	/// <summary>
	/// Owns the socket. Callers must call Dispose to shut the connection down, because the
	/// finalizer only marks the object disposed and never closes the socket.
	/// </summary>
	public class NxSocket : IDisposable
	{
		/// <summary>
		/// Numeric codes carried in the header. Values start at zero and rise by one in declaration
		/// order, so inserting or reordering a member shifts the code of every member after it.
		/// </summary>
		public enum PacketType : int
		{
			PACKET_TYPE_RESERVED = 0,
			PACKET_TYPE_REFRESH_TABLE,
			PACKET_TYPE_IM_MESSAGE,
			PACKET_TYPE_IM_USERLIST,
			PACKET_TYPE_IM_LOGOFF,
			PACKET_TYPE_BACKUP,
			PACKET_TYPE_ECHO,
			PACKET_TYPE_ALERT,
			PACKET_TYPE_SERVER_VERSION,
			PACKET_TYPE_BACKUP_INTERNALLY_NOW,
			PACKET_TYPE_BACKUP_PROGRESS,
			PACKET_TYPE_DB_INFORMATION,
			PACKET_TYPE_RESTORE,
			PACKET_TYPE_RESTORE_PROGRESS,
			PACKET_TYPE_TC_PROCESSED,
			PACKET_TYPE_CHAT_MESSAGE,
			PACKET_TYPE_DATABASE_NAME,
			PACKET_TYPE_HL7_EXPORT,
			PACKET_TYPE_HL7_EXPORT_STATUS,
			PACKET_TYPE_NXSERVER_GEN_CONFIGURATION_REQUEST,
			PACKET_TYPE_NXSERVER_GEN_CONFIGURATION,
			PACKET_TYPE_REFRESH_CACHE,
			PACKET_TYPE_DBLIST_REQUEST,
			PACKET_TYPE_DBLIST,
			PACKET_TYPE_DOCTEMPLATE_CONFIG_REQUEST,
			PACKET_TYPE_DOCTEMPLATE_CONFIG,
			PACKET_TYPE_WSLIST_REQUEST,
			PACKET_TYPE_WSLIST,
			PACKET_TYPE_DATABKP_CONFIG_REQUEST,
			PACKET_TYPE_DATABKP_CONFIG,
			PACKET_TYPE_BKP_STATUS_REQUEST,
			PACKET_TYPE_BKP_STATUS,
			PACKET_TYPE_BKP_ERROR_TEXT,
			PACKET_TYPE_COMPRESSED_LOG,
			PACKET_TYPE_COMPRESSED_LOG_TAIL,
			PACKET_TYPE_TEST_WORKSTATION_PATHS,
			PACKET_TYPE_USER_LOGIN,
			PACKET_TYPE_USER_STATUS,
			PACKET_TYPE_INCIDENT_OPEN,
			PACKET_TYPE_INCIDENT_CLOSE,
			PACKET_TYPE_TOOLTIP_TEXT,
			PACKET_TYPE_SET_PREFERENCES,
			PACKET_TYPE_LICENSE_REGISTER,
			PACKET_TYPE_LICENSE_REQUEST,
			PACKET_TYPE_LICENSE_REQUEST_RESPONSE,
			PACKET_TYPE_LICENSE_UPDATE_CODE,
			PACKET_TYPE_UPDATE_CODE_RESPONSE,
			PACKET_TYPE_LICENSE_KEY_REQUEST,
			PACKET_TYPE_LICENSE_KEY,
			PACKET_TYPE_LICENSE_NAME_REQUEST,
			PACKET_TYPE_LICENSE_NAME,
			PACKET_TYPE_LICENSE_INACTIVE_WS_LIST_REQUEST,
			PACKET_TYPE_LICENSE_INACTIVE_WS_LIST,
			PACKET_TYPE_LICENSE_INACTIVATE_WS,
			PACKET_TYPE_LICENSE_INACTIVATE_WS_RESPONSE,
			PACKET_TYPE_DISCONNECT_DATABASE,
			PACKET_TYPE_LICENSE_ACTIVATION_REQUEST,
			PACKET_TYPE_LICENSE_ACTIVATION_RESPONSE,
			PACKET_TYPE_UPDATE_CODE_REQUEST,
			PACKET_TYPE_UPDATE_CODE_REQUEST_RESPONSE,
			PACKET_TYPE_IS_BACKUP_RUNNING,
			PACKET_TYPE_CONFIGRT_UPDATE,
			PACKET_TYPE_DOWNLOAD_REQUEST,
			PACKET_TYPE_DOWNLOAD_REQUEST_RESPONSE,
			PACKET_TYPE_DOWNLOAD_NOTIFICATION,
			PACKET_TYPE_DB_INTEGRITY_QUERY,
			PACKET_TYPE_DB_INTEGRITY_TOGGLE,
			PACKET_TYPE_BACKUP_USER_CFG_QUERY,
			PACKET_TYPE_BACKUP_USER_CFG,
			PACKET_TYPE_BACKUP_PERCOLATION_CFG_QUERY,
			PACKET_TYPE_BACKUP_PERCOLATION_CFG,
			PACKET_TYPE_REQUIRED_SPACE,
			PACKET_TYPE_FREE_SPACE,
			PACKET_TYPE_LICENSE_UPDATED,
			PACKET_TYPE_UPDATE_CODE_REQUEST_VERSIONED,
			PACKET_TYPE_UPDATE_CODE_REQUEST_RESPONSE_VERSIONED,
			PACKET_TYPE_LICENSE_INACTIVE_EMRPROV_LIST_REQUEST,
			PACKET_TYPE_LICENSE_INACTIVE_EMRPROV_LIST,
			PACKET_TYPE_LICENSE_INACTIVATE_EMRPROV,
			PACKET_TYPE_LICENSE_INACTIVATE_EMRPROV_RESPONSE,
			PACKET_TYPE_BACKUP_TO_MANUAL_LOCATIONS,
			PACKET_TYPE_AMA_VERSION_REQUEST, 
			PACKET_TYPE_AMA_VERSION_REQUEST_RESPONSE,
			PACKET_TYPE_LICENSE_REQUEST_UNLIMITED_MODULES_REQUEST,
			PACKET_TYPE_LICENSE_REQUEST_UNLIMITED_MODULES_RESPONSE,
			PACKET_TYPE_NEXFORMS_VERSION_REQUEST,
			PACKET_TYPE_NEXFORMS_VERSION_REQUEST_RESPONSE,
			PACKET_TYPE_UPDATE_CODE_REQUEST_VERSIONED_DATED,
			PACKET_TYPE_IMUL_PROCESSED,
			PACKET_TYPE_UTC_TIME_REQUEST,
			PACKET_TYPE_UTC_TIME_REQUEST_RESPONSE,
			PACKET_TYPE_SURESCRIPTS_SETTINGS_CHANGED,
			PACKET_TYPE_SURESCRIPTS_MESSAGES_PENDING,
			PACKET_TYPE_TRY_RESTART_NEXSYNC_SERVICE,
			PACKET_TYPE_ENSURE_FIRSTDATABANK,
			PACKET_TYPE_ENSURE_NEWCROP_INSURANCEPLANS,
			PACKET_TYPE_INCIDENT,
			PACKET_TYPE_SUPPORT_REQUEST,
			PACKET_TYPE_CONCURRENT_TS_LIST_REQUEST,
			PACKET_TYPE_CONCURRENT_TS_LIST_RESPONSE,
			PACKET_TYPE_LICENSE_INACTIVATE_IPAD,
			PACKET_TYPE_LICENSE_INACTIVATE_IPAD_RESPONSE,
			PACKET_TYPE_HL7_EXPORT_REQUEST,
			PACKET_TYPE_HL7_SEND_ACKNOWLEDGEMENT_REQUEST,
			PACKET_TYPE_LICENSE_INACTIVE_DRFIRSTPRES_LIST_REQUEST,
			PACKET_TYPE_LICENSE_INACTIVE_DRFIRSTPRES_LIST,
			PACKET_TYPE_LICENSE_INACTIVATE_DRFIRSTPRES,
			PACKET_TYPE_LICENSE_INACTIVATE_DRFIRSTPRES_RESPONSE,
			PACKET_TYPE_LICENSE_INACTIVE_DRFIRSTEPCSPRES_LIST_REQUEST,
			PACKET_TYPE_LICENSE_INACTIVE_DRFIRSTEPCSPRES_LIST,
			PACKET_TYPE_LICENSE_INACTIVATE_DRFIRSTEPCSPRES,
			PACKET_TYPE_LICENSE_INACTIVATE_DRFIRSTEPCSPRES_RESPONSE,
			PACKET_TYPE_LICENSE_INACTIVE_ERXSTAFFPRES_LIST_REQUEST,
			PACKET_TYPE_LICENSE_INACTIVE_ERXSTAFFPRES_LIST,
			PACKET_TYPE_LICENSE_INACTIVATE_ERXSTAFFPRES,
			PACKET_TYPE_LICENSE_INACTIVATE_ERXSTAFFPRES_RESPONSE,
			PACKET_TYPE_LICENSE_INACTIVE_NUANCEUSER_LIST_REQUEST,
			PACKET_TYPE_LICENSE_INACTIVE_NUANCEUSER_LIST,
			PACKET_TYPE_LICENSE_INACTIVATE_NUANCEUSER,
			PACKET_TYPE_LICENSE_INACTIVATE_NUANCEUSER_RESPONSE,
			PACKET_TYPE_LICENSE_ANCHOR_INFO,
			PACKET_TYPE_LICENSE_ANCHOR_INFO_RESPONSE,
			PACKET_TYPE_LICENSE_UPDATE_CODE_VERSIONED,
			PACKET_TYPE_LICENSE_NUANCE_LICENSE_GUID,
			PACKET_TYPE_LICENSE_NUANCE_LICENSE_GUID_RESPONSE,
			PACKET_TYPE_LICENSE_INACTIVE_PORTALPROVIDER_LIST_REQUEST,
			PACKET_TYPE_LICENSE_INACTIVE_PORTALPROVIDER_LIST,
			PACKET_TYPE_LICENSE_INACTIVATE_PORTALPROVIDER,
			PACKET_TYPE_LICENSE_INACTIVATE_PORTALPROVIDER_RESPONSE,
			PACKET_TYPE_HL7_MULTIPLE_EXPORT_REQUEST,
			PACKET_TYPE_HL7_MULTIPLE_EXPORT_RESPONSE,
			PACKET_TYPE_SECRET_PASSWORD_CHECK,
			PACKET_TYPE_SECRET_PASSWORD_CHECK_RESPONSE,
			PACKET_TYPE_LICENSE_UPDATE_LICENSE_CONN_LOCKOUT_DATE,
			PACKET_TYPE_LICENSE_UPDATE_LICENSE_CONN_LOCKOUT_DATE_RESPONSE,
			PACKET_TYPE_LICENSE_INACTIVE_SECEMRPROV_LIST_REQUEST,
			PACKET_TYPE_LICENSE_INACTIVE_SECEMRPROV_LIST,
			PACKET_TYPE_LICENSE_INACTIVATE_SECEMRPROV,
			PACKET_TYPE_LICENSE_INACTIVATE_SECEMRPROV_RESPONSE,
			PACKET_TYPE_DATABASE_CREDENTIALS_REQUEST,
			PACKET_TYPE_DATABASE_CREDENTIALS_RESPONSE,
			PACKET_TYPE_SQL_REQUEST_PASSWORD_CHECK,
			PACKET_TYPE_SQL_REQUEST_PASSWORD_CHECK_RESPONSE,
			PACKET_TYPE_SET_DATABASE_CREDENTIALS,
			PACKET_TYPE_SET_DATABASE_CREDENTIALS_RESPONSE,
			PACKET_TYPE_HL7_CHECK_EXPORT_QUEUE_REQUEST,
			PACKET_TYPE_NO_OP,
			PACKET_TYPE_NO_OP_RESPONSE
		};

		/// <summary>
		/// Null until Connect runs and null again after Dispose; every send and receive uses it
		/// directly.
		/// </summary>
		protected Socket socket;
		/// <summary>
		/// Set by Dispose(bool) so the socket is disposed at most once across Dispose and the
		/// finalizer.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// Leaves the socket null; Connect has to run before any send or receive.
		/// </summary>
		public NxSocket()
		{
		}

		/// <summary>
		/// Connects at once, so a malformed address or an unreachable server surfaces as an
		/// exception from the constructor.
		/// </summary>
		public NxSocket(string ipAddress, int port, int sendTimeoutMS, int recvTimeoutMS)
		{
			this.Connect(ipAddress, port, sendTimeoutMS, recvTimeoutMS);
		}

		/// <summary>
		/// Passes false, so finalization only sets the flag and never touches the socket, which may
		/// already have been finalized itself.
		/// </summary>
		~NxSocket()
		{
			Dispose(false);
		}

		/// <summary>
		/// Shuts down both directions and disconnects only while the socket reports Connected, then
		/// disposes it and clears the field. Suppressing finalization leaves the finalizer nothing
		/// to do.
		/// </summary>
		public virtual void Dispose()
		{
			if (socket != null && socket.Connected == true)
			{
				socket.Shutdown(SocketShutdown.Both);
				// false: the socket is not kept for reuse after disconnecting.
				socket.Disconnect(false);
			}

			Dispose(true);
			socket = null;
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The socket is disposed only on the Dispose() path (disposing true); either path sets the
		/// flag, so a second call does nothing.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing && socket != null) { socket.Dispose(); }
				disposed = true;
			}
		}

		/// <summary>
		/// IPAddress.Parse accepts only a literal IPv4 or IPv6 address, not a host name, and the
		/// endpoint's address family picks the socket family. Timeouts are in milliseconds; 0 means
		/// no timeout.
		/// </summary>
		protected virtual void Connect(string ipAddress, int port, int sendTimeout, int recvTimeout)
		{
			var endpoint = new IPEndPoint(System.Net.IPAddress.Parse(ipAddress), port);

			socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			socket.SendTimeout = sendTimeout;
			socket.ReceiveTimeout = recvTimeout;
			// Disables Nagle's algorithm so each small request packet goes out at once instead of
			// waiting to be coalesced.
			socket.NoDelay = true;
			socket.Connect(endpoint);
		}

		/// <summary>
		/// Returns the raw payload after the response header, with no string appended to the
		/// request.
		/// </summary>
		public byte[] SendReceive(Object request, NxServerClient.PacketType sendPacketType, NxServerClient.PacketType receivePacketType)
		{
			this.SendRequest(request, null, sendPacketType);
			return this.ReceiveResponse(receivePacketType);
		}

		/// <summary>
		/// The payload is marshalled into T starting at byte 0, so the response layout must match
		/// T's unmanaged layout.
		/// </summary>
		public T SendReceive<T>(Object request, string appendStringToRequest, NxServerClient.PacketType sendPacketType, NxServerClient.PacketType receivePacketType)
		{
			this.SendRequest(request, appendStringToRequest, sendPacketType);
			return SocketUtils.MarshalFromArray<T>(this.ReceiveResponse(receivePacketType));
		}

		public T SendReceive<T>(Object request, NxServerClient.PacketType sendPacketType, NxServerClient.PacketType receivePacketType)
		{
			return this.SendReceive<T>(request, null as string, sendPacketType, receivePacketType);
		}

		/// <summary>
		/// Decides by the packet type that was sent, not the one received. These two inactivation
		/// requests get an empty string; every other type reads a string after the structure.
		/// </summary>
		private bool ExpectResponseString(NxServerClient.PacketType packetType)
		{
			if (packetType == NxServerClient.PacketType.PACKET_TYPE_LICENSE_INACTIVATE_DRFIRSTPRES ||
				packetType == NxServerClient.PacketType.PACKET_TYPE_LICENSE_INACTIVATE_DRFIRSTEPCSPRES)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// The extra string is read from the payload at offset Marshal.SizeOf of the structure. For
		/// example, with a 12-byte T the string starts at payload byte 12.
		/// </summary>
		public T SendReceive<T>(Object request, string appendStringToRequest, NxServerClient.PacketType sendPacketType, NxServerClient.PacketType receivePacketType, out string strExtraResponseString)
		{
			this.SendRequest(request, appendStringToRequest, sendPacketType);
			var response = this.ReceiveResponse(receivePacketType);
			T ans = SocketUtils.MarshalFromArray<T>(response);

			if (ExpectResponseString(sendPacketType))
			{
				strExtraResponseString = SocketUtils.MarshalStringFromArray(response, Marshal.SizeOf<T>(ans));
			}
			else
			{
				strExtraResponseString = "";
			}

			return ans;
		}

		public T SendReceive<T>(Object request, NxServerClient.PacketType sendPacketType, NxServerClient.PacketType receivePacketType, out string strExtraResponseString)
		{
			return this.SendReceive<T>(request, null, sendPacketType, receivePacketType, out strExtraResponseString);
		}

		/// <summary>
		/// Sends unmanagedSize bytes copied from packetPtr. The caller keeps ownership of that
		/// memory and must keep it valid until this call returns.
		/// </summary>
		public void SendRequest(IntPtr packetPtr, int unmanagedSize, string appendStringToRequest, NxServerClient.PacketType packetType)
		{
			SendRequest(new PointerPacketRequest(packetPtr, unmanagedSize), appendStringToRequest, packetType);
		}

		public void SendRequest(object request, string appendStringToRequest, NxServerClient.PacketType packetType)
		{
			SendRequest(new ObjectPacketRequest(request), appendStringToRequest, packetType);
		}
		
		/// <summary>
		/// Builds the whole packet in one array and sends it with a single Send call. The header's
		/// dwVer and dwKey are always zero here.
		/// </summary>
		protected virtual void SendRequest(IPacketRequest request, string appendStringToRequest, NxServerClient.PacketType packetType)
		{
			var packet = new _NxHeader
			{
				dwVer = 0,
				dwKey = 0,
				PacketType = packetType
			};

			// wSize counts the header, the request and the appended string plus one extra byte. A
			// header of H bytes, a 12-byte request and "abc" give H + 12 + 4. The sum is cast to
			// 16 bits.
			packet.wSize =
				(ushort)(Marshal.SizeOf(packet) +
				request.UnmanagedSize +
				(appendStringToRequest != null ? appendStringToRequest.Length + 1 : 0));

			byte[] packetBytes = new byte[packet.wSize];

			// Write the header
			int currentArrayIndex = 0;
			// Each writer returns the number of bytes it wrote, and currentArrayIndex advances by
			// that count so the next part lands right after it. These counts must match the sizes
			// summed into wSize.
			currentArrayIndex += SocketUtils.MarshalToArray(packet, packetBytes, currentArrayIndex);

			// Write the actual request
			if (!request.IsEmpty)
			{
				currentArrayIndex += request.CopyToArray(packetBytes, currentArrayIndex);
			}

			// Write any trailing data
			if (appendStringToRequest != null)
			{
				currentArrayIndex += SocketUtils.MarshalStringToArray(appendStringToRequest, packetBytes, currentArrayIndex);
			}

			socket.Send(packetBytes);
		}

		protected void SendRequest(object request, NxServerClient.PacketType packetType)
		{
			this.SendRequest(request, null, packetType);
		}
		

		/// <summary>
		/// Wraps a managed object whose layout Marshal can size and copy. A null object counts as
		/// zero bytes and is skipped by SendRequest.
		/// </summary>
		private class ObjectPacketRequest : IPacketRequest
		{
			object request;

			public int UnmanagedSize
			{
				get
				{
					if (request == null) { return 0; }
					return Marshal.SizeOf(request);
				}
			}

			public int CopyToArray(byte[] toArray, int startIndex)
			{
				return SocketUtils.MarshalToArray(request, toArray, startIndex);
			}

			public bool IsEmpty
			{
				get { return request == null; }
			}

			public ObjectPacketRequest(object request)
			{
				this.request = request;
			}
		}

		/// <summary>
		/// Wraps a caller-supplied unmanaged buffer. It never reports empty and always copies
		/// exactly the size given at construction.
		/// </summary>
		private class PointerPacketRequest : IPacketRequest
		{
			System.IntPtr request;

			int _UnmanagedSize;
			public int UnmanagedSize
			{
				get
				{
					return _UnmanagedSize;
				}
			}

			public int CopyToArray(byte[] toArray, int startIndex)
			{
				Marshal.Copy(this.request, toArray, startIndex, this.UnmanagedSize);
				return this.UnmanagedSize;
			}

			public bool IsEmpty
			{
				get { return false; }
			}

			public PointerPacketRequest(System.IntPtr request, int unmanagedSize)
			{
				this.request = request;
				this._UnmanagedSize = unmanagedSize;
			}
		}
		/// <summary>
		/// A packet read from the socket: its header and the payload that follows it
		/// </summary>
		private class NxPacket
		{
			public _NxHeader Header { get; set; }
			public byte[] Payload { get; set; }
		}

		/// <summary>
		/// UnmanagedSize is added into wSize, and CopyToArray must write and return exactly that
		/// many bytes; otherwise the header length and the bytes placed in the packet disagree.
		/// </summary>
		protected interface IPacketRequest
		{
			int UnmanagedSize { get; }
			int CopyToArray(byte[] toArray, int startIndex);
			bool IsEmpty { get; }
		}
		#region low level
		/// <summary>
		/// Loops because Receive may return fewer bytes than asked. A return of 0 means the peer
		/// closed the connection and is raised as an exception; an expired ReceiveTimeout throws
		/// SocketException from Receive. A count of 0 returns an empty array without reading, and a
		/// negative count throws when the array is allocated.
		/// </summary>
		protected virtual byte[] ReceiveBytes(int countBytesToReceive)
		{
			byte[] packetBytes = new byte[countBytesToReceive];

			int countBytesReceived = 0;
			while (countBytesReceived < countBytesToReceive)
			{
				int justReceived = socket.Receive(packetBytes, countBytesReceived, countBytesToReceive - countBytesReceived, SocketFlags.None);
				if (justReceived > 0)
				{
					countBytesReceived += justReceived;
				}
				else
				{
					throw new Exception("Invalid return value from socket.Receive()!");
				}
			}

			return packetBytes;
		}

		/// <summary>
		/// Reads exactly one packet and returns only its payload; the header is checked and then
		/// dropped.
		/// </summary>
		protected byte[] ReceiveResponse(NxServerClient.PacketType packetType)
		{
			var responsePacket = ReadPacket();
			ValidateResponseOrFail(responsePacket, packetType);
			return responsePacket.Payload;
		}

		/// <summary>
		/// wSize is the full packet length including the header, so the payload is wSize minus the
		/// header size. A wSize of 40 with an H-byte header reads 40 - H payload bytes.
		/// </summary>
		private NxPacket ReadPacket()
		{
			var ans = new NxPacket();

			int sizeOfHeader = Marshal.SizeOf(default(_NxHeader));
			byte[] packetBytes = this.ReceiveBytes(sizeOfHeader);

			ans.Header = SocketUtils.MarshalFromArray<_NxHeader>(packetBytes);
			ans.Payload = this.ReceiveBytes(ans.Header.wSize - sizeOfHeader);

			return ans;
		}
		#endregion

		/// <summary>
		/// Compares only the packet type. The packet has already been read in full, so a mismatch
		/// throws without leaving any of its bytes unread on the socket.
		/// </summary>
		private void ValidateResponseOrFail(NxPacket packet, NxServerClient.PacketType expectedPacketType)
		{
			if (packet.Header.PacketType != expectedPacketType)
			{
				throw new Exception("Received incorrect response from license server!");
			}
		}
	}
}
