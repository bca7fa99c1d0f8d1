/*
 * Runs device transfer operations for the HMI (backup, operating system update, check version,
 * file transfer, and reads of the boot screen, network discovery, remote password state and device
 * clock), handing the device work to a RuntimeLayer. Attach stores the context and registers the
 * instance as ITransferService2 and ITransferStatus2. PostAttach must follow before any operation,
 * because it creates the resource manager and the RuntimeLayer that every operation calls. Each
 * operation first resets shared per-request state (error category, errorMessagePrinted,
 * bCancelled, lastTransferResult, currentAction), then reports through the handlers and events.
 * GetLastErrorMessage later turns the stored lastTransferResult into user text. Detach removes
 * temporary files and disposes the runtime layer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.Device;
using Siemens.Welrator.Hmi.Utah.Framework;
using Siemens.Welrator.Hmi.Utah.Project;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using Siemens.Welrator.Hmi.Utah.Transfer;
using System.Security.Cryptography;
using TransferClientLib;
using TransferToolLib;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    [UtahGlobal]
    [UtahManagerService]
    public partial class TransferService2 : ITransferService2, ITransferService, ILoadable, ITransferStatus2, ITransferStatus
    {

        /// <summary>
        /// Raises, when TransferServie has a message for user
        /// </summary>
        public event TransferMessageEventHandler TransferServiceMessage;

        /// <summary>
        /// Raises, when TransferServie needs messageboxresult
        /// </summary>
        public event TransferMessageBoxEventHandler TransferServiceMessageBox;

        /// <summary>
        /// Raises, when the TransferServie wants to update progress status
        /// </summary>
        public event TransferStatusEventHandler TransferServiceStatus;

        /// <summary>
        /// Raises, when the TransferService has finished a transfer request
        /// </summary>
        public event TransferFinishedEventHandler TransferServiceFinished;

        /// <summary>
        /// Raises, when the TransferService wants to display a textbox with a message for the user
        /// </summary>
        public event TransferInputEventHandler TransferServiceInput;

        /// <summary>
        /// Raises, when the TransferService wants to enable or disable the cancel button
        /// </summary>
        public event EnableCancelEventHandler TransferServiceEnableCancel;

        /// <summary>
        /// Raises, when the TransferService wants to set the text of the info area
        /// </summary>
        public event TransferSetTextEventHandler TransferServiceSetText;

        /// <summary>
        /// Service context given to Attach; Attach casts it to IServiceContainer, so a context that
        /// does not implement that interface makes Attach throw InvalidCastException.
        /// </summary>
        private IContext context;
        private Queue SyncTransferQueue;
        private bool bSkipFirstFinished;
        private bool bTransferRunning;
        private bool bPackNGoRunning;
        /// <summary>
        /// Set to true by Cancel and reset to false at the start of every operation here, so a
        /// cancel only affects the request that is running.
        /// </summary>
        private bool bCancelled;
        /// <summary>
        /// Set by each operation before it calls the runtime layer; Cancel reads it to choose the
        /// OS update text over the plain cancel text, and the online-setting reads save and restore
        /// it around their runtime call.
        /// </summary>
        private TransferAction currentAction;
        /// <summary>
        /// Paths that CleanUp deletes; each entry may be a file or a directory, and CleanUp clears
        /// and nulls the list when done.
        /// </summary>
        private List<string> tempDirectoriesToDelete;
        private Hashtable htDeviceNames;
        private string lastMessage;
        private bool categoriesRegistered;
        /// <summary>
        /// Error categories chosen by RegisterCategories; each operation picks one as
        /// currentCategory and clears it, so errors from an earlier request of the same kind are
        /// not shown again.
        /// </summary>
        private int categoryBackup;
        private int categoryRestore;
        private int categoryOSUpdate;
        private int categoryOptions;
        private int categoryRescueStick;
        private int categoryOnlineSettings;
        private string currentDeviceName;
        private string currentDeviceType;
        private string currentDeviceInfo;
        /// <summary>
        /// When not empty, CleanUp passes this directory to CleanupQmlFiles.
        /// </summary>
        private string currentProjectDirectory;
        private string currentDeviceOperatingSystem;
        private bool errorMessagePrinted;
        private bool bTransferFinishedSuccess;
        private SyncTransferQueueEntry currentTransferEntry;
        private string wrongOsVersionMessage;
        private Control syncControl;
        /// <summary>
        /// Created in PostAttach; PrepareMessage dereferences it for "!@" keys, so calling
        /// PrepareMessage with such a key before PostAttach throws NullReferenceException.
        /// </summary>
        private System.Resources.ResourceManager resources;
        /// <summary>
        /// Created in PostAttach and disposed in Detach; every device operation and Cancel call
        /// through it.
        /// </summary>
        private RuntimeLayer runtimeLayer;
        private bool isEventsBound;
        /// <summary>
        /// Name parts for transfer files; only the chunk extension carries a leading dot, so the
        /// others need a dot added when a file name is built.
        /// </summary>
        private const string TR_TRANSFER_FILE_START_NAME = "pdata";
        private const string TR_TRANSFER_CONFIG_EXTN_NAME = "srt";
        private const string TR_TRANSFER_PWD_EXTN_NAME = "pwx";
        private const string TR_TRANSFER_JS_EXTN_NAME = "us";
        private const string TR_TRANSFER_SPM_EXTN_NAME = "spm";
        private const string TR_TRANSFER_CHECKSUM_EXTN_NAME = "chk";
        private const string TR_TRANSFER_CHUNK_EXTN_NAME = ".cnk";
        private const string TR_TRANSFER_PROJECT_ZIP_EXTN_NAME = "src";
        private const string TR_TRANSFER_DDC = "\\";
        private const string TR_TRANSFER_ORIENTATION_VALUE = "DeviceOrientation";
        private const string TR_IS_OMS_TRANSFER = "OMSTransfer";
        private const string TR_IMG_FLASH_RUN_ADDR = "FlashImgRunAddr";

        /// <summary>
        /// Address tokens; the first five start with '@' and are four characters long, the rest are
        /// plain words.
        /// </summary>
        private const string TR_RUNTIME_ADDRESS_WCHAR = "@RT_";
        private const string TR_TEMP_SETTING_ADDRESS_WCHAR = "@SE2";
        private const string TR_SETTING_ADDRESS_WCHAR = "@SET";
        private const string TR_FILE_SYSTEM_WCHAR = "@FS0";
        private const string TR_CFG_ADDRESS_WCHAR = "@CFG";
        private const string TR_PWD_ADDRESS_WCHAR = "PASS";
        private const string TR_CHECKSUM_ADDRESS_WCHAR = "CHK";
        private const string TR_JS_ADDRESS_WCHAR = "US";
        private const string TR_RDF_ADDRESS_WCHAR = "RDF";
        private const string TR_PROJECT_ZIP_WCHAR = "PROJECT_ZIP";
        private const string TR_QML_ADDRESS_WCHAR = "QML";
        private const string TR_SPM_ADDRESS_WCHAR = "SPM";

        /// <summary>
        /// Protocol names compared with the INTERFACE value parsed from deviceLink in Backup and
        /// OSUpdate; == on strings is ordinal and case-sensitive, so "ethernet" does not match.
        /// </summary>
        private const string DEVICEMODEUNDEFINED = "";
        private const string DEVICEMODESERIAL = "SERIAL";
        private const string DEVICEMODEMPI = "MPI";
        private const string DEVICEMODEETHERNET = "ETHERNET";
        private const string DEVICEMODES7ETHERNET = "S7ETHERNET";
        private const string DEVICEMODEUSB = "USB";
        /// <summary>
        /// The two PPI cable modes end in an underscore, and the INTERFACE value must include it to
        /// match.
        /// </summary>
        private const string DEVICEMODEUSBSERIAL = "SERIAL_VIAUSB-PPICABLE_";
        private const string DEVICEMODEUSBSTICK = "USB_STICK";
        private const string DEVICEMODESERIALPPI = "SERIAL_VIASERIAL-PPICABLE_";
        private const string DEVICEMODEHTTP = "HTTP";
        private const string DEVICEMODEFILE = "FILE";

        private const string FILEEXTENSION_LINKRESULT = "fwx";
        private const string FILEEXTENSION_TRANSFERINFO = "transfer";
        private const string FILEEXTENSION_MODIFIED = "modified";

        /// <summary>
        /// Key prefix with its '=' included, so the value starts right after these nine characters.
        /// </summary>
        private const string INFOFILE_DEVICEID = "DEVICEID=";

        private const string LOGFILENAME = "WinCCTransfer.log";
        private const string RDF_FILE_NAME = @"ProjectCharacteristics.rdf";


        //The name of the root folder on the USB stick
        private const string USBSTICKROOTFOLDER = "WELRATOR.HMI";

        //The name of the firmware folder on the USB stick
        private const string USBSTICKIMAGEFOLDER = "Firmware";

        //The name of the project folder on the USB stick
        private const string USBSTICKPROJECTFOLDER = "RT_Projects";

        private const int CANCELLATION_EVENT_TIMEOUT = 30000;

        /// <summary>
        /// Always returns true; any exception from AddService is not caught and reaches the caller.
        /// </summary>
        public bool Attach(IContext context)
        {
            // Clears the info area by passing null to subscribers; with no subscriber the
            // null-conditional call does nothing.
            TransferServiceSetText?.Invoke(null);

            // store context; so services of it can be accessed later
            this.context = context;

            ((IServiceContainer)this.context).AddService(typeof(ITransferService2), this);
            ((IServiceContainer)this.context).AddService(typeof(ITransferStatus2), this);

            return true;
        }

        /// <summary>
        /// CleanUp runs before the runtime layer is disposed; the null-conditional lets Detach
        /// succeed even when PostAttach never ran.
        /// </summary>
        public void Detach()
        {
            // Clean-up
            CleanUp();
            runtimeLayer?.Dispose();
        }

        /// <summary>
        /// Order matters: the resource manager and the RuntimeLayer must exist before BindEvents
        /// and before any operation, since Attach creates neither.
        /// </summary>
        public void PostAttach()
        {
            LoadDeviceTypeInfo();

            // Bind application events
            resources = UtahApplication.CachedResourceManager(typeof(TransferService2));

            runtimeLayer = new RuntimeLayer();
            BindEvents();
        }

        /// <summary>
        /// PreDetach: Checks if service is not busy
        /// </summary>
        /// <returns>PreDetachResult</returns>
        public PreDetachResult PreDetach(bool canCloseQuery)
        {
            // Returns Ok without checking canCloseQuery or the running flags.
            return PreDetachResult.Ok;
        }

        /// <summary>
        /// Parses deviceType and deviceLink, writes a verbose info line naming device and channel,
        /// then asks the runtime layer to back up to backupFile.
        /// </summary>
        public TransferResults Backup(
            string deviceType,
            string deviceLink,
            string backupType,
            string backupFile)
        {
            RegisterCategories();
            currentCategory = categoryBackup;
            // Clearing the backup category removes errors left by an earlier backup before new
            // ones are added.
            ErrorService.ClearCategory(currentCategory);

            // Both results start as failure, so any early return or caught exception reports
            // failure.
            TransferResults retVal = TransferResults.TransferFailed;
            lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_FAILED;

            errorMessagePrinted = false;
            bCancelled = false;

            //prepare report
            System.Resources.ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            MultiLanguageString InfoLine = new MultiLanguageString("BackupInfoLine", typeof(TransferService));

            int localeID = System.Threading.Thread.CurrentThread.CurrentUICulture.LCID;
            string modeName = string.Empty;
            string channelName = string.Empty;
            string channelAddress = string.Empty;

            try
            {
                // An unrecognised backupType yields an empty code; the method then reports
                // NoValidSettings and returns without contacting the device.
                string backupTypeCode = ConvertBackupTypeCode(backupType);
                if (string.IsNullOrEmpty(backupTypeCode))
                {
                    string message = resourceManager.GetString("NoValidSettings");
                    TransferErrorHandler(message);
                    return TransferResults.TransferFailed;
                }

                // The mode name is the text after the first '='; for example "TYPE=Panel" gives
                // "Panel", and a deviceType without '=' leaves it empty. A null deviceType throws
                // inside the try and ends as the TransferException message.
                int sep = deviceType.IndexOf('=');
                if (sep > -1)
                {
                    modeName = deviceType.Substring(sep + 1);
                }

                // deviceLink is a ';' separated list of KEY=value pairs; for example
                // "DEVICE=M;INTERFACE=ETHERNET;PARAMS=a#b" gives modeName "M", deviceProtocol
                // "ETHERNET", interfaceRS "a" and interfaceIP "b".
                string[] settings = deviceLink.Split(new char[] { ';' });

                string deviceProtocol = string.Empty;
                string interfaceRS = string.Empty;
                string interfaceIP = string.Empty;
                string protocolType = string.Empty;
                string serialParity = string.Empty;

                foreach (string setting in settings)
                {

                    string key = string.Empty;
                    string val = string.Empty;
                    // The split is at the first '=' only, so a value may itself contain '='; a
                    // setting without '=' becomes a key with an empty value.
                    int sepPos = setting.IndexOf('=');
                    if (sepPos > -1)
                    {
                        key = setting.Substring(0, sepPos);
                        val = setting.Substring(sepPos + 1);
                    }
                    else
                    {
                        key = setting;
                    }

                    // Unknown keys and empty segments (for example from a trailing ';') match no
                    // case and are ignored; a repeated key overwrites the earlier one, and DEVICE
                    // overrides the mode taken from deviceType.
                    switch (key)
                    {
                        case "OTHER":
                            break;
                        case "DEVICE":
                            modeName = val;
                            break;
                        case "INTERFACE":
                            deviceProtocol = val;
                            break;
                        case "PARAMS":
                            // PARAMS fields are positional: 0 is interfaceRS, 1 is interfaceIP, 2
                            // is serialParity; extra fields are ignored and missing ones stay
                            // empty. Split always returns at least one element, so the first
                            // branch is always taken.
                            string[] paramArr = val.Split(new char[] { '#' });
                            int paramLength = paramArr.Length;
                            if (paramLength > 0)
                            {
                                interfaceRS = paramArr[0];
                                if (paramLength > 1)
                                {
                                    interfaceIP = paramArr[1];
                                    if (paramLength > 2)
                                    {
                                        serialParity = paramArr[2];
                                    }
                                }
                            }
                            break;
                    }
                }

                // Adds the official device name in parentheses to the localised info line.
                InfoLine += (MultiLanguageString)(" (" + LookUpOfficialName(modeName) + ") ");


                // Picks what the info line shows per protocol; for SERIAL it is the first and
                // third PARAMS fields, for ETHERNET the protocol name and the second field.
                if (deviceProtocol == DEVICEMODESERIAL)
                {
                    channelName = interfaceRS;
                    channelAddress = serialParity;
                }
                else if (deviceProtocol == DEVICEMODEMPI)
                {
                    channelName = deviceProtocol;
                    channelAddress = interfaceRS;
                }
                else if (deviceProtocol == DEVICEMODEETHERNET)
                {
                    channelName = deviceProtocol;
                    channelAddress = interfaceIP;
                }
                else if (deviceProtocol == DEVICEMODES7ETHERNET)
                {
                    channelName = deviceProtocol;
                    channelAddress = interfaceIP;
                }
                else if (deviceProtocol == DEVICEMODEUSB)
                {
                    channelName = deviceProtocol;
                    channelAddress = string.Empty;
                }
                else if (deviceProtocol == DEVICEMODEUSBSERIAL)
                {
                    channelName = deviceProtocol;
                    channelAddress = string.Empty;
                }
                else if (deviceProtocol == DEVICEMODESERIALPPI)
                {
                    // The PPI serial mode needs both of the first two PARAMS fields; if either is
                    // blank the result becomes NOVALIDSETTINGS, the finished handler is called
                    // with false and the backup fails.
                    if(string.IsNullOrWhiteSpace(interfaceRS) || string.IsNullOrWhiteSpace(interfaceIP))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_NOVALIDSETTINGS;
                        TransferFinishedHandler(false);
                        return TransferResults.TransferFailed;
                    }

                    channelName = interfaceRS;
                    channelAddress = interfaceIP;
                }
                else if (deviceProtocol == DEVICEMODEHTTP)
                {
                    channelName = deviceProtocol;
                    channelAddress = interfaceRS;
                }
                else
                {
                    // Any other protocol value, including USB_STICK and an empty INTERFACE, is
                    // rejected with NoValidSettings.
                    string message = resourceManager.GetString("NoValidSettings");
                    TransferErrorHandler(message);
                    return TransferResults.TransferFailed;
                }

                InfoLine += (MultiLanguageString)(" " + channelName + ": " + channelAddress);

                SilentTransferMessageHandler((MultiLanguageString)GetFriendlyLinkInfo(InfoLine.ToString(), false), MessageLevels.Verbose);

                // Set before the runtime call, so a Cancel during the backup shows the plain
                // cancel text.
                currentAction = TransferAction.Backup;

                // Only interfaceIP, the second PARAMS field, is passed as the target, whatever the
                // protocol; the boolean result maps to Ok or Failed, and this method does not
                // itself set lastTransferResult on success.
                retVal = runtimeLayer.Backup(interfaceIP, backupTypeCode, backupFile) ? TransferResults.TransferOk : TransferResults.TransferFailed;
            }
            catch (OutOfMemoryException)
            {
                // Out-of-memory is passed on; every other exception is logged and shown as the
                // TransferException text, and the method returns the failure set at the start.
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                string message = resourceManager.GetString("TransferException");
                TransferErrorHandler(message);
            }

            return retVal;
        }

        /// <summary>
        /// Returns the runtime layer's cancel result, or false when an exception occurs.
        /// </summary>
        public bool Cancel()
        {
            bool retVal = false;

            try
            {
                // Set before the runtime call, so the flag is already true even if the runtime
                // cancel fails or throws.
                bCancelled = true;
                LogHelper.WriteLog("CANCEL received!");

                retVal = runtimeLayer.Cancel();

                //show message: transfer successfully cancelled
                MultiLanguageString cancelMessage = new MultiLanguageString("RequestCancelledByUser", typeof(TransferService));

                if (retVal)
                {
                    // During an OS update the user sees the firmware and OS update warnings joined
                    // by line breaks instead of the plain cancel text.
                    if (currentAction == TransferAction.OSUpdate)
                    {
                        System.Resources.ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));
                        TransferMessageHandler("\r\n" + resourceManager.GetString("OSUpdateFirmwareException") + "\r\n" + resourceManager.GetString("OSUpdateException"));
                    }
                    else
                    {
                        TransferMessageHandler((string)cancelMessage);
                    }
                }
                else
                {
                    // When the runtime did not confirm the cancel, a message is only written, at
                    // verbose level, while Pack&Go runs; otherwise nothing is shown.
                    if (bPackNGoRunning)
                    {
                        SilentTransferMessageHandler(cancelMessage, MessageLevels.Verbose);
                    }
                }

                // On every path without an exception the result becomes ABORTBYUSER and the
                // finished handler gets true, even when the runtime layer returned false.
                lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_ABORTBYUSER;
                TransferFinishedHandler(true);
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
            }

            return retVal;
        }

        /// <summary>
        /// Does not contact the device: for a non-null device it reports progress 50 then 100,
        /// fires finished with true, resets currentAction to None and returns Ok.
        /// </summary>
        public TransferResults CheckVersion(IHmiDevice device)
        {
            TransferResults retVal = TransferResults.TransferOk;
            lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED;

            errorMessagePrinted = false;
            bCancelled = false;

            if (device != null)
            {
                currentAction = TransferAction.CheckVersion;
                TransferStatusHandler(50);
                TransferStatusHandler(100);
                TransferFinishedHandler(true);
                currentAction = TransferAction.None;
                return retVal;
            }
            else
            {
                // The flags and lastTransferResult were already reset before this throw, so a null
                // device still leaves the result at SUCCEEDED.
                throw new ArgumentNullException("Device", "Device cannot be null!");
            }
        }

        /// <summary>
        /// Clean-up
        /// </summary>
        public void CleanUp()
        {
            // remove temporary directories
            if (tempDirectoriesToDelete != null)
            {
                // Each entry is tested as a file first, then as a directory; a path that is
                // neither is skipped without a log line.
                foreach (string deleteFile in tempDirectoriesToDelete)
                {
                    try
                    {
                        // is it a file or a directory
                        if (File.Exists(deleteFile))
                        {
                            File.Delete(deleteFile);
                            LogHelper.WriteLog("Removed file " + deleteFile);
                        }
                        else if (Directory.Exists(deleteFile))
                        {
                            Directory.Delete(deleteFile, true);
                            LogHelper.WriteLog("Removed directory " + deleteFile);
                        }
                    }
                    catch (OutOfMemoryException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is logged and the loop goes on, so one locked entry does
                        // not stop the removal of the rest.
                        LogHelper.WriteLog(ex.ToString());
                    }
                }

                // The list is cleared and set to null, so a second CleanUp call skips this block.
                tempDirectoriesToDelete.Clear();
                tempDirectoriesToDelete = null;
            }

            if (!string.IsNullOrEmpty(currentProjectDirectory))
            {
                // Runs whenever a project directory is set, even when no temporary paths were
                // listed; the directory field is not reset, so repeated calls repeat this step.
                CleanupQmlFiles(currentProjectDirectory);
            }
        }

		/// <summary>
		/// File Transfer Wrapper
		/// </summary>
		/// <param name="deviceType">The device type, e.g. Scout</param>
		/// <param name="deviceLink">The connection information what to do (Source of Target, connection infos)</param>
		/// <param name="files">The source files, for that only member 0 is used</param>
		/// <param name="param">The target, the same as in downloadLink</param>
		/// <returns>TransferResults: TransferOk or TransferFailed </returns>
		public TransferResults FileTransfer(
            string deviceType,
            string deviceLink,
            string[] files,
            string param)
        {
            // deviceType and deviceLink are not used; param and files are passed to the
            // two-argument overload in the reverse order of this signature.
            return FileTransfer(param, files);
        }

		/// <summary>
		/// Get the current startup screen on the device
		/// </summary>
		/// <param name="transferSettings">transfer settings</param>
		/// <param name="defaultBootScreenFileName">default boot screen file name</param>
		/// <returns>transfer state and path where file is stored, empty on error</returns>
		public async Task<(TransferResults, string)> GetBootScreen(
            string transferSettings,
            string deviceType,
            string hostName,
            string defaultBootScreenFileName)
        {
            // Downloads the boot screen into a new temporary folder and returns that folder's
            // path; the file inside is named defaultBootScreenFileName.
            RegisterCategories();
            currentCategory = categoryOnlineSettings;

            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;
            bCancelled = false;

            string retval = string.Empty;

			// transferSettings is only checked for being non-empty; the device is reached through
			// hostName. When it is empty the method fails without setting lastTransferResult or
			// firing finished.
			if (!string.IsNullOrEmpty(transferSettings))
			{
				try
				{
                    // An unreachable host sets CONNECTFAILED and fires finished with false before
                    // anything is written to disk.
                    if (!await DeviceConnectableTestAsync(hostName))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                        TransferFinishedHandler(false);
                        return (TransferResults.TransferFailed, string.Empty);
                    }

                    string tpath = Path.GetTempPath();
                    // The folder name is a new GUID in braces under the user temp path, for
                    // example "{…}", so parallel calls do not share a folder.
                    string tempFolder = Path.Combine(tpath, "{" + Guid.NewGuid().ToString() + "}");
                    if (!Directory.Exists(tempFolder))
                    {
                        Directory.CreateDirectory(tempFolder);
                    }

                    // The previous action is kept and restored after the runtime call, so the read
                    // does not leave StartScreen as the current action.
                    TransferAction preAction = currentAction;
                    currentAction = TransferAction.StartScreen;

					string startscreenFile = Path.Combine(tempFolder, defaultBootScreenFileName);
					bool retCode = await runtimeLayer.GetBootScreenAsync(hostName, startscreenFile);
                    if (retCode)
					{
						// The folder path, not the file path, is returned; the folder is not added
						// to tempDirectoriesToDelete here, so the receiver of the path owns it.
						retval = tempFolder;
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED;
                    }
					else
					{
						lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_FAILED;
					}

                    currentAction = preAction;

					return retCode ? (TransferResults.TransferOk, retval) : (TransferResults.TransferFailed, string.Empty);
				}
				catch (Exception ex)
				{
					// All exceptions are caught here, including out-of-memory, and currentAction
					// is not restored on this path.
					LogHelper.LogException(this, ex);
					return (TransferResults.TransferFailed, string.Empty);
				}
			}

			return (TransferResults.TransferFailed, string.Empty);
		}

        /// <summary>
        /// Maps seven specific results to localised texts; any other value, including SUCCEEDED and
        /// plain FAILED, gives an empty string.
        /// </summary>
        public MultiLanguageString GetLastErrorMessage()
        {
            System.Resources.ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            switch (lastTransferResult)
            {
                case ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED:
                    return new MultiLanguageString("ConnectFailure", typeof(TransferService));
                case ENTRCE_RESULT_EX.ENTRCE_NOTRANSFERDLL:
                    return new MultiLanguageString("NoDownloadDLL", typeof(TransferService));
                case ENTRCE_RESULT_EX.ENTRCE_NOVALIDSETTINGS:
                    return new MultiLanguageString("NoValidSettings", typeof(TransferService));
                case ENTRCE_RESULT_EX.ENTRCE_TGTWRONGDEVICE:
                    return new MultiLanguageString("WrongTargetDeviceType", typeof(TransferService));
                case ENTRCE_RESULT_EX.ENTRCE_ABORTBYUSER:
                    return new MultiLanguageString("RequestCancelledByUser", typeof(TransferService));
                case ENTRCE_RESULT_EX.ENTRCE_TGTNOTSUPPORTED:
                    return new MultiLanguageString("NotSupportedByDevice", typeof(TransferService));
                case ENTRCE_RESULT_EX.ENTRCE_HOSTABORTFORTRANSFERSTILLRUNNING:
                    return new MultiLanguageString("TransferAlreadyRunning", typeof(TransferService));
                default:
                    return (MultiLanguageString)string.Empty;
            }
        }


        /// <summary>
        /// Get the state of the network discovery on the device
        /// </summary>
        /// <param name="transferSettings">transfer settings</param>
        /// <returns>transfer state and discovery state</returns>
        public async Task<(TransferResults, bool)> GetNetworkDiscoveryState(
            string transferSettings,
            string hostName)
        {
            // Reads the device settings over hostName and returns their NetworkDiscovery flag; any
            // failure returns (TransferFailed, false), so false alone does not tell a failure from
            // discovery being off.
            RegisterCategories();
            currentCategory = categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);

            errorMessagePrinted = false;
            bCancelled = false;

            System.Resources.ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            if (!string.IsNullOrEmpty(transferSettings))
            {
                try
                {
                    // An unreachable host sets CONNECTFAILED and fires finished with false; later
                    // failures only set lastTransferResult.
                    if (!await DeviceConnectableTestAsync(hostName))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                        TransferFinishedHandler(false);
                        return (TransferResults.TransferFailed, false);
                    }

                    bool networkDiscovery = false;
					bool bRetCode = false;

					TransferAction preAction = currentAction;
                    // The read runs under the DateTime action and the earlier action is restored
                    // afterwards.
                    currentAction = TransferAction.DateTime;

                    SettingInfo si = await runtimeLayer.GetSettingAsync(hostName);
                    // A null settings object counts as failure and gives FAILED with discovery
                    // reported as false.
                    if (si != null)
                    {
                        bRetCode = true;
                        networkDiscovery = si.NetworkDiscovery;
					}

					lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                    currentAction = preAction;

                    return bRetCode ? (TransferResults.TransferOk, networkDiscovery) : (TransferResults.TransferFailed, false);
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and return failure without changing lastTransferResult
                    // or restoring currentAction.
                    LogHelper.LogException(this, ex);
                    return (TransferResults.TransferFailed, false);
                }
            }

            return (TransferResults.TransferFailed, false);
        }

        /// <summary>
        /// Same flow as GetNetworkDiscoveryState but returns the settings' HaveRemoteAccount flag;
        /// failure again returns false.
        /// </summary>
        public async Task<(TransferResults, bool)> GetRemotePasswordState(string transferSettings, string hostName)
        {
            RegisterCategories();
            currentCategory = categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);

            errorMessagePrinted = false;
            bCancelled = false;

            System.Resources.ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            if (!string.IsNullOrEmpty(transferSettings))
            {
                try
                {
                    // An unreachable host sets CONNECTFAILED and fires finished with false before
                    // the settings are read.
                    if (!await DeviceConnectableTestAsync(hostName))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                        TransferFinishedHandler(false);
                        return (TransferResults.TransferFailed, false);
                    }

                    bool haveRemoteAccount = false;
                    bool bRetCode = false;
                    TransferAction preAction = currentAction;
                    currentAction = TransferAction.DateTime;

                    // A null result from the runtime layer counts as failure and leaves
                    // haveRemoteAccount false.
                    SettingInfo si = await runtimeLayer.GetSettingAsync(hostName);
                    if (si != null)
                    {
                        bRetCode = true;
                        haveRemoteAccount = si.HaveRemoteAccount;
                    }

                    lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                    currentAction = preAction;

                    return bRetCode ? (TransferResults.TransferOk, haveRemoteAccount) : (TransferResults.TransferFailed, false);
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(this, ex);
                    return (TransferResults.TransferFailed, false);
                }
            }

            return (TransferResults.TransferFailed, false);
        }

        /// <summary>
        /// Get the date and time from the device
        /// </summary>
        /// <param name="transferSettings">transfer settings</param>
        /// <returns>transfer state and the converted UTC device date and time</returns>
        public async Task<(TransferResults, long)> GetRTDateTime(string transferSettings, string hostName)
        {
            // Stays 0 on every failure path, so callers see epoch second 0 together with
            // TransferFailed.
            long dateTime = 0;
            RegisterCategories();
            currentCategory = categoryOnlineSettings;

            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;
            bCancelled = false;

            System.Resources.ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            if (!string.IsNullOrEmpty(transferSettings))
            {
                try
                {
                    // An unreachable host sets CONNECTFAILED and fires finished with false.
                    if (!await DeviceConnectableTestAsync(hostName))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;
                        TransferFinishedHandler(false);

                        // UTC 1970-01-01 00:00:00
                        return (TransferResults.TransferFailed, 0);
                    }

                    bool bRetCode = false;

                    TransferAction preAction = currentAction;
                    currentAction = TransferAction.DateTime;

                    SettingInfo si = await runtimeLayer.GetSettingAsync(hostName);
                    if (si != null)
                    {
                        bRetCode = true;
                        // The device value is taken as seconds after unixEpoch in UTC and
                        // converted to local wall time, then measured again from unixEpoch; for a
                        // device value of 3600 in a zone two hours ahead at that moment, 01:00 UTC
                        // becomes 03:00 local and 10800 is returned.
                        DateTime dateTimeUtc = unixEpoch.AddSeconds(si.DateTime);
                        // The display format shows the local time for 1970-01-01 00:00:00. So need to convert it to local time.
                        TimeZoneInfo timeZoneInfo = TimeZoneInfo.Local;
                        DateTime localDateTime = TimeZoneInfo.ConvertTimeFromUtc(dateTimeUtc, timeZoneInfo);
                        dateTime = (long)(localDateTime - unixEpoch).TotalSeconds;
                    }

                    lastTransferResult = bRetCode ? ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED : ENTRCE_RESULT_EX.ENTRCE_FAILED;

                    currentAction = preAction;

                    // UTC 1970-01-01 00:00:00
                    return bRetCode ? (TransferResults.TransferOk, dateTime) : (TransferResults.TransferFailed, 0);
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(this, ex);
                    // UTC 1970-01-01 00:00:00
                    return (TransferResults.TransferFailed, 0);
                }
            }
            // UTC 1970-01-01 00:00:00
            return (TransferResults.TransferFailed, 0);
        }

        /// <summary>
        /// Parses the same deviceLink format as Backup, asks the user to confirm unless param
        /// starts with "/DOWNLOAD", then flashes imgPath through the runtime layer; USB stick
        /// targets are handed to OSUpdateByUSBStick.
        /// </summary>
        public TransferResults OSUpdate(
            string deviceType,
            string deviceLink,
            string imgPath,
            string param)
        {
            RegisterCategories();
            currentCategory = categoryOSUpdate;
            ErrorService.ClearCategory(currentCategory);

            TransferResults retVal = TransferResults.TransferFailed;
            lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_FAILED;

            errorMessagePrinted = false;
            bCancelled = false;

            //prepare report
            System.Resources.ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            MultiLanguageString InfoLine = new MultiLanguageString("OSUpdateInfoLine", typeof(TransferService));

            int localeID = System.Threading.Thread.CurrentThread.CurrentUICulture.LCID;
            string modeName = string.Empty;
            string channelName = string.Empty;
            string channelAddress = string.Empty;

            try
            {
                // Mode name from deviceType and the KEY=value parsing below follow the same rules
                // as in Backup.
                int sep = deviceType.IndexOf('=');
                if (sep > -1)
                {
                    modeName = deviceType.Substring(sep + 1);
                }

                string[] settings = deviceLink.Split(new char[] { ';' });

                string deviceProtocol = string.Empty;
                string interfaceRS = string.Empty;
                string interfaceIP = string.Empty;
                string protocolType = string.Empty;
                string serialParity = string.Empty;

                foreach (string setting in settings)
                {
                    string key = string.Empty;
                    string val = string.Empty;
                    int sepPos = setting.IndexOf('=');
                    if (sepPos > -1)
                    {
                        key = setting.Substring(0, sepPos);
                        val = setting.Substring(sepPos + 1);
                    }
                    else
                    {
                        key = setting;
                    }

                    switch (key)
                    {
                        case "OTHER":
                            break;
                        case "DEVICE":
                            modeName = val;
                            break;
                        case "INTERFACE":
                            deviceProtocol = val;
                            break;
                        case "PARAMS":
                            string[] paramArr = val.Split(new char[] { '#' });
                            int paramLength = paramArr.Length;
                            if (paramLength > 0)
                            {
                                interfaceRS = paramArr[0];
                                if (paramLength > 1)
                                {
                                    interfaceIP = paramArr[1];
                                    if (paramLength > 2)
                                    {
                                        serialParity = paramArr[2];
                                    }
                                }
                            }
                            break;
                    }
                }

                // SERIAL, MPI, ETHERNET, USB, USB serial and HTTP pass with no extra check;
                // S7ETHERNET is not listed here and falls to NoValidSettings.
                if (deviceProtocol == DEVICEMODESERIAL ||
                    deviceProtocol == DEVICEMODEMPI ||
                    deviceProtocol == DEVICEMODEETHERNET)
                {
                }
                else if (deviceProtocol == DEVICEMODEUSB)
                {
                }
                else if (deviceProtocol == DEVICEMODEUSBSERIAL)
                {
                }
                else if (deviceProtocol == DEVICEMODESERIALPPI)
                {
                    // The PPI serial mode needs both of the first two PARAMS fields; otherwise the
                    // result is NOVALIDSETTINGS and finished fires with false.
                    if(string.IsNullOrWhiteSpace(interfaceRS) || string.IsNullOrWhiteSpace(interfaceIP))
                    {
                        lastTransferResult = ENTRCE_RESULT_EX.ENTRCE_NOVALIDSETTINGS;
                        TransferFinishedHandler(false);
                        return TransferResults.TransferFailed;
                    }
                }
                else if (deviceProtocol == DEVICEMODEHTTP)
                {
                }
                else if (deviceProtocol == DEVICEMODEUSBSTICK)
                {
                    // The USB stick path returns directly with the first PARAMS field and param
                    // stripped of double quotes; a null param throws inside the try and ends as
                    // the TransferException message.
                    return OSUpdateByUSBStick(interfaceRS, param.Replace("\"", ""));
                }
                else
                {
                    string message = resourceManager.GetString("NoValidSettings");
                    TransferErrorHandler(message);
                    return TransferResults.TransferFailed;
                }

                // The ProSave name is looked up from the mode name before the action changes, so
                // an exception here still reports the earlier action to Cancel.
                var proSaveExtension = LookUpProSaveName(modeName);

                currentAction = TransferAction.OSUpdate;
                int confirmResult = 0;

                // A "/DOWNLOAD" prefix means the caller already confirmed, so the dialog is
                // skipped and the result is taken as OK.
                if (param.StartsWith("/DOWNLOAD"))
                {
                    //skip message box results because it was already confirmed by the calling process
                    confirmResult = (int)(DialogResult.OK);
                }
                else
                {
                    // Shows a Yes/No/Cancel box with the second button as default; the update goes
                    // ahead only when the handler returns the value of DialogResult.OK, and any
                    // other value counts as declined.
                    confirmResult = TransferMessageBoxHandler(resourceManager.GetString("TargetAttention"),
                        resourceManager.GetString("CategoryOSUpdate"),
                        0,
                        (int)MessageBoxButtons.YesNoCancel | (int)System.Windows.Forms.MessageBoxDefaultButton.Button2, 2);
                }

                // user confirms the request
                if (confirmResult == (int)(DialogResult.OK))
                {
                    // The update counts as OEM when "#@" appears anywhere in param.
                    bool bIsOEMUpdate = (param.IndexOf("#@") > -1);

                    // As in Backup, only interfaceIP, the second PARAMS field, is passed as the
                    // target.
                    retVal = runtimeLayer.OSUpdate(interfaceIP, imgPath, bIsOEMUpdate, proSaveExtension) ? TransferResults.TransferOk : TransferResults.TransferFailed;
                }
                else
                {
                    // Declining is reported as an info text and a SUCCEEDED finish, and the method
                    // returns TransferOk, so callers cannot tell a declined update from a done one
                    // by the result.
                    SetInfoText(resourceManager.GetString("RequestCancelledByUser"));
                    TransferFinished(ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED);
                    retVal = TransferResults.TransferOk;
                }
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Non-memory exceptions are logged and shown as TransferException, and the initial
                // TransferFailed is returned.
                LogHelper.LogException(this, ex);
                string message = resourceManager.GetString("TransferException");
                TransferErrorHandler(message);
            }

            return retVal;
        }

        public string PrepareMessage(string message, bool stripCRLF)
        {
            if (message.StartsWith("!@"))
            {
                //get string from resource table
                message = resources.GetString(message.Substring("!@".Length));
            }

            return message;
        }
    }
}
