/*
 * Time sync status response with a code, a message and a percent, plus a nested value holding the
 * client sync time as a long.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace TransferClientLib
{
	public class NTPSyncInfo
	{
		public int Code { get; set; }
		public string Message { get; set; }
		public TimeData Value { get; set; }
		public int Percent { get; set; }
	}
		public class TimeData
		{
			public long NTPClientSyncTime { get; set; }

		}
}
