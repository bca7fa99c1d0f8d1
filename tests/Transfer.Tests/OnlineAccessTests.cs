// Tests of TransferOnlineAccessService as the host loads it: the S7DOS stand-in's network (a fresh copy of its settings per test)
// and the SMART panel stand-in's SNMP agent.
using System.Collections;
using System.Net;
using System.Net.NetworkInformation;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.Framework;
using Siemens.Welrator.Hmi.Utah.S7DosWrapper;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using Siemens.Welrator.Hmi.Utah.Transfer;
using TransferClientLib;
using Xunit;

namespace Transfer.Tests
{
	/// <summary>
	/// Sharing the named xUnit collection keeps these tests from running in parallel with the other
	/// classes in it; that matters because UseNetwork sets a process-wide environment variable and
	/// PanelInfo reads panel details that other tests can change.
	/// </summary>
	[Collection(PanelCollection.Name)]
	public sealed class OnlineAccessTests : IDisposable
	{
		/// <summary>
		/// Station looks rows up with Single, so the default network file must list PanelMac and
		/// V5Mac once each; ScanListsStationsWithTheirDetails also expects exactly two stations
		/// there.
		/// </summary>
		private const string PanelMac = "02-00-00-00-00-01";
		private const string V5Mac = "02-00-00-00-00-05";
		/// <summary>
		/// Used for a device that no scan lists, so every call made with it must be refused.
		/// </summary>
		private const string UnknownMac = "02-00-00-00-00-99";

		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own temporary folder
		/// for the network files UseNetwork writes; Dispose deletes it with its contents.
		/// </summary>
		private readonly string folder = Directory.CreateTempSubdirectory("s7dos-").FullName;
		/// <summary>
		/// The service is held as ILoadable to attach and detach it, and the tests then call it
		/// through the interface that the context hands back, as the host would.
		/// </summary>
		private readonly ILoadable loaded = new TransferOnlineAccessService();
		private readonly ITransferOnlineAccessService service;

		/// <summary>
		/// The default network is copied and selected before Attach, so the variable already names
		/// this test's copy when the service loads; a test that calls UseNetwork again switches to
		/// another file before it connects.
		/// </summary>
		public OnlineAccessTests()
		{
			UseNetwork(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "S7DosNetwork.json")));
			var context = new UtahContext();
			Assert.True(loaded.Attach(context));
			service = (ITransferOnlineAccessService)context.GetService(typeof(ITransferOnlineAccessService));
		}

		/// <summary>
		/// The service is detached before the variable is cleared and the folder removed, so
		/// nothing still loaded points at the deleted files.
		/// </summary>
		public void Dispose()
		{
			loaded.Detach();
			Environment.SetEnvironmentVariable(S7DosNetwork.SettingsVariable, null);
			Directory.Delete(folder, true);
		}

		[Fact]
		public async Task ScanListsStationsWithTheirDetails()
		{
			Connect();
			DeviceInfo info = await PanelInfo();

			List<Hashtable> devices = await service.AsyncGetLifeLists();

			Assert.Equal(2, devices.Count);
			Hashtable panel = Station(devices, PanelMac);
			Assert.Equal("Smart HMI", panel["Station_Type"]);
			Assert.Equal(PanelFixture.Ip, panel["IP_Address"].ToString());
			Assert.Equal("smart700ie", panel["Station_Name"]);
			Assert.Equal("255.0.0.0", panel["Local_SubnetMask"]);
			Assert.Equal(false, panel["DHCP_Active"]);
			Assert.Equal("0.0.0.0", panel["Local_DNSAddress"]);
			// from the panel's SNMP sysDescr
			Assert.Equal(info.DeviceName, panel["Device_Type"]);
			Assert.Equal(info.ReleaseNumber, panel["FW_Version"]);
			Assert.Equal("4.0", panel["HW_Version"]);
			Assert.Equal(info.MLFB, panel["MLFB"]);
			Assert.Equal(info.Serial, panel["Serial_Number"]);
			// a V5 panel: identity from its DHCP client id, name and DNS server from the name field
			Hashtable v5 = Station(devices, V5Mac);
			Assert.Equal("Smart 1000 IE V5", v5["Device_Type"]);
			Assert.Equal("5.0.0.0", v5["FW_Version"]);
			Assert.Equal("smart1000ie", v5["Station_Name"]);
			Assert.Equal("127.0.0.53", v5["Local_DNSAddress"]);

			// After the database is closed, a scan returns no stations until the service connects
			// again.
			Assert.True(service.CloseS7DosDB());
			Assert.Empty(service.GetLifeLists());
		}

		[Fact]
		public void ScanReadsShortClientIdsAndPlainFirmwareVersions()
		{
			UseNetwork("""
				{ "Nic": "TCP/IP -> lo", "Stations": [
				  { "TypeOfStation": "Smart HMI", "Mac": "02-00-00-00-00-03", "Ip": "127.0.0.3", "SubnetMask": "255.0.0.0", "Gateway": "0.0.0.0", "Name": "smart700iev3", "Dhcp": true,
				    "DhcpClientId": "Siemens,Smart HMI,Smart700IEV3" },
				  { "TypeOfStation": "Smart HMI", "Mac": "02-00-00-00-00-05", "Ip": "127.0.0.2", "SubnetMask": "255.0.0.0", "Gateway": "0.0.0.0", "Name": "smart1000ie", "Dns": "127.0.0.53", "Dhcp": false,
				    "DhcpClientId": "Siemens,Smart HMI,Smart1000IEV5,6AV0000-0SP00-0AX5,1.0,5.0.0.0,SV-000000-SP000005" } ] }
				""");
			Connect();

			List<Hashtable> devices = service.GetLifeLists();

			// a client id with fewer than seven parts keeps the station in the list
			Assert.Equal("smart700iev3", Station(devices, "02-00-00-00-00-03")["Station_Name"]);
			// a firmware version without "_build" is read as it is, so the V5 name field is split
			Hashtable v5 = Station(devices, V5Mac);
			Assert.Equal("5.0.0.0", v5["FW_Version"]);
			Assert.Equal("smart1000ie", v5["Station_Name"]);
			Assert.Equal("127.0.0.53", v5["Local_DNSAddress"]);
		}

		[Fact]
		public async Task AdvancedInformationOfOneDeviceComesOverSnmp()
		{
			DeviceInfo info = await PanelInfo();
			var device = new Hashtable { ["IP_Address"] = IPAddress.Parse(PanelFixture.Ip), ["MAC_Address"] = PanelMac, ["Station_Type"] = "Smart HMI" };

			service.GetSingleAdvancedInformation(ref device);

			Assert.Equal(info.DeviceName, device["Device_Type"]);
			Assert.Equal(info.ReleaseNumber, device["FW_Version"]);
			Assert.Equal(info.MLFB, device["MLFB"]);
		}

		[Fact]
		public async Task NewAddressNameAndDhcpShowInTheNextScan()
		{
			Connect();
			List<Hashtable> devices = await service.AsyncGetLifeLists();
			IDeviceOnlineAccess v5 = Device(Station(devices, V5Mac));
			IDeviceOnlineAccess panel = Device(Station(devices, PanelMac));

			// Traced from the checks below: element 1 becomes the IP, element 2 the subnet mask,
			// element 3 the gateway; element 0 is passed empty.
			Assert.Equal(S7DosError.NoError, await service.AsyncSetIeParams(v5, new[] { string.Empty, "127.0.0.9", "255.255.0.0", "127.0.0.254" }));
			// The first element becomes the station name and the second the DNS address, as the
			// checks on changed show.
			Assert.Equal(S7DosError.NoError, await service.AsyncSetStationName(v5, new[] { "line-2.hmi", "10.0.0.53" }));
			Assert.Equal(S7DosError.NoError, service.SetStationName("panel-1", null, panel));
			// Switching the panel to DHCP shows as DHCP_Active true in the next scan.
			Assert.Equal(S7DosError.NoError, service.SetIeParamsDHCP("client-1", panel));

			devices = service.GetLifeLists();
			Hashtable changed = Station(devices, V5Mac);
			Assert.Equal("127.0.0.9", changed["IP_Address"].ToString());
			Assert.Equal("255.255.0.0", changed["Local_SubnetMask"]);
			Assert.Equal("127.0.0.254", changed["Local_Gateway"]);
			Assert.Equal("line-2.hmi", changed["Station_Name"]);
			Assert.Equal("10.0.0.53", changed["Local_DNSAddress"]);
			Assert.Equal("panel-1", Station(devices, PanelMac)["Station_Name"]);
			Assert.Equal(true, Station(devices, PanelMac)["DHCP_Active"]);
		}

		[Fact]
		public void BadInputIsRefusedAndChangesNothing()
		{
			// Only NIC index 0 exists; index 1 fails and still sets the out string to empty rather
			// than null.
			Assert.Equal(S7DosError.GetNicError, service.GetNIC(1, out string none));
			Assert.Equal(string.Empty, none);
			// A failed connection leaves the service with no scan, so the list stays empty.
			Assert.Equal(S7DosError.SetConnectionFailed, service.SetS7DosConnection("no such NIC"));
			Assert.Empty(service.GetLifeLists());
			Connect();
			IDeviceOnlineAccess v5 = Device(Station(service.GetLifeLists(), V5Mac));
			var unknown = new DeviceOnlineAccess { MACAddress = UnknownMac, DeviceType = "Smart 700 IE V4", FWVersion = "4.0.1.0", LocalIPAddress = "127.0.0.7", LocalSubnetMask = "255.0.0.0", LocalGateway = "0.0.0.0" };

			// Cases in order: a mask with a gap in its bits, a gateway outside the 127.0.0.x/24
			// subnet, the subnet's broadcast address as IP, and a device the scan does not know.
			Assert.Equal(S7DosError.SetIpFailed, service.SetIeParams(null, "255.0.255.0", null, v5));
			Assert.Equal(S7DosError.SetIpFailed, service.SetIeParams("127.0.0.9", "255.255.255.0", "10.0.0.1", v5));
			Assert.Equal(S7DosError.SetIpFailed, service.SetIeParams("127.0.0.255", "255.255.255.0", null, v5));
			Assert.Equal(S7DosError.SetIpFailed, service.SetIeParams(null, null, null, unknown));
			// A name with an uppercase letter and an underscore, a name starting with a hyphen,
			// and a valid name for an unknown device are all refused.
			Assert.Equal(S7DosError.SetStationNameFailed, service.SetStationName("Line_2", null, v5));
			Assert.Equal(S7DosError.SetStationNameFailed, service.SetStationName("-line", null, v5));
			Assert.Equal(S7DosError.SetStationNameFailed, service.SetStationName("x", null, unknown));
			Assert.False(service.ShowDeviceLocation(unknown));

			// A fresh scan proves the refused calls left the V5 station's address and name as they
			// were.
			Hashtable unchanged = Station(service.GetLifeLists(), V5Mac);
			Assert.Equal("127.0.0.2", unchanged["IP_Address"].ToString());
			Assert.Equal("smart1000ie", unchanged["Station_Name"]);
		}

		[Fact]
		public void ShowLocationFlashesTheStation()
		{
			Connect();
			Hashtable panel = Station(service.GetLifeLists(), PanelMac);
			// The request list is static and grows over the whole test run, so the test counts
			// before and expects exactly one more instead of assuming zero.
			int before = S7DosNetwork.ShowLocationRequests.Count(mac => mac == PanelMac);

			Assert.True(service.ShowDeviceLocation(Device(panel)));

			Assert.Equal(before + 1, S7DosNetwork.ShowLocationRequests.Count(mac => mac == PanelMac));
		}

		[Fact]
		public async Task EmptyNetworkReportsNoLiveDevice()
		{
			UseNetwork("""{ "Nic": "TCP/IP -> lo", "Stations": [] }""");
			Connect();
			string text = new MultiLanguageString("noLiveDeviceFound.Text", typeof(TransferOnlineAccessService)).ToString();
			// Messages of this class are kept across tests, so the count is taken before the scan
			// and must rise by exactly one.
			int before = ErrorService.GetMessages((int)MessageClasses.EngineeringData).Count(m => m == text);

			Assert.Empty(await service.AsyncGetLifeLists());

			Assert.Equal(before + 1, ErrorService.GetMessages((int)MessageClasses.EngineeringData).Count(m => m == text));
		}

		[Fact]
		public async Task PingAndDeviceVersionRules()
		{
			Assert.Equal(IPStatus.Success, service.Connection(IPAddress.Parse(PanelFixture.Ip)));
			Assert.Equal(IPStatus.Success, await service.AsyncConnection(IPAddress.Parse(PanelFixture.Ip)));

			Assert.True(service.IsV5Device("Smart 1000 IE V5", "5.0.0.0"));
			Assert.False(service.IsV5Device("Smart Plus 1000 IE V5", "5.0.0.0"));
			Assert.False(service.IsV5Device("Smart 700 IE V4", "4.0.1.0"));
			Assert.True(service.IsDeviceUnderV5("Smart 700 IE V4"));
			Assert.False(service.IsDeviceUnderV5("Smart 700 IE V6"));
			Assert.False(service.IsDeviceUnderV5("Smart Plus 700 V4"));
		}

		/// <summary>The panel's identity as its transfer service tells it (an OS update elsewhere changes the release).</summary>
		private static async Task<DeviceInfo> PanelInfo()
		{
			// Item1 is the success flag; asserting it stops the test here when the panel does not
			// answer instead of comparing against unset details.
			Tuple<bool, DeviceInfo> info = await TransferClient.Instance.GetDeviceInformationAsync(PanelFixture.Ip);
			Assert.True(info.Item1);
			return info.Item2;
		}

		private void UseNetwork(string json)
		{
			// A GUID name gives each call its own file, so a test that switches networks never
			// overwrites the default copy written in the constructor.
			string path = Path.Combine(folder, Guid.NewGuid() + ".json");
			File.WriteAllText(path, json);
			Environment.SetEnvironmentVariable(S7DosNetwork.SettingsVariable, path);
		}

		private void Connect()
		{
			// Takes the NIC at index 0 and connects to it; both steps must report NoError.
			Assert.Equal(S7DosError.NoError, service.GetNIC(0, out string nic));
			Assert.Equal(S7DosError.NoError, service.SetS7DosConnection(nic));
		}

		/// <summary>
		/// Single throws when the MAC is missing or listed twice, so either case fails the calling
		/// test.
		/// </summary>
		private static Hashtable Station(List<Hashtable> devices, string mac) => devices.Single(device => (string)device["MAC_Address"] == mac);

		/// <summary>
		/// Maps one scan row to an access object for the set and show calls; the address fields are
		/// copied as the stored objects, not cast to strings.
		/// </summary>
		private static IDeviceOnlineAccess Device(Hashtable device) => new DeviceOnlineAccess
		{
			MACAddress = (string)device["MAC_Address"],
			StationName = (string)device["Station_Name"],
			DeviceType = (string)device["Device_Type"],
			FWVersion = (string)device["FW_Version"],
			LocalIPAddress = device["Local_IPAddress"],
			LocalSubnetMask = device["Local_SubnetMask"],
			LocalGateway = device["Local_Gateway"],
			LocalDNSAddress = device["Local_DNSAddress"]
		};
	}
}
