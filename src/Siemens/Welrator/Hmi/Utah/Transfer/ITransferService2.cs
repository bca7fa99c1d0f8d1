/*
 * Contract for the extra jobs of the SMART panel transfer service: a version check for an HMI
 * device, the last error as a MultiLanguageString, and twelve Task-based online settings addressed
 * by transfer settings and host name. Five of those take a WirelessModuleSetting (4G APN, WIFI
 * station with or without DHCP, WIFI access point, IoT network), the rest a flag, module type,
 * network name and password, or nothing beyond the address.
 */
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Device;
using TransferClientLib;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// The jobs that only the transfer service of the SMART panels offers.
    /// </summary>
    public interface ITransferService2
    {
        /// <summary>
        /// Read-write, so a caller can install its own AutoResetEvent; each Set releases one
        /// waiting thread and then resets itself.
        /// </summary>
        AutoResetEvent CancellationEvent { get; set; }

        TransferResults CheckVersion(IHmiDevice device);

        MultiLanguageString GetLastErrorMessage();

        Task<TransferResults> Set4GNetworkAPNSettingAsync(string transferSettings, string hostName, WirelessModuleSetting apnSetting);

        /// <summary>
        /// The result and the list of STA networks come back together as one tuple.
        /// </summary>
        Task<(TransferResults, List<STANetworkModel>)> GetWifiSTANetworkListAsync(string transferSettings, string hostName);

        Task<TransferResults> SetWifiNetworkStateAsync(string transferSettings, string hostName, bool state);

        Task<TransferResults> RefreshWifiSTANetworkAsync(string transferSettings, string hostName);

        Task<TransferResults> ChangeWifiModuleTypeAsync(string transferSettings, string hostName, string moduleType);

        Task<TransferResults> ConnectToNetworkAsync(string transferSettings, string hostName, string networkName, string password);

        Task<TransferResults> DisconnectCurrentNetworkAsync(string transferSettings, string hostName);

        Task<TransferResults> SetPLCAccessControlStateAsync(string transferSettings, string hostName, bool isPLCAccessEnabled);

        Task<TransferResults> SetWifiSTANetworkDHCPAsync(string transferSettings, string hostName, WirelessModuleSetting setting);

        Task<TransferResults> SetWifiAPNetworkAsync(string transferSettings, string hostName, WirelessModuleSetting setting);

        Task<TransferResults> SetIOTNetworkAsync(string transferSettings, string hostName, WirelessModuleSetting setting);

        Task<TransferResults> SetWifiSTANetworkAsync(string transferSettings, string hostName, WirelessModuleSetting setting);
    }
}
