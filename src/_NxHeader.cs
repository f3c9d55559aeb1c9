using System;
using System.Runtime.InteropServices;

namespace GarmeTor
{
	/// <summary>
	/// The header that starts every packet to and from the servers. Its fields are the first
	/// four fields of LicenseClient._LicenseRegister: 4 + 4 + 2 + 4 = 14 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct _NxHeader
	{
		public UInt32 dwVer;
		public UInt32 dwKey;
		public UInt16 wSize;
		[MarshalAs(UnmanagedType.U4)]
		public NxSocket.PacketType PacketType;
	}
}
