/*
 * Reads device-type names and transfer capabilities from the host's services, joins this service
 * to the host load lifecycle, finds COM server executables in the registry, and turns flag-coded
 * message box requests into dialogs. Attach stores the context that PostAttach then uses to fill
 * htDeviceNames, a Hashtable keyed by internal device name. The three LookUp methods only read
 * that table and fall back to their argument when nothing matches. The Supports methods query the
 * device's own context on each call rather than the table. TransferMessageBoxInternal shows its
 * dialogs against the control cached by SynchronizeControl.
 */
using Siemens.Welrator.PDiag.Interfaces;
using System;
using System.Collections;
using System.ComponentModel.Design;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Reflection;
using TransferToolLib;
using Ping = System.Net.NetworkInformation.Ping;
using PingOptions = System.Net.NetworkInformation.PingOptions;
using PingReply = System.Net.NetworkInformation.PingReply;
using System.Text;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.Framework;
using DiagLogHelper=Siemens.Welrator.Hmi.Utah.SystemDiagnosis.LogHelper;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    public partial class TransferService : ITransferService, ILoadable, ITransferEvents, ITransferStatus
    {
        /// <summary>
        /// Returns the tool name for a device. An exact key match on the internal name is tried
        /// first. Otherwise it takes the first entry whose InternalName starts with the argument:
        /// for "TP" with no exact key, an entry keyed "TP 177" would match. Hashtable order is
        /// unspecified, so when several entries share the prefix, which one wins is not fixed. If
        /// nothing matches, the table is null, or the matching key holds no entry, the argument
        /// comes back unchanged. A matching entry whose tool property failed to load yields an
        /// empty string.
        /// </summary>
        string LookUpProToolName(string internalDeviceName)
        {
            string name = internalDeviceName;

            if(htDeviceNames != null)
            {
                if(htDeviceNames.ContainsKey(internalDeviceName))
                {
                    DeviceNameListEntry entry = htDeviceNames[internalDeviceName] as DeviceNameListEntry;
                    if(entry != null)
                    {
                        name = entry.ProToolName;
                    }
                }
                else
                {
                    IDictionaryEnumerator en = htDeviceNames.GetEnumerator();
                    while(en.MoveNext())
                    {
                        DeviceNameListEntry entry = en.Value as DeviceNameListEntry;
                        if((entry != null) && entry.InternalName.StartsWith(internalDeviceName))
                        {
                            name = entry.ProToolName;
                            break;
                        }
                    }
                }
            }

            return name;
        }

        /// <summary>
        /// Like LookUpProToolName, but the fallback compares the argument for equality with
        /// ProToolName instead of by prefix. A tool name can therefore be turned into its official
        /// name.
        /// </summary>
        string LookUpOfficialName(string internalDeviceName)
        {
            string name = internalDeviceName;

            if(htDeviceNames != null)
            {
                if(htDeviceNames.ContainsKey(internalDeviceName))
                {
                    DeviceNameListEntry entry = htDeviceNames[internalDeviceName] as DeviceNameListEntry;
                    if(entry != null)
                    {
                        name = entry.OfficialName;
                    }
                }
                else
                {
                    IDictionaryEnumerator en = htDeviceNames.GetEnumerator();
                    while(en.MoveNext())
                    {
                        DeviceNameListEntry entry = en.Value as DeviceNameListEntry;
                        if((entry != null) && (entry.ProToolName == internalDeviceName))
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
        /// The fallback accepts either a tool name or an official name as the argument. The first
        /// entry in enumeration order whose ProToolName or OfficialName equals it supplies the save
        /// name.
        /// </summary>
        string LookUpProSaveName(string internalDeviceName)
        {
            string name = internalDeviceName;

            if(htDeviceNames != null)
            {
                if(htDeviceNames.ContainsKey(internalDeviceName))
                {
                    DeviceNameListEntry entry = htDeviceNames[internalDeviceName] as DeviceNameListEntry;
                    if(entry != null)
                    {
                        name = entry.ProSaveName;
                    }
                }
                else
                {
                    IDictionaryEnumerator en = htDeviceNames.GetEnumerator();
                    while(en.MoveNext())
                    {
                        DeviceNameListEntry entry = en.Value as DeviceNameListEntry;
                        if(entry != null)
                        {
                            if((entry.ProToolName == internalDeviceName) || (entry.OfficialName == internalDeviceName))
                            {
                                name = entry.ProSaveName;
                                break;
                            }
                        }
                    }
                }
            }

            return name;
        }

        /// <summary>
        /// Fills htDeviceNames with one entry per device type known to IDeviceTypeService. The
        /// table is created only if missing and is never cleared, so calling this again overwrites
        /// entries with the same internal name and keeps all others. Any property that cannot be
        /// read leaves its name as an empty string.
        /// </summary>
        void LoadDeviceTypeInfo()
        {
            try
            {
                if(htDeviceNames == null)
                {
                    htDeviceNames = new Hashtable();
                }

                IDeviceTypeService service = context.GetService(typeof(IDeviceTypeService)) as IDeviceTypeService;
                if(service != null)
                {
                    foreach(IDeviceTypeInfo info in service.DeviceTypeInfoList)
                    {
                        string saveName = String.Empty;
                        string toolName = String.Empty;
                        string runtime = String.Empty;

                        // The proxy gives access to the per-type transfer properties. Each read
                        // reports through result, and only Passed results are used.
                        IPropertyAccess access = service.GetDeviceTypeProxy(info.DeviceType);
                        if(access != null)
                        {
                            string propValue;
                            PropertyResults result;

                            propValue = (string)access.GetProperty("Transfer_ProSaveName", out result);
                            if(result == PropertyResults.Passed)
                            {
                                saveName = propValue;
                            }

                            propValue = (string)access.GetProperty("Transfer_ProToolName", out result);
                            if(result == PropertyResults.Passed)
                            {
                                toolName = propValue;
                            }

                            propValue = (string)access.GetProperty("Transfer_RuntimeFolder", out result);
                            if(result == PropertyResults.Passed)
                            {
                            }
                        }
                        else
                        {
                            // A type without a proxy is still added below, with empty tool and
                            // save names.
                            SystemDiagnosis.ErrorService.AddMessage(this, OutputChannels.DatabaseLog, currentCategory, MessageLevels.Warning, "No DeviceTypeProxy for " + info.DeviceType, null, null);
                        }

                        DeviceNameListEntry entry = new DeviceNameListEntry();

                        // Each pair of apostrophes in the display name becomes a double-quote
                        // character.
                        entry.OfficialName = info.OfficialDisplayDeviceName.Replace("''", "\"");
                        entry.InternalName = info.InternalVersionAndName;
                        entry.ProToolName = toolName;
                        entry.ProSaveName = saveName;
                        // An empty save name falls back to the tool name. If both are empty, the
                        // save name stays empty.
                        if((entry.ProSaveName == null) || (entry.ProSaveName.Length == 0))
                        {
                            entry.ProSaveName = entry.ProToolName;
                        }
                        // Runs after the fallback, so a save name copied from the tool name is
                        // converted too.
                        entry.ProSaveName = entry.ProSaveName.Replace("''", "\"");

                        // The indexer is used instead of Add, so a duplicate InternalName replaces
                        // the earlier entry instead of throwing.
                        htDeviceNames[entry.InternalName] = entry;
                    }
                 }
            }
            catch(OutOfMemoryException)
            {
                // Out-of-memory is rethrown. Any other exception is logged and ends the load,
                // keeping the entries added so far.
                throw;
            }
            catch(Exception ex)
            {
                LogHelper.LogException(this, ex);
            }
        }

        /// <summary>
        /// Reads the Transfer_HasDeltaTransfer property of the device's type, using the service
        /// from the device's own context. A null device or any exception during the lookup or the
        /// cast gives false, and the exception is logged.
        /// </summary>
        bool SupportsDeltaTransfer(IHmiDevice device)
        {
            bool result = false;

            if(device != null)
            {
                try
                {
                    Type deviceType = device.GetDeviceType();
                    IDeviceTypeService service = device.Context.GetService(typeof(IDeviceTypeService)) as IDeviceTypeService;
                    if(service != null)
                    {
                        IPropertyAccess access = service.GetDeviceTypeProxy(deviceType);
                        if(access != null)
                        {
                            PropertyResults getResult;
                            bool deltaExists = (bool)access.GetProperty("Transfer_HasDeltaTransfer", out getResult);
                            result = deltaExists;
                        }
                    }
                }
                catch(OutOfMemoryException)
                {
                    throw;
                }
                catch(Exception ex)
                {
                    LogHelper.LogException(this, ex);
                }
            }

            return result;
        }

        /// <summary>
        /// True only when IDeviceProxyService reports a Recipe proxy for the device's type. The
        /// existence check alone decides the result, and nothing is created.
        /// </summary>
        bool SupportsRecipeTransfer(IHmiDevice device)
        {
            bool supportsRecipeTransfer = false;
            if(device != null)
            {
                try
                {
                    Type deviceType = device.GetDeviceType();
                    IDeviceProxyService service = device.Context.GetService(typeof(IDeviceProxyService)) as IDeviceProxyService;
                    if(service != null)
                    {
                        supportsRecipeTransfer = service.CheckProxyExists(TypeResolver.Recipe, deviceType);
                    }
                }
                catch(OutOfMemoryException)
                {
                    throw;
                }
                catch(Exception ex)
                {
                    LogHelper.LogException(this, ex);
                }
            }

            return supportsRecipeTransfer;
        }

        /// <summary>
        /// Creates an RTUser proxy for the device's type and reads its MaxNrOfInstances. The result
        /// is true for values above 1 or exactly -1, so 5 gives true, -1 gives true, and 1 or 0
        /// gives false.
        /// </summary>
        bool SupportsPasswordTransfer(IHmiDevice device)
        {
            bool supportsPasswordTransfer = false;
            if(device != null)
            {
                try
                {
                    Type deviceType = device.GetDeviceType();
                    IDeviceProxyService service = device.Context.GetService(typeof(IDeviceProxyService)) as IDeviceProxyService;
                    if(service != null)
                    {
                        IHmiObject proxy = service.CreateHmiDeviceProxy(TypeResolver.RTUser, deviceType);
                        IPropertyAccess access = proxy as IPropertyAccess;
                        if(access != null)
                        {
                            // This default only applies if the read does not pass, and the flag
                            // then stays false anyway.
                            long nrOfInstances = 1;
                            PropertyResults getResult;
                            object o = access.GetProperty("MaxNrOfInstances", out getResult);
                            if(getResult == PropertyResults.Passed)
                            {
                                // The value is parsed from its string form, so any numeric type is
                                // accepted. Text that is not an integer throws FormatException,
                                // which is logged below, and the method returns false.
                                nrOfInstances = long.Parse(o.ToString());
                                if(nrOfInstances > 1 || nrOfInstances == -1)
                                {
                                    supportsPasswordTransfer = true;
                                }
                            }
                        }
                    }
                }
                catch(OutOfMemoryException)
                {
                    throw;
                }
                catch(Exception ex)
                {
                    LogHelper.LogException(this, ex);
                }
            }

            return supportsPasswordTransfer;
        }

        bool IsIPAddress(string EthernetParam)
        {
            string[] octets = EthernetParam.Split('.');
            if (octets == null || 4 != octets.Length)
            {
                return false;
            }

            byte result;
            foreach (var octet in octets)
            {
                if (!byte.TryParse(octet, out result))
                {
                    return false;
                }
            }

            return true;
        }

        #region ILoadable Members

        /// <summary>
        /// Must run before PostAttach, which reads the context stored here. The same instance is
        /// registered as both ITransferService and ITransferStatus, and attaching always reports
        /// success.
        /// </summary>
        public bool Attach(IContext context)
        {
            this.context = context;
            this.context.AddService(typeof(ITransferService), this);

            this.context.AddService(typeof(ITransferStatus), this);

            return true;
        }

        /// <summary>
        /// Runs after Attach, so the context and services that LoadDeviceTypeInfo needs are in
        /// place. Load failures are logged inside and do not reach the caller.
        /// </summary>
        public void PostAttach()
        {
            LoadDeviceTypeInfo();
        }

        /// <summary>
        /// Never vetoes detaching, whatever canCloseQuery says.
        /// </summary>
        public PreDetachResult PreDetach(bool canCloseQuery)
        {
            return PreDetachResult.Detach;
        }

        /// <summary>
        /// Runs CleanUp and then ResetTransferServer, in that order.
        /// </summary>
        public void Detach()
        {
            CleanUp();
            ResetTransferServer();
        }

        #endregion

        /// <summary>
        /// Finds the executable registered for a COM class through the default value of
        /// HKCR\CLSID\{classID}\LocalServer32, then expands it to its long path form. A null or
        /// empty classID throws. A missing key, a non-string or empty value, or a failed path
        /// expansion each write a log line and return null.
        /// </summary>
        private static string GetLocalServer32(string classID)
        {
            if (String.IsNullOrEmpty(classID))
            {
                throw new ArgumentNullException("classID", "classID cannot be null or empty!");
            }

            // retrieve the server application from the classID
            string subKeyName = @"CLSID\" + classID + @"\LocalServer32";
            using (Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(subKeyName))
            {
                if (subkey == null)
                {
                    LogHelper.WriteLog("Could not open " + subKeyName);
                    return null;
                }

                object value = subkey.GetValue(string.Empty);
                if (!(value is string))
                {
                    LogHelper.WriteLog("Could not get value from " + subKeyName);
                    return null;
                }

                string shortPath = (string)value;
                if (shortPath == String.Empty)
                {
                    LogHelper.WriteLog("Value is empty in " + subKeyName);
                    return null;
                }

                // get the local server application in long path
                StringBuilder longPath = new StringBuilder(1024);
                // GetLongPathName returns 0 on failure, and the buffer and size passed here are
                // both 1024 characters.
                if (0 == Common.Utils.Win32.Kernel32.GetLongPathName(shortPath, longPath, 1024))
                {
                    LogHelper.WriteLog("Could not get long path name for " + shortPath);
                    return null;
                }

                return longPath.ToString();
            }
        }

        /// <summary>
        /// Turns a ProgID into its class ID by reading the default value of HKCR\{progID}\CLSID,
        /// then hands that ID to GetLocalServer32. Empty input throws, and every registry miss logs
        /// and returns null.
        /// </summary>
        private static string GetLocalServer32FromProgID(string progID)
        {            
            if (String.IsNullOrEmpty(progID))
            {
                throw new ArgumentNullException("progID", "progID cannot be null or empty!");
            }

            // translate the progID into a classID
            string subKeyName = progID + @"\CLSID";
            using (Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(subKeyName))
            {
                if (subkey == null)
                {
                    LogHelper.WriteLog(@"Could not open HKCR\" + subKeyName);
                    return null;
                }

                object value = subkey.GetValue(string.Empty);
                if (!(value is string))
                {
                    LogHelper.WriteLog("Could not get value from " + subKeyName);
                    return null;
                }

                string classID = (string)value;
                if (classID == String.Empty)
                {
                    LogHelper.WriteLog("Value is empty in " + subKeyName);
                    return null;
                }

                return GetLocalServer32(classID);
            }
        }

        /// <summary>
        /// Bit values that callers OR together into iType. Yes, No and Cancel combine to 11, and OK
        /// with the warning icon to 260. The same values are returned as the chosen button.
        /// </summary>
        private const int MessageBoxFlagYes = 1;
        private const int MessageBoxFlagNo = 2;
        private const int MessageBoxFlagOk = 4;
        private const int MessageBoxFlagCancel = 8;
        private const int MessageBoxFlagRetry = 16;
        private const int MessageBoxFlagIconError = 32;
        private const int MessageBoxFlagIconWarning = 256;

        /// <summary>
        /// Shows a dialog described by flag bits and returns the flag of the button clicked. When
        /// lastError is WRONG_OS_VERSION, no dialog is shown and iDefaultButton is returned. It is
        /// also returned when IUIErrorService is unavailable, or when the dialog result is not one
        /// of the five mapped below.
        /// </summary>
        int TransferMessageBoxInternal(string message, string caption, int lastError, int iType, int iDefaultButton)
        {
            int result = iDefaultButton;

            if (lastError != (int)ENTRCE_RESULT.WRONG_OS_VERSION)
            {
                bool bAbortIgnore = false;
                MessageBoxButtons messageBoxButtons = MessageBoxButtons.OK;

                // The checks run in order, so OK with Cancel (iType 12) becomes OKCancel even if
                // Yes or No bits are also set. Flags matching no branch keep the single OK button.
                if (((iType & MessageBoxFlagOk) > 0) && ((iType & MessageBoxFlagCancel) > 0))
                {
                    messageBoxButtons = MessageBoxButtons.OKCancel;
                }
                else if (((iType & MessageBoxFlagYes) > 0) && ((iType & MessageBoxFlagNo) > 0) && ((iType & MessageBoxFlagCancel) == 0))
                {
                    messageBoxButtons = MessageBoxButtons.YesNo;
                }
                else if (((iType & MessageBoxFlagYes) > 0) && ((iType & MessageBoxFlagNo) > 0) && ((iType & MessageBoxFlagCancel) > 0))
                {
                    messageBoxButtons = MessageBoxButtons.YesNoCancel;
                }
                else if (((iType & MessageBoxFlagRetry) > 0) && ((iType & MessageBoxFlagCancel) > 0))
                {
                    messageBoxButtons = MessageBoxButtons.RetryCancel;
                }
                else if ((iType & MessageBoxFlagOk) > 0)
                {
                    messageBoxButtons = MessageBoxButtons.OK;
                }
                else if ((iType & MessageBoxFlagCancel) > 0)
                {
                    bAbortIgnore = true;
                }

                UIErrorServiceLevel messageBoxIcon = UIErrorServiceLevel.Information;
                MessageLevels messageLevel = MessageLevels.Information;

                // The warning bit outranks the error bit when both are set. The icon only applies
                // to OK-only dialogs, and every other layout uses the Question icon.
                if ((iType & MessageBoxFlagIconWarning) > 0)
                {
                    messageBoxIcon = UIErrorServiceLevel.Warning;
                    messageLevel = MessageLevels.Warning;
                }
                else if ((iType & MessageBoxFlagIconError) > 0)
                {
                    messageBoxIcon = UIErrorServiceLevel.Error;
                    messageLevel = MessageLevels.Error;
                }

                // OK-only dialogs are also sent to the MessageBox output channel.
                // errorMessagePrinted records whether that message had error level and is
                // overwritten on each such call.
                if (messageBoxButtons == MessageBoxButtons.OK)
                {
                    ErrorService.AddMessage(this, OutputChannels.MessageBox, currentCategory , messageLevel, message, null, null);
                    errorMessagePrinted = (messageLevel == MessageLevels.Error);
                }

                IUIErrorService errorService = UtahApplication.ManagerContext.GetService(typeof(IUIErrorService)) as IUIErrorService;
                if (errorService != null)
                {
                    // An example: iType 43 (Yes, No, Cancel, error icon) shows a YesNoCancel
                    // question, and clicking No returns 2.
                    DialogResult dialogResult = errorService.DisplayErrorMessage(SynchronizeControl, messageBoxButtons, (messageBoxButtons == MessageBoxButtons.OK) ? messageBoxIcon : UIErrorServiceLevel.Question, caption, message);

                    if ((dialogResult == DialogResult.OK) && bAbortIgnore)
                    {
                        result = MessageBoxFlagCancel;
                    }
                    else
                    {
                        switch (dialogResult)
                        {
                            case DialogResult.OK:
                                result = MessageBoxFlagOk;
                                break;
                            case DialogResult.Cancel:
                                result = MessageBoxFlagCancel;
                                break;
                            case DialogResult.Retry:
                                result = MessageBoxFlagRetry;
                                break;
                            case DialogResult.Yes:
                                result = MessageBoxFlagYes;
                                break;
                            case DialogResult.No:
                                result = MessageBoxFlagNo;
                                break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// TransferMessageBoxDelegate has the same signature as TransferMessageBoxInternal, so that
        /// method can be bound to it.
        /// </summary>
        private delegate int TransferMessageBoxDelegate(string sMessage, string sCaption, int lastError, int lType, int lDefaultButton);
        private delegate void TransferMessageDelegate(string message);
        private delegate void TransferFinishedDelegate(ENTRCE_RESULT result);
        private delegate void TransferStatusDelegate(short status);
        private delegate string TransferInputDelegate(string sMessage, string sCaption);
        private delegate void SetTextDelegate(string text);
        private delegate void EnableCancelDelegate(bool bCanBeCancel);

        /// <summary>
        /// Lazily caches the workbench main frame as the dialog owner. It returns null while the
        /// snapin context or frame is not yet available and retries on each get until found. After
        /// that, the cached control is kept for good.
        /// </summary>
        Control SynchronizeControl
        {
            get
            {
                if(syncControl == null)
                {
                    if(UtahApplication.SnapinContext != null)
                    {
                        IWorkbenchFrame frame = UtahApplication.SnapinContext.GetService(typeof(IWorkbenchFrame)) as IWorkbenchFrame;
                        if((frame != null) && (frame.MainFrame != null))
                        {
                            syncControl = frame.MainFrame;
                        }
                    }
                }

                return syncControl;
            }
        }
    }
}
