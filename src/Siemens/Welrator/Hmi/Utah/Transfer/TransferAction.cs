namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// The action that the transfer service is running.
    /// </summary>
    public enum TransferAction
    {
        None,
        Transfer,
        Backup,
        Restore,
        RestoreFileInfo,
        OSUpdate,
        Options,
        QueryStatus,
        DateTime,
        StartScreen,
        CheckVersion,
        WirelessModuleSetting
    }
}
