namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// Result of a device status query: the device type and image version that the device reports.
    /// </summary>
    public class QueryStatusResult
    {
        public QueryStatusResult(TransferResults results) : this(results, string.Empty, string.Empty)
        {
        }

        public QueryStatusResult(TransferResults results, string deviceType, string version)
        {
            Results = results;
            DeviceType = deviceType;
            Version = version;
        }

        public TransferResults Results { get; }

        public string DeviceType { get; }

        public string Version { get; }
    }
}
