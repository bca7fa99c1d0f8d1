/*
 * These operations query and configure a connected device through the runtime layer and the
 * transfer client: reading a device's name and firmware version, describing a firmware image,
 * restoring a device from an archive, and writing online settings (boot screen, network discovery,
 * remote account, runtime date and time). They share the fields lastTransferResult,
 * errorMessagePrinted, bCancelled, currentCategory and currentAction. Most entry points first
 * reset the per-call flags and turn the link strings into a link parameter or host name, often
 * checking that the device can be reached. They then switch currentAction for the device call and
 * map its boolean outcome onto lastTransferResult and a TransferResults value. Restore can also
 * split an archive into a headerless service part and an embedded project part before handing both
 * to the runtime layer.
 */
#pragma warning disable 1591

using System;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using Microsoft.Win32;

using Siemens.Welrator.Hmi.Utah.Framework;
using Siemens.Welrator.Hmi.Utah.Common;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.DosLayer;
using Siemens.Welrator.Hmi.Utah.SchemaUtils;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using Siemens.Welrator.Hmi.Utah.Transfer;

using Siemens.Welrator.Hmi.Utah.WinCCFlexible;
using Siemens.Welrator.Hmi.Utah.WinCCFlexible.FileSystem;
using Siemens.Welrator.Hmi.Utah.Text;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// Managed version of WinCC-Flexible transfer service to transfer files to device.
    /// </summary>
    public partial class TransferService2 : ITransferService2
    {
        #region --== Overrides ==--

        /// <summary>
        /// Gets the device's name and version by reading its information over the link parameter
        /// chosen from deviceLink. The name must match the internal name of the requested type.
        /// When imagePath is given, it also reports whether the device is ready for an OS update
        /// from that image. Any exception is logged, reported with the TransferException text and
        /// yields Failed.
        /// </summary>
        public async Task<QueryStatusResult> QueryStatusAsync(string deviceType, string deviceLink, string imagePath = "")
        {
            // bRet stays Failed unless the whole path reaches the success assignment; the catch
            // block falls through to return it unchanged.
            QueryStatusResult bRet = new QueryStatusResult(TransferResults.Failed);

            // The result starts as connect-failed, so any early return that does not overwrite it
            // reports a connection failure.
            lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
            // These per-call flags are shared fields, so each operation clears them before it
            // starts.
            errorMessagePrinted = false;
            bCancelled = false;

            // Load resources
            ResourceManager resources = UtahApplication.CachedResourceManager(typeof(TransferService));
            ResourceManager resources2 = UtahApplication.CachedResourceManager(typeof(TransferService2));

            MultiLanguageString deviceResetInfoLine = new MultiLanguageString("OSUpdateInfoLine", typeof(TransferService));

            // Get current LCID
            int currentLCID = Thread.CurrentThread.CurrentUICulture.LCID;

            string responseFilePath = Path.Combine(Path.GetTempPath(), "QueryStatus.Response");

            string sDeviceType = String.Empty;
            string sDeviceLink = String.Empty;
            string sDeviceLinkParam = String.Empty;

            try
            {
                // deviceType is expected as "KEY=value", for example "DEVICE=TP 900"; everything
                // after the first '=' is kept, and without an '=' the type stays empty unless a
                // DEVICE entry in deviceLink sets it.
                int deviceTypeIndex = deviceType.IndexOf('=');
                if (deviceTypeIndex > -1)
                {
                    sDeviceType = deviceType.Substring(deviceTypeIndex + 1);
                }

                // deviceLink is a ';'-separated list of KEY=value entries; unknown keys are
                // ignored, an entry without '=' becomes a key with an empty value, and a repeated
                // key overwrites the earlier value.
                string [] deviceConnections = deviceLink.Split(new char [] {';'});
                string sInterface = string.Empty;
                string sMPIAddress = string.Empty;
                string sBaudrate = string.Empty;
                string sMode = string.Empty;
                foreach (var conn in deviceConnections)
                {
                    string key = string.Empty;
                    string value = string.Empty;
                    // Only the first '=' splits key from value, so a value may itself contain '='.
                    int separatorIndex = conn.IndexOf('=');
                    if (separatorIndex > -1)
                    {
                        key = conn.Substring(0, separatorIndex);
                        value = conn.Substring(separatorIndex + 1);
                    }
                    else
                    {
                        key = conn;
                    }

                    switch (key)
                    {
                        case "INTERFACE":
                            sInterface = value;
                            break;
                        case "PARAMS":
                            // PARAMS holds up to three '#'-separated positional fields: first into
                            // sMPIAddress, second into sBaudrate, third into sMode; missing
                            // trailing fields leave the empty defaults, e.g. "2#187500" gives "2",
                            // "187500" and an empty sMode.
                            string [] split = value.Split('#');
                            if (split.Length > 0)
                            {
                                sMPIAddress = split[0];
                                if (split.Length > 1)
                                {
                                    sBaudrate = split[1];
                                    if (split.Length > 2)
                                    {
                                        sMode = split[2];
                                    }
                                }
                            }
                            break;
                        case "OTHER":
                            break;
                        // A DEVICE entry in the link string overrides any type taken from the
                        // deviceType argument.
                        case "DEVICE":
                            sDeviceType = value;
                            break;
                        default:
                            break;
                    }
                }

                // set relevant linkparams
                if (sInterface == DEVICEMODESERIAL)
                {
                    sDeviceLinkParam = sBaudrate;
                }
                else if (sInterface == DEVICEMODEMPI)
                {
                    sDeviceLinkParam = sMPIAddress;
                }
                else if (sInterface == DEVICEMODEETHERNET)
                {
                    sDeviceLinkParam = sBaudrate;

                    // Only Ethernet is probed before the device is contacted; a failed probe marks
                    // connect-failed, signals the finished handler with false and returns without
                    // a device read.
                    if (!await DeviceConnectableTestAsync(sDeviceLinkParam))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                        TransferFinishedHandler(false);
                        return new QueryStatusResult(TransferResults.Failed);
                    }
                }
                else if (sInterface == DEVICEMODEUSB)
                {
                    sDeviceLinkParam = string.Empty;
                }
                else if (sInterface == DEVICEMODEUSBSERIAL)
                {
                    sDeviceLinkParam = string.Empty;
                }
                else if (sInterface == DEVICEMODESERIALPPI)
                {
                    // PPI needs both the first and second PARAMS fields to be non-blank; otherwise
                    // the result is no-valid-settings.
                    if (string.IsNullOrWhiteSpace(sMPIAddress) ||
                        string.IsNullOrWhiteSpace(sBaudrate))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_NOVALIDSETTINGS;
                        TransferFinishedHandler(false);
                        return new QueryStatusResult(TransferResults.Failed);
                    }
                    sDeviceLinkParam = sBaudrate;
                }
                else if (sInterface == DEVICEMODEHTTP)
                {
                    sDeviceLinkParam = sMPIAddress;
                }
                else
                {
                    // Any other interface, including an empty one when no INTERFACE entry exists,
                    // reports NoValidSettings and fails.
                    string noValidSettingsLine = resources.GetString("NoValidSettings");
                    TransferErrorHandler(noValidSettingsLine);
                    return new QueryStatusResult(TransferResults.Failed);
                }

                string sCommand = "/GET_DEVICE_STATUS " +
                    " /RESPONSE_FILE " + responseFilePath;

                // The internal name is used twice below: for the OS-update readiness check and for
                // comparing against the name reported by the device.
                string internalDeviceName = LookUpProSaveName(sDeviceType);

                // The previous action is remembered and put back once the query has passed the
                // name check.
                TransferAction previousAction = currentAction;
                currentAction = TransferAction.QueryStatus;

                // Item1 of the result tells whether the read succeeded and Item2 carries the
                // device information; for USB links the link parameter is an empty string.
                var result = await TransferClientLib.TransferClient.Instance.GetDeviceInformationAsync(sDeviceLinkParam, @"WINCC_FLEXIBLE_SMART");
                if (!result.Item1)
                {
                    lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                    return new QueryStatusResult(TransferResults.Failed);
                }

                var deviceInfo = result.Item2;

                // The image check runs in addition to the status query, not instead of it: after
                // publishing the image text and signalling finished, the method still goes on to
                // compute name and version.
                if (!String.IsNullOrEmpty(imagePath))
                {
                    ESObject es = default(ESObject);

                    if (RuntimeLayer.GetESObject(imagePath, ref es))
                    {
                        string firmwareInfoLine = string.Empty;
                        string strDeviceResetCap;
                        // An empty firmwareInfoLine from the readiness check is shown as the
                        // OMS_FILE_LOAD_ERROR text, while the call still finishes as succeeded.
                        RuntimeLayer.IsReadyForOSUpdate(internalDeviceName, deviceInfo, es, out strDeviceResetCap, out firmwareInfoLine);

                        if (!string.IsNullOrEmpty(firmwareInfoLine))
                        {
                            SetInfoText(firmwareInfoLine);
                        }
                        else
                        {
                            SetInfoText(resources2.GetString(@"OMS_FILE_LOAD_ERROR"));
                        }
                        TransferFinished(ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED);
                    }
                    else
                    {
                        // An image that cannot be loaded finishes as failed here, yet the status
                        // query itself can still return Succeeded.
                        SetInfoText(resources2.GetString(@"OMS_FILE_LOAD_ERROR"));
                        TransferFinished(ENTRCE_RESULT_EX.ENTRCE_FAILED);
                    }
                }

                string name = ParseDeviceName(deviceInfo.DeviceName);
                string version = string.Empty;

                if (!String.IsNullOrWhiteSpace(deviceInfo.ReleaseNumber))
                {
                    string[] versionParts = deviceInfo.ReleaseNumber.Split('.');

                    Regex rNum = new Regex("[0-9]+");

                    // try to convert buildversion part if string is to long
                    if (versionParts.Length > 4)
                    {
                        versionParts = deviceInfo.ReleaseNumber.TrimStart('V')
                                                .Substring(0, 11).Split('.');
                    }

                    foreach (var part in versionParts)
                    {
                        var match = rNum.Match(part);
                        if (match.Success)
                        {
                            version += System.Convert.ToInt32(match.Value).ToString(CultureInfo.CurrentCulture) +
                                    ".";
                        }
                    }
                    // The loop appends a '.' after every number, so the trailing one is trimmed;
                    // with no numeric parts the version stays empty.
                    version = version.TrimEnd('.');
                }

                // A blank device name is accepted; a non-blank name that differs from the internal
                // name, ignoring case, marks wrong-device and fails.
                if (!string.IsNullOrWhiteSpace(name) &&
                    !name.Equals(internalDeviceName, StringComparison.InvariantCultureIgnoreCase))
                {
                    lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_TGTWRONGDEVICE;
                    return new QueryStatusResult(TransferResults.Failed);
                }

                lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED;
                currentAction = previousAction;

                // The success result carries the parsed name and the normalised version string.
                bRet = new QueryStatusResult(TransferResults.Succeeded, name, version);
            }
            catch (Exception e)
            {
                LogHelper.LogException(this, e);

                string transferExceptionLine = resources.GetString("TransferException");
                TransferErrorHandler(transferExceptionLine);
            }

            return bRet;
        }

        /// <summary>
        /// Describes the device connection and a firmware image. It extracts the IP and interface
        /// from deviceLink, confirms that the device answers an information read, then publishes a
        /// text block of device settings plus the image's build version and build date. It reports
        /// Succeeded once the device is reachable, even when the image cannot be loaded.
        /// </summary>
        public async Task<TransferResults> GetFirmwareInfoAsync(string deviceType, string deviceLink, string imagePath)
        {
            // Load resources
            ResourceManager resources = UtahApplication.CachedResourceManager(typeof(TransferService2));

            // Parse the 'deviceLink' string to extract IP address
            Match ipMatch = System.Text.RegularExpressions.Regex.Match(deviceLink, @"(?<=PCNAME#)(\d{1,3}\.){3}(\d{1,3})(?=;|#)");
            // The IP must be a dotted group of 1–3 digit numbers right after "PCNAME#" and
            // followed by ';' or '#'; the interface is the text after "INTERFACE=" and needs a
            // closing ';'. If either is missing, the call finishes as failed without touching
            // lastTransferResult.
            Match interfaceMatch = System.Text.RegularExpressions.Regex.Match(deviceLink, @"(?<=INTERFACE=)[^;]*(?=;)");

            if (!ipMatch.Success || !interfaceMatch.Success)
            {
                TransferFinished(ENTRCE_RESULT_EX.ENTRCE_FAILED);
                return TransferResults.Failed;
            }

            // Extract IP address and interface type from the linkInformation
            string sIP = ipMatch.Value;
            string interfaceType = interfaceMatch.Value;

            // deviceType e.g. "DEVICE=TP 900"
            // Extract the device name from the device type
            string devType = deviceType.Replace("DEVICE=", "");
            // Only the device type is mapped; the connection is identified by the extracted IP
            // rather than by a link parameter.
            string internalDeviceName = LookUpProSaveName(devType);

            // Read the device information to check the connection
            var res = await TransferClientLib.TransferClient.Instance.GetDeviceInformationAsync(sIP, @"WINCC_FLEXIBLE_SMART");
            // An unreachable device is reported both through TransferFinished and through
            // lastTransferResult as connect-failed.
            if (!res.Item1)
            {
                TransferFinished(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
                lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                return TransferResults.Failed;
            }

            // Append the device settings, including the device name and IP address
            StringBuilder devInfoText = new StringBuilder();
            devInfoText.AppendLine(resources.GetString("DeviceSettingText_Setting"));
            devInfoText.AppendLine("==============");
            devInfoText.AppendLine($"{resources.GetString("DeviceSettingText_DeviceType")}: {internalDeviceName}");
            // The connection line reads as "<Interface> (<ip>)", with the interface text passed
            // through CapitalizeFirstLetter.
            devInfoText.AppendLine($"{resources.GetString("DeviceSettingText_Connection")}: {CapitalizeFirstLetter(interfaceType, true)} ({sIP})");
            
            ESObject es = default(ESObject);

            // The settings text is published only together with the image section; if the image
            // cannot be loaded, only the OMS_FILE_LOAD_ERROR text is shown and the settings text
            // is discarded.
            if (RuntimeLayer.GetESObject(imagePath, ref es))
            {                                
                devInfoText.AppendLine();
                devInfoText.AppendLine(resources.GetString("DeviceImageText_ImageInfo"));
                devInfoText.AppendLine("=================");
                devInfoText.AppendLine($"{resources.GetString("DeviceImageText_ImageVersion")}: {es.Version_Build}");
                devInfoText.AppendLine($"{resources.GetString("DeviceinformationText_CreationDate")}: {es.Version_BuildDate}");
                SetInfoText(devInfoText.ToString());
            }
            else
            {
                SetInfoText(resources.GetString("OMS_FILE_LOAD_ERROR"));
            }

            // Success is signalled whether or not the image loaded, because only reachability
            // decides the result.
            TransferFinished(ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED);
            return TransferResults.Succeeded;
        }

        /// <summary>
        /// Resets the device's boot screen through the runtime layer. Like the other
        /// online-settings methods, it switches the error category, clears that category and the
        /// per-call flags. transferSettings is only checked for emptiness, and an empty value fails
        /// without contacting the device. Exceptions are logged and give Failed.
        /// </summary>
        public async Task<TransferResults> ResetBootScreen(string transferSettings, string deviceType, string hostName)
        {
            RegisterCategories();
            currentCategory = categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;
            bCancelled = false;

            ResourceManager resources = UtahApplication.CachedResourceManager(typeof(TransferService));

            if (!String.IsNullOrEmpty(transferSettings))
            {
                try
                {
                    // The reachability probe uses hostName directly; a failure marks
                    // connect-failed and calls the finished handler with false.
                    if (!await DeviceConnectableTestAsync(hostName))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                        TransferFinishedHandler(false);
                        return TransferResults.Failed;
                    }

                    bool success = false;

                    // currentAction is set to StartScreen for the duration of the runtime call and
                    // then put back to its previous value.
                    TransferAction action = currentAction;
                    currentAction = TransferAction.StartScreen;

                    success = await runtimeLayer.ResetBootScreenAsync(hostName);

                    // The boolean outcome is mirrored into lastTransferResult and into the
                    // returned TransferResults.
                    lastTransferResult = success ? ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                    currentAction = action;

                    return success ? TransferResults.Succeeded : TransferResults.Failed;
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(this, ex);
                    return TransferResults.Failed;
                }
            }
            else
            {
                return TransferResults.Failed;
            }
        }


        /// <summary>
        /// Restores a device from an archive, or only reports the archive's firmware information
        /// when restoreFile carries the GET_FILE_INFO marker. A real restore asks for confirmation
        /// with an OK/Cancel box first. It may split the archive into a headerless service part and
        /// a project part, then hands everything to the runtime layer. OutOfMemoryException is
        /// rethrown; other exceptions are logged and give Failed.
        /// </summary>
        public TransferResults Restore(string deviceType, string deviceLink, string restoreFile)
        {
            RegisterCategories();
            currentCategory = categoryRestore;
            ErrorService.ClearCategory(currentCategory);

            TransferResults bRet = TransferResults.Failed;

            // The result defaults to failed, unlike QueryStatusAsync, which starts from
            // connect-failed.
            lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_FAILED;
            errorMessagePrinted = false;
            bCancelled = false;

            // Load resources
            ResourceManager resources = UtahApplication.CachedResourceManager(typeof(TransferService));
            ResourceManager resources2 = UtahApplication.CachedResourceManager(typeof(TransferService2));

            // this string will be modified later, either with or without device name
            MultiLanguageString restoreInfoLine = new MultiLanguageString("RestoreInfoLine", typeof(TransferService2));

            // get current LCID
            int currentLCID = Thread.CurrentThread.CurrentUICulture.LCID;

            string sDeviceType = string.Empty;
            string sDeviceLink = String.Empty;
            string sDeviceLinkParam = String.Empty;

            try
            {                
                int deviceTypeIndex = deviceType.IndexOf('=');
                if (deviceTypeIndex > -1)
                {
                    sDeviceType = deviceType.Substring(deviceTypeIndex + 1);
                }

                string[] deviceConnections = deviceLink.Split(new char[] { ';' });
                string sInterface = string.Empty;
                string sMPIAddress = string.Empty;
                string sBaudrate = string.Empty;
                string sMode = string.Empty;
                string sAPName = string.Empty;

                foreach (var conn in deviceConnections)
                {
                    string key = string.Empty;
                    string value = string.Empty;
                    int separatorIndex = conn.IndexOf('=');
                    if (separatorIndex > -1)
                    {
                        key = conn.Substring(0, separatorIndex);
                        value = conn.Substring(separatorIndex + 1);
                    }
                    else
                    {
                        key = conn;
                    }

                    switch (key)
                    {
                        case "INTERFACE":
                            sInterface = value;
                            break;
                        case "PARAMS":
                            string[] split = value.Split('#');
                            if (split.Length > 0)
                            {
                                sMPIAddress = split[0];
                                if (split.Length > 1)
                                {
                                    sBaudrate = split[1];
                                    if (split.Length > 2)
                                    {
                                        sMode = split[2];
                                    }
                                }
                            }
                            break;
                        case "OTHER":
                            break;
                        case "DEVICE":
                            sDeviceType = value;
                            break;
                        default:
                            break;
                    }
                }

                // With a known device type, the info line gets the official device name plus a
                // link description. Serial and PPI describe the link by the first PARAMS field,
                // and every other interface by the interface value itself. There is no
                // reachability probe on this path.
                if (sDeviceType != string.Empty)
                {
                    restoreInfoLine += " (" + LookUpOfficialName(sDeviceType) + ") ";
                    // set relevant linkparams
                    if (sInterface == DEVICEMODESERIAL)
                    {
                        sDeviceLink = sMPIAddress;
                        sDeviceLinkParam = sBaudrate;
                    }
                    else if (sInterface == DEVICEMODEMPI)
                    {
                        sDeviceLink = sInterface;
                        sDeviceLinkParam = sMPIAddress;
                    }
                    else if (sInterface == DEVICEMODEETHERNET)
                    {
                        sDeviceLink = sInterface;
                        sDeviceLinkParam = sBaudrate;
                    }
                    else if (sInterface == DEVICEMODES7ETHERNET)
                    {
                        sDeviceLink = sInterface;
                        sDeviceLinkParam = sBaudrate;
                    }
                    else if (sInterface == DEVICEMODEUSB)
                    {
                        sDeviceLink = sInterface;
                        sDeviceLinkParam = string.Empty;
                    }
                    else if (sInterface == DEVICEMODEUSBSERIAL)
                    {
                        sDeviceLink = sInterface;
                        sDeviceLinkParam = string.Empty;
                    }
                    else if (sInterface == DEVICEMODESERIALPPI)
                    {
                        if (string.IsNullOrWhiteSpace(sMPIAddress) ||
                            string.IsNullOrWhiteSpace(sBaudrate))
                        {
                            lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_NOVALIDSETTINGS;
                            TransferFinishedHandler(false);
                            return TransferResults.Failed;
                        }
                        sDeviceLink = sMPIAddress;
                        sDeviceLinkParam = sBaudrate;
                    }
                    else if (sInterface == DEVICEMODEHTTP)
                    {
                        sDeviceLink = sInterface;
                        sDeviceLinkParam = sMPIAddress;
                    }
                    else
                    {
                        // Unlike QueryStatusAsync, the NoValidSettings text is taken from the
                        // TransferService2 resources.
                        string noValidSettingsLine = resources2.GetString("NoValidSettings");
                        TransferErrorHandler(noValidSettingsLine);
                        return TransferResults.Failed;
                    }
                    // The finished line is the restore text, " (<official name>) ", then the link
                    // value, ": " and the link parameter, sent through GetFriendlyLinkInfo at Info
                    // level.
                    restoreInfoLine += sDeviceLink + ": " + sDeviceLinkParam;
                    SilentTransferMessageHandler(GetFriendlyLinkInfo(restoreInfoLine.ToString(), false),
                                                    MessageLevels.Info);
                }
                else
                {
                    // Without a device type, the whole deviceType argument is kept and the link
                    // description falls back to COM1 at 115200.
                    sDeviceType = deviceType;
                    sDeviceLink = "COM1";
                    sDeviceLinkParam = "115200";
                }

                bool res = false;
                string restoreMediaFile = string.Empty;

                // A restoreFile such as "backup.psb GET_FILE_INFO" loses the marker and trailing
                // whitespace, leaving "backup.psb"; the action then becomes RestoreFileInfo, so
                // only information is reported.
                if (restoreFile.IndexOf("GET_FILE_INFO") > -1)
                {
                    currentAction = TransferAction.RestoreFileInfo;
                    restoreMediaFile = restoreFile.Replace("GET_FILE_INFO", "").TrimEnd();
                }
                else
                {
                    currentAction = TransferAction.Restore;
                    restoreMediaFile = restoreFile;
                }

                string firmwareInfo;
                ESObject es;
                // GetRestoreFileInfo supplies the firmware text and the ESObject used below; if it
                // fails, the RestoreFileInfoException text is shown and the call finishes as
                // failed with res still false.
                if (GetRestoreFileInfo(resources2, restoreMediaFile, out firmwareInfo, out es))
                {
                    // abort if we only need infomration from archive
                    if (currentAction == TransferAction.RestoreFileInfo)
                    {
                        // inform client
                        if (!string.IsNullOrEmpty(firmwareInfo))
                        {
                            SetInfoText(firmwareInfo);
                        }
                        else
                        {
                            SetInfoText(resources2.GetString(@"OMS_FILE_LOAD_ERROR"));
                        }

                        res = true;
                        TransferFinished(ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED);
                    }
                    else
                    {
                        // A return value of 1 from the message box counts as confirmation; any
                        // other answer shows the user-cancelled text and is reported as a success.
                        if (TransferMessageBoxHandler(resources.GetString("TargetAttention"), resources.GetString("CategoryRestore"),
                                MessageBoxButtons.OKCancel, MessageBoxIcons.Question, 2) == 1)
                        {
                            string epjFilePath = string.Empty;

                            // Artifact_RestoreAfter holds JSON for RestoreProjectConfig; invalid
                            // JSON throws and lands in the outer catch. Only when DoRestoreSource
                            // is set is the archive split.
                            if (!string.IsNullOrEmpty(es.Artifact_RestoreAfter))
                            {
                                RestoreProjectConfig projConfig =
                                    System.Text.Json.JsonSerializer.Deserialize<RestoreProjectConfig>(es.Artifact_RestoreAfter);
                                if (projConfig != null && projConfig.DoRestoreSource)
                                {
                                    // A fresh randomly named directory under the temp path holds
                                    // both parts and is recorded in tempDirectoriesToDelete, which
                                    // is created on first use.
                                    String tempZipName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));
                                    if (!Directory.Exists(tempZipName))
                                    {
                                        Directory.CreateDirectory(tempZipName);
                                    }
                                    (tempDirectoriesToDelete ??= new List<string>()).Add(tempZipName);
                                    // The service part gets a .psb extension and the project part
                                    // the project zip extension; both names are random, so
                                    // repeated restores do not collide.
                                    String headerlessFileName = Path.Combine(tempZipName, Path.ChangeExtension(Path.GetRandomFileName(), "psb"));
                                    String tempEpjFileName = Path.Combine(tempZipName, Path.ChangeExtension(Path.GetRandomFileName(), TR_TRANSFER_PROJECT_ZIP_EXTN_NAME));

                                    // divide archive into two parts:
                                    // headerless igz file
                                    // epj file

                                    try
                                    {

                                        using (FileStream fs = new FileStream(restoreMediaFile, FileMode.Open, FileAccess.Read))
                                        {
                                            // The last SourceFileSize bytes of the archive are the
                                            // project file and everything before them is the
                                            // service archive, e.g. 10,000,000 bytes with a size
                                            // of 2,000,000 gives 8,000,000 bytes of .psb and
                                            // 2,000,000 bytes of project. A file shorter than that
                                            // size returns Failed here.
                                            int epjSize = projConfig.SourceFileSize;

                                            if (fs.Length < epjSize)
                                            {
                                                return TransferResults.Failed;
                                            }

                                            // first store headerless service archive
                                            using (FileStream headerlessFile = new FileStream(headerlessFileName, FileMode.Create, FileAccess.Write))
                                            {
                                                Byte[] buffer = new Byte[fs.Length - epjSize];
                                                // The service part is read into one buffer sized to
                                                // the archive length minus the project size, which
                                                // leaves the stream positioned at the start of the
                                                // project bytes.
                                                int read = fs.Read(buffer, 0, (int)(fs.Length - epjSize));
                                                headerlessFile.Write(buffer, 0, read);
                                            }

                                            // archive is still open, we only have to copy current read position to temporary epj file
                                            using (FileStream destinationStream = new FileStream(tempEpjFileName, FileMode.Create, FileAccess.Write))
                                            {
                                                // The rest of the stream, from the current position
                                                // to its end, is copied to the project file in
                                                // 4096-byte chunks.
                                                Byte[] buffer = new Byte[4096];

                                                int hadRead;
                                                while ((hadRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                                                {
                                                    destinationStream.Write(buffer, 0, hadRead);
                                                }
                                            }
                                        }

                                        // After a split, the restore uses the headerless part and
                                        // the project path; without a split, epjFilePath stays
                                        // empty and the original file is used.
                                        restoreMediaFile = headerlessFileName;
                                        epjFilePath = tempEpjFileName;
                                    }
                                    catch (Exception e)
                                    {
                                        // A failed split is logged and finished as failed before
                                        // the runtime layer is called.
                                        LogHelper.LogException(this, e);
                                        TransferFinished(ENTRCE_RESULT_EX.ENTRCE_FAILED);
                                        return TransferResults.Failed;
                                    }
                                }
                            }

                            // The runtime restore receives the second PARAMS field, the media
                            // file, the project path (possibly empty) and the archive's ESObject.
                            res = runtimeLayer.Restore(sBaudrate, restoreMediaFile, epjFilePath, es);
                        }
                        else
                        {
                            SetInfoText(resources.GetString("RequestCancelledByUser"));
                            TransferFinished(ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED);
                            res = true;
                        }
                    }
                }
                else
                {
                    SetInfoText(resources.GetString("RestoreFileInfoException"));
                    TransferFinished(ENTRCE_RESULT_EX.ENTRCE_FAILED);
                }

                // res is true for a confirmed restore that succeeded, for the info-only path, and
                // for a cancelled confirmation.
                bRet = res ? TransferResults.Succeeded : TransferResults.Failed;
            }
            catch (OutOfMemoryException)
            {
                // Out-of-memory, for example from the full-size buffer when splitting a large
                // archive, propagates instead of becoming a Failed result.
                throw;
            }
            catch (Exception e)
            {
                LogHelper.LogException(this, e);

                string transferExceptionLine = resources2.GetString("TransferException");
                TransferErrorHandler(transferExceptionLine);
            }

            return bRet;
        }

        /// <summary>
        /// Converts the bitmap to a PCX file named bootScreenName in a new temp folder and sends it
        /// to hostName as the boot screen. The finally block removes the folder on every exit from
        /// the try, including the early connect-failed return.
        /// </summary>
        public async Task<TransferResults> SetBootScreen(Bitmap sourceBitmap, string transferSettings, string deviceType, string bootScreenName, string hostName)
        {
            RegisterCategories();
            currentCategory = categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;
            bCancelled = false;

            ResourceManager resources = UtahApplication.CachedResourceManager(typeof(TransferService));

            if (!String.IsNullOrEmpty(transferSettings))
            {
                string tempPath = Path.GetTempPath();
                // The folder name is a new GUID in braces, so concurrent or repeated calls never
                // share a folder.
                string tempFolder = Path.Combine(tempPath, "{" + System.Guid.NewGuid().ToString() + "}");

                if (!System.IO.Directory.Exists(tempFolder))
                {
                    System.IO.Directory.CreateDirectory(tempFolder);
                }

                try
                {
                    if (!await DeviceConnectableTestAsync(hostName))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                        TransferFinishedHandler(false);
                        return TransferResults.Failed;
                    }

                    string imgPath = Path.Combine(tempFolder, bootScreenName);

                    // A PCX conversion failure raises PcxConverterException, which is caught
                    // separately to report the PcxConverterFail text before logging.
                    PcxConverter.Write(sourceBitmap, imgPath);

                    bool success = false;

                    TransferAction action = currentAction;
                    currentAction = TransferAction.StartScreen;

                    // currentAction is StartScreen only around the upload and is restored
                    // afterwards.
                    success = await runtimeLayer.SetBootScreenAsync(hostName, imgPath);
                    lastTransferResult = success ? ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                    currentAction = action;

                    return success ? TransferResults.Succeeded : TransferResults.Failed;
                }
                catch (PcxConverter.PcxConverterException pcxEx)
                {
                    TransferErrorHandler(new MultiLanguageString("PcxConverterFail", typeof(TransferService)).ToString());
                    LogHelper.LogException(this, pcxEx);
                    return TransferResults.Failed;
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(this, ex);
                    return TransferResults.Failed;
                }
                finally
                {
                    // remove created files
                    CleanPackNGoTempFiles(tempFolder);
                }
            }

            return TransferResults.Failed;
        }

        /// <summary>
        /// Switches network discovery on the device on or off by saving a settings dictionary with
        /// a single "NetworkDiscovery" entry holding the bool state. It follows the same category,
        /// flag, empty-settings and reachability steps as the other online-settings methods.
        /// </summary>
        public async Task<TransferResults> SetNetworkDiscoveryState(string transferSettings, string hostName, bool state)
        {
            
            RegisterCategories();
            currentCategory = categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;
            bCancelled = false;

            ResourceManager resources = UtahApplication.CachedResourceManager(typeof(TransferService));

            if (!String.IsNullOrEmpty(transferSettings))
            {
                try
                {
                    if (!await DeviceConnectableTestAsync(hostName))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                        TransferFinishedHandler(false);
                        return TransferResults.Failed;
                    }

                    bool success = false;

                    TransferAction action = currentAction;
                    // The settings write runs under the DateTime action, as in SetRemotePassword
                    // and SetRTDateTime.
                    currentAction = TransferAction.DateTime;

                    Dictionary<string, object> settings = new Dictionary<string, object>();

                    settings["NetworkDiscovery"] = state;

                    success = await runtimeLayer.SaveSettingAsync(hostName, settings);
                    lastTransferResult = success ? ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                    currentAction = action;

                    return success ? TransferResults.Succeeded : TransferResults.Failed;
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(this, ex);
                    return TransferResults.Failed;
                }
            }

            return TransferResults.Failed;
        }

        /// <summary>
        /// Changes or removes the remote account named "smart" on the device through a single
        /// settings entry.
        /// </summary>
        public async Task<TransferResults> SetRemotePassword(string transferSettings, string hostName, string password)
        {

            RegisterCategories();
            currentCategory = categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;
            bCancelled = false;

            ResourceManager resources = UtahApplication.CachedResourceManager(typeof(TransferService));

            if (!String.IsNullOrEmpty(transferSettings))
            {
                try
                {
                    if (!await DeviceConnectableTestAsync(hostName))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                        TransferFinishedHandler(false);
                        return TransferResults.Failed;
                    }

                    bool success = false;

                    TransferAction action = currentAction;
                    currentAction = TransferAction.DateTime;

                    Dictionary<string, object> settings = new Dictionary<string, object>();
                    // A null or empty password deletes the account; any other password replaces it
                    // with the value EncryptionHelper.SHA_512 returns, so the plain password
                    // itself is not placed in the settings.
                    if (String.IsNullOrEmpty(password))
                    {
                        settings["DeleteAccount"] = "smart";
                    }
                    else
                    {
                        settings["ModifyAccount"] = new { username = "smart", password = TransferClientLib.EncryptionHelper.SHA_512(password) };
                    }
                    success = await runtimeLayer.SaveSettingAsync(hostName, settings);
                    lastTransferResult = success ? ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                    currentAction = action;

                    return success ? TransferResults.Succeeded : TransferResults.Failed;
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(this, ex);
                    return TransferResults.Failed;
                }
            }

            return TransferResults.Failed;
        }

        /// <summary>
        /// Sets the device's runtime clock. The incoming dateTime is read as seconds after the
        /// unixEpoch field in local wall-clock time, then converted to seconds after the same epoch
        /// in UTC before it is saved under "DateTime".
        /// </summary>
        public async Task<TransferResults> SetRTDateTime(string transferSettings, string hostName, long dateTime)
        {
            RegisterCategories();
            currentCategory = categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;
            bCancelled = false;

            ResourceManager resources = UtahApplication.CachedResourceManager(typeof(TransferService));

            if (!String.IsNullOrEmpty(transferSettings))
            {
                try
                {
                    if (!await DeviceConnectableTestAsync(hostName))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                        TransferFinishedHandler(false);
                        return TransferResults.Failed;
                    }

                    bool success = false;

                    TransferAction action = currentAction;
                    currentAction = TransferAction.DateTime;

                    // Converting local time to UTC
                    // Datetime object with date time kind local created by style standard unix date timestamp (add seconds)
                    DateTime localTime = DateTime.SpecifyKind(unixEpoch.AddSeconds(dateTime), DateTimeKind.Local);
                    // With the local zone two hours ahead of UTC at that date, the saved value is
                    // 7200 less than the input. A local time that falls into a daylight-saving gap
                    // makes ConvertTimeToUtc throw, and the catch turns that into Failed.
                    TimeZoneInfo localTimeZone = TimeZoneInfo.Local;

                    // TransferTools Format
                    dateTime = (long)(TimeZoneInfo.ConvertTimeToUtc(localTime, localTimeZone) - unixEpoch).TotalSeconds;


                    Dictionary<string, object> settings = new Dictionary<string, object>();
                    // The value stored is the UTC-based second count, not the local count passed
                    // in.
                    settings["DateTime"] = dateTime;

                    success = await runtimeLayer.SaveSettingAsync(hostName, settings);
                    lastTransferResult = success ? ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                    currentAction = action;

                    return success ? TransferResults.Succeeded : TransferResults.Failed;
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(this, ex);
                    return TransferResults.Failed;
                }
            }

            return TransferResults.Failed;
        }

        #endregion --== Overrides ==--
    }
}

#pragma warning restore 1591
