/*
 * Progress report with a code, a message and a percent, whose nested value carries a lock time.
 */
using System;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace TransferClientLib
{
	public class Progress
	{
		public int Code { get; set; }
		public string Message { get; set; }
		/// <summary>
		/// Value is read and written through ValueDataConverter instead of the default object
		/// mapping.
		/// </summary>
		[JsonConverter(typeof(ValueDataConverter))]
		public ValueData Value { get; set; }
		public int Percent { get; set; }
	}
	public class ValueData
	{
		public int LockTime { get; set; }
	}
}
