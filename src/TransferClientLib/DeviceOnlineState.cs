namespace TransferClientLib
{
	/// <summary>
	/// Result of the TCP connectivity test to the panel's transfer port.
	/// </summary>
	public enum DeviceOnlineState
	{
		Unknown,
		Online,
		PortNotOpen
	}
}
