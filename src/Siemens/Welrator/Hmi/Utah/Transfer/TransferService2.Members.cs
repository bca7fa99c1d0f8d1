/*
 * Runs the transfer jobs of the service (project transfer, file copies to a USB drive, backup-file
 * inspection) and turns the runtime layer's callbacks into the ITransferStatus events. Transfer
 * parses its info string, resets the per-run fields and hands the job to runtimeLayer, using the
 * names table that LoadDeviceTypeInfo fills. Once BindEvents has run, the runtime layer's events
 * land in the handlers here. TransferFinished and SetInfoText marshal onto syncControl's thread
 * when needed. TransferFinishedHandler then reads the shared fields lastTransferResult,
 * errorMessagePrinted, currentCategory and currentAction to pick an error text, writes a
 * change-log entry and raises TransferServiceFinished. RegisterCategories must run before those
 * category comparisons mean anything, and the name lookups return their input unchanged until the
 * table is loaded.
 */
using System.Collections;
using System.Resources;
using System.Text;
using Siemens.Welrator.Hmi.Utah.Common;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.Device;
using Siemens.Welrator.Hmi.Utah.Framework;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using TransferClientLib;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    public partial class TransferService2
    {
        /// <summary>
        /// The info string holds '|'-separated "KEY*value" pairs. Keys are compared
        /// case-insensitively. For example "pwd*abc|PATH*C:\proj" sets httpPassword to "abc" and
        /// targetPath to "C:\proj". Unknown keys and parts without '*' are ignored. info must not
        /// be null, and it is parsed before the device null check, so the fields are already set
        /// even when that check throws.
        /// </summary>
        public TransferResults Transfer(IHmiDevice device, string sOutputFile, string info)
        {
            string[] parts = info.Split('|');
            foreach (string part in parts)
            {
                string[] assignment = part.Split('*');
                // For a part like "PATH*a*b" only "a" is kept, because only the second split
                // element is read.
                if (assignment.Length > 1)
                {
                    if (assignment[0].ToUpper(ConversionCultureInfo) == "PWD")
                    {
                        httpPassword = assignment[1];
                    }
                    if (assignment[0].ToUpper(ConversionCultureInfo) == "PATH")
                    {
                        targetPath = assignment[1];
                    }
                    if (assignment[0].ToUpper(ConversionCultureInfo) == "IMAGEPATH")
                    {
                        // Double quotes are stripped, so IMAGEPATH*"D:\img" stores D:\img.
                        imagePath = assignment[1]?.Replace("\"", "");
                    }
                }
            }

            if (device == null)
            {
                throw new ArgumentNullException("Device", "Device cannot be null!");
            }

            // Resetting these fields keeps a previous run's outcome or printed-error flag from
            // steering the error text that TransferFinishedHandler picks for this run.
            RegisterCategories();
            TransferResults retVal = TransferResults.TransferFailed;
            // Starting at ENTRCE_FAILED means a run that never reports a result is treated as
            // failed by TransferFinishedHandler.
            lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_FAILED;
            errorMessagePrinted = false;
            bCancelled = false;

            try
            {
                // the device type gives the project version ("<internal name> <version>") and the ProSave name
                string internalVersionAndName = device.GetDeviceTypeInfo().InternalVersionAndName;
                // The version is the text after the last space. For example "PanelX 12.0" gives
                // "12.0". With no space, LastIndexOf returns -1, so the whole string is used.
                string projectVersion = internalVersionAndName.Substring(internalVersionAndName.LastIndexOf(' ') + 1);
                string proSaveName = LookUpProSaveName(internalVersionAndName);

                DeviceInterfaceInfo deviceInterface = device.DeviceInterface;
                // An HTTP interface keeps the address in Parameter1; every other interface type
                // keeps it in Parameter2.
                string ip = deviceInterface.InterfaceType == DEVICEMODEHTTP ? deviceInterface.Parameter1 : deviceInterface.Parameter2;

                // the project source travels beside the package
                string sourceFile = Path.ChangeExtension(sOutputFile, TR_TRANSFER_PROJECT_ZIP_EXTN_NAME);
                // When no project archive sits next to the output file, an empty string is passed,
                // so the runtime layer gets no source file.
                if (!File.Exists(sourceFile))
                {
                    sourceFile = string.Empty;
                }

                // These fields are read later by TransferFinishedHandler to build the change-log
                // entry for a successful transfer.
                currentDeviceName = device.Name;
                currentDeviceType = LookUpOfficialName(internalVersionAndName);
                currentDeviceInfo = deviceInterface.InterfaceType + ": " + ip;
                currentProjectDirectory = targetPath;
                currentAction = TransferAction.Transfer;

                // The return value reflects only the bool this call gives back. Completion
                // reported through RuntimeFinishedEvent, once BindEvents has bound it, goes
                // through TransferFinished.
                retVal = runtimeLayer.Transfer(ip, projectVersion, sOutputFile, sourceFile, false, false, proSaveName) ? TransferResults.TransferOk : TransferResults.TransferFailed;
            }
            catch (OutOfMemoryException)
            {
                // Out-of-memory is rethrown. Any other exception is logged and reported as an
                // error message, and retVal stays TransferFailed.
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                // TransferErrorHandler sets errorMessagePrinted when someone listens, which stops
                // TransferFinishedHandler from adding its generic text later.
                TransferErrorHandler(UtahApplication.CachedResourceManager(typeof(TransferService)).GetString("TransferException"));
            }

            return retVal;
        }

        /// <summary>
        /// The flag keeps the handlers from being subscribed twice. A second subscription would
        /// raise every message, progress and finished event twice.
        /// </summary>
        private void BindEvents()
        {
            if (!isEventsBound)
            {
                runtimeLayer.RuntimeFinishedEvent += TransferFinished;
                runtimeLayer.RuntimeProgressEvent += TransferStatusHandler;
                runtimeLayer.RuntimeMessageEvent += TransferMessageHandler;
                runtimeLayer.RuntimeInputEvent += TransferInputHandler;
                runtimeLayer.RuntimeMessageBoxEvent += TransferMessageBoxHandler;
                runtimeLayer.RuntimeEnableCancelEvent += EnableCancelHandler;
                runtimeLayer.RuntimeSendTextEvent += SetInfoText;
                isEventsBound = true;
            }
        }

        /// <summary>
        /// Example: "hELLO" gives "Hello" with lowerCaseRest set, and "HELLO" without it. Null and
        /// empty input are returned as they are.
        /// </summary>
        private string CapitalizeFirstLetter(string text, bool lowerCaseRest)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            string rest = text.Substring(1);
            return char.ToUpper(text[0], ConversionCultureInfo) + (lowerCaseRest ? rest.ToLower(ConversionCultureInfo) : rest);
        }

        /// <summary>
        /// The folder is deleted recursively. Failures are only logged, so a failed cleanup never
        /// stops the caller.
        /// </summary>
        private void CleanPackNGoTempFiles(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                    LogHelper.WriteLog("Removed directory " + folder);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
            }
        }

        /// <summary>
        /// Directory.GetFiles searches only the top level, so matching files in subfolders stay. An
        /// exception stops the remaining deletions but is only logged.
        /// </summary>
        private void CleanupQmlFiles(string projectDirectory)
        {
            try
            {
                if (Directory.Exists(projectDirectory))
                {
                    foreach (string pattern in QML_FILE_EXTENSIONS)
                    {
                        foreach (string qmlFile in Directory.GetFiles(projectDirectory, pattern))
                        {
                            File.Delete(qmlFile);
                            LogHelper.WriteLog("Removed file " + qmlFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
            }
        }

        /// <summary>
        /// Converts the backup type that the service receives into the code of the panel's backup service.
        /// </summary>
        private string ConvertBackupTypeCode(string backupType)
        {
            // The input is trimmed, stripped of leading slashes and upper-cased, so " /Full " maps
            // to "fullbackup". Null and unknown types map to an empty string.
            switch (backupType?.Trim().TrimStart('/').ToUpper(ConversionCultureInfo))
            {
                case "FULL":
                case "FULLBACKUP":
                    return "fullbackup";
                case "RECIPES":
                    return "recipes";
                case "USERADMIN":
                    return "useradmin";
                case "TECHNICALDATA":
                    return "technicaldata";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only DeviceOnlineState.Online counts as connectable; every other state yields false.
        /// </summary>
        private async Task<bool> DeviceConnectableTestAsync(string hostName)
        {
            return await runtimeLayer.DeviceConnectableTestAsync(hostName) == DeviceOnlineState.Online;
        }

        /// <summary>
        /// Copies the files one by one into targetDir, keeping each file's name and overwriting
        /// existing files. The first missing file or failed copy stops the loop; files copied
        /// before it stay in place. Progress starts at 20 and rises by 60 / files.Length in whole
        /// numbers. For example 3 files report 40, 60 and 80, while 7 files step by 8 and end at
        /// 76.
        /// </summary>
        private TransferResults FileTransfer(string targetDir, string[] files)
        {
            lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_FAILED;

            MultiLanguageString messageBeginCopy = new MultiLanguageString("TransferCopyFile", typeof(TransferService));
            MultiLanguageString messageWriteTo = new MultiLanguageString("TransferCopyTo", typeof(TransferService));

            bool success = true;
            short newProgress = 20;
            short progressStep = (short)(60 / files.Length);

            foreach (string sourceFileName in files)
            {
                // Copy messages go only to the log through SilentTransferMessageHandler; no status
                // event is raised for them.
                SilentTransferMessageHandler(messageBeginCopy + (MultiLanguageString)(" " + sourceFileName + " ") + messageWriteTo + (MultiLanguageString)(" " + targetDir), MessageLevels.Service);

                if (!File.Exists(sourceFileName))
                {
                    SilentTransferMessageHandler(new MultiLanguageString("FileCopyNoSourceFile", typeof(TransferService)) + (MultiLanguageString)(": " + sourceFileName), MessageLevels.Error);
                    success = false;
                    // A missing source ends the whole batch. The Error level also marks
                    // errorMessagePrinted.
                    break;
                }

                try
                {
                    LogHelper.WriteLog(" copying file " + sourceFileName + " to " + targetDir);
                    Directory.CreateDirectory(targetDir);
                    File.Copy(sourceFileName, Path.Combine(targetDir, Path.GetFileName(sourceFileName)), true);
                    newProgress += progressStep;
                    TransferStatusHandler(newProgress);
                }
                catch (OutOfMemoryException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    success = false;
                    LogHelper.LogException(this, ex);
                    MultiLanguageString strInnerText = new MultiLanguageString("TransferException", typeof(TransferService));
                    // The exception is shown in a message box. errorMessagePrinted is set so the
                    // finished handling does not add a second, generic error.
                    ErrorService.AddMessage(this, OutputChannels.MessageBox, currentCategory, MessageLevels.Error, strInnerText, null, ex, null, null, null);
                    errorMessagePrinted = true;
                    break;
                }
            }

            // lastTransferResult is set here so that a later TransferFinishedHandler call, as in
            // OSUpdateByUSBStick, sees this copy's outcome.
            lastTransferResult = success ? ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED : ENTRCE_RESULT_EX.ENTRCE_FAILED;

            return success ? TransferResults.TransferOk : TransferResults.TransferFailed;
        }

        /// <summary>
        /// Parses a link of the form "DEVICE=x;INTERFACE=y;PARAMS=a#b" into a readable text.
        /// Entries without '=' and unknown keys are ignored. With removeOrigin the result starts
        /// empty; otherwise it starts as the raw link.
        /// </summary>
        private string GetFriendlyLinkInfo(string deviceLink, bool removeOrigin = false)
        {
            string result = string.Empty;
            if (!removeOrigin)
            {
                result = deviceLink;
            }

            ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            string device = string.Empty;
            string interfaceType = string.Empty;
            string target = string.Empty;
            string param = string.Empty;

            foreach (string entry in deviceLink.Split(';'))
            {
                string key = entry;
                string value = string.Empty;

                int indexOf = entry.IndexOf('=');
                if (indexOf > -1)
                {
                    key = entry.Substring(0, indexOf);
                    value = entry.Substring(indexOf + 1);
                }

                switch (key)
                {
                    case "DEVICE":
                        device = value;
                        break;
                    case "INTERFACE":
                        interfaceType = value;
                        break;
                    case "PARAMS":
                        string[] paramParts = value.Split('#');
                        // For example PARAMS=COM1#19200 gives target "COM1" and param "19200".
                        // Without '#', param stays empty.
                        target = paramParts[0];
                        if (paramParts.Length > 1)
                        {
                            param = paramParts[1];
                        }
                        break;
                }
            }

            //
            // if we are unknown, display friendly device name
            //
            if (context.GetService(typeof(IDeviceTypeService)) is IDeviceTypeService deviceTypeService)
            {
                // A known device type is replaced by its official name; an unknown one keeps the
                // raw value.
                if (!string.IsNullOrEmpty(device))
                {
                    IDeviceTypeInfo deviceTypeInfo = deviceTypeService.GetDeviceTypeInfo(device, requestedUnknownDevice: false);

                    if (deviceTypeInfo != null)
                    {
                        device = deviceTypeInfo.OfficialDeviceName;
                    }
                }
                else
                {
                    // Without a DEVICE entry, the method returns at once when the current result
                    // contains "(internal name)", replacing it with "( official name )". With
                    // removeOrigin the result is empty here, so this never matches.
                    foreach (IDeviceTypeInfo typeInfo in deviceTypeService.DeviceTypeInfoList)
                    {
                        string friendlyNameKey = "(" + typeInfo.InternalVersionAndName + ")";
                        if (result.IndexOf(friendlyNameKey) > -1)
                        {
                            return result.Replace(friendlyNameKey, "( " + typeInfo.OfficialDeviceName + " )");
                        }
                    }
                }
            }

            //
            // build the final string
            //
            if (device.Length > 0)
            {
                // A non-empty device name replaces the result so far, which drops the raw link
                // even when removeOrigin is false.
                result = device + " - ";
            }

            // Interface types not listed here add nothing, so the result is then just the device
            // prefix or the original text.
            switch (interfaceType)
            {
                case DEVICEMODESERIAL:
                case DEVICEMODESERIALPPI:
                    // For example target "COM1" and param "19200" append "COM1: 19200 " followed
                    // by the localized baud text.
                    result = result + target + ": " + param + " " + resourceManager.GetString("Baud.Text");
                    break;
                case DEVICEMODEMPI:
                    result += resourceManager.GetString("ModeMPI.Text") + ": " + resourceManager.GetString("MPIStation.Text") + " = " + target;
                    break;
                case DEVICEMODEETHERNET:
                    result += resourceManager.GetString("ModeEthernet.Text") + ": " + param;
                    break;
                case DEVICEMODES7ETHERNET:
                    result += resourceManager.GetString("ModeS7Ethernet.Text") + ": " + param;
                    break;
                case DEVICEMODEUSB:
                    result += resourceManager.GetString("ModeUSB.Text");
                    break;
                case DEVICEMODEUSBSERIAL:
                    result += resourceManager.GetString("ModeUSBSerial.Text");
                    break;
                case DEVICEMODEUSBSTICK:
                    result += resourceManager.GetString("ModeUSBStick.Text");
                    break;
                case DEVICEMODEHTTP:
                    result += resourceManager.GetString("ModeHTTP.Text") + ": " + target + " " + param;
                    break;
                case DEVICEMODEFILE:
                    result += resourceManager.GetString("ModeFile.Text") + ": " + target;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Reads the header of a backup archive and builds its info text.
        /// </summary>
        private bool GetRestoreFileInfo(ResourceManager resources, string file, out string firmwareInfo, out ESObject es)
        {
            firmwareInfo = string.Empty;
            es = default(ESObject);

            try
            {
                if (!RuntimeLayer.GetESObject(file, ref es))
                {
                    return false;
                }

                StringBuilder infoText = new StringBuilder();
                infoText.AppendLine(resources.GetString("DeviceImageText_ImageInfo"));
                infoText.AppendLine("=================");
                infoText.AppendLine($"{resources.GetString("DeviceinformationText_DeviceType")}: {es.Firmware_SupportedFeatures}");
                infoText.AppendLine($"{resources.GetString("DeviceImageText_ImageVersion")}: {es.Version_Build}");
                infoText.AppendLine($"{resources.GetString("DeviceinformationText_CreationDate")}: {es.Version_BuildDate}");
                firmwareInfo = infoText.ToString();
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                return false;
            }
        }

        /// <summary>
        /// Fills htDeviceNames, keyed by InternalVersionAndName, from the device type service. The
        /// table is created once and kept, and a later entry with the same key replaces the earlier
        /// one. Errors other than out-of-memory are only logged, which can leave the table partly
        /// filled.
        /// </summary>
        private void LoadDeviceTypeInfo()
        {
            try
            {
                if (htDeviceNames == null)
                {
                    htDeviceNames = new Hashtable();
                }

                IDeviceTypeService service = context.GetService(typeof(IDeviceTypeService)) as IDeviceTypeService;
                if (service != null)
                {
                    foreach (IDeviceTypeInfo info in service.DeviceTypeInfoList)
                    {
                        string saveName = string.Empty;
                        string toolName = string.Empty;

                        IPropertyAccess access = service.GetDeviceTypeProxy(info.DeviceType);
                        if (access != null)
                        {
                            string propValue;
                            PropertyResults result;

                            propValue = (string)access.GetProperty("Transfer_ProSaveName", out result);
                            if (result == PropertyResults.Passed)
                            {
                                saveName = propValue;
                            }

                            propValue = (string)access.GetProperty("Transfer_ProToolName", out result);
                            if (result == PropertyResults.Passed)
                            {
                                toolName = propValue;
                            }
                        }
                        else
                        {
                            // Without a proxy the entry is still stored, with empty tool and save
                            // names.
                            ErrorService.AddMessage(this, OutputChannels.DatabaseLog, currentCategory, MessageLevels.Warning, "No DeviceTypeProxy for " + info.DeviceType, null, null);
                        }

                        DeviceNameListEntry entry = new DeviceNameListEntry();

                        entry.OfficialName = info.OfficialDisplayDeviceName.Replace("''", "\"");
                        entry.InternalName = info.InternalVersionAndName;
                        entry.ProToolName = toolName;
                        entry.ProSaveName = saveName;
                        // An empty save name falls back to the tool name. In both names "''" is
                        // turned into a double quote.
                        if ((entry.ProSaveName == null) || (entry.ProSaveName.Length == 0))
                        {
                            entry.ProSaveName = entry.ProToolName;
                        }
                        entry.ProSaveName = entry.ProSaveName.Replace("''", "\"");

                        htDeviceNames[entry.InternalName] = entry;
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
            }
        }

        /// <summary>
        /// Tries the exact internal name first, then any entry whose ProToolName matches. Returns
        /// the input unchanged if nothing matches or the table was never loaded.
        /// </summary>
        private string LookUpOfficialName(string internalDeviceName)
        {
            string name = internalDeviceName;

            if (htDeviceNames != null)
            {
                if (htDeviceNames.ContainsKey(internalDeviceName))
                {
                    if (htDeviceNames[internalDeviceName] is DeviceNameListEntry entry)
                    {
                        name = entry.OfficialName;
                    }
                }
                else
                {
                    foreach (DictionaryEntry item in htDeviceNames)
                    {
                        if ((item.Value is DeviceNameListEntry entry) && (entry.ProToolName == internalDeviceName))
                        {
                            name = entry.OfficialName;
                            break;
                        }
                    }
                }
            }

            return name;
        }

        /// <summary>
        /// Like LookUpOfficialName, but the fallback also matches the official name. Hashtable
        /// enumeration order is not defined, so when several entries match, which one wins is not
        /// fixed.
        /// </summary>
        private string LookUpProSaveName(string internalDeviceName)
        {
            string name = internalDeviceName;

            if (htDeviceNames != null)
            {
                if (htDeviceNames.ContainsKey(internalDeviceName))
                {
                    if (htDeviceNames[internalDeviceName] is DeviceNameListEntry entry)
                    {
                        name = entry.ProSaveName;
                    }
                }
                else
                {
                    foreach (DictionaryEntry item in htDeviceNames)
                    {
                        if ((item.Value is DeviceNameListEntry entry) &&
                            ((entry.ProToolName == internalDeviceName) || (entry.OfficialName == internalDeviceName)))
                        {
                            name = entry.ProSaveName;
                            break;
                        }
                    }
                }
            }

            return name;
        }

        /// <summary>
        /// Copies the image into drive\USBSTICKROOTFOLDER\USBSTICKIMAGEFOLDER. An empty drive is
        /// reported as an error and finishes the run as failed.
        /// </summary>
        private TransferResults OSUpdateByUSBStick(string drive, string sourceImageFile)
        {
            ResourceManager resMgr = UtahApplication.CachedResourceManager(typeof(TransferService));

            if (string.IsNullOrWhiteSpace(drive))
            {
                TransferErrorHandler(resMgr.GetString("DriveEmptyError"));
                TransferFinishedHandler(false);
                return TransferResults.Error;
            }
            try
            {
                TransferMessageHandler(resMgr.GetString("OSUpdateByUSBStart"));
                string targetDir = Path.Combine(drive, USBSTICKROOTFOLDER, USBSTICKIMAGEFOLDER);
                string target = Path.Combine(targetDir, Path.GetFileName(sourceImageFile));
                if (File.Exists(target))
                {
                    string message = resMgr.GetString("OSUpdateByUSBImageExistsWarning");
                    string caption = resMgr.GetString("OSUpdateByUSBImageExistsWarningCaption");
                    // The existing image is replaced only when the message box returns 1. Any
                    // other answer reports a cancellation and returns Error.
                    if (TransferMessageBoxHandler(message, caption, 0, 3, 2) != 1)
                    {
                        TransferErrorHandler(resMgr.GetString("RequestCancelledByUser"));
                        return TransferResults.Error;
                    }
                    File.Delete(target);
                }
                // FileTransfer sets lastTransferResult, which TransferFinishedHandler checks
                // before it picks an error text.
                TransferResults status = FileTransfer(targetDir, new string[] { sourceImageFile });
                if (status == TransferResults.Success)
                {
                    TransferMessageHandler(resMgr.GetString("OSUpdateByUSBSucceeded"));
                }
                TransferFinishedHandler(status == TransferResults.Success);
                return status;
            }
            catch (Exception e)
            {
                LogHelper.LogException(this, e);
                TransferErrorHandler(resMgr.GetString("OSUpdateByUSBFailed"));
                TransferFinishedHandler(false);
                return TransferResults.Error;
            }
        }

        /// <summary>
        /// The panel reports its ProSave device name; trimmed, it compares with the catalog's.
        /// </summary>
        private string ParseDeviceName(string deviceName)
        {
            // Null becomes an empty string, so callers can compare without a null check.
            return deviceName?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// The flag makes registration happen once per instance. The stored category objects are
        /// the ones TransferFinishedHandler compares currentCategory against.
        /// </summary>
        private void RegisterCategories()
        {
            if (!categoriesRegistered)
            {
                categoryBackup = ErrorService.RegisterCategory(new MultiLanguageString("CategoryBackup", typeof(TransferService)));
                categoryRestore = ErrorService.RegisterCategory(new MultiLanguageString("CategoryRestore", typeof(TransferService)));
                categoryOSUpdate = ErrorService.RegisterCategory(new MultiLanguageString("CategoryOSUpdate", typeof(TransferService)));
                categoryOptions = ErrorService.RegisterCategory(new MultiLanguageString("CategoryOptions", typeof(TransferService)));
                categoryRescueStick = ErrorService.RegisterCategory(new MultiLanguageString("CategoryRescueStick", typeof(TransferService)));
                categoryOnlineSettings = ErrorService.RegisterCategory(new MultiLanguageString("CategoryOnlineSettings", typeof(TransferService)));
                categoriesRegistered = true;
            }
        }

        private void SetInfoText(string text)
        {
            // When called off the UI thread, the call is queued with BeginInvoke and returns
            // before the event fires. The re-entered call then runs on syncControl's thread, where
            // InvokeRequired is false.
            if (syncControl != null && syncControl.InvokeRequired)
            {
                SetTextDelegate cb = delegate { SetInfoText(text); };
                syncControl.BeginInvoke(cb, new object[] { text });
            }
            else
            {
                // Null text is passed on as null instead of going through PrepareMessage.
                TransferServiceSetText?.Invoke(text == null ? null : PrepareMessage(text, false));
            }
        }

        private void SilentTransferMessageHandler(MultiLanguageString message, MessageLevels messageLevel)
        {
            // Empty messages are dropped. Messages go only to the log channel, and an Error level
            // marks errorMessagePrinted so no generic error text follows.
            if ((message != null) && (message.ToString().Length > 0))
            {
                lastMessage = message.ToString();
                errorMessagePrinted = errorMessagePrinted || (messageLevel == MessageLevels.Error);
                ErrorService.AddMessage(this, OutputChannels.Log, currentCategory, messageLevel, message, null, null);
            }
        }

        private void TransferErrorHandler(string message)
        {
            // Without a subscriber nothing is shown and errorMessagePrinted stays unchanged.
            if ((TransferServiceMessage != null) && (message != null) && (message.Length > 0))
            {
                errorMessagePrinted = true;
                TransferServiceMessage(MessageSeverity.Error, PrepareMessage(message, false));
            }
        }

        private void TransferFinished(ENTRCE_RESULT_EX result)
        {
            // Same marshalling as SetInfoText. The result is stored before the handler runs
            // because the handler reads lastTransferResult.
            if (syncControl != null && syncControl.InvokeRequired)
            {
                TransferFinishedDelegate cb = delegate { TransferFinished(result); };
                syncControl.BeginInvoke(cb, new object[] { result });
            }
            else
            {
                lastTransferResult = result;
                TransferFinishedHandler(result == ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED);
            }
        }

        /// <summary>
        /// On failure it shows the runtime's last error text. If there is none and nothing was
        /// printed yet, it shows a generic text chosen by currentCategory. After that it clears the
        /// per-run fields, logs a change entry for a successful transfer, raises Finished unless it
        /// is skipped, and resets currentAction.
        /// </summary>
        private void TransferFinishedHandler(bool success)
        {
            bTransferFinishedSuccess = success;

            if (lastTransferResult != ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED)
            {
                string message = GetLastErrorMessage().ToString();
                if (message.Length > 0)
                {
                    TransferErrorHandler(message);
                }
                else if (!errorMessagePrinted)
                {
                    ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));
                    string exceptionString;
                    if (currentCategory == categoryBackup)
                    {
                        exceptionString = resourceManager.GetString("BackupException");
                    }
                    else if (currentCategory == categoryOSUpdate)
                    {
                        exceptionString = resourceManager.GetString("OSUpdateException");
                    }
                    else if (currentCategory == categoryRestore)
                    {
                        // currentAction tells a failed file-info read apart from a failed restore.
                        // That is why currentAction is reset only at the end.
                        exceptionString = resourceManager.GetString(currentAction == TransferAction.RestoreFileInfo ? "RestoreFileInfoException" : "RestoreException");
                    }
                    else if (currentCategory == categoryOnlineSettings)
                    {
                        exceptionString = resourceManager.GetString("OnlineSettingsException");
                    }
                    else
                    {
                        exceptionString = resourceManager.GetString("TransferException");
                    }
                    TransferErrorHandler(exceptionString);
                }
            }

            currentTransferEntry = null;
            wrongOsVersionMessage = null;

            // Both the success flag and the stored runtime result must show success. A transfer
            // whose callback disagrees with the flag writes no change-log entry.
            if (success && (currentAction == TransferAction.Transfer) && (lastTransferResult == ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED))
            {
                MultiLanguageString message =
                    new MultiLanguageString(
                        "ChangeLogEntry",
                        typeof(TransferService),
                        new object[] { currentDeviceName, currentDeviceType, currentDeviceInfo });

                ErrorService.AddMessage(this, OutputChannels.UserProtocol, currentCategory, MessageLevels.Success, message, null, null);

                LogHelper.WriteLog(message.ToString());
            }

            // bSkipFirstFinished suppresses exactly one Finished event and is cleared below, so
            // the next call raises it again.
            if (!bSkipFirstFinished)
            {
                TransferServiceFinished?.Invoke(success);
            }

            currentAction = TransferAction.None;
            bSkipFirstFinished = false;
        }

        private int TransferMessageBoxHandler(string message, string caption, MessageBoxButtons buttons, MessageBoxIcons icon, int defaultButton)
        {
            // Buttons and icon are OR-ed into one type value, and lastError is 0, so this overload
            // never counts as an error.
            return TransferMessageBoxHandler(message, caption, 0, (int)buttons | (int)icon, defaultButton);
        }

        private int TransferMessageBoxHandler(string sMessage, string sCaption, int lastError, int iType, int iDefaultButton)
        {
            // Any non-zero lastError marks an error as printed.
            errorMessagePrinted = errorMessagePrinted || (lastError != 0);

            int result = iDefaultButton;

            // A wrong-software-version error is shown as an info message, not a box, and is kept
            // in wrongOsVersionMessage. The default button is returned.
            if (lastError == (int)ENTRCE_RESULT_EX.ENTRCE_TGTWRONGSWVERSION)
            {
                wrongOsVersionMessage = sMessage;
                TransferServiceMessage?.Invoke(MessageSeverity.Info, PrepareMessage(sMessage, true));
            }
            else if (TransferServiceMessageBox != null)
            {
                // Without a subscriber the default button is returned, as if the user had chosen
                // it.
                result = TransferServiceMessageBox(PrepareMessage(sMessage, false), PrepareMessage(sCaption, true), lastError, iType, iDefaultButton);
            }

            return result;
        }

        private void TransferMessageHandler(string message)
        {
            if ((TransferServiceMessage != null) && (message != null) && (message.Length > 0))
            {
                // lastMessage is updated only when a subscriber exists and the message is not
                // empty.
                lastMessage = message;
                TransferServiceMessage(MessageSeverity.Info, PrepareMessage(message, true));
            }
        }

        private void TransferStatusHandler(short status)
        {
            TransferServiceStatus?.Invoke(status);
        }

        private string TransferInputHandler(string sMessage, string sCaption)
        {
            // Without a subscriber the input is an empty string.
            string result = string.Empty;
            if (TransferServiceInput != null)
            {
                result = TransferServiceInput(PrepareMessage(sMessage, false), PrepareMessage(sCaption, true));
            }

            return result;
        }

        private void EnableCancelHandler(bool canBeCancel)
        {
            TransferServiceEnableCancel?.Invoke(canBeCancel);
        }
    }
}
