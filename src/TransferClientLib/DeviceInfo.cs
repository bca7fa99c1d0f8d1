/*
 * Device identity record read from JSON, where two properties map to wire names that differ from
 * their C# names, with a multi-line text form for display.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
namespace TransferClientLib
{
	public class DeviceInfo
	{
		public string DeviceName { get; set; }
		public string Vendor { get; set; }
		public string Factory { get; set; }
		public string Serial { get; set; }
		public string MLFB { get; set; }
		/// <summary>
		/// The JSON key stays MAC_Addr whatever this property is named, so renaming it here does
		/// not change the wire format.
		/// </summary>
		[JsonPropertyName("MAC_Addr")]
		public string MACAddress { get; set; }
		[JsonPropertyName("ReleaseNo")]
		public string ReleaseNumber { get; set; }
		public string BuildDate { get; set; }
		/// <summary>
		/// Lines are joined with CRLF and have no trailing newline, and null fields print as empty
		/// text.
		/// </summary>
		public override string ToString()
		{
			return
				$"Device Name: {DeviceName}\r\n" +
				$"Vendor: {Vendor}\r\n" +
				$"Factory: {Factory}\r\n" +
				$"Serial: {Serial}\r\n" +
				$"MLFB: {MLFB}\r\n" +
				$"MAC Address: {MACAddress}\r\n" +
				$"Release Number: {ReleaseNumber}\r\n" +
				$"Build Date: {BuildDate}";
		}
	}
}
