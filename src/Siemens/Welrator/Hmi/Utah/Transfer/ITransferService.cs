/*
 * Contract for the jobs a transfer service runs on an HMI device. Project download, backup,
 * restore, OS update and file transfer return a TransferResults directly, while status and
 * firmware queries and the online settings for runtime clock, boot screen, network discovery and
 * remote password return Tasks. Devices are addressed either by device type plus link string or by
 * transfer settings plus host name, and Cancel and CleanUp take no arguments.
 */
using System.Drawing;
using Siemens.Welrator.Hmi.Utah.Device;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// The transfer jobs that both transfer services offer.
    /// </summary>
    public interface ITransferService
    {
        TransferResults Transfer(IHmiDevice device, string sOutputFile, string info);

        TransferResults Backup(string deviceType, string deviceLink, string backupType, string backupFile);

        TransferResults Restore(string deviceType, string deviceLink, string restoreFile);

        TransferResults OSUpdate(string deviceType, string deviceLink, string imgPath, string param);

        TransferResults FileTransfer(string deviceType, string deviceLink, string[] files, string param);

        /// <summary>
        /// imagePath may be left out and then defaults to an empty string.
        /// </summary>
        Task<QueryStatusResult> QueryStatusAsync(string deviceType, string deviceLink, string imagePath = "");

        Task<TransferResults> GetFirmwareInfoAsync(string deviceType, string deviceLink, string imagePath);

        /// <summary>
        /// The result comes paired with a long date-time value, the type SetRTDateTime accepts.
        /// </summary>
        Task<(TransferResults, long)> GetRTDateTime(string transferSettings, string hostName);

        Task<TransferResults> SetRTDateTime(string transferSettings, string hostName, long dateTime);

        Task<TransferResults> SetBootScreen(Bitmap sourceBitmap, string transferSettings, string deviceType, string bootScreenName, string hostName);

        Task<TransferResults> ResetBootScreen(string transferSettings, string deviceType, string hostName);

        Task<TransferResults> SetNetworkDiscoveryState(string transferSettings, string hostName, bool state);

        Task<TransferResults> SetRemotePassword(string transferSettings, string hostName, string password);

        bool Cancel();

        void CleanUp();

        string PrepareMessage(string message, bool stripCRLF);
    }
}
