/*
 * Holds one address row of the host adapter: IP, broadcast, mask, gateway, MAC, and whether the
 * address was added temporarily.
 */
using System.Net;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    public class TransferEntry : ITransferEntry
    {
        public IPAddress IPAddress { get; set; }
        public IPAddress BoardcastAddress { get; set; }
        public string SubnetMask { get; set; }
        public IPAddress GatewayAddress { get; set; }
        public string PhysicalAddress { get; set; }
        public bool IsVirtual { get; set; }
    }
}
