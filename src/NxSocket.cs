using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using SocketClient = System.Net.Sockets.Socket;

using TCP_Client;


namespace GarmeTor
{
	public class NxSocket : IDisposable
	{
		protected SocketClient socket;
		private bool disposed;

		public NxSocket()
		{
		}

		public NxSocket(string ipAddress, int port, int sendTimeoutMS, int recvTimeoutMS)
		{
			this.Connect(ipAddress, port, sendTimeoutMS, recvTimeoutMS);
		}

		~NxSocket()
		{
			Dispose(false);
		}

		public virtual void Dispose()
		{
			if (socket != null && socket.Connected == true)
			{
				socket.Shutdown(SocketShutdown.Both);
				socket.Disconnect(false);
			}

			Dispose(true);
			socket = null;
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing && socket != null) { socket.Dispose(); }
				disposed = true;
			}
		}

		protected virtual void Connect(string ipAddress, int port, int sendTimeout, int recvTimeout)
		{
			var endpoint = new IPEndPoint(System.Net.IPAddress.Parse(ipAddress), port);

			socket = new SocketClient(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			socket.SendTimeout = sendTimeout;
			socket.ReceiveTimeout = recvTimeout;
			socket.NoDelay = true;
			socket.Connect(endpoint);
		}

		public byte[] SendReceive(Object request, NxServerClient.PacketType sendPacketType, NxServerClient.PacketType receivePacketType)
		{
			this.SendRequest(request, null, sendPacketType);
			return this.ReceiveResponse(receivePacketType);
		}

		public T SendReceive<T>(Object request, string appendStringToRequest, NxServerClient.PacketType sendPacketType, NxServerClient.PacketType receivePacketType)
		{
			this.SendRequest(request, appendStringToRequest, sendPacketType);
			return SocketUtils.MarshalFromArray<T>(this.ReceiveResponse(receivePacketType));
		}

		public T SendReceive<T>(Object request, NxServerClient.PacketType sendPacketType, NxServerClient.PacketType receivePacketType)
		{
			return this.SendReceive<T>(request, null as string, sendPacketType, receivePacketType);
		}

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

		public void SendRequest(IntPtr packetPtr, int unmanagedSize, string appendStringToRequest, NxServerClient.PacketType packetType)
		{
			SendRequest(new PointerPacketRequest(packetPtr, unmanagedSize), appendStringToRequest, packetType);
		}

		public void SendRequest(object request, string appendStringToRequest, NxServerClient.PacketType packetType)
		{
			SendRequest(new ObjectPacketRequest(request), appendStringToRequest, packetType);
		}
		
		protected virtual void SendRequest(IPacketRequest request, string appendStringToRequest, NxServerClient.PacketType packetType)
		{
			var packet = new _NxHeader
			{
				dwVer = 0,
				dwKey = 0,
				PacketType = packetType
			};

			packet.wSize =
				(ushort)(Marshal.SizeOf(packet) +
				request.UnmanagedSize +
				(appendStringToRequest != null ? appendStringToRequest.Length + 1 : 0));

			byte[] packetBytes = new byte[packet.wSize];

			// Write the header
			int currentArrayIndex = 0;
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

		protected interface IPacketRequest
		{
			int UnmanagedSize { get; }
			int CopyToArray(byte[] toArray, int startIndex);
			bool IsEmpty { get; }
		}
		#region low level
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

		protected byte[] ReceiveResponse(NxServerClient.PacketType packetType)
		{
			var responsePacket = ReadPacket();
			ValidateResponseOrFail(responsePacket, packetType);
			return responsePacket.Payload;
		}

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

		private void ValidateResponseOrFail(NxPacket packet, NxServerClient.PacketType expectedPacketType)
		{
			if (packet.Header.PacketType != expectedPacketType)
			{
				throw new Exception("Received incorrect response from license server!");
			}
		}
	}
}
