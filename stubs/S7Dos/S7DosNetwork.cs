// Stand-in for the PROFINET network behind the S7DOS driver: the NIC and the stations of a settings file, their state kept for the process.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Siemens.Welrator.Hmi.Utah.S7DosWrapper
{
	public static class S7DosNetwork
	{
		/// <summary>Environment variable with the path of the settings file (default: S7DosNetwork.json beside this assembly).</summary>
		public const string SettingsVariable = "S7DOS_NETWORK";

		private static readonly ConcurrentDictionary<string, Network> networks = new ConcurrentDictionary<string, Network>();
		private static readonly ConcurrentQueue<string> showLocationRequests = new ConcurrentQueue<string>();

		/// <summary>The MAC addresses of the stations asked to flash their LED, oldest first.</summary>
		public static IReadOnlyCollection<string> ShowLocationRequests => showLocationRequests.ToArray();

		/// <summary>The network of the settings file in force; read once per file and process.</summary>
		internal static Network Current
		{
			get
			{
				string path = Environment.GetEnvironmentVariable(SettingsVariable);
				if (string.IsNullOrEmpty(path))
				{
					path = Path.Combine(AppContext.BaseDirectory, "S7DosNetwork.json");
				}
				return networks.GetOrAdd(Path.GetFullPath(path), p => JsonSerializer.Deserialize<Network>(File.ReadAllText(p)));
			}
		}

		internal static void RecordShowLocation(Station station)
		{
			showLocationRequests.Enqueue(station.Mac);
			Console.WriteLine($"S7DOS: station {station.Mac} ({station.Name}) flashes its LED");
		}
	}

	internal sealed class Network
	{
		/// <summary>The name of the one NIC: it contains the description of the .NET network interface it is.</summary>
		public string Nic { get; set; }

		public List<Station> Stations { get; set; } = new List<Station>();

		internal Station Find(byte[] mac)
		{
			return Stations.FirstOrDefault(s => mac != null && TypeConverter.MacAddressStrToBytes(s.Mac).SequenceEqual(mac));
		}
	}

	internal sealed class Station
	{
		public string TypeOfStation { get; set; }

		public string Mac { get; set; }

		public string Ip { get; set; }

		public string SubnetMask { get; set; }

		public string Gateway { get; set; }

		public string Name { get; set; }

		/// <summary>Set on SMART V5 panels, which carry their DNS server in the name field: name, "#", the 4 address bytes.</summary>
		public string Dns { get; set; }

		public bool Dhcp { get; set; }

		/// <summary>The DHCP client identifier (option 61); SMART panels put their identity there.</summary>
		public string DhcpClientId { get; set; } = string.Empty;

		internal byte[] NameField()
		{
			byte[] name = Encoding.UTF8.GetBytes(Name);
			return Dns == null ? name : name.Concat(new[] { (byte)'#' }).Concat(IPAddress.Parse(Dns).GetAddressBytes()).ToArray();
		}

		internal static uint ToNumber(string ip)
		{
			return BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(ip).GetAddressBytes());
		}

		internal static string ToText(uint number)
		{
			byte[] bytes = new byte[4];
			BinaryPrimitives.WriteUInt32BigEndian(bytes, number);
			return new IPAddress(bytes).ToString();
		}

		/// <summary>A usable address, a contiguous mask, and a gateway that is none (0.0.0.0) or one in the same subnet.</summary>
		internal static bool IsValidIeParams(uint ip, uint mask, uint gateway)
		{
			uint host = ~mask;
			if (mask == 0 || (host & (host + 1)) != 0 || (ip >> 24) == 0 || ip >= 0xE0000000)
			{
				return false;
			}
			if (host > 1 && ((ip & host) == 0 || (ip & host) == host))
			{
				return false;
			}
			return gateway == 0 || (gateway != ip && (gateway & mask) == (ip & mask));
		}

		/// <summary>The PROFINET rules for a name of station: labels of a-z, 0-9 and inner '-', 1 to 63 long, 240 in all, not an IP address, not "port-xyz[-abcde]".</summary>
		internal static bool IsValidName(string name)
		{
			return name.Length >= 1 && name.Length <= 240
				&& name.Split('.').All(label => label.Length <= 63 && Regex.IsMatch(label, @"^[a-z0-9]([a-z0-9-]*[a-z0-9])?\z"))
				&& !Regex.IsMatch(name, @"^\d+\.\d+\.\d+\.\d+\z")
				&& !Regex.IsMatch(name, @"^port-\d{3}(-\d{5})?(\.|\z)");
		}
	}
}
