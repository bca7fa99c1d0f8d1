namespace TransferClientLib
{
	/// <summary>
	/// Settings of the panel's NTP client.
	/// </summary>
	public class NTPSetting
	{
		public bool NTPClientEnable { get; set; }
		public string NTPServerName { get; set; }
		public int NTPSyncInterval { get; set; }
		public long NTPClientSyncTime { get; set; }
	}
}
