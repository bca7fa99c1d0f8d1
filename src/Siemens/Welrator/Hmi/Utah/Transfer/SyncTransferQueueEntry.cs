/*
 * Pairs a device with the name of the output file to be written for it in a synchronous transfer
 * queue.
 */
using Siemens.Welrator.Hmi.Utah.Device;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    public class SyncTransferQueueEntry
    {
        public IHmiDevice Device;
        public string OutputFile;

        public SyncTransferQueueEntry(IHmiDevice dev, string file)
        {
            Device = dev;
            OutputFile = file;
        }
    }
}
