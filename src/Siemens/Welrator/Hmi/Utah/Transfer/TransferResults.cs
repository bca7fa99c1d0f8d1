namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// Result of a transfer service call. The names of the several naming schemes are synonyms.
    /// </summary>
    public enum TransferResults
    {
        TransferOk = 0,
        Success = TransferOk,
        Succeeded = TransferOk,
        EXEC_OK = TransferOk,
        CLEAN = TransferOk,
        TransferFailed = 1,
        Error = TransferFailed,
        Failed = TransferFailed,
        EXEC_FAIL = TransferFailed,
        FAULTED = TransferFailed
    }
}
