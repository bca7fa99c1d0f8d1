using Siemens.Welrator.Hmi.Utah.OnlineConfiguration.Interfaces;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.UWS.Interfaces;
using System.Text.Json;
using TransferClientLib;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// Transfer Service
    /// </summary>
    public partial class TransferService2 : ITransferService2
    {
        /// <summary>
        /// Defines the ConversionCultureInfo
        /// </summary>
        CultureInfo ConversionCultureInfo = CultureInfo.InvariantCulture;
        /// <summary>
        /// Defines the httpPassword
        /// </summary>
        private string httpPassword = string.Empty;
        /// <summary>
        /// Defines the targetPath
        /// </summary>
        string targetPath = string.Empty;
        /// <summary>
        /// Defines the imagePath
        /// </summary>
        string imagePath = string.Empty;

        /// <summary>
        /// Defines the lastTransferResult
        /// </summary>
        ENTRCE_RESULT_EX lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_FAILED;

        /// <summary>
        /// Defines the currentCategory
        /// </summary>
        private int currentCategory = 2;

        /// <summary>
        /// Defines the unixEpoch
        /// </summary>
        private readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Gets or sets the CancellationEvent
        /// </summary>
        public AutoResetEvent CancellationEvent { get; set; } = new AutoResetEvent(false);

        /// <summary>
        /// Defines the QML_FILE_EXTENSIONS
        /// </summary>
        private static string[] QML_FILE_EXTENSIONS = new string[] { "*.qml", "*.qmlc" };

        /// <summary>
        /// Delegate method for set cancellation
        /// </summary>
        /// <param name="bCanBeCancel"></param>
        private delegate void EnableCancelDelegate(bool bCanBeCancel);

        /// <summary>
        /// Delegate method for set text
        /// </summary>
        /// <param name="text"></param>
        private delegate void SetTextDelegate(string text);

        /// <summary>
        /// Delegate method transfer result
        /// </summary>
        /// <param name="result"></param>
        private delegate void TransferFinishedDelegate(ENTRCE_RESULT_EX result);

        /// <summary>
        /// Delegate method transfer input message
        /// </summary>
        /// <param name="sMessage"></param>
        /// <param name="sCaption"></param>
        /// <returns>The <see cref="string"/></returns>
        private delegate string TransferInputDelegate(string sMessage, string sCaption);

        /// <summary>
        /// Delegate method transfer message box
        /// </summary>
        /// <param name="sMessage"></param>
        /// <param name="sCaption"></param>
        /// <param name="lastError"></param>
        /// <param name="lType"></param>
        /// <param name="lDefaultButton"></param>
        /// <returns>The <see cref="int"/></returns>
        private delegate int TransferMessageBoxDelegate(string sMessage, string sCaption, int lastError, int lType, int lDefaultButton);

        /// <summary>
        /// Delegate methor for transfer message
        /// </summary>
        /// <param name="message"></param>
        private delegate void TransferMessageDelegate(string message);

        /// <summary>
        /// Delegate methor for transfer status
        /// </summary>
        /// <param name="status"></param>
        private delegate void TransferStatusDelegate(short status);

        /// <summary>
        /// set 4G network APN
        /// </summary>
        /// <param name="transferSettings">Transfer settings(device name)</param>
        /// <param name="hostName">Host name</param>
        /// <param name="apnSetting">APN Setting</param>
        /// <returns>Transfer Result</returns>
        public async Task<TransferResults> Set4GNetworkAPNSettingAsync(string transferSettings, string hostName, WirelessModuleSetting apnSetting)
        {
            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                // The precheck failed, so the method returns before currentAction is saved or
                // changed, and nothing needs restoring.
                return TransferResults.Error;
            }
            // Only code after a passed precheck runs inside this block. The precheck catches and
            // logs its own exceptions.
            try
            {
                // Starts as false, so any path that skips the post is reported as an error.
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                //initializing the dictionary for sending data
                var body = new Dictionary<string, object>();
                // The same keys carry both Wi-Fi and 4G settings, and the WirelessModule value
                // selects which module the device applies them to.
                body["WirelessModule"] = "4G";
                body["DeviceEnable"] = apnSetting.IsDeviceEnabled;
                body["APNEnable"] = apnSetting.IsAPNEnabled;
                // All APN fields are sent whatever IsAPNEnabled holds, so the device gets the
                // current name, user and password even when APN is off.
                body["APNName"] = apnSetting.APNName;
                body["APNUser"] = apnSetting.APNUser;
                body["APNPassword"] = apnSetting.APNPassword;

                // The same post method serves 4G as well as Wi-Fi. The second argument chooses the
                // device endpoint, and the body carries the settings.
                bRetCode = await this.runtimeLayer.PostWirelessWifiSettingAsync(hostName, "wirelessmodule", body);

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                // The earlier action is put back before returning. Other code that reads
                // currentAction then sees the value it had before this call.
                this.currentAction = prevAction;
                return bRetCode ? TransferResults.Success : TransferResults.Error;
            }
            catch (Exception ex)
            {
                // Exceptions from the post are logged and turned into Error rather than passed to
                // the caller.
                LogHelper.LogException(this, ex);
                return TransferResults.Error;
            }
        }

        /// <summary>
        /// get STA wifi network list
        /// </summary>
        /// <param name="transferSettings">Transfer settings(device name)</param>
        /// <param name="hostName">Host name</param>
        /// <returns>Transfer Result & network list</returns>
        public async Task<(TransferResults, List<STANetworkModel>)> GetWifiSTANetworkListAsync(string transferSettings, string hostName)
        {
            var networkList = new List<STANetworkModel>();

            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                // On failure the list part of the tuple is null, not empty. Callers must check the
                // TransferResults value or test for null before using the list.
                return (TransferResults.Error, null);
            }
            try
            {
                // Stays false unless the runtime layer returns a list, and a null reply turns into
                // Error.
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                // Get the STA network list from the device
                var networks = await this.runtimeLayer.GetWifiSTANetworkListAsync(hostName);

                // A null reply is the only failure signal from the runtime layer. An empty list
                // counts as success and is returned as an empty list, not as null.
                if (networks != null)
                {
                    // Any non-null reply, even an empty list, marks the call as successful.
                    bRetCode = true;
                    networkList = networks;
                }

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                // Reset the action
                this.currentAction = prevAction;
                // The empty list created at the start is never returned on failure. Error always
                // comes with null, and Success always comes with the list the device returned.
                return bRetCode ? (TransferResults.Success, networkList) : (TransferResults.Error, null);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                // Thrown errors give the same shape as a device failure: Error together with a
                // null list.
                return (TransferResults.Error, null);
            }
        }

        /// <summary>
        /// set wifi network state
        /// </summary>
        /// <param name="transferSettings">Transfer settings(device name)</param>
        /// <param name="hostName">Host name</param>
        /// <param name="state">wifi enable state</param>
        /// <returns>Transfer result</returns>
        public async Task<TransferResults> SetWifiNetworkStateAsync(string transferSettings, string hostName, bool state)
        {
            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                return TransferResults.Error;
            }
            try
            {
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                //initializing the dictionary for sending data
                var body = new Dictionary<string, object>();
                // Only the module name and the enable flag are sent. Every other Wi-Fi setting on
                // the device is left out of this request.
                body["WirelessModule"] = "WIFI";
                body["DeviceEnable"] = state;

                // Call TransferClientLib methods which are going to set the wirelessWifiSetting  parameters to device
                bRetCode = await this.runtimeLayer.PostWirelessWifiSettingAsync(hostName, "wirelessmodule", body);

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                this.currentAction = prevAction;

                return bRetCode ? TransferResults.Success : TransferResults.Error;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                return TransferResults.Error;
            }
        }

        /// <summary>
        /// refresh wifi STA network
        /// </summary>
        /// <param name="transferSettings">Transfer settings(device name)</param>
        /// <param name="hostName">Host name</param>
        /// <returns>result</returns>
        public async Task<TransferResults> RefreshWifiSTANetworkAsync(string transferSettings, string hostName)
        {
            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                return TransferResults.Error;
            }
            try
            {
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                //initializing the dictionary for sending data
                var body = new Dictionary<string, object>();
                // A refresh sends only this flag to the "wirelessScan" endpoint. The scan results
                // are read separately through GetWifiSTANetworkListAsync.
                body["DoRefreshScan"] = true;

                // Call TransferClientLib methods which are going to set the wirelessWifiSetting  parameters to device
                bRetCode = await this.runtimeLayer.PostWirelessWifiSettingAsync(hostName, "wirelessScan", body);

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                // Reset the action
                this.currentAction = prevAction;
                return bRetCode ? TransferResults.Success : TransferResults.Error;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                return TransferResults.Error;
            }
        }

        /// <summary>
        /// change wifi module type
        /// </summary>
        /// <param name="transferSettings">Transfer settings(device name)</param>
        /// <param name="hostName">Host name</param>
        /// <param name="moduleType">module type</param>
        /// <returns>result</returns>
        public async Task<TransferResults> ChangeWifiModuleTypeAsync(string transferSettings, string hostName, string moduleType)
        {
            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                return TransferResults.Error;
            }
            try
            {
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                //initializing the dictionary for sending data
                var body = new Dictionary<string, object>();
                // moduleType is sent as given, with no check against the "AP" or "STA" values that
                // the fixed-mode setters use.
                body["WIFIMode"] = moduleType;

                // Call TransferClientLib methods which are going to set the wirelessWifiSetting  parameters to device
                bRetCode = await this.runtimeLayer.PostWirelessWifiSettingAsync(hostName, "wirelessModule", body);

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                // Reset the action
                this.currentAction = prevAction;
                return bRetCode ? TransferResults.Success : TransferResults.Error;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                return TransferResults.Error;
            }
        }

        /// <summary>
        /// connect to wifi
        /// </summary>
        /// <param name="transferSettings">Transfer settings(device name)</param>
        /// <param name="hostName">Host name</param>
        /// <param name="networkName">Network name</param>
        /// <param name="password">password</param>
        /// <returns>result</returns>
        public async Task<TransferResults> ConnectToNetworkAsync(string transferSettings, string hostName, string networkName, string password)
        {
            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                return TransferResults.Error;
            }
            try
            {
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                //initializing the dictionary for sending data
                var body = new Dictionary<string, object>();
                // encrypted is derived from the password alone. Null or "" gives false; any
                // non-empty text such as "abc" gives true. The password key is still sent in both
                // cases, holding null or "" for an open network.
                body["encrypted"] = !string.IsNullOrEmpty(password);
                body["ssid"] = networkName;
                // Sent even when empty. The encrypted flag above is what tells the device whether
                // a password applies.
                body["password"] = password;

                // Call TransferClientLib methods which are going to set the wirelessWifiSetting  parameters to device
                bRetCode = await this.runtimeLayer.PostWirelessWifiSettingAsync(hostName, "wirelessConnect", body);

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                // Reset the action
                this.currentAction = prevAction;

                return bRetCode ? TransferResults.Success : TransferResults.Error;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                return TransferResults.Error;
            }
        }

        /// <summary>
        /// dis connect from wifi
        /// </summary>
        /// <param name="transferSettings">Transfer settings(device name)</param>
        /// <param name="hostName">Host name</param>
        /// <returns>result</returns>
        public async Task<TransferResults> DisconnectCurrentNetworkAsync(string transferSettings, string hostName)
        {
            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                return TransferResults.Error;
            }
            try
            {
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                //initializing the dictionary for sending data
                var body = new Dictionary<string, object>();
                // Disconnect posts to the same "wirelessConnect" endpoint as connect. The two
                // differ only by the body, which carries just DoDisconnectAP and no ssid or
                // password.
                body["DoDisconnectAP"] = true;

                // Call TransferClientLib methods which are going to set the wirelessWifiSetting  parameters to device
                bRetCode = await this.runtimeLayer.PostWirelessWifiSettingAsync(hostName, "wirelessConnect", body);

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                // Reset the action
                this.currentAction = prevAction;

                return bRetCode ? TransferResults.Success : TransferResults.Error;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                return TransferResults.Error;
            }
        }

        /// <summary>
        /// set PLC acced control state
        /// </summary>
        /// <param name="transferSettings">Transfer settings(device name)</param>
        /// <param name="hostName">Host name</param>
        /// <param name="isPLCAccessEnabled">Is PLC Access enabled</param>
        /// <returns>TransferResult</returns>
        public async Task<TransferResults> SetPLCAccessControlStateAsync(string transferSettings, string hostName, bool isPLCAccessEnabled)
        {
            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                return TransferResults.Error;
            }
            try
            {
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                //initializing the dictionary for sending data
                var body = new Dictionary<string, object>();
                // PLC access control is sent on its own here, without WirelessModule or
                // DeviceEnable. SetWifiAPNetworkAsync sends the same key together with the AP
                // settings.
                body["PLCAccessControl"] = isPLCAccessEnabled;

                // Call TransferClientLib methods which are going to set the wirelessWifiSetting  parameters to device
                bRetCode = await this.runtimeLayer.PostWirelessWifiSettingAsync(hostName, "wirelessModule", body);

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                // Reset the action
                this.currentAction = prevAction;

                return bRetCode ? TransferResults.Success : TransferResults.Error;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                return TransferResults.Error;
            }
        }

        /// <summary>
        /// Wifi sta set network
        /// </summary>
        /// <param name="transferSettings">Transfer settings(device name)</param>
        /// <param name="hostName">Host name</param>
        /// <param name="setting">network setting</param>
        /// <returns>Transfer Result</returns>
        public async Task<TransferResults> SetWifiSTANetworkDHCPAsync(string transferSettings, string hostName, WirelessModuleSetting setting)
        {
            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                return TransferResults.Error;
            }
            try
            {
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                //initializing the dictionary for sending data
                var body = new Dictionary<string, object>();
                body["DHCPEnable"] = setting.DHCPEnable;

                // Static STA addresses are sent only when DHCP is off. With DHCP on, the body
                // holds DHCPEnable alone. The body also carries no WirelessModule key, unlike the
                // AP, STA and 4G calls.
                if (!setting.DHCPEnable)
                {
                    body["STAIPAddress"] = setting.STAIPAddress;
                    body["STAIPMask"] = setting.STAIPMask;
                    // The gateway goes out with the address and mask as one set. All three are
                    // read from setting without any check.
                    body["STAIPGateway"] = setting.STAIPGateway;
                }

                // Call TransferClientLib methods which are going to set the wirelessWifiSetting  parameters to device
                bRetCode = await this.runtimeLayer.PostWirelessWifiSettingAsync(hostName, "wirelessModule", body);

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                // Reset the action
                this.currentAction = prevAction;

                return bRetCode ? TransferResults.Success : TransferResults.Error;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                return TransferResults.Error;
            }
        }

        /// <summary>
		/// set wifi AP network
		/// </summary>
		/// <param name="transferSettings">Transfer settings(device name)</param>
		/// <param name="hostName">Host name</param>
		/// <param name="setting">network setting</param>
		/// <returns>Transfer Result</returns>
		public async Task<TransferResults> SetWifiAPNetworkAsync(string transferSettings, string hostName, WirelessModuleSetting setting)
        {
            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                return TransferResults.Error;
            }
            try
            {
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                //initializing the dictionary for sending data
                var body = new Dictionary<string, object>();
                // Device enable is sent in every case, so disabling Wi-Fi needs no other field.
                body["WirelessModule"] = "WIFI";
                body["DeviceEnable"] = setting.IsDeviceEnabled;

                // When the device is disabled, only the module name and DeviceEnable false are
                // sent. None of the AP fields below go out in that case.
                if (setting.IsDeviceEnabled)
                {
                    // The mode is fixed to "AP" whenever the device is enabled.
                    // ChangeWifiModuleTypeAsync is the call that sends a caller-chosen mode.
                    body["WIFIMode"] = "AP";
                    body["PLCAccessControl"] = setting.PLCAccessControl;
                    body["APName"] = setting.APName;
                    body["APEncryptionMode"] = setting.APEncryptionMode;
                    body["APPassword"] = setting.APPassword;
                    body["APIPAddress"] = setting.APIPAddress;
                    body["APIPMask"] = setting.APIPMask;
                    // Address, mask and gateway are sent as given. No format check is made on them
                    // here.
                    body["APIPGateway"] = setting.APIPGateway;
                }

                // Call TransferClientLib methods which are going to set the wirelessWifiSetting  parameters to device
                bRetCode = await this.runtimeLayer.PostWirelessWifiSettingAsync(hostName, "wirelessModule", body);

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                // Reset the action
                this.currentAction = prevAction;

                return bRetCode ? TransferResults.Success : TransferResults.Error;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                return TransferResults.Error;
            }
        }

        /// <summary>
		/// set wifi Internet of things network
		/// </summary>
		/// <param name="transferSettings">Transfer settings(device name)</param>
		/// <param name="hostName">Host name</param>
		/// <param name="setting">network setting</param>
		/// <returns>Transfer Result</returns>
		public async Task<TransferResults> SetIOTNetworkAsync(string transferSettings, string hostName, WirelessModuleSetting setting)
        {
            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                return TransferResults.Error;
            }
            try
            {
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                //initializing the dictionary for sending data
                var body = new Dictionary<string, object>();
                body["WirelessModule"] = "WAN";

                // When WanTransmission is true, only that flag is sent next to the module name,
                // and no address fields go out. When it is false, the full WAN address and DNS set
                // is sent, with WanTransmission false included.
                if (setting.WanTransmission)
                {
                    body["WanTransmission"] = setting.WanTransmission;
                }
                else
                {
                    // DHCP and static addresses are sent together. The flag is passed as well as
                    // the address values.
                    body["WanDHCPEnable"] = setting.WanDHCPEnable;
                    body["WanIPAddress"] = setting.WanIPAddress;
                    body["WanIPMask"] = setting.WanIPMask;
                    body["WanIPGateway"] = setting.WanIPGateway;
                    // The DNS enable flag and the DNS value are sent together, as given.
                    body["WanDnsEnable"] = setting.WanDnsEnable;
                    body["WanDns"] = setting.WanDns;
                    // WanTransmission is sent on both branches. Here it is always false, since
                    // this is the else side of the check above.
                    body["WanTransmission"] = setting.WanTransmission;
                }

                // Call TransferClientLib methods which are going to set the wirelessWifiSetting  parameters to device
                bRetCode = await this.runtimeLayer.PostWirelessWifiSettingAsync(hostName, "wirelessModule", body);

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                // Reset the action
                this.currentAction = prevAction;

                return bRetCode ? TransferResults.Success : TransferResults.Error;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                return TransferResults.Error;
            }
        }

        /// <summary>
        /// set wifi STA network
        /// </summary>
        /// <param name="transferSettings">Transfer settings(device name)</param>
        /// <param name="hostName">Host name</param>
        /// <param name="setting">network setting</param>
        /// <returns>Transfer Result</returns>
        public async Task<TransferResults> SetWifiSTANetworkAsync(string transferSettings, string hostName, WirelessModuleSetting setting)
        {
            //Initialize some places for call device, return false if this device not initialized
            bool ret = await InitializeAndPingAsync(transferSettings, hostName);

            //if not success, don't run continue 
            if (!ret)
            {
                return TransferResults.Error;
            }
            try
            {
                var bRetCode = false;

                //Store previos action before changing it, because we will set it back once this 
                // transfer operationcompleted. 
                var prevAction = this.currentAction;

                // Giving current transfer action as WirelessModuleSettings
                this.currentAction = TransferAction.WirelessModuleSetting;

                //initializing the dictionary for sending data
                var body = new Dictionary<string, object>();
                // The module name and DeviceEnable are always part of the body, whether or not STA
                // mode is added below.
                body["WirelessModule"] = "WIFI";
                body["DeviceEnable"] = setting.IsDeviceEnabled;

                if (setting.IsDeviceEnabled)
                {
                    // Mode "STA" is sent only together with DeviceEnable true. A disabled device
                    // gets only the module name and the enable flag.
                    body["WIFIMode"] = "STA";
                }

                // Call TransferClientLib methods which are going to set the wirelessWifiSetting  parameters to device
                bRetCode = await this.runtimeLayer.PostWirelessWifiSettingAsync(hostName, "wirelessModule", body);

                // get last transfer result
                this.lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_OK : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                // Reset the action
                this.currentAction = prevAction;

                return bRetCode ? TransferResults.Success : TransferResults.Error;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                return TransferResults.Error;
            }
        }

        /// <summary>
        /// Common precheck for every wireless call. Its steps run in a fixed order: register the
        /// categories, pick the online settings category, clear that category's errors, and reset
        /// the per-call flags. Only after that does it test the device. The result is true only
        /// when the device reports Online. Callers return Error right away on false and never touch
        /// currentAction in that case.
        /// </summary>
        private async Task<bool> InitializeAndPingAsync(string transferSettings, string hostName)
        {
            RegisterCategories();
            // The category is chosen after RegisterCategories has run and before ClearCategory.
            // The clear below therefore acts on the online settings category, not on the initial
            // value of currentCategory.
            this.currentCategory = this.categoryOnlineSettings;

            ErrorService.ClearCategory(this.currentCategory);

            //
            // Initialize members 
            //
            errorMessagePrinted = false;
            // These flags are reset before the transferSettings check. Even a call that fails that
            // check leaves them cleared for the next operation.
            bCancelled = false;

            //
            // Some checks
            //
            if (string.IsNullOrEmpty(transferSettings))
            {
                // An empty or null transferSettings fails here before any network call. This path
                // does not write lastTransferResult, so that field keeps the value left by the
                // previous operation. transferSettings is only checked for emptiness here and is
                // not otherwise used; hostName is not checked at all.
                return false;
            }

            //
            // Pre-flight checks
            //

            try
            {
                var reachableResult = await runtimeLayer.DeviceConnectableTestAsync(hostName);
                // Only DeviceOnlineState.Online lets the operation go on. Every other state is
                // treated as unreachable and recorded as ENTRCE_CONNECTFAILED, so a later read of
                // lastTransferResult can tell this apart from a failed post.
                if (reachableResult == DeviceOnlineState.Online)
                {
                    return true;
                }

                this.lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                // A thrown connectivity test is logged and reported as not reachable. Unlike the
                // not-online branch, it does not set lastTransferResult.
                return false;
            }
        }
    }
}
