// Stand-in for the S7DOS wrapper: the request and result structures of the S7DOS calls, in the layout the stand-in driver reads and writes.
using System.Runtime.InteropServices;

namespace Siemens.Welrator.Hmi.Utah.S7DosWrapper
{
	public static class S7DosStruct
	{
		/// <summary>Length of a MAC address.</summary>
		internal const int MacLength = 6;

		/// <summary>Room for a station name: a PROFINET name (240) and, on SMART V5 panels, "#" and the DNS server's 4 bytes.</summary>
		internal const int NameLength = 255;

		/// <summary>Room for the type of station.</summary>
		internal const int TypeLength = 64;

		/// <summary>Room for a DHCP option value.</summary>
		internal const int OptionLength = 250;

		/// <summary>Nodes that one identify result holds.</summary>
		internal const int MaxNodes = 2048;

		[StructLayout(LayoutKind.Sequential)]
		public struct TARGET_OBJ
		{
			public int db_obj_typ;
			public IntPtr device_str;
			public IntPtr address_ex_ptr;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct PLC_INFO
		{
			public int legitimation_state;
			public int max_pdu_size;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct DB_INFO_BLK
		{
			public PLC_INFO plc;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct S7IE_REQ_SetNetworkParam
		{
			public byte MaxRepeat;
			public byte Timeout;
			public byte DiscoverTime;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct S7IE_REQ_Identify
		{
			public int LengthOfMACAddress;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MacLength)]
			public byte[] MACAddress;
			public int CountOfFilters;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CD7NODESTRUCT
		{
			public int NodeInfo;
			public uint IPAdress;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MacLength)]
			public byte[] MacAddress;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = TypeLength)]
			public byte[] TypeOfStation;
			public int LengthName;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = NameLength)]
			public byte[] NameOfStation;
		}

		/// <summary>The count (16 bits) and the nodes, packed: the size the caller reserves.</summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct S7IE_RES_Identify
		{
			public ushort CountOfNodes;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxNodes)]
			public CD7NODESTRUCT[] Node;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct S7IE_REQ_GetIeParams
		{
			public byte CD7Protocol;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MacLength)]
			public byte[] MACAddress;
			public int LengthOfMACAddress;
			public int reserved_1;
			public int reserved_2;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct IPSTRUCT
		{
			[MarshalAs(UnmanagedType.Bool)]
			public bool IpActive;
			public uint LocalIpAddress;
			public uint LocalSubnetMask;
			public uint LocalDefaultRouter;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct DHCPSTRUCT
		{
			[MarshalAs(UnmanagedType.Bool)]
			public bool DhcpActive;
			public uint ServerIpAddress;
			public uint LocalSubnetMask;
			public uint LocalDefaultRouter;
			public uint NextDHCPDatasetID;
			public byte optioncode1;
			public byte optionlength1;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = OptionLength)]
			public byte[] optionvalue1;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct S7IE_RES_GetIeParams
		{
			public ushort LengthOfIpStruct;
			public IPSTRUCT IpStruct;
			public ushort LengthOfDhcpStruct;
			public DHCPSTRUCT DhcpStruct;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct S7IE_REQ_ShowLocation
		{
			public int LengthOfMACAddress;
			public int reserved_1;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MacLength)]
			public byte[] MACAddress;
			public int CD7Protocol;
			public int Modifier;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct S7IE_REQ_SetIeParams
		{
			public int LengthOfMACAddress;
			public int reserved_1;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MacLength)]
			public byte[] MACAddress;
			public int CD7Protocol;
			public int RemanetStorage;
			public ushort LengthOfIpStruct;
			public IPSTRUCT IpStruct;
			public ushort LengthOfDhcpStruct;
			public DHCPSTRUCT DhcpStruct;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct S7IE_REQ_SetNameOfStation
		{
			public int LengthOfMACAddress;
			public int reserved_1;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MacLength)]
			public byte[] MACAddress;
			public int CD7Protocol;
			public int RemanetStorage;
			public int reserved_2;
			public byte LengthOfStationName;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = NameLength)]
			public byte[] StationName;
		}
	}
}
