// Stand-in for the S7DOS driver entry points (managed, no native library): connection, PROFINET identify, IE parameters, name of station, show location.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace Siemens.Welrator.Hmi.Utah.S7DosWrapper
{
	public static class S7DosFuncs
	{
		private const int Ok = 0;
		private const int Failed = -1;

		/// <summary>The device id of a NIC bound to TCP/IP.</summary>
		private const string TcpIpDeviceId = "MSTCP";

		private static readonly ConcurrentDictionary<IntPtr, Network> connections = new ConcurrentDictionary<IntPtr, Network>();
		private static int lastHandle;

		/// <summary>The logical devices of a class: "H1" (industrial Ethernet) has the one NIC.</summary>
		public static int LogDeviceGetEnum(string deviceClass, int index, out string name, ref int length)
		{
			string nic = S7DosNetwork.Current.Nic;
			name = string.Empty;
			if (deviceClass != "H1" || index != 0 || nic.Length >= length)
			{
				return Failed;
			}
			name = nic;
			length = nic.Length;
			return Ok;
		}

		public static int LogDeviceGetValue(string device, string key, out string value, ref int length)
		{
			value = string.Empty;
			if (device != S7DosNetwork.Current.Nic || key != "DeviceID" || TcpIpDeviceId.Length >= length)
			{
				return Failed;
			}
			value = TcpIpDeviceId;
			length = value.Length;
			return Ok;
		}

		public static int S7db_open(IntPtr reserved1, IntPtr reserved2, ushort flags, ref S7DosStruct.TARGET_OBJ target, ref IntPtr handle, ref S7DosStruct.DB_INFO_BLK info, int infoSize)
		{
			Network network = S7DosNetwork.Current;
			string device = Environment.Is64BitProcess ? Marshal.PtrToStringUni(target.device_str) : Marshal.PtrToStringAnsi(target.device_str);
			if (device != network.Nic || infoSize < Marshal.SizeOf<S7DosStruct.DB_INFO_BLK>())
			{
				return Failed;
			}
			handle = Interlocked.Increment(ref lastHandle);
			connections[handle] = network;
			return Ok;
		}

		public static int S7db_close(IntPtr handle, IntPtr reserved1, IntPtr reserved2)
		{
			return connections.TryRemove(handle, out _) ? Ok : Failed;
		}

		public static int S7ie_SetNetworkParam(IntPtr handle, IntPtr timeout, IntPtr sequence, int flags, ref S7DosStruct.S7IE_REQ_SetNetworkParam request, int requestSize)
		{
			return connections.ContainsKey(handle) ? Ok : Failed;
		}

		/// <summary>Reads the request from <paramref name="request"/> (broadcast MAC: every station) and writes the S7IE_RES_Identify into <paramref name="result"/>.</summary>
		public static int S7ie_Identify(IntPtr handle, IntPtr timeout, IntPtr sequence, int flags, IntPtr request, uint requestSize, IntPtr result, uint resultSize, ref uint countOfNodes)
		{
			if (!connections.TryGetValue(handle, out Network network) || resultSize < Marshal.SizeOf<S7DosStruct.S7IE_RES_Identify>())
			{
				return Failed;
			}
			var req = Marshal.PtrToStructure<S7DosStruct.S7IE_REQ_Identify>(request);
			bool broadcast = req.MACAddress.All(b => b == 0xFF);
			var nodes = new S7DosStruct.CD7NODESTRUCT[S7DosStruct.MaxNodes];
			ushort count = 0;
			lock (network)
			{
				foreach (Station station in network.Stations.Where(s => broadcast || TypeConverter.MacAddressStrToBytes(s.Mac).SequenceEqual(req.MACAddress)).Take(nodes.Length))
				{
					byte[] name = station.NameField();
					nodes[count++] = new S7DosStruct.CD7NODESTRUCT
					{
						NodeInfo = 0,
						IPAdress = BitConverter.ToUInt32(System.Net.IPAddress.Parse(station.Ip).GetAddressBytes(), 0),
						MacAddress = TypeConverter.MacAddressStrToBytes(station.Mac),
						TypeOfStation = Fixed(Encoding.UTF8.GetBytes(station.TypeOfStation), S7DosStruct.TypeLength),
						LengthName = name.Length,
						NameOfStation = Fixed(name, S7DosStruct.NameLength)
					};
				}
			}
			Marshal.StructureToPtr(new S7DosStruct.S7IE_RES_Identify { CountOfNodes = count, Node = nodes }, result, false);
			countOfNodes = count;
			return Ok;
		}

		public static int S7ie_GetIeParam(IntPtr handle, IntPtr timeout, IntPtr sequence, int flags, ref S7DosStruct.S7IE_REQ_GetIeParams request, int requestSize, ref S7DosStruct.S7IE_RES_GetIeParams result, int resultSize, ref int errorType)
		{
			if (!connections.TryGetValue(handle, out Network network) || resultSize < Marshal.SizeOf<S7DosStruct.S7IE_RES_GetIeParams>())
			{
				return Failed;
			}
			lock (network)
			{
				Station station = network.Find(request.MACAddress);
				if (station == null)
				{
					errorType = 1;
					return Failed;
				}
				// The client identifier as the service decodes it: its first byte in optionlength1, the rest in optionvalue1.
				byte[] clientId = Encoding.UTF8.GetBytes(station.DhcpClientId);
				errorType = 0;
				result.LengthOfIpStruct = (ushort)Marshal.SizeOf<S7DosStruct.IPSTRUCT>();
				result.IpStruct = new S7DosStruct.IPSTRUCT
				{
					IpActive = !station.Dhcp,
					LocalIpAddress = Station.ToNumber(station.Ip),
					LocalSubnetMask = Station.ToNumber(station.SubnetMask),
					LocalDefaultRouter = Station.ToNumber(station.Gateway)
				};
				result.LengthOfDhcpStruct = (ushort)Marshal.SizeOf<S7DosStruct.DHCPSTRUCT>();
				result.DhcpStruct = new S7DosStruct.DHCPSTRUCT
				{
					DhcpActive = station.Dhcp,
					NextDHCPDatasetID = clientId.Length == 0 ? 0 : BitConverter.ToUInt32(new byte[] { 0x00, 0x00, 0x3d, (byte)(clientId.Length + 2) }, 0),
					optionlength1 = clientId.Length == 0 ? (byte)0 : clientId[0],
					optionvalue1 = Fixed(clientId.Skip(1).ToArray(), S7DosStruct.OptionLength)
				};
			}
			return Ok;
		}

		/// <summary>Sets the IP parameters (a static address: DHCP off) and/or the DHCP settings with the client identifier (option 61).</summary>
		public static int S7ie_SetIeParam(IntPtr handle, IntPtr timeout, IntPtr sequence, int flags, ref S7DosStruct.S7IE_REQ_SetIeParams request, int requestSize)
		{
			if (!connections.TryGetValue(handle, out Network network) || (request.LengthOfIpStruct == 0 && request.LengthOfDhcpStruct == 0))
			{
				return Failed;
			}
			S7DosStruct.IPSTRUCT ip = request.IpStruct;
			S7DosStruct.DHCPSTRUCT dhcp = request.DhcpStruct;
			if (request.LengthOfIpStruct > 0 && !Station.IsValidIeParams(ip.LocalIpAddress, ip.LocalSubnetMask, ip.LocalDefaultRouter))
			{
				return Failed;
			}
			string clientId = string.Empty;
			if (request.LengthOfDhcpStruct > 0 && (dhcp.NextDHCPDatasetID >> 16 & 0xFF) == 0x3d)
			{
				int length = (int)(dhcp.NextDHCPDatasetID >> 24) - 2;
				if (length < 1 || length > S7DosStruct.OptionLength + 1)
				{
					return Failed;
				}
				clientId = Encoding.UTF8.GetString(new[] { dhcp.optionlength1 }.Concat((dhcp.optionvalue1 ?? Array.Empty<byte>()).Take(length - 1)).ToArray());
			}
			lock (network)
			{
				Station station = network.Find(request.MACAddress);
				if (station == null)
				{
					return Failed;
				}
				if (request.LengthOfIpStruct > 0)
				{
					station.Ip = Station.ToText(ip.LocalIpAddress);
					station.SubnetMask = Station.ToText(ip.LocalSubnetMask);
					station.Gateway = Station.ToText(ip.LocalDefaultRouter);
					station.Dhcp = false;
				}
				if (request.LengthOfDhcpStruct > 0)
				{
					station.Dhcp = dhcp.DhcpActive;
					station.DhcpClientId = clientId;
				}
			}
			return Ok;
		}

		/// <summary>Sets the name of station; a station that carries its DNS server in the name field takes "name#" and the 4 address bytes.</summary>
		public static int S7ie_SetNameOfStation(IntPtr handle, IntPtr timeout, IntPtr sequence, int flags, ref S7DosStruct.S7IE_REQ_SetNameOfStation request, int requestSize)
		{
			if (!connections.TryGetValue(handle, out Network network) || request.StationName == null || request.LengthOfStationName > request.StationName.Length)
			{
				return Failed;
			}
			byte[] field = request.StationName.Take(request.LengthOfStationName).ToArray();
			lock (network)
			{
				Station station = network.Find(request.MACAddress);
				if (station == null)
				{
					return Failed;
				}
				byte[] name = field;
				string dns = null;
				if (station.Dns != null)
				{
					if (field.Length < 6 || field[field.Length - 5] != (byte)'#')
					{
						return Failed;
					}
					name = field[..^5];
					dns = new System.Net.IPAddress(field[^4..]).ToString();
				}
				string text = Encoding.UTF8.GetString(name);
				if (!Station.IsValidName(text))
				{
					return Failed;
				}
				station.Name = text;
				station.Dns = dns;
			}
			return Ok;
		}

		/// <summary>
		/// This stub only queues the station's MAC in ShowLocationRequests and prints a console
		/// line, so nothing reaches a device; a real show-location request makes the station itself
		/// flash its LED.
		/// </summary>
		public static int S7ie_ShowLocation(IntPtr handle, IntPtr timeout, IntPtr sequence, int flags, ref S7DosStruct.S7IE_REQ_ShowLocation request, int requestSize)
		{
			if (!connections.TryGetValue(handle, out Network network))
			{
				return Failed;
			}
			Station station;
			lock (network)
			{
				station = network.Find(request.MACAddress);
			}
			if (station == null)
			{
				return Failed;
			}
			S7DosNetwork.RecordShowLocation(station);
			return Ok;
		}

		/// <summary>The bytes in a zero-padded field of the given size.</summary>
		private static byte[] Fixed(byte[] bytes, int size)
		{
			byte[] field = new byte[size];
			Array.Copy(bytes, field, Math.Min(bytes.Length, size));
			return field;
		}
	}
}
