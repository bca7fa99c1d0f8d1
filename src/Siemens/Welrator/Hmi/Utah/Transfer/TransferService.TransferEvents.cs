/*
 * Handles the event side of the COM transfer tool. Calls from TransferToolLib (messages, status,
 * finish, message boxes, input prompts, text and cancel enabling) arrive through the
 * ITransferEvents methods. They are moved onto the UI thread through SynchronizeControl when
 * needed, then passed on to this service's own events or to the ErrorService log. When a transfer
 * finishes, the last ENTRCE_RESULT becomes an error text chosen by result and category, a
 * successful Transfer writes a change-log entry, and the next queued sync transfer starts. Other
 * helpers turn a device link into readable text, copy files with logged failures, and create,
 * check and release the COM transfer server, which is subscribed to through a connection point and
 * cookie.
 */
namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    using Microsoft.Win32;
    using Siemens.Welrator.Hmi.Utah.Common.Base;
    using Siemens.Welrator.Hmi.Utah.Common.Services;
    using Siemens.Welrator.Hmi.Utah.Common.Utility;
    using Siemens.Welrator.Hmi.Utah.Device;
    using Siemens.Welrator.Hmi.Utah.DeviceCommandError;
    using Siemens.Welrator.Hmi.Utah.Framework;
    using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.IO;
    using System.Resources;
    using System.Runtime.InteropServices.ComTypes;
    using System.Text;
    using System.Threading;
    using TransferToolLib;

    public partial class TransferService : ITransferService, ILoadable, TransferToolLib.ITransferEvents, ITransferStatus
    {
        /// <summary>
        /// Builds a readable description of a link string made of "KEY=value" entries split by ';'.
        /// Only DEVICE, INTERFACE and PARAMS are used; PARAMS is split at '#' into target and
        /// param. With a DEVICE entry the result starts over as "&lt;device&gt; - " plus interface
        /// text. Without one, the interface text is appended to the full original link, or to an
        /// empty string when removeOrigin is true.
        /// </summary>
        private string GetFriendlyLinkInfo(string deviceLink, bool removeOrigin = false)
        {
            string result = string.Empty;
            if (!removeOrigin)
            {
                result = deviceLink;
            }

            ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            string[] entries = deviceLink.Split(';');

            string device = string.Empty;
            string interfaceType = string.Empty;
            string target = string.Empty;
            string param = string.Empty;

            foreach (string entry in entries)
            {
                string key = string.Empty;
                string value = string.Empty;

                // An entry without '=' becomes a key with an empty value, so a bare "OTHER" or an
                // unknown word is simply skipped.
                int indexOf = entry.IndexOf('=');
                if (indexOf > -1)
                {
                    key = entry.Substring(0, indexOf);
                    value = entry.Substring(indexOf + 1);
                }
                else
                {
                    key = entry;
                }

                // Keys not listed here fall out of the switch and the loop moves on, the same as
                // the explicit continue for "OTHER". A later duplicate key overwrites the earlier
                // value.
                switch (key)
                {
                    case "OTHER":
                        continue;
                    case "DEVICE":
                        device = value;
                        continue;
                    case "INTERFACE":
                        interfaceType = value;
                        continue;
                    case "PARAMS":
                        // Split always returns at least one element, so target is always set when
                        // PARAMS is present. Example: "PARAMS=COM1#19200" gives target "COM1" and
                        // param "19200"; any part after a second '#' is ignored.
                        string[] paramParts = value.Split('#');

                        int paramsLength = paramParts.Length;
                        if (paramsLength > 0)
                        {
                            target = paramParts[0];

                            if (paramsLength > 1)
                            {
                                param = paramParts[1];
                            }
                        }

                        break;
                }
            }

            //
            // if we are unknown, display friendly device name
            //
            if (context.GetService(typeof(IDeviceTypeService)) is IDeviceTypeService deviceTypeService)
            {
                // When a device entry exists, its type id is swapped for the official device name
                // if the type service knows it. Otherwise the name stays as written in the link.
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
                    // With no DEVICE entry, the original link text is searched for "(<internal
                    // version and name>)". The first match is replaced with "( <official name> )"
                    // and returned at once, so no interface text is added in that case. When
                    // removeOrigin is true, result is empty and nothing can match.
                    foreach (IDeviceTypeInfo typeInfo in deviceTypeService.DeviceTypeInfoList)
                    {
                        // A failure on one type info is logged and the search goes on with the
                        // next. Out-of-memory and stack-overflow exceptions are rethrown.
                        try
                        {
                            string friendlyNameKey = "(" + typeInfo.InternalVersionAndName + ")";
                            if (result.IndexOf(friendlyNameKey) > -1)
                            {
                                result = result.Replace(friendlyNameKey, ("( " + typeInfo.OfficialDeviceName + " )"));
                                return result;
                            }
                        }
                        catch (OutOfMemoryException)
                        {
                            throw;
                        }
                        catch (StackOverflowException)
                        {
                            throw;
                        }
                        catch (Exception exception)
                        {
                            LogHelper.LogException(this, exception);
                        }
                    }
                }
            }

            //
            // build the final string
            //
            if (device.Length > 0)
            {
                // Assigning rather than appending drops the original link text. Everything after
                // this builds on "<device> - ".
                result = device + " - ";
            }

            // Serial and PPI links add no mode text, only the port and rate. Example: target
            // "COM1" and param "19200" append "COM1: 19200 " plus the baud text. An interface
            // matching none of the branches leaves result as built so far.
            if (interfaceType == TransferService.DEVICEMODESERIAL)
            {
                result = result + target + ": " + param + " " + resourceManager.GetString("Baud.Text");
            }
            else if (interfaceType == TransferService.DEVICEMODEMPI)
            {
                result += resourceManager.GetString("ModeMPI.Text");
                result = result + ": " + resourceManager.GetString("MPIStation.Text") + " = " + target;
            }
            else if (interfaceType == TransferService.DEVICEMODEETHERNET)
            {
                result += resourceManager.GetString("ModeEthernet.Text");
                result = result + ": " + param;
            }
            else if (interfaceType == TransferService.DEVICEMODES7ETHERNET)
            {
                result += resourceManager.GetString("ModeS7Ethernet.Text");
                result = result + ": " + param;
            }
            else if (interfaceType == TransferService.DEVICEMODEUSB)
            {
                result += resourceManager.GetString("ModeUSB.Text");
            }
            else if (interfaceType == TransferService.DEVICEMODEUSBSERIAL)
            {
                result += resourceManager.GetString("ModeUSBSerial.Text");
            }
            else if (interfaceType == TransferService.DEVICEMODEUSBSTICK)
            {
                result += resourceManager.GetString("ModeUSBStick.Text");
            }
            else if (interfaceType == TransferService.DEVICEMODESERIALPPI)
            {
                result = result + target + ": " + param + " " + resourceManager.GetString("Baud.Text");
            }
            else if (interfaceType == TransferService.DEVICEMODEHTTP)
            {
                // HTTP shows both target and param. The Ethernet modes above show only param, and
                // the USB modes show only their mode text.
                result += resourceManager.GetString("ModeHTTP.Text");
                result = result + ": " + target;
                result = result + " " + param;
            }
            else if (interfaceType == TransferService.DEVICEMODEFILE)
            {
                result += resourceManager.GetString("ModeFile.Text");
                result = result + ": " + target;
            }

            return result;
        }

        private void TransferMessageHandler(string message)
        {
            // lastMessage is updated only when a subscriber exists. TransferFinishedHandler falls
            // back to it for the wrong-OS-version box.
            if ((TransferServiceMessage != null) && (message != null) && (message.Length > 0))
            {
                lastMessage = message;
                TransferServiceMessage(MessageSeverity.Info, PrepareMessage(message, true));
            }
        }

        private void RegisterCategories()
        {
            // The six category handles are registered once, guarded by categoriesRegistered.
            // TransferFinishedHandler compares currentCategory against them to choose the generic
            // error text.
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

        private void SilentTransferMessageHandler(MultiLanguageString message, MessageLevels messageLevel)
        {
            // Writes only to the log channel. Once any Error-level message passes here,
            // errorMessagePrinted stays true, which stops TransferFinishedHandler's default case
            // from adding a second generic error.
            if ((message != null) && (message.ToString().Length > 0))
            {
                lastMessage = message.ToString();
                errorMessagePrinted = errorMessagePrinted || (messageLevel == MessageLevels.Error);
                ErrorService.AddMessage(this, OutputChannels.Log, currentCategory,
                    messageLevel,
                    message, null, null);
            }
        }

        private void TransferStatusHandler(short status)
        {
            TransferServiceStatus?.Invoke(status);
        }

        private void EnableCancelHandler(bool canBeCancel)
        {
            TransferServiceEnableCancel?.Invoke(canBeCancel);
        }

        private void SetTextHandler(string text)
        {
            TransferServiceSetText?.Invoke(PrepareMessage(text, false));
        }

        private bool IsSyncCall()
        {
            // True only for the DateTime and StartScreen actions.
            return ((currentAction == TransferAction.DateTime) ||
                (currentAction == TransferAction.StartScreen));
        }

        /// <summary>
        /// Runs on the UI thread once TransferFinished has stored lastTransferResult. Steps in
        /// order: signal any query-status waiter, report the error for the result, clear
        /// per-transfer state, log a successful Transfer, raise TransferServiceFinished, reset the
        /// action, and start the next queued sync transfer. bSkipFirstFinished suppresses both the
        /// event and the queue step for one completion.
        /// </summary>
        private void TransferFinishedHandler(bool success)
        {
            bool syncCall = false;

            bTransferFinishedSuccess = success;

            if (currentAction == TransferAction.QueryStatus)
            {
                // Signalled first, before any error handling, so that anything waiting on
                // queryStatusEvent is released even if reporting below throws.
                queryStatusEvent.Set();
            }

            if (lastTransferResult != ENTRCE_RESULT.NO_ERROR)
            {
                ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));

                switch (lastTransferResult)
                {
                    // Shown only when the device OS is not "Windows" and a message-box subscriber
                    // exists. The text is the one TransferMessageBoxHandler kept in
                    // wrongOsVersionMessage, or lastMessage if none was kept; 35 and 1 are passed
                    // as box type and default button.
                    case ENTRCE_RESULT.WRONG_OS_VERSION:
                        if ((TransferServiceMessageBox != null) && (currentDeviceOperatingSystem != "Windows"))
                        {
                            string caption = resourceManager.GetString("TransferErrorText");
                            if (wrongOsVersionMessage != null)
                            {
                                TransferServiceMessageBox(PrepareMessage(wrongOsVersionMessage, false), caption, (int)lastTransferResult, 35, 1);
                            }
                            else
                            {
                                TransferServiceMessageBox(PrepareMessage(lastMessage, false), caption, (int)lastTransferResult, 35, 1);
                            }
                        }
                        break;

                    case ENTRCE_RESULT.WRONG_OS_VERSION_INFO:
                        // Raised with empty text and caption, and only the result code and type 1
                        // are passed.
                        TransferServiceMessageBox?.Invoke(string.Empty, string.Empty, (int)lastTransferResult, 1, 1);
                        break;

                    case ENTRCE_RESULT.WRONG_TARGET_DEVICE:
                        string wrongTargetDeviceType = resourceManager.GetString("WrongTargetDeviceType");
                        // This and the following known results map to a resource text sent through
                        // TransferErrorHandler. That text reaches the user only when
                        // TransferServiceMessage has a subscriber.
                        TransferErrorHandler(wrongTargetDeviceType);
                        break;

                    case ENTRCE_RESULT.CONNECT_FAILED:
                        string connectFailure = resourceManager.GetString("ConnectFailure");
                        TransferErrorHandler(connectFailure);
                        break;

                    case ENTRCE_RESULT.NO_VALID_SETTINGS:
                        string noValidSettings = resourceManager.GetString("NoValidSettings");
                        TransferErrorHandler(noValidSettings);
                        break;

                    case ENTRCE_RESULT.NO_DOWNLOAD_DLL:
                        string noDownLoadDLL = resourceManager.GetString("NoDownloadDLL");
                        TransferErrorHandler(noDownLoadDLL);
                        break;

                    case ENTRCE_RESULT.PROSAVE_NOT_INSTALLED:
                        string sProsaveNotInstalled = resourceManager.GetString("ProSaveNotInstalled");
                        TransferErrorHandler(sProsaveNotInstalled);
                        break;

                    case ENTRCE_RESULT.NOT_SUPPORTED:
                        string sNotSupported = resourceManager.GetString("NotSupportedByDevice");
                        TransferErrorHandler(sNotSupported);
                        break;

                    case ENTRCE_RESULT.BOOTSCREEN_INVALID:
                        string sBootscreenWrong = resourceManager.GetString("BootScreenImageIsInvalid");
                        TransferErrorHandler(sBootscreenWrong);
                        break;

                    case ENTRCE_RESULT.PROJECT_FILE_FAULTY:
                        string sProjectFileFaulty = resourceManager.GetString("ProjectFileFaulty");
                        TransferErrorHandler(sProjectFileFaulty);
                        break;

                    case ENTRCE_RESULT.CANCELLED:
                        string sOperationCanceled = resourceManager.GetString("OperationWasCancelled");
                        TransferErrorHandler(sOperationCanceled);
                        break;

                    case ENTRCE_RESULT.TRANSFER_ALREADY_RUNNING:
                        string sTransferAlreadyRunning = resourceManager.GetString("TransferAlreadyRunning");
                        // Unlike the other known results, this one is logged through the silent
                        // handler when nobody listens, so it is recorded either way.
                        if (TransferServiceMessage != null)
                        {
                            TransferErrorHandler(sTransferAlreadyRunning);
                        }
                        else
                        {
                            SilentTransferMessageHandler((MultiLanguageString)sTransferAlreadyRunning, MessageLevels.Error);
                        }
                        break;

                    default:
                        // A generic text is added only if no error was already reported during
                        // this transfer. It is chosen by currentCategory; Restore is split further
                        // by the RestoreFileInfo action, and any other category gets
                        // "TransferException".
                        if (!errorMessagePrinted)
                        {
                            string exceptionString;
                            if (currentCategory == categoryBackup)
                            {
                                exceptionString = resourceManager.GetString("BackupException");
                            }
                            else if (currentCategory == categoryOptions)
                            {
                                exceptionString = resourceManager.GetString("OptionException");
                            }
                            else if (currentCategory == categoryOSUpdate)
                            {
                                exceptionString = resourceManager.GetString("OSUpdateException");
                            }
                            else if (currentCategory == categoryRestore)
                            {
                                if (currentAction == TransferAction.RestoreFileInfo)
                                {
                                    exceptionString = resourceManager.GetString("RestoreFileInfoException");
                                }
                                else
                                {
                                    exceptionString = resourceManager.GetString("RestoreException");
                                }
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
                        break;
                }
            }

            currentTransferEntry = null;
            // Cleared only after the switch above, because the WRONG_OS_VERSION case reads it.
            wrongOsVersionMessage = null;

            if (success && (currentAction == TransferAction.Transfer))
            {
                // Only a successful Transfer action is recorded. Device name, type and info are
                // the format arguments, and the same text goes to the UserProtocol channel and the
                // log file.
                MultiLanguageString message =
                    new MultiLanguageString(
                        "ChangeLogEntry",
                        typeof(TransferService),
                        new object[] { currentDeviceName, currentDeviceType, currentDeviceInfo });

                ErrorService.AddMessage(this, OutputChannels.UserProtocol, currentCategory,
                    MessageLevels.Success,
                    message, null, null);

                LogHelper.WriteLog(message.ToString());
            }

            if (!bSkipFirstFinished)
            {
                if (!syncCall)
                {
                    if (TransferServiceFinished != null)
                    {
                        TransferServiceFinished(success);
                    }
                }
            }

            // Reset before the queued entry is started below, so whatever that new Transfer call
            // sets is not overwritten afterwards.
            currentAction = TransferAction.None;

            // Treat the sync transfer queue
            if (!bSkipFirstFinished)
            {
                if ((SyncTransferQueue != null) && (SyncTransferQueue.Count > 0))
                {
                    // Only one entry is taken per finish; each later entry starts when the one
                    // before it finishes, chaining the queue. An item that is not a
                    // SyncTransferQueueEntry is dequeued and dropped.
                    SyncTransferQueueEntry syncTransferQueueEntry = SyncTransferQueue.Dequeue() as SyncTransferQueueEntry;
                    if (syncTransferQueueEntry != null)
                    {
                        Transfer(syncTransferQueueEntry.Device, syncTransferQueueEntry.OutputFile);
                    }
                }
            }

            bSkipFirstFinished = false;

            // Clears any requested or completed cancellation, so TransferInput for the next
            // transfer no longer waits or returns the cancel marker.
            CancellationStatus = CancellationStatus.None;
        }

        private void AddToTransferQueue(SyncTransferQueueEntry transferEntry)
        {
            // Created lazily on first use. Queue.Synchronized makes each Enqueue here and each
            // Dequeue in TransferFinishedHandler take a lock.
            if (SyncTransferQueue == null)
            {
                SyncTransferQueue = Queue.Synchronized(new Queue());
            }

            SyncTransferQueue.Enqueue(transferEntry);
        }

        private void TransferErrorHandler(string message)
        {
            if ((TransferServiceMessage != null) && (message != null) && (message.Length > 0))
            {
                // errorMessagePrinted is set only when a subscriber actually receives the text.
                // With no subscriber, the default case in TransferFinishedHandler may still report
                // later.
                errorMessagePrinted = true;
                TransferServiceMessage(MessageSeverity.Error, PrepareMessage(message, false));
            }
        }

        private int TransferMessageBoxHandler(string sMessage, string sCaption, int lastError, int iType, int iDefaultButton)
        {
            // Any nonzero error code counts as a reported error, even when no box ends up being
            // shown.
            errorMessagePrinted = errorMessagePrinted || (lastError != 0);

            int result = iDefaultButton;

            // For WRONG_OS_VERSION no box is shown yet. The text is kept for
            // TransferFinishedHandler to show when the transfer ends, reported now as Info, and
            // iDefaultButton is returned as the answer.
            if (lastError == (int)ENTRCE_RESULT.WRONG_OS_VERSION)
            {
                wrongOsVersionMessage = sMessage;
                if (TransferServiceMessage != null)
                {
                    TransferServiceMessage(MessageSeverity.Info, PrepareMessage(sMessage, true));
                }
            }
            else if (TransferServiceMessageBox != null)
            {
                // The message is prepared with false and the caption with true, in the same way
                // for the external event and the internal fallback.
                result = TransferServiceMessageBox(
                    PrepareMessage(sMessage, false),
                    PrepareMessage(sCaption, true), lastError, iType, iDefaultButton);
            }
            else
            {
                result = TransferMessageBoxInternal(
                    PrepareMessage(sMessage, false),
                    PrepareMessage(sCaption, true), lastError, iType, iDefaultButton);
            }

            return result;
        }

        private string TransferInputHandler(string sMessage, string sCaption)
        {
            // With no subscriber the tool gets an empty string as the answer.
            string result = string.Empty;
            if (TransferServiceInput != null)
            {
                result = TransferServiceInput(PrepareMessage(sMessage, false), PrepareMessage(sCaption, true));
            }

            return result;
        }

        public void TransferMessage(string sMessage)
        {
            // Each tool callback checks SynchronizeControl.InvokeRequired and posts itself again
            // to the control's thread. BeginInvoke is used for notifications so the COM caller
            // returns at once. The parameterless anonymous method ignores the argument array and
            // uses its captured values.
            if (SynchronizeControl != null && SynchronizeControl.InvokeRequired)
            {
                TransferMessageDelegate cb = delegate { TransferMessage(sMessage); };
                SynchronizeControl.BeginInvoke(cb, new object[] { sMessage });
            }
            else
            {
                TransferMessageHandler(sMessage);
            }
        }

        public void TransferStatus(short status)
        {
            if (SynchronizeControl != null && SynchronizeControl.InvokeRequired)
            {
                TransferStatusDelegate cb = delegate { TransferStatus(status); };
                SynchronizeControl.BeginInvoke(cb, new object[] { status });
            }
            else
            {
                TransferStatusHandler(status);
            }
        }

        public void TransferFinished(ENTRCE_RESULT result)
        {
            if (SynchronizeControl != null && SynchronizeControl.InvokeRequired)
            {
                // Calling back into TransferFinished instead of the handler keeps the
                // lastTransferResult assignment on the same thread as the handler that reads it.
                TransferFinishedDelegate cb = delegate { TransferFinished(result); };
                SynchronizeControl.BeginInvoke(cb, new object[] { result });
            }
            else
            {
                // Must be set before the handler runs, because TransferFinishedHandler picks its
                // error text from it.
                lastTransferResult = result;
                TransferFinishedHandler(result == ENTRCE_RESULT.NO_ERROR);
            }
        }

        public int TransferMessageBox(string sMessage, string sCaption, int lastError, int lType, int lDefaultButton)
        {
            if (SynchronizeControl != null && SynchronizeControl.InvokeRequired)
            {
                TransferMessageBoxDelegate cb = delegate { return TransferMessageBox(sMessage, sCaption, lastError, lType, lDefaultButton); };
                // Invoke rather than BeginInvoke, since the tool needs the pressed button. The COM
                // thread blocks until the user answers, and the boxed result is cast back to int.
                return (int)SynchronizeControl.Invoke(cb, new object[] { sMessage, sCaption, lastError, lType, lDefaultButton });
            }
            else
            {
                return TransferMessageBoxHandler(sMessage, sCaption, lastError, lType, lDefaultButton);
            }
        }

        public string TransferInput(string sMessage, string sCaption)
        {
            // While cancellation is requested, the tool thread waits on CancellationEvent, then
            // goes on to ask for input without checking the status again. Once cancelled, a fixed
            // marker string is returned and no prompt is shown.
            if (CancellationStatus == CancellationStatus.Requested)
            {
                CancellationEvent.WaitOne();
            }
            else if (CancellationStatus == CancellationStatus.Cancelled)
            {
                return "~+^CANCELED^+~";
            }
            if (SynchronizeControl != null && SynchronizeControl.InvokeRequired)
            {
                TransferInputDelegate cb = delegate { return TransferInput(sMessage, sCaption); };
                return (string)SynchronizeControl.Invoke(cb, new object[] { sMessage, sCaption });
            }
            else
            {
                return TransferInputHandler(sMessage, sCaption);
            }
        }

        public void SetInfoText(string text)
        {
            SetTextInternal(text);
        }

        private void SetTextInternal(string text)
        {
            if (SynchronizeControl != null && SynchronizeControl.InvokeRequired)
            {
                SetTextDelegate cb = delegate { SetTextInternal(text); };
                SynchronizeControl.BeginInvoke(cb, new object[] { text });
            }
            else
            {
                SetTextHandler(text);
            }
        }

        public void EnableCancel(int bState)
        {
            // Only the value 1 enables cancelling; 0 and any other value disable it.
            EnableCancelInternal(bState == 1);
        }

        private void EnableCancelInternal(bool canBeCancel)
        {
            if (SynchronizeControl != null && SynchronizeControl.InvokeRequired)
            {
                EnableCancelDelegate cb = delegate { EnableCancelInternal(canBeCancel); };
                SynchronizeControl.BeginInvoke(cb, new object[] { canBeCancel });
            }
            else
            {
                EnableCancelHandler(canBeCancel);
            }
        }

        /// <summary>
        /// Returns true only when File.Copy completes. When destFile does not already end with the
        /// source file name, it is completed first. An existing directory gets the name appended.
        /// Otherwise a destination with no extension, or one differing from the source's, is
        /// treated as a folder and also gets the name. Example: source "C:\a\b.psb" to "D:\out"
        /// gives "D:\out\b.psb", while "D:\out\x.psb" is kept.
        /// </summary>
        private bool FileCopy(string sourceFile, string destFile)
        {
            bool result = false;
            ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            if (File.Exists(sourceFile))
            {
                // Destination fixing is skipped entirely when the source path has no backslash.
                int index = sourceFile.LastIndexOf(@"\");
                if (index > -1)
                {
                    string sourceFileName = sourceFile.Substring(index + 1);

                    if (!destFile.EndsWith(sourceFileName))
                    {
                        //
                        // add filename to destFile if necessary
                        //
                        if (Directory.Exists(destFile))
                        {
                            destFile = Path.Combine(destFile, sourceFileName);
                        }
                        else
                        {
                            string sourceExtension = Path.GetExtension(sourceFile);
                            // Extensions are compared case-sensitively, so ".PSB" and ".psb"
                            // differ. "D:\out\x.txt" would become "D:\out\x.txt\b.psb".
                            string destExtension = Path.GetExtension(destFile);

                            // Filename was not explicitly passed
                            if (((destExtension == null) || (destExtension.Length <= 0) || (destExtension != sourceExtension)))
                            {
                                destFile = Path.Combine(destFile, sourceFileName);
                            }
                        }
                    }
                }

                try
                {
                    // The target folder is created if missing, and an existing target file is
                    // overwritten.
                    string dirName = Path.GetDirectoryName(destFile);
                    if (!Directory.Exists(dirName))
                    {
                        Directory.CreateDirectory(dirName);
                    }

                    File.Copy(sourceFile, destFile, true);
                    result = true;
                }
                catch (System.Security.SecurityException securityException)
                {
                    MultiLanguageString message = new MultiLanguageString("FileCopyAccessDenied", typeof(TransferService));
                    ErrorService.AddMessage(this, OutputChannels.Log, currentCategory,
                        MessageLevels.Error,
                        message, null, securityException, null, null, null);
                    errorMessagePrinted = true;
                }
                catch (DirectoryNotFoundException directoryNotFoundException)
                {
                    MultiLanguageString message = new MultiLanguageString("FileCopyDirectoryNotFound", typeof(TransferService));
                    ErrorService.AddMessage(this, OutputChannels.Log, currentCategory,
                        MessageLevels.Error,
                        message, null, directoryNotFoundException, null, null, null);
                    errorMessagePrinted = true;
                }
                catch (FileNotFoundException fileNotFoundException)
                {
                    MultiLanguageString message = new MultiLanguageString("FileCopyNoSourceFile", typeof(TransferService));
                    ErrorService.AddMessage(this, OutputChannels.Log, currentCategory,
                        MessageLevels.Error,
                        message, null, fileNotFoundException, null, null, null);
                    errorMessagePrinted = true;
                }
                catch (IOException ioException)
                {
                    MultiLanguageString message = new MultiLanguageString("FileCopyAccessDenied", typeof(TransferService));
                    ErrorService.AddMessage(this, OutputChannels.Log, currentCategory,
                        MessageLevels.Error,
                        message, null, ioException, null, null, null);
                    errorMessagePrinted = true;
                    throw;
                }
                catch (OutOfMemoryException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    MultiLanguageString message = new MultiLanguageString("FileCopyAccessDenied", typeof(TransferService));
                    ErrorService.AddMessage(this, OutputChannels.Log, currentCategory,
                        MessageLevels.Error,
                        message, null, ex, null, null, null);
                    errorMessagePrinted = true;
                }
            }
            else
            {
                // A missing source is logged at Success level, so it does not set
                // errorMessagePrinted, and false is returned.
                MultiLanguageString message = new MultiLanguageString("FileCopyNoSourceFile", typeof(TransferService));
                SilentTransferMessageHandler(message, MessageLevels.Success);
            }

            return result;
        }

        private void CreateTransferServer()
        {
            // Does nothing while a server exists. If TransferTool.exe is missing, the
            // FileNotFoundException thrown here is caught just below, logged and shown through
            // TransferErrorHandler, and transferServer stays null.
            if (transferServer == null)
            {
                try
                {
                    // InstallCheck only writes diagnostics to the log, and its result does not
                    // decide whether the server is created.
                    InstallCheck();
                    if (LocateAndRegisterTransfer())
                    {
                        transferServer = new TransferClass();
                    }
                    else
                    {
                        throw new FileNotFoundException("The TransferTool.exe could not be found!", "TransferTool.exe");
                    }
                }
                catch (OutOfMemoryException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(this, ex);
                    ResourceManager resourceManager = UtahApplication.CachedResourceManager(typeof(TransferService));
                    string notFoundString = resourceManager.GetString("TransferNotFound");
                    TransferErrorHandler(notFoundString);
                }

                if (transferServer != null)
                {
                    try
                    {
                        LogHelper.WriteLog(" registering connection point");
                        // Subscribes this object to the tool's ITransferEvents through its
                        // connection point. The cookie is kept so ResetTransferServer can
                        // unsubscribe. A failure here is only logged, which leaves the server
                        // without an event sink.
                        IConnectionPointContainer connectionPointContainer = (IConnectionPointContainer)transferServer;
                        Guid iid = typeof(TransferToolLib.ITransferEvents).GUID;
                        connectionPointContainer.FindConnectionPoint(ref iid, out transferConnectionPoint);

                        transferConnectionPoint.Advise(this, out cookie);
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

        /// <summary>
        /// Writes a system report to the log: environment variables, system DLL versions, the
        /// installed tool's version, code page, cultures, runtime version, COM registration and
        /// delivery folders. All exceptions except out-of-memory are logged and swallowed, so a
        /// failure only shortens the report.
        /// </summary>
        private void InstallCheck()
        {
            LogHelper.WriteLog("####################################");
            LogHelper.WriteLog("Starting system check.");
            LogHelper.WriteLog(string.Empty);

            try
            {
                LogHelper.WriteLog("Environment variables:");
                foreach (string variable in new string[] { "ALLUSERSPROFILE", "COMPUTERNAME", "HOMEDRIVE", "TEMP", "TMP", "SystemRoot", "USERDOMAIN", "USERNAME", "USERPROFILE", "windir" })
                {
                    // Each variable has its own try, so one failure does not stop the rest from
                    // being listed.
                    try
                    {
                        string value = Environment.GetEnvironmentVariable(variable);
                        LogHelper.WriteLog(" " + variable + "=" + value);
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

                LogHelper.WriteLog("File dependencies:");
                string systemdir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                foreach (string fileName in new string[] { "mfc140.dll", "VCRUNTIME140.DLL", "ADVAPI32.DLL", "SHLWAPI.DLL", "OLE32.DLL", "OLEAUT32.DLL", "MSVCP140.DLL" })
                {
                    string path = Path.Combine(systemdir, fileName);
                    if (File.Exists(path))
                    {
                        FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(path);
                        LogHelper.WriteLog(" " + fileName + ": " + fileVersion.FileVersion);
                    }
                    else
                    {
                        LogHelper.WriteLog(" " + fileName + " NOT FOUND!");
                    }
                }

                // If no IConfiguration service is found, the null dereference that follows is
                // caught by the outer handler and ends the report early.
                var configurationService = context.GetService(typeof(IConfiguration)) as IConfiguration;
                string installedTransferToolPath = configurationService.BaseDirectory + @"\Transfer\TransferTool.exe";
                if (File.Exists(installedTransferToolPath))
                {
                    FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(installedTransferToolPath);
                    LogHelper.WriteLog(" TransferTool.exe: " + fileVersion.FileVersion);
                }
                else
                {
                    LogHelper.WriteLog(" TransferTool.exe NOT FOUND!");
                }

                LogHelper.WriteLog("Default CodePage: " + Encoding.Default.CodePage.ToString() + " " + Encoding.Default.EncodingName);
                LogHelper.WriteLog("CurrentUICulture: " + Thread.CurrentThread.CurrentUICulture.ToString());
                LogHelper.WriteLog("CurrentCulture:   " + Thread.CurrentThread.CurrentCulture.ToString());
                LogHelper.WriteLog(".NET Framework: " + Environment.Version.ToString());

                LogHelper.WriteLog("Registry:");
                string registryPath = GetLocalServer32FromProgID("TransferToolV3.Transfer");
                if (registryPath == null)
                {
                    LogHelper.WriteLog("### TransferTool is not registered! ###");
                }
                else
                {
                    LogHelper.WriteLog("Registry: " + registryPath);

                    // The registered server path and the expected install path are compared
                    // case-insensitively. A mismatch is only logged.
                    if (installedTransferToolPath.ToLowerInvariant() != registryPath.ToLowerInvariant())
                    {
                        LogHelper.WriteLog("Registered TransferTool location not as expected!");
                        LogHelper.WriteLog("Expected: " + installedTransferToolPath);
                    }
                    else
                    {
                        LogHelper.WriteLog("TransferTool located!");
                    }
                }

                // Each subfolder under the Transfer directory gets a line showing whether these
                // three files exist, then a line with its own subfolder names.
                string[] files = { "XMLParser.dll", "tr_ce_HmiEs.dll", "tr_smart1.dll" };

                LogHelper.WriteLog("Available Delivery Versions:");
                foreach (string directory in Directory.GetDirectories(configurationService.BaseDirectory + "\\Transfer"))
                {
                    var directoryInfo = new DirectoryInfo(directory);
                    LogHelper.WriteLog(" " + directoryInfo.Name + ":");

                    var fileString = new StringBuilder();
                    fileString.Append("  Files: ");
                    foreach (string file in files)
                    {
                        fileString.Append(file);
                        fileString.Append(": ");
                        fileString.Append(File.Exists(Path.Combine(directory, file)));
                        fileString.Append("; ");
                    }
                    LogHelper.WriteLog(fileString.ToString());

                    var directoryString = new StringBuilder();
                    directoryString.Append("  Directories: ");
                    foreach (var subDirectory in directoryInfo.GetDirectories())
                    {
                        directoryString.Append(subDirectory.Name);
                        directoryString.Append("; ");
                    }
                    LogHelper.WriteLog(directoryString.ToString());
                }
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.ToString());
            }

            LogHelper.WriteLog(string.Empty);
            LogHelper.WriteLog("System check finished.");
            LogHelper.WriteLog("####################################");
        }

        private void ResetTransferServer()
        {
            LogHelper.WriteLog(" resetting TransferServer");

            // A cookie of -1 means no subscription is active. Unadvise errors are only logged, and
            // the connection point and cookie are cleared either way.
            if (cookie != -1)
            {
                try
                {
                    transferConnectionPoint.Unadvise(cookie);
                }
                catch (OutOfMemoryException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(this, ex);
                }

                transferConnectionPoint = null;
                cookie = -1;
            }

            if (transferServer != null)
            {
                // The COM reference is released and the field cleared, so the next
                // CreateTransferServer call builds a new server.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(transferServer);
            }

            transferServer = null;
        }

        private bool LocateAndRegisterTransfer()
        {
            // True only when TransferTool.exe exists under the configured base directory and its
            // version info can be read. The version is written to the log.
            bool result = false;

            LogHelper.WriteLog(" locating TransferTool.exe ...");
            var configurationService = context.GetService(typeof(IConfiguration)) as IConfiguration;
            string filePath = configurationService.BaseDirectory + @"\Transfer\TransferTool.exe";
            if (File.Exists(filePath))
            {
                try
                {
                    FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(filePath);
                    LogHelper.WriteLog(" FileVersion is " + fileVersion.FileVersion);

                    result = true;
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
            else
            {
                LogHelper.WriteLog(filePath + " NOT FOUND!");
            }

            return result;
        }
    }
}
