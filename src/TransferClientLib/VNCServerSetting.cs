namespace TransferClientLib
{
	/// <summary>
	/// Settings of the panel's VNC server.
	/// </summary>
	public class VNCServerSetting
	{
		public bool VNCServerEnable { get; set; }
		public int VNCServerPort { get; set; }
		public bool VNCReadOnly { get; set; }
		/// <summary>
		/// Only a flag; this setting carries no password itself.
		/// </summary>
		public bool HavePassword { get; set; }
	}
}
