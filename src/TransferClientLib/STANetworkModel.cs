namespace TransferClientLib
{
	/// <summary>
	/// A WIFI network seen by the panel's station scan.
	/// </summary>
	public class STANetworkModel
	{
		public string ssid { get; set; }
		public int signal { get; set; }
		public bool encrypted { get; set; }
		public bool connected { get; set; }
	}
}
