using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GarmeTor
{
	/// <summary>
	/// Copies marshalled structs and NUL-terminated ASCII strings to and from packet buffers.
	/// </summary>
	public static class SocketUtils
	{
		/// <summary>
		/// Writes the struct's unmanaged bytes into the array at the index and returns how many
		/// bytes were written.
		/// </summary>
		public static int MarshalToArray(object structure, byte[] toArray, int startIndex)
		{
			int size = Marshal.SizeOf(structure);
			IntPtr ptr = Marshal.AllocHGlobal(size);
			try
			{
				// Zeroed first, so bytes the marshaller leaves alone (after a NUL in a char array) go out as zeros.
				Marshal.Copy(new byte[size], 0, ptr, size);
				Marshal.StructureToPtr(structure, ptr, false);
				Marshal.Copy(ptr, toArray, startIndex, size);
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
			return size;
		}

		/// <summary>
		/// Reads a struct from the start of the array. A payload shorter than the struct is read
		/// as if it were padded with zeros.
		/// </summary>
		public static T MarshalFromArray<T>(byte[] fromArray)
		{
			int size = Marshal.SizeOf(typeof(T));
			byte[] buffer = new byte[size];
			Array.Copy(fromArray, buffer, Math.Min(size, fromArray.Length));
			IntPtr ptr = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.Copy(buffer, 0, ptr, size);
				return (T)Marshal.PtrToStructure(ptr, typeof(T));
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
		}

		/// <summary>
		/// Writes the string as ASCII followed by a NUL and returns the count written, Length + 1.
		/// </summary>
		public static int MarshalStringToArray(string value, byte[] toArray, int startIndex)
		{
			Encoding.ASCII.GetBytes(value, 0, value.Length, toArray, startIndex);
			toArray[startIndex + value.Length] = 0;
			return value.Length + 1;
		}

		/// <summary>
		/// Reads the NUL-terminated ASCII string that starts at the index (to the end of the array
		/// when no NUL follows).
		/// </summary>
		public static string MarshalStringFromArray(byte[] fromArray, int startIndex)
		{
			if (startIndex >= fromArray.Length)
				return "";
			int end = Array.IndexOf(fromArray, (byte)0, startIndex);
			if (end < 0)
				end = fromArray.Length;
			return Encoding.ASCII.GetString(fromArray, startIndex, end - startIndex);
		}
	}
}
