namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// State of a cancel request of the transfer service.
    /// </summary>
    public enum CancellationStatus
    {
        None,
        Requested,
        Cancelled
    }
}
