/*
 * Data class for one wireless module's settings, serialized with System.Text.Json: DeviceEnable
 * and APNEnable are the JSON names of the two enable flags, and the other properties carry no
 * attribute, so they use the serializer's default naming. The values fall into 4G APN, WIFI
 * station, WIFI access point and WAN groups, and all are strings apart from the flags.
 */
using System.Text.Json.Serialization;

namespace TransferClientLib
{
	/// <summary>
	/// Settings of the panel's wireless module (4G, WIFI station / access point, WAN).
	/// </summary>
	public class WirelessModuleSetting
	{
		public string WirelessModule { get; set; }
		[JsonPropertyName("DeviceEnable")]
		public bool IsDeviceEnabled { get; set; }
		[JsonPropertyName("APNEnable")]
		public bool IsAPNEnabled { get; set; }
		public string APNName { get; set; }
		public string APNUser { get; set; }
		public string APNPassword { get; set; }
		public string WIFIMode { get; set; }
		public bool PLCAccessControl { get; set; }
		public bool DHCPEnable { get; set; }
		public string STAIPAddress { get; set; }
		public string STAIPMask { get; set; }
		public string STAIPGateway { get; set; }
		public string APName { get; set; }
		public string APEncryptionMode { get; set; }
		public string APPassword { get; set; }
		public string APIPAddress { get; set; }
		public string APIPMask { get; set; }
		public string APIPGateway { get; set; }
		public bool WanTransmission { get; set; }
		public bool WanDHCPEnable { get; set; }
		public string WanIPAddress { get; set; }
		public string WanIPMask { get; set; }
		public string WanIPGateway { get; set; }
		public bool WanDnsEnable { get; set; }
		public string WanDns { get; set; }
	}
}
