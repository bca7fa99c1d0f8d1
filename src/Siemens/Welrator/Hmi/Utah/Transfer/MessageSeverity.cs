namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// Severity of a message of the transfer service.
    /// </summary>
    public enum MessageSeverity
    {
        Info,
        Error
    }
}
