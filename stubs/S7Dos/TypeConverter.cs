// Stand-in for the S7DOS wrapper: conversions between the service's values and what the S7DOS calls take.
using System.Globalization;
using System.Runtime.InteropServices;

namespace Siemens.Welrator.Hmi.Utah.S7DosWrapper
{
	public static class TypeConverter
	{
		/// <summary>
		/// Copies a structure into a zeroed unmanaged buffer of <paramref name="size"/> bytes; the caller frees it with Marshal.FreeHGlobal.
		/// </summary>
		public static IntPtr StructToIntPtr(object structure, int size)
		{
			if (Marshal.SizeOf(structure) > size)
			{
				throw new ArgumentException($"{structure.GetType().Name} does not fit in {size} bytes", nameof(size));
			}
			IntPtr buffer = Marshal.AllocHGlobal(size);
			Marshal.Copy(new byte[size], 0, buffer, size);
			Marshal.StructureToPtr(structure, buffer, false);
			return buffer;
		}

		/// <summary>"00-1B-1B-12-34-56", "00:1b:1b:12:34:56" or "001B1B123456" -> 6 bytes.</summary>
		public static byte[] MacAddressStrToBytes(string mac)
		{
			string hex = mac.Replace("-", string.Empty).Replace(":", string.Empty);
			if (hex.Length != 2 * S7DosStruct.MacLength)
			{
				throw new FormatException($"'{mac}' is not a MAC address");
			}
			return Enumerable.Range(0, S7DosStruct.MacLength).Select(i => byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber)).ToArray();
		}
	}
}
