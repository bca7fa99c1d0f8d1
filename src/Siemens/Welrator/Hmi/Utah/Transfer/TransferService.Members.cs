/*
 * Holds the state of the TransferTool-based transfer service and runs the project download.
 * Transfer checks the device, turns its interface type and parameters into the device link and
 * link parameter the tool takes, and records the current device, entry and action. It then either
 * writes the transfer files to a USB stick and reports the finish at once with the tool's last
 * error, or starts a TRANSFER command with optional /PATH, /IMAGE and /PWD switches. The transfer
 * server object is created on first use and recreated after an interop failure, and the Internal*
 * wrappers forward online-setting calls to that same object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows.Forms;
using Siemens.Welrator.Hmi.Utah.Common;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Device;
using Siemens.Welrator.Hmi.Utah.Framework;
using TransferToolLib;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    public partial class TransferService
    {
        public event TransferMessageEventHandler TransferServiceMessage;

        public event TransferMessageBoxEventHandler TransferServiceMessageBox;

        public event TransferStatusEventHandler TransferServiceStatus;

        public event TransferFinishedEventHandler TransferServiceFinished;

        public event TransferInputEventHandler TransferServiceInput;

        public event EnableCancelEventHandler TransferServiceEnableCancel;

        public event TransferSetTextEventHandler TransferServiceSetText;

        private IContext context;
        /// <summary>
        /// Null until CreateTransferServer succeeds; Transfer creates it on demand, and after an
        /// ExternalException it is reset and created again so the next call gets a fresh object.
        /// </summary>
        private TransferClass transferServer;
        private IConnectionPoint transferConnectionPoint;
        private int cookie = -1;
        private Queue SyncTransferQueue;
        private UtahTimer SyncTransferTimer;
        private bool bSkipFirstFinished;
        // a transfer runs from its start in Transfer() until TransferFinishedHandler clears the current entry
        private bool bTransferRunning => currentTransferEntry != null;
        private bool bPackNGoRunning;
        private bool bCancelled;
        private TransferAction currentAction;
        private List<string> tempDirectoriesToDelete = new List<string>();
        private Hashtable htDeviceNames;
        private string lastMessage;
        private bool categoriesRegistered;
        private int categoryBackup;
        private int categoryRestore;
        private int categoryOSUpdate;
        private int categoryOptions;
        private int categoryRescueStick;
        private int categoryOnlineSettings;
        private int currentCategory;
        private string currentDeviceName;
        private string currentDeviceType;
        private string currentDeviceInfo;
        private string currentDeviceOperatingSystem;
        private bool errorMessagePrinted;
        private bool bTransferFinishedSuccess;
        /// <summary>
        /// Transfer sets this only after the interface check passes, so its early exits create no
        /// entry; bTransferRunning is derived from it.
        /// </summary>
        private SyncTransferQueueEntry currentTransferEntry;
        private string wrongOsVersionMessage;
        private Control syncControl;
        /// <summary>
        /// Reset to NO_ERROR by each Transfer; its failure paths set WRONG_PARAMS or FAILED before
        /// calling TransferFinishedHandler(false).
        /// </summary>
        private ENTRCE_RESULT lastTransferResult;
        private readonly AutoResetEvent queryStatusEvent = new AutoResetEvent(false);
        private int current_progress;
        private CultureInfo ConversionCultureInfo = CultureInfo.InvariantCulture;
        /// <summary>
        /// These three start empty and join the TRANSFER command line only when non-empty, as /PWD,
        /// /PATH and /IMAGE; with all three empty only the quoted info file is passed.
        /// </summary>
        private string httpPassword = string.Empty;
        private string targetPath = string.Empty;
        private string imagePath = string.Empty;

        /// <summary>
        /// Created unsignalled, so a waiter blocks until the first Set.
        /// </summary>
        public AutoResetEvent CancellationEvent { get; set; } = new AutoResetEvent(false);

        /// <summary>
        /// Compared with DeviceInterfaceInfo.InterfaceType in Transfer's switch, which matches
        /// strings case-sensitively; a value with no case there, FILE among them, ends in the
        /// NoValidSettings error.
        /// </summary>
        public const string DEVICEMODESERIAL = "SERIAL";
        public const string DEVICEMODEMPI = "MPI";
        public const string DEVICEMODEETHERNET = "ETHERNET";
        public const string DEVICEMODES7ETHERNET = "S7ETHERNET";
        public const string DEVICEMODEUSB = "USB";
        public const string DEVICEMODEUSBSERIAL = "SERIAL_VIAUSB-PPICABLE_";
        public const string DEVICEMODEUSBSTICK = "USB_STICK";
        public const string DEVICEMODESERIALPPI = "SERIAL_VIASERIAL-PPICABLE_";
        public const string DEVICEMODEHTTP = "HTTP";
        public const string DEVICEMODEFILE = "FILE";

        //The name of the root folder on the USB stick
        private const string USBSTICKROOTFOLDER = "WELRATOR.HMI";

        //The name of the firmware folder on the USB stick
        private const string USBSTICKIMAGEFOLDER = "Firmware";

        //The name of the project folder on the USB stick
        private const string USBSTICKPROJECTFOLDER = "RT_Projects";

        /// <summary>
        /// Downloads the project that the transfer info file sOutputFile describes to the device: the info file and its files
        /// are copied into a temp folder, then TransferTool transfers them over the device's interface, or writes them into
        /// the project folder of a USB stick.
        /// </summary>
        public TransferResults Transfer(IHmiDevice device, string sOutputFile)
        {
            // Throws before any state is touched, so a null device raises no finished event.
            if (null == device)
            {
                throw new ArgumentNullException("Device", "Device cannot be null!");
            }
            RegisterCategories();
            currentCategory = 0; // the download has no category of its own
            // Stays TransferFailed unless ExecuteCommand returns true or the USB stick write ends
            // with NO_ERROR, so every exception path returns a failure.
            TransferResults transferResults = TransferResults.TransferFailed;
            // Clears the previous run's error code, printed-error flag and cancel flag so they do
            // not carry into this one.
            lastTransferResult = ENTRCE_RESULT.NO_ERROR;
            errorMessagePrinted = false;
            bCancelled = false;
            ResourceManager rm = UtahApplication.CachedResourceManager(typeof(TransferService));
            Int32 LCID = Thread.CurrentThread.CurrentUICulture.LCID;
            try
            {
                string internalVersionAndName = device.GetDeviceTypeInfo().InternalVersionAndName;
                DeviceInterfaceInfo di = device.DeviceInterface;
                // deviceLink starts as the interface type name, and only the SERIAL and
                // SERIAL_VIASERIAL-PPICABLE_ cases replace it with Parameter1: ETHERNET with
                // Parameter2 "P" gives link ETHERNET and parameter P, while SERIAL with Parameter1
                // "A" and Parameter2 "B" gives link A and parameter B.
                string deviceLink = di.InterfaceType;
                string linkParam;
                switch (di.InterfaceType)
                {
                    case DEVICEMODESERIAL:
                        deviceLink = di.Parameter1;
                        linkParam = di.Parameter2;
                        break;
                    case DEVICEMODEMPI:
                    case DEVICEMODEHTTP:
                    case DEVICEMODEUSBSTICK:
                        linkParam = di.Parameter1;
                        break;
                    case DEVICEMODEETHERNET:
                    case DEVICEMODES7ETHERNET:
                        linkParam = di.Parameter2;
                        break;
                    case DEVICEMODEUSB:
                    case DEVICEMODEUSBSERIAL:
                        linkParam = string.Empty;
                        break;
                    case DEVICEMODESERIALPPI:
                        // Both parameters are required; a missing one finishes the transfer as
                        // failed with WRONG_PARAMS before any entry or device state is set.
                        if (String.IsNullOrWhiteSpace(di.Parameter1) || String.IsNullOrWhiteSpace(di.Parameter2))
                        {
                            lastTransferResult = ENTRCE_RESULT.WRONG_PARAMS;
                            TransferFinishedHandler(false);
                            return TransferResults.TransferFailed;
                        }
                        deviceLink = di.Parameter1;
                        linkParam = di.Parameter2;
                        break;
                    // Reports NoValidSettings through the error handler and returns without
                    // calling TransferFinishedHandler.
                    default:
                        TransferErrorHandler(rm.GetString("NoValidSettings"));
                        return TransferResults.TransferFailed;
                }

                // From here the transfer counts as running until TransferFinishedHandler clears
                // the entry; for the SERIAL example above currentDeviceInfo becomes "A: B".
                currentTransferEntry = new SyncTransferQueueEntry(device, sOutputFile);
                currentDeviceName = device.Name;
                currentDeviceType = LookUpOfficialName(internalVersionAndName);
                currentDeviceInfo = deviceLink + ": " + linkParam;

                // A SmartServer.rld beside the output file switches ModifyTransferInfoFile into
                // its smart server mode; for a bare file name GetDirectoryName gives an empty
                // string, so the check looks in the current directory.
                bool smartServer = File.Exists(Path.Combine(Path.GetDirectoryName(sOutputFile), "SmartServer.rld"));
                string infoFile = ModifyTransferInfoFile(sOutputFile, smartServer, internalVersionAndName, device.Name);
                string proSaveName = LookUpProSaveName(internalVersionAndName);

                if (null == transferServer)
                {
                    CreateTransferServer();
                }
                // Still null after CreateTransferServer: the FileNotFoundException is not an
                // ExternalException, so the general catch below logs it and finishes the transfer
                // as FAILED.
                if (null == transferServer)
                {
                    throw new FileNotFoundException(rm.GetString("TransferNotFound"), "TransferTool.exe");
                }
                // Set only once the server exists, so the earlier exits keep the previous action.
                currentAction = TransferAction.Transfer;
                if (di.InterfaceType == DEVICEMODEUSBSTICK)
                {
                    // TransferSync reports its own (skipped) finish; the transfer finishes with its result
                    string projectFolder = Path.Combine(linkParam, USBSTICKROOTFOLDER, USBSTICKPROJECTFOLDER);
                    // For a stick at E:\ the files go to E:\WELRATOR.HMI\RT_Projects; the outcome
                    // is read back with GetLastError, not from a return value.
                    GenerateTransferFilesForUSBStick(infoFile, Path.GetFileNameWithoutExtension(sOutputFile), proSaveName, projectFolder);
                    ENTRCE_RESULT result = transferServer.GetLastError();
                    transferResults = result == ENTRCE_RESULT.NO_ERROR ? TransferResults.TransferOk : TransferResults.TransferFailed;
                    TransferFinished(result);
                }
                else
                {
                    // Values are wrapped in double quotes and the switches always follow in the
                    // order PATH, IMAGE, PWD: with targetPath T and httpPassword W the string is
                    // "info" /PATH "T" /PWD "W".
                    string param = "\"" + infoFile + "\"";
                    if (!String.IsNullOrEmpty(targetPath))
                    {
                        param += " /PATH \"" + targetPath + "\"";
                    }
                    if (!String.IsNullOrEmpty(imagePath))
                    {
                        param += " /IMAGE \"" + imagePath + "\"";
                    }
                    if (!String.IsNullOrEmpty(httpPassword))
                    {
                        param += " /PWD \"" + httpPassword + "\"";
                    }
                    // Only a true return turns the result into TransferOk; false leaves
                    // TransferFailed and raises no error here.
                    if (transferServer.ExecuteCommand(proSaveName, "TRANSFER", deviceLink, linkParam, param, 0, LCID))
                    {
                        transferResults = TransferResults.TransferOk;
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                // Rethrown so that the general catch below cannot swallow it.
                throw;
            }
            catch (ExternalException ex)
            {
                // An interop failure of the transfer server: it is logged and reported, then the
                // server is dropped and created anew.
                LogHelper.LogException(this, ex);
                TransferErrorHandler(rm.GetString("TransferException"));
                ResetTransferServer();
                CreateTransferServer();
            }
            catch (Exception ex)
            {
                // nothing was started: finish, so that the host and the sync transfer queue go on
                LogHelper.LogException(this, ex);
                lastTransferResult = ENTRCE_RESULT.FAILED;
                TransferFinishedHandler(false);
            }
            return transferResults;
        }

        /// <summary>
        /// The transfer settings name the device as "&lt;internal name&gt; &lt;delivery version&gt;" (its InternalVersionAndName),
        /// alone or as the DEVICE entry of a device link.
        /// </summary>
        private void GetOnlineSettingParameters(string transferSettings, out string internalDeviceType, out string deliveryVersion)
        {
            // An '=' anywhere marks the string as a device link, read through GetDeviceType;
            // otherwise the whole string is the device name. A null transferSettings throws
            // NullReferenceException.
            string device = (transferSettings.IndexOf('=') > -1 ? GetDeviceType(transferSettings) : transferSettings).Trim();
            // Splitting at the last space keeps spaces inside the internal name: "Panel X 1.2"
            // gives "Panel X" and "1.2", and with no space the version is empty. After Trim no
            // space can sit at index 0, so separator > 0 just means a space exists.
            int separator = device.LastIndexOf(' ');
            internalDeviceType = separator > 0 ? device.Substring(0, separator) : device;
            deliveryVersion = separator > 0 ? device.Substring(separator + 1) : string.Empty;
        }

        /// <summary>
        /// These Internal* wrappers call transferServer with no null check, so it must already be
        /// created, as Transfer does on demand; each returns the tool's own success flag.
        /// </summary>
        private bool InternalGetNetworkDiscoveryState(string internalDeviceType, string deviceType, string deliveryVersion, string hostName, out long state)
        {
            return transferServer.GetNetworkDiscoveryState(internalDeviceType, deviceType, deliveryVersion, hostName, out state);
        }

        private bool InternalSetNetworkDiscoveryState(string internalDeviceType, string deviceType, string deliveryVersion, string hostName, bool state)
        {
            return transferServer.SetNetworkDiscoveryState(internalDeviceType, deviceType, deliveryVersion, hostName, state);
        }

        private bool InternalGetRemotePasswordState(string internalDeviceType, string deviceType, string deliveryVersion, string hostName, out long state)
        {
            return transferServer.GetRemotePasswordState(internalDeviceType, deviceType, deliveryVersion, hostName, out state);
        }

        private bool InternalSetRemotePassword(string internalDeviceType, string deviceType, string deliveryVersion, string hostName, string password)
        {
            return transferServer.SetRemotePassword(internalDeviceType, deviceType, deliveryVersion, hostName, password);
        }

        private bool InternalResetBootScreen(string internalDeviceType, string deviceType, string deliveryVersion, string hostName)
        {
            return transferServer.ResetBootScreen(internalDeviceType, deviceType, deliveryVersion, hostName);
        }

        private void CleanPackNGoTempFiles(string folder)
        {
            // Deletes the folder with all its contents; a missing folder is skipped, and any other
            // failure apart from OutOfMemoryException is only logged, so the caller carries on.
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                    LogHelper.WriteLog("Removed directory " + folder);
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
    }
}
