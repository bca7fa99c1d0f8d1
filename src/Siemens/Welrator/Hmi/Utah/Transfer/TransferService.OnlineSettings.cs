/*
 * Reads and writes device settings (boot screen, network discovery, remote password) through the
 * shared transfer server, and builds a rescue USB stick from an archive plus an image file. Each
 * device-setting method follows the same pattern: it resets the online-settings error category,
 * parses the transfer settings, creates the transfer server if it is null, and runs the blocking
 * server call on a thread pool task while currentAction is switched. It then maps the server's
 * success flag to CLEAN or FAULTED. An ExternalException drops and recreates the server and
 * repeats the attempt once. Temporary folders are either removed straight away or recorded in
 * tempDirectoriesToDelete, which CleanUp empties and sets back to null. The private FileTransfer
 * copies file lists and drives the progress value and lastTransferResult for the rescue stick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Utils.Helpers;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.Device;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using Siemens.Welrator.Hmi.Utah.Text;
using Siemens.Welrator.Hmi.Utah.Framework;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    public partial class TransferService : ITransferService, ILoadable, TransferToolLib.ITransferEvents, ITransferStatus
    {
        /// <summary>
        /// Reads the boot screen from the device into a new temporary folder.
        /// </summary>
        public async Task<(TransferResults result, string bootScreenPath)> GetBootScreen(string transferSettings, string deviceType, string hostName, string defaultBootScreenFileName)
        {
            // Categories are registered before the online-settings category is made current, and
            // that category's old messages are cleared, so only errors from this call remain under
            // it.
            RegisterCategories();
            currentCategory = this.categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            // Reset so that a message shown by an earlier operation does not suppress reporting
            // for this one.
            errorMessagePrinted = false;
            string bootScreenDirectory = string.Empty;
            ResourceManager resManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            // A null or empty settings string skips all device work and falls through to the
            // FAULTED result with an empty path at the end.
            if (!string.IsNullOrEmpty(transferSettings))
            {
                // The settings string supplies the internal device type and delivery version,
                // which are passed straight on to the server call together with the caller's
                // device type and host name.
                GetOnlineSettingParameters(transferSettings, out string internalDeviceType, out string deliveryVersion);

                // Create transfer server here if it does not exist
                if (this.transferServer == null)
                {
                    // It's possible that no device is online when a call comes though the message interface.
                    CreateTransferServer();
                }
                // CreateTransferServer can leave the field null; in that case nothing is attempted
                // and the method returns FAULTED.
                if (this.transferServer != null)
                {
                    // The loop has no exit condition of its own. It ends by return or break, and
                    // it runs at most twice: once normally, and once more only after an
                    // ExternalException when a fresh server could be created.
                    for (bool bRestarted = false; ;)
                    {
                        // Declared outside the try so that both catch handlers can delete the
                        // folder created in this attempt.
                        string tempFolder = null;
                        try
                        {
                            // Get the user temp path
                            string userTempPath = System.IO.Path.GetTempPath();
                            tempFolder = System.IO.Path.Combine(
                                userTempPath, "{" + Guid.NewGuid().ToString() + "}");

                            if (!System.IO.Directory.Exists(tempFolder))
                                System.IO.Directory.CreateDirectory(tempFolder);

                            // The server receives the folder path with every backslash replaced by
                            // a backslash-slash pair, so "C:\T\{g}" is passed as "C:\/T\/{g}".
                            string saveFilePathName = tempFolder.Replace("\\", "\\/");

                            // Get start screen from device and write it to save location
                            TransferAction saveAction = currentAction;
                            // The previous action is saved so it can be put back once the server
                            // call returns normally.
                            currentAction = TransferAction.StartScreen;
                            // Task.Run keeps the blocking server call off the caller's thread; the
                            // awaited value is the server's own success flag.
                            bool success = await Task.Run(() =>
                            {
                                bool result = this.transferServer.GetBootScreen(
                                    internalDeviceType,
                                    deviceType,
                                    deliveryVersion,
                                    hostName,
                                    saveFilePathName);
                                // This assignment only matters transiently: on success it is
                                // overwritten with the plain folder path below, and on failure the
                                // method returns an empty path instead.
                                bootScreenDirectory = saveFilePathName;
                                return result;
                            });

                            // On success the caller gets the unescaped temp folder, which it then
                            // owns; the folder is not registered for CleanUp here.
                            if (success)
                            {
                                // Tell the caller the boot screen location
                                bootScreenDirectory = tempFolder;
                                lastTransferResult = TransferToolLib.ENTRCE_RESULT.SUCCESS;
                            }
                            else
                            {
                                // On failure the server's own error code is kept in
                                // lastTransferResult, and the now useless temp folder is removed
                                // at once.
                                lastTransferResult = this.transferServer.GetLastError();
                                CleanPackNGoTempFiles(tempFolder);
                            }
                            currentAction = saveAction;

                            // The path element is only meaningful with CLEAN; with FAULTED it is
                            // always empty.
                            return success ?
                                (TransferResults.CLEAN, bootScreenDirectory) :
                                (TransferResults.FAULTED, string.Empty);
                        }
                        catch (ExternalException ex)
                        {
                            // An ExternalException (the base type of COMException) first logs the
                            // error and removes this attempt's folder. If no restart has happened
                            // yet, the server reference is dropped and rebuilt, and the whole
                            // attempt runs again with a new folder.
                            LogHelper.LogException(this, ex);
                            CleanPackNGoTempFiles(tempFolder);
                            if (!bRestarted)
                            {
                                // Drop reference and create new transfer server
                                ResetTransferServer();
                                CreateTransferServer();

                                if (this.transferServer != null)
                                {
                                    bRestarted = true;
                                    continue;
                                }
                            }
                            // Reached after the second ExternalException, or when the server could
                            // not be recreated; control leaves the loop and the method returns
                            // FAULTED with an empty path.
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Any other exception gets no retry: the folder is removed and FAULTED
                            // is returned at once.
                            LogHelper.LogException(this, ex);
                            CleanPackNGoTempFiles(tempFolder);
                            return (TransferResults.FAULTED, string.Empty);
                        }
                    }
                }
            }
            // Common exit for empty settings, a missing server and a failed restart.
            return (TransferResults.FAULTED, string.Empty);
        }

        /// <summary>
        /// Implement set boot screen:
        ///     1. Read the boot screen as Bitmap.
        ///     2. Write the Bitmap as PCX to a temporary folder.
        ///     3. Execute the transfer command.
        ///     4. Clean the temporary folder.
        /// </summary>
        public async Task<TransferResults> SetBootScreen(System.Drawing.Bitmap sourceBitmap, string transferSettings, string deviceType, string bootScreenName, string hostName)
        {
            // Same setup as GetBootScreen: fresh online-settings category, error flag cleared.
            RegisterCategories();
            currentCategory = this.categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;

            // Get a resource manager
            ResourceManager resManager = UtahApplication.CachedResourceManager(typeof(TransferService));
            // Empty or null settings skip the transfer and return FAULTED at the end.
            if (!string.IsNullOrEmpty(transferSettings))
            {
                GetOnlineSettingParameters(transferSettings, out string internalDeviceType, out string deliveryVersion);

                // Create transfer server here if it does not exist
                if (this.transferServer == null)
                {
                    // It's possible that no device is online when a call comes though the message interface.
                    CreateTransferServer();
                }
                // Without a server nothing is written to disk and the method returns FAULTED.
                if (this.transferServer != null)
                {
                    // Get the user temp path
                    string userTempPath = System.IO.Path.GetTempPath();
                    // Unlike GetBootScreen, one folder name serves both attempts; the finally
                    // block deletes it after each pass, and the loop recreates it.
                    string tempFolder = System.IO.Path.Combine(
                        userTempPath, "{" + Guid.NewGuid().ToString() + "}");

                    if (!System.IO.Directory.Exists(tempFolder))
                        System.IO.Directory.CreateDirectory(tempFolder);

                    // At most two passes: the second only after an ExternalException with a
                    // successfully recreated server.
                    for (bool bRestarted = false; ;)
                    {
                        try
                        {
                            // Write the bitmap as PCX into the temp folder (the finally of a retried try has removed it)
                            System.IO.Directory.CreateDirectory(tempFolder);
                            // bootScreenName is used as the file name inside the temp folder, so
                            // "C:\T\{g}" with "Start" gives "C:\T\{g}\Start".
                            string saveBootScreenName = System.IO.Path.Combine(tempFolder, bootScreenName);
                            // A conversion failure raises PcxConverterException, which is caught
                            // below with its own user message and no retry.
                            PcxConverter.Write(sourceBitmap, saveBootScreenName);
                            // Here the server gets the escaped path of the written file itself,
                            // not of its folder as in GetBootScreen.
                            string saveFilePathName = saveBootScreenName.Replace("\\", "\\/");

                            bool success = false;
                            
                            TransferAction saveAction = currentAction;
                            // currentAction shows StartScreen while the server call runs and is
                            // put back after it returns.
                            currentAction = TransferAction.StartScreen;
                            success = await Task.Run(() =>
                            {
                                return this.transferServer.SetBootScreen(internalDeviceType, deviceType, deliveryVersion, hostName, saveFilePathName);
                            });
                            // Success maps to SUCCESS; otherwise the server's own last error is
                            // recorded.
                            lastTransferResult = success ? TransferToolLib.ENTRCE_RESULT.SUCCESS : this.transferServer.GetLastError();
                            currentAction = saveAction;

                            // Returning from inside the try still runs the finally block, so the
                            // temp folder is gone before the caller sees the result.
                            return success ? TransferResults.CLEAN : TransferResults.FAULTED;
                        }
                        catch (ExternalException ex)
                        {
                            // Logged, then one restart of the transfer server is tried; the
                            // finally block has already removed the folder when the next pass
                            // recreates it.
                            LogHelper.LogException(this, ex);
                            if (!bRestarted)
                            {
                                // Drop reference and create new transfer server
                                ResetTransferServer();
                                CreateTransferServer();

                                if (this.transferServer != null)
                                {
                                    bRestarted = true;
                                    continue;
                                }
                            }
                            // A second ExternalException or a failed restart leaves the loop and
                            // ends in FAULTED.
                            break;
                        }
                        catch (PcxConverter.PcxConverterException ex)
                        {
                            // The user gets a localized conversion error through
                            // TransferErrorHandler before the exception is logged; the device is
                            // never contacted in this case.
                            TransferErrorHandler(new MultiLanguageString("PcxConverterFail", typeof(TransferService)).ToString());

                            LogHelper.LogException(this, ex);
                            return TransferResults.FAULTED;
                        }
                        catch (Exception ex)
                        {
                            // Other exceptions are logged and end the call without a retry; the
                            // finally block still removes the temp folder.
                            LogHelper.LogException(this, ex);
                            return TransferResults.FAULTED;
                        }
                        finally
                        {
                            // Remove the temp folder
                            CleanPackNGoTempFiles(tempFolder);
                        }
                    }// for loop
                }
            }

            // Reached for empty settings, no server, or an exhausted retry.
            return TransferResults.FAULTED;
        }

        /// <summary>
        /// Runs InternalResetBootScreen on the device with the same setup, single retry on
        /// ExternalException and result mapping as SetBootScreen, but it creates no temporary
        /// files.
        /// </summary>
        public async Task<TransferResults> ResetBootScreen(string transferSettings, string deviceType, string hostName)
        {
            RegisterCategories();
            currentCategory = this.categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;

            // Get a resource manager
            ResourceManager resManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            // Null or empty settings return FAULTED without contacting the device.
            if (!string.IsNullOrEmpty(transferSettings))
            {
                GetOnlineSettingParameters(transferSettings,
                    out string internalDeviceType, out string deliveryVersion);

                // Create transfer server here if it does not exist
                if (this.transferServer == null)
                {
                    // It's possible that no device is online when a call comes though the message interface.
                    CreateTransferServer();
                }
                if (this.transferServer != null)
                {
                    // Same two-pass retry loop as the other device calls.
                    for (bool bRestarted = false; ;)
                    {
                        try
                        {
                            bool success = false;

                            TransferAction saveAction = currentAction;
                            currentAction = TransferAction.StartScreen;
                            // The reset runs on a thread pool task; its bool decides both
                            // lastTransferResult and the returned value.
                            success = await Task.Run(() =>
                            {
                                return InternalResetBootScreen(internalDeviceType, deviceType, deliveryVersion, hostName);
                            });
                            // A failed reset records the server's own last error code.
                            lastTransferResult = success ? TransferToolLib.ENTRCE_RESULT.SUCCESS : this.transferServer.GetLastError();
                            currentAction = saveAction;

                            return success ? TransferResults.CLEAN : TransferResults.FAULTED;
                        }
                        catch (ExternalException ex)
                        {
                            LogHelper.LogException(this, ex);
                            if (!bRestarted)
                            {
                                // Drop reference and create new transfer server
                                ResetTransferServer();
                                CreateTransferServer();

                                if (this.transferServer != null)
                                {
                                    bRestarted = true;
                                    continue;
                                }
                            }
                            // Leaving the loop here ends in the FAULTED return below.
                            break;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogException(this, ex);
                            return TransferResults.FAULTED;
                        }
                    } // for loop
                }
            }
            return TransferResults.FAULTED;
        }

        /// <summary>
        /// Copies the image into a new uniquely named temp folder and returns the full paths of all
        /// files in that folder. Because the folder is new, that is only the copied image. The
        /// folder is registered for deletion by CleanUp.
        /// </summary>
        private string[] CombineOSUpdateFiles(string imagePath)
        {
            bool folderCreated = false;
            // This initial value is replaced inside the loop as soon as a folder is actually
            // created.
            System.IO.DirectoryInfo prodectFolder = new System.IO.DirectoryInfo(System.IO.Path.GetTempPath());
            // Names are drawn until one does not exist yet. Each name is "WCF" followed by the
            // random file name without its extension, such as "WCFk3j2ab1x".
            while (!folderCreated)
            {
                string name = "WCF" + System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName());
                string pathString = System.IO.Path.Combine(System.IO.Path.GetTempPath(), name);
                if (!System.IO.Directory.Exists(pathString))
                {
                    prodectFolder = System.IO.Directory.CreateDirectory(pathString);
                    folderCreated = true;
                }
            }
            var outProductFolder = prodectFolder.FullName;

            LogHelper.WriteLog("Generate a temp folder \"" + outProductFolder + "\" to combine the os update files.");
            // AddObjectToDelete must run first because it creates tempDirectoriesToDelete when it
            // is null, which the following direct Add relies on.
            AddObjectToDelete(outProductFolder);
            tempDirectoriesToDelete.Add(outProductFolder);

            // Copy image file to temp folder
            System.IO.File.Copy(imagePath, outProductFolder + "\\" + System.IO.Path.GetFileName(imagePath), true);
            // The copy overwrites any file of the same name, and the result lists every file in
            // the folder.
            return System.IO.Directory.GetFiles(outProductFolder);
        }

        /// <summary>
        /// Gets the value of the DEVICE entry from the device settings.
        /// </summary>
        /// <param name="deviceSettings"></param>
        /// <returns></returns>
        private string GetDeviceType(string deviceSettings)
        {
            // Returns an empty string when no DEVICE entry is found.
            string deviceType = string.Empty;
            // Entries are separated by ';'; empty segments from doubled or trailing separators are
            // dropped.
            string[] splitparams = deviceSettings.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string splitParam in splitparams)
            {
                // A fresh empty pair per entry means a malformed entry compares as an empty key
                // and is simply skipped.
                string[] keyValue = new string[] { string.Empty, string.Empty };

                string[] param = splitParam.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                // Only entries with exactly two non-empty parts count. "DEVICE" alone gives one
                // part and "DEVICE=a=b" gives three, so both are ignored.
                if (param.Length == 2)
                {
                    keyValue[0] = param[0];
                    keyValue[1] = param[1];
                }

                // The key comparison is ordinal and case-sensitive, so "device=X" does not match.
                if (keyValue[0].Equals("DEVICE"))
                {
                    deviceType = keyValue[1];
                    // The first matching entry wins: "TYPE=A;DEVICE=X;DEVICE=Y" yields "X".
                    break;
                }
            }// foreach

            return deviceType;
        }

        public TransferResults FileTransfer(string deviceType, string deviceLink, string[] files, string param)
        {
            // deviceType and deviceLink are not used; param becomes the target directory of the
            // private copy routine, which reports progress and messages.
            return FileTransfer(param, files);
        }

        /// <summary>
        /// Generate the rescue stick in the USB drive
        /// </summary>
        public TransferResults RescueStick(string deviceType, string drive, string imagePath, string rescueStickPath)
        {
            // The rescue-stick category becomes current, but unlike the online-setting methods its
            // earlier messages are not cleared here.
            RegisterCategories();
            currentCategory = this.categoryRescueStick;
            errorMessagePrinted = false;

            ResourceManager resManager = UtahApplication.CachedResourceManager(typeof(TransferService));
            // A null, empty or whitespace drive is rejected before any temp files are made, and
            // the end of the operation is still reported as failed.
            if (string.IsNullOrWhiteSpace(drive))
            {
                TransferErrorHandler(resManager.GetString("DriveEmptyError"));
                errorMessagePrinted = true;
                // TransferFinishedHandler is called with the outcome on each handled exit of this
                // method, so listeners always see the operation end.
                TransferFinishedHandler(false);
                return TransferResults.FAULTED;
            }

            try
            {
                // A log banner separates this run and records the default code page, which affects
                // how file names are written to the log.
                LogHelper.WriteLog(string.Empty);
                LogHelper.WriteLog("******************");
                LogHelper.WriteLog("Generate Rescue Stick function package.");
                LogHelper.WriteLog("Default CodePage: " + Encoding.Default.CodePage.ToString() + ": " + Encoding.Default.EncodingName);
                LogHelper.WriteLog("******************");

                // Combine the files
                string productFolder = CombineRescueStickFiles(imagePath, rescueStickPath);

                // Check whether the USB stick already exist the RescueStick folder.
                string recoveryFolder = drive + "\\WELRATOR.HMI\\Recovery";
                // If either top-level folder already exists on the stick, the user must confirm
                // before they are replaced.
                string thinClientFolder = drive + "\\BasicPlus";
                if (System.IO.Directory.Exists(recoveryFolder) || System.IO.Directory.Exists(thinClientFolder))
                {
                    string message = resManager.GetString("USBDirExists");
                    string caption = resManager.GetString("USBDirExistsCaption");
                    // The box offers only an OK button, so any other result (for example closing
                    // the dialog) is treated as a cancel by the user.
                    int result = TransferMessageBox(message, caption, (int)UtahMessageBoxButtons.OK, (int)UtahMessageBoxIcon.Warning, (int)UtahMessageBoxDefaultButton.button2);

                    if (result != (int)UtahMessageBoxResult.IDOK)
                    {
                        TransferErrorHandler(resManager.GetString("RequestCancelledByUser"));
                        errorMessagePrinted = true;
                        TransferFinishedHandler(false);
                        return TransferResults.FAULTED;
                    }
                    else
                    {
                        // After confirmation both existing folders are removed from the stick
                        // before any copying starts.
                        CleanPackNGoTempFiles(recoveryFolder);
                        CleanPackNGoTempFiles(thinClientFolder);
                    }
                }

                // One entry per FileTransfer call; the overall result is derived from all of them.
                List<TransferResults> resultsList = new List<TransferResults>();

                // The root folder has the files like *.har, *.sig, *.xml
                if (System.IO.Directory.GetFiles(productFolder, "*.*").Length != 0)
                {
                    // Files directly in the unpacked root go to the drive root; the trailing
                    // backslash makes the target a directory.
                    TransferResults result = FileTransfer(drive + "\\", System.IO.Directory.GetFiles(productFolder, "*.*"));
                    resultsList.Add(result);
                }

                // Recurively copy files to the WELRATOR.HMI under the root path.
                foreach (string dirPath in System.IO.Directory.GetDirectories(productFolder, "*", System.IO.SearchOption.AllDirectories))
                {
                    // The temp prefix is swapped for the drive, so with productFolder "C:\T\WCFab"
                    // and drive "E:", "C:\T\WCFab\X\Recovery" becomes "E:\X\Recovery".
                    string subDirPath = dirPath.Replace(productFolder, drive);
                    // Every directory is created on the stick, including empty ones, so the
                    // archive's tree is reproduced even where no files are copied.
                    System.IO.Directory.CreateDirectory(subDirPath);
                    string[] files = System.IO.Directory.GetFiles(dirPath, "*.*");
                    if (files.Length != 0)
                    {
                        // Only non-empty directories are copied, which keeps FileTransfer from
                        // receiving an empty array.
                        TransferResults result = FileTransfer(subDirPath, files);
                        resultsList.Add(result);
                    }
                }

                // CLEAN only if every copy returned CLEAN; with no copies at all, All is true and
                // the result is CLEAN.
                TransferResults finalResult = resultsList.All(x => x == TransferResults.CLEAN) ? TransferResults.CLEAN : TransferResults.FAULTED;

                if (finalResult == TransferResults.CLEAN)
                {
                    // On success a note is shown at Notify level and a success line at Service
                    // level; failures rely on messages already raised by FileTransfer.
                    this.SilentTransferMessageHandler((MultiLanguageString)resManager.GetString("RescueStickNote"), MessageLevels.Notify);
                    this.SilentTransferMessageHandler((MultiLanguageString)resManager.GetString("GenerateRescueStickSucceeded"), MessageLevels.Service);
                }

                TransferFinishedHandler(finalResult == TransferResults.CLEAN);
                return finalResult;
            }
            catch (OutOfMemoryException)
            {
                // OutOfMemoryException is rethrown unchanged, without the finished notification.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, from unpacking, folder checks or copying, is logged, reported
                // once as a generic rescue-stick failure, and ends as FAULTED.
                LogHelper.LogException(this, ex);
                TransferErrorHandler(resManager.GetString("GenerateRescueStickFailed"));
                errorMessagePrinted = true;
                TransferFinishedHandler(false);
                return TransferResults.FAULTED;
            }
        }

        /// <summary>
        /// Unpacks the rescue-stick archive into a new uniquely named temp folder, adds the image
        /// to the recovery subfolder when the archive contains one, and returns the folder path.
        /// The folder is registered for deletion by CleanUp.
        /// </summary>
        private string CombineRescueStickFiles(string imagePath, string rescueStickPath)
        {
            bool folderCreated = false;
            // Replaced in the loop once a fresh folder has been created.
            System.IO.DirectoryInfo prodectFolder = new System.IO.DirectoryInfo(System.IO.Path.GetTempPath());
            while (!folderCreated)
            {
                // Same naming scheme as CombineOSUpdateFiles: "WCF" plus a random 8-character
                // name, retried until it is unused.
                string name = "WCF" + System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName());
                string pathString = System.IO.Path.Combine(System.IO.Path.GetTempPath(), name);
                if (!System.IO.Directory.Exists(pathString))
                {
                    prodectFolder = System.IO.Directory.CreateDirectory(pathString);
                    folderCreated = true;
                }
            }
            var outProductFolder = prodectFolder.FullName;

            // Create the rescue stick base folder
            LogHelper.WriteLog("Generate a temp folder \"" + outProductFolder + "\" to combine the rescue stick files.");
            // AddObjectToDelete comes first because it creates the list that the next line adds to
            // when the list is null.
            AddObjectToDelete(outProductFolder);
            tempDirectoriesToDelete.Add(outProductFolder);

            // Unzip the rescue stick base files.
            IZipper zipper = new Zipper();
            // Destination and source must be set on the zipper before UnZip is called.
            zipper.DestinationPathUnzip = outProductFolder;
            zipper.SourceFileUnZip = rescueStickPath;
            zipper.UnZip();
            LogHelper.WriteLog($"Unzip the \"{rescueStickPath}\" to \"{outProductFolder}\".");

            // Copy image file to RescueStick\WELRATOR.HMI\Recovery folder
            string tempPath = outProductFolder + "\\WELRATOR.HMI\\Recovery";
            // The image is only copied when the archive itself provides the recovery folder;
            // otherwise it is left out without any error.
            if (System.IO.Directory.Exists(tempPath))
            {
                System.IO.File.Copy(imagePath, tempPath + "\\" + System.IO.Path.GetFileName(imagePath), true);
                LogHelper.WriteLog("Copy the image file to " + tempPath);
            }

            // The caller mirrors this whole folder tree onto the stick.
            return outProductFolder;
        }

        /// <summary>
        /// Clean up this operation.
        /// </summary>
        public void CleanUp()
        {
            // A null list means nothing has been registered since the last clean-up, so the call
            // does nothing.
            if (tempDirectoriesToDelete != null)
            {
                foreach (string directory in tempDirectoriesToDelete)
                {
                    try
                    {
                        // Entries may be files or directories; the file check comes first, and
                        // paths that no longer exist are skipped silently.
                        if (System.IO.File.Exists(directory))
                        {
                            System.IO.File.Delete(directory);
                            LogHelper.WriteLog("Removed file " + directory);
                        }
                        else if (System.IO.Directory.Exists(directory))
                        {
                            // Directories are deleted recursively with all their contents.
                            System.IO.Directory.Delete(directory, true);
                            LogHelper.WriteLog("Removed directory " + directory);
                        }
                    }
                    catch (OutOfMemoryException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is only logged, and the loop goes on with the next
                        // entry.
                        LogHelper.WriteLog(ex.ToString());
                    }
                }
                tempDirectoriesToDelete.Clear();
                // Setting the list to null lets AddObjectToDelete start a new list for the next
                // operation.
                tempDirectoriesToDelete = null;
            }
        }

        /// <summary>
        /// Registers a path for CleanUp, creating the shared list on first use; duplicates are not
        /// filtered.
        /// </summary>
        private void AddObjectToDelete(string fileOrDirectoryName)
        {
            // Create the directory list if it doesn't exist
            if (tempDirectoriesToDelete == null)
            {
                tempDirectoriesToDelete = new List<string>();
            }

            // Add the directory/file to the list
            tempDirectoriesToDelete.Add(fileOrDirectoryName);
        }

        /// <summary>
        /// Handle the GetLastError() Method of the transferServer. lastTransferResult replace transferServer.GetLastError();
        /// </summary>
        private TransferResults FileTransfer(string sTargetDir, string[] files)
        {
            // The failed state is set before anything else, so it stays in place if an
            // OutOfMemoryException escapes the loop.
            lastTransferResult = TransferToolLib.ENTRCE_RESULT.FAILED;

            // Get a resource manager
            ResourceManager resManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            MultiLanguageString messageBeginCopy = new MultiLanguageString("TransferCopyFile", typeof(TransferService));
            MultiLanguageString messageWriteTo = new MultiLanguageString("TransferCopyTo", typeof(TransferService));

            bool success = true;
            // Progress starts at 20 and shares 60 points among the files. With 4 files the step is
            // 15 and progress goes 35, 50, 65, 80. With 7 files integer division gives 8, ending
            // at 76.
            short newProgress = 20;
            // files must not be empty because the step divides by its length; the rescue-stick
            // caller checks this before each call.
            short progressStep = (short)(60 / files.Length);

            foreach (string sourceFileName in files)
            {
                // Builds "<copy text> <source file> <to text> <target dir>" as one multi-language
                // message and sends it silently at Service level before each copy.
                MultiLanguageString strOut = messageBeginCopy + (MultiLanguageString)" ";
                strOut += (MultiLanguageString)(sourceFileName + " ");
                strOut += messageWriteTo + (MultiLanguageString)" ";
                strOut += (MultiLanguageString)sTargetDir;

                // Copying Called before every copy
                SilentTransferMessageHandler(strOut, MessageLevels.Service);

                try
                {
                    LogHelper.WriteLog(" copying file " + sourceFileName + " to " + sTargetDir);
                    // FileCopy is evaluated first, so later files are still copied after a failed
                    // one. Once success is false it stays false, and progress stops advancing for
                    // the remaining files.
                    success = FileCopy(sourceFileName, sTargetDir) && success;
                    if (success)
                    {
                        newProgress += progressStep;
                        TransferStatus(newProgress);
                    }
                    else
                    {
                        LogHelper.WriteLog(" File copy " + sourceFileName + " to " + sTargetDir + "failed");
                    }
                }
                catch (OutOfMemoryException)
                {
                    success = false;
                    throw;
                }
                catch (Exception ex)
                {
                    success = false;
                    LogHelper.LogException(this, ex);

                    // When the low 16 bits of the exception's HRESULT equal 19, a write-protect
                    // message box is added before the general transfer error.
                    if ((Marshal.GetHRForException(ex) & 0xFFFF) == 19)
                    {
                        MultiLanguageString strText = new MultiLanguageString("WriteProtected", typeof(TransferService));
                        ErrorService.AddMessage(this, OutputChannels.MessageBox, currentCategory, MessageLevels.Error, strText, null, ex, null, null, null);
                    }

                    MultiLanguageString strInnerText = new MultiLanguageString("TransferException", typeof(TransferService));
                    ErrorService.AddMessage(this, OutputChannels.MessageBox, currentCategory, MessageLevels.Error, strInnerText, null, ex, null, null, null);
                    errorMessagePrinted = true;
                    // An exception, unlike a false return from FileCopy, stops the remaining
                    // files.
                    break;
                }
            }

            // lastTransferResult mirrors the returned value, so callers reading it afterwards see
            // the same outcome.
            lastTransferResult = success ?
                TransferToolLib.ENTRCE_RESULT.SUCCESS :
                TransferToolLib.ENTRCE_RESULT.FAILED;

            return success ? TransferResults.CLEAN : TransferResults.FAULTED;
        }

        /// <summary>
        /// Cancel Operation: it shall cancel operation of copying files to disk or transfer process
        /// </summary>
        public bool Cancel()
        {
            // The return value is false unless the transfer server confirms the cancel.
            bool isAccepted = false;
            try
            {
                // The cancel flag is set before the server is asked, so it holds even with no
                // server or when the request throws.
                bCancelled = true;
                LogHelper.WriteLog("CANCEL received!");

                if (!isAccepted && transferServer != null)
                {
                    bool isAcceptedErrorFlag = false;
                    // After the comparison below, isAccepted always ends equal to the out flag, so
                    // the flag alone decides the result.
                    isAccepted = transferServer.CancelCommand(out isAcceptedErrorFlag);

                    // Cancelling is safety operation and shall confirm cancel operation even if there is error reading status from run system
                    if (isAcceptedErrorFlag != isAccepted)
                        isAccepted = isAcceptedErrorFlag;
                }

                MultiLanguageString mlCancelled = new MultiLanguageString("RequestCancelledByUser", typeof(TransferService));

                // A confirmed cancel gets a visible message. Otherwise a Service-level note is
                // written only while pack-and-go is running, and in any other case no message is
                // produced.
                if (isAccepted)
                {
                    TransferMessageHandler((string)mlCancelled);
                }
                else if (bPackNGoRunning)
                {
                    SilentTransferMessageHandler(mlCancelled, MessageLevels.Service);
                }
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Exceptions are logged, and the method returns whatever isAccepted held when the
                // exception occurred.
                LogHelper.LogException(this, ex);
            }
            return isAccepted;
        }

        /// <summary>
        /// Prepares a message for the UI Formatting differs based on the first characters
        /// </summary>
        /// <param name="message">Message to be formatted</param>
        /// <param name="stripCRLF">Should CR and LF be stripped out</param>
        public string PrepareMessage(string message, bool stripCRLF)
        {
            // Null yields an empty string; any other message without a known prefix is returned as
            // is, apart from escape handling.
            if (message == null)
            {
                return string.Empty;
            }

            string retStr = message;

            try
            {
                // Get a resource manager
                ResourceManager resManager = UtahApplication.CachedResourceManager(typeof(TransferService));

                // Parameters are separated by '?': "@ResID?id?arg1?arg2" splits into the prefix,
                // the resource id and the arguments.
                string[] msgParts = message.Split(new char[] { '?' });

                // This prefix check is case-sensitive, while the @QuestionID check below ignores
                // case.
                if (message.StartsWith("@ResID?"))
                {
                    if (msgParts.Length > 1)
                    {
                        string textId = msgParts[1];
                        // The resource text replaces the message and is then used as a format
                        // string.
                        retStr = resManager.GetString(textId);

                        // The form "@ResID?id?FileInTempPath?path" needs at least four parts, with
                        // the file path as the fourth.
                        if (msgParts.Length >= 4 && msgParts[2].Equals("FileInTempPath", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (msgParts[2].Equals("FileInTempPath", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Get the file path that generate the exception
                                string sFilePath = msgParts[3];
                                // The the user temp path, example "C:\Users\WELRATOR\AppData\Local\Temp\"
                                string userTempPath = System.IO.Path.GetTempPath();
                                // Stays '\0' if the two paths agree over their common length, so
                                // that no letter is reported.
                                char foundedChar = '\0';
                                // Compare the user Temp Path with the file Path, to get the different letter.
                                for (int i = 0; i < sFilePath.Length && i < userTempPath.Length; i++)
                                {
                                    if (sFilePath[i] != userTempPath[i])
                                    {
                                        foundedChar = userTempPath[i];
                                        break;
                                    }
                                }

                                StringBuilder strBld = new StringBuilder();
                                // Only a letter is wrapped in parentheses, giving "(C)"; otherwise
                                // an empty string fills the {0} placeholder.
                                if (char.IsLetter(foundedChar))
                                {
                                    strBld.Append("(");
                                    strBld.Append(foundedChar);
                                    strBld.Append(")");
                                }
                                retStr = string.Format(retStr, strBld.ToString());
                            }
                        }
                        else if (retStr.IndexOf('{') > -1)
                        {
                            // Copy all message parameters following the resourceID to a string array
                            string[] msgData = new string[msgParts.Length - 2];
                            // Everything after the resource id becomes a format argument.
                            // "@ResID?id?a.txt?E:" with the text "copy {0} to {1}" gives "copy
                            // a.txt to E:".
                            System.Array.Copy(msgParts, 2, msgData, 0, msgData.Length);
                            retStr = string.Format(retStr, msgData);
                        }
                    }
                }
                else if ((message.StartsWith("@QuestionID?", StringComparison.InvariantCultureIgnoreCase)) && msgParts.Length > 1)
                {
                    // In case this is a question = message box expecting a YES/NO answer
                    retStr = resManager.GetString(msgParts[1]);
                }

                // Stripping removes the two-character escape texts backslash-r and backslash-n,
                // not real CR or LF characters.
                if (stripCRLF)
                {
                    retStr = retStr.Replace("\\r", "");
                    retStr = retStr.Replace("\\n", "");
                }
                else
                {
                    // Without stripping, these escape texts become real control characters, and
                    // backslash-quote becomes a plain quote.
                    retStr = retStr.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\\"", "\"");
                }
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception e)
            {
                // On failure the exception is logged, and the text built so far, possibly the raw
                // message, is returned.
                LogHelper.LogException(this, e);
            }

            return retStr;
        }

        /// <summary>
        /// Reads whether network discovery is enabled on the device.
        /// </summary>
        public async Task<(TransferResults result, bool active)> GetNetworkDiscoveryState(string transferSettings, string hostName)
        {
            RegisterCategories();
            currentCategory = this.categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;
            // Filled through the out argument of the background call; only the value 1 is reported
            // as active.
            long state = 0; // 0 = disabled, 1 = enabled
            // Get a resource manager
            ResourceManager resManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            // Null or empty settings return (FAULTED, false) without contacting the device.
            if (!string.IsNullOrEmpty(transferSettings))
            {
                GetOnlineSettingParameters(transferSettings, out string internalDeviceType, out string deliveryVersion);
                
                // Create transfer server here if it does not exist
                if (this.transferServer == null)
                {
                    // It's possible that no device is online when a call comes though the message interface.
                    CreateTransferServer();
                }
                // Without a server the result is (FAULTED, false).
                if (this.transferServer != null)
                {
                    // Same retry loop: a second pass only after an ExternalException and a
                    // successful server restart.
                    for (bool bRestarted = false; ;)
                    {
                        try
                        {
                            bool success = false;

                            TransferAction previousAction = currentAction;
                            currentAction = TransferAction.DateTime;
                            success = await Task.Run(() =>
                            {
                                // No device type is supplied by the caller, so the fixed value
                                // "UNKNOWN" is passed; the read runs on a thread pool task.
                                return InternalGetNetworkDiscoveryState(internalDeviceType, deviceType: "UNKNOWN", deliveryVersion, hostName, out state);
                            });
                            lastTransferResult = success ? TransferToolLib.ENTRCE_RESULT.SUCCESS : this.transferServer.GetLastError();
                            currentAction = previousAction;

                            // A failed read always reports false, so the flag must be read
                            // together with the result.
                            return success ?
                                (TransferResults.CLEAN, state == 1) :
                                (TransferResults.FAULTED, false);
                        }
                        catch (ExternalException ex)
                        {
                            LogHelper.LogException(this, ex);
                            if (!bRestarted)
                            {
                                // Drop reference and create new transfer server
                                ResetTransferServer();
                                CreateTransferServer();

                                if (this.transferServer != null)
                                {
                                    bRestarted = true;
                                    continue;
                                }
                            }
                            // Leaving the loop here ends in (FAULTED, false).
                            break;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogException(this, ex);
                            return (TransferResults.FAULTED, false);
                        }
                    }
                }
            }
            return (TransferResults.FAULTED, false);
        }

        /// <summary>
        /// Enables or disables network discovery on the device.
        /// </summary>
        public async Task<TransferResults> SetNetworkDiscoveryState(string transferSettings, string hostName, bool state)
        {
            // Same setup as the read: category reset and error flag cleared.
            RegisterCategories();
            currentCategory = this.categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;

            // Get a resource manager
            ResourceManager resManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            // Null or empty settings return FAULTED with no device call.
            if (!string.IsNullOrEmpty(transferSettings))
            {
                GetOnlineSettingParameters(transferSettings, out string internalDeviceType, out string deliveryVersion);

                // Create transfer server here if it does not exist
                if (this.transferServer == null)
                {
                    // It's possible that no device is online when a call comes though the message interface.
                    CreateTransferServer();
                }
                if (this.transferServer != null)
                {
                    // At most two attempts, the second after a restarted server.
                    for (bool bRestarted = false; ;)
                    {
                        try
                        {
                            bool success = false;

                            TransferAction previousAction = currentAction;
                            currentAction = TransferAction.DateTime;
                            success = await Task.Run(() =>
                            {
                                // The requested bool is passed unchanged to
                                // InternalSetNetworkDiscoveryState, again with device type
                                // "UNKNOWN".
                                return InternalSetNetworkDiscoveryState(internalDeviceType, deviceType: "UNKNOWN", deliveryVersion, hostName, state);
                            });
                            // A rejected write records the server's own last error code.
                            lastTransferResult = success ? TransferToolLib.ENTRCE_RESULT.SUCCESS : this.transferServer.GetLastError();

                            currentAction = previousAction;

                            return success ? TransferResults.CLEAN : TransferResults.FAULTED;
                        }
                        catch (ExternalException ex)
                        {
                            LogHelper.LogException(this, ex);
                            if (!bRestarted)
                            {
                                // Drop reference and create new transfer server
                                ResetTransferServer();
                                CreateTransferServer();

                                if (this.transferServer != null)
                                {
                                    bRestarted = true;
                                    continue;
                                }
                            }
                            // Leaving the loop here ends in FAULTED.
                            break;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogException(this, ex);
                            return TransferResults.FAULTED;
                        }
                    }
                }
            }
            return TransferResults.FAULTED;
        }

        /// <summary>
        /// Reads whether the remote password is active on the device.
        /// </summary>
        public async Task<(TransferResults result, bool active)> GetRemotePasswordState(string transferSettings, string hostName)
        {
            RegisterCategories();
            currentCategory = this.categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;
            // Set through the out argument; only the value 1 means active.
            long state = 0; // 0 = disabled, 1 = enabled
            // Get a resource manager
            ResourceManager resManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            // Null or empty settings give (FAULTED, false).
            if (!string.IsNullOrEmpty(transferSettings))
            {
                GetOnlineSettingParameters(transferSettings, out string internalDeviceType, out string deliveryVersion);

                // Create transfer server here if it does not exist
                if (this.transferServer == null)
                {
                    // It's possible that no device is online when a call comes though the message interface.
                    CreateTransferServer();
                }
                if (this.transferServer != null)
                {
                    // Same single-retry loop as the other device reads.
                    for (bool bRestarted = false; ;)
                    {
                        try
                        {
                            bool success = false;

                            TransferAction previousAction = currentAction;
                            currentAction = TransferAction.DateTime;
                            success = await Task.Run(() =>
                            {
                                // Runs on a thread pool task with device type "UNKNOWN".
                                return InternalGetRemotePasswordState(internalDeviceType, deviceType: "UNKNOWN", deliveryVersion, hostName, out state);
                            });
                            lastTransferResult = success ? TransferToolLib.ENTRCE_RESULT.SUCCESS : this.transferServer.GetLastError();
                            currentAction = previousAction;

                            // On failure active is always false, whatever state held.
                            return success ?
                                (TransferResults.CLEAN, state == 1) :
                                (TransferResults.FAULTED, false);
                        }
                        catch (ExternalException ex)
                        {
                            LogHelper.LogException(this, ex);
                            if (!bRestarted)
                            {
                                // Drop reference and create new transfer server
                                ResetTransferServer();
                                CreateTransferServer();

                                if (this.transferServer != null)
                                {
                                    bRestarted = true;
                                    continue;
                                }
                            }
                            // Ends in (FAULTED, false) below.
                            break;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogException(this, ex);
                            return (TransferResults.FAULTED, false);
                        }
                    }
                }
            }
            return (TransferResults.FAULTED, false);
        }

        /// <summary>
        /// Sets the remote password on the device.
        /// </summary>
        public async Task<TransferResults> SetRemotePassword(string transferSettings, string hostName, string password)
        {
            // Category reset and error flag cleared as for the other device writes.
            RegisterCategories();
            currentCategory = this.categoryOnlineSettings;
            ErrorService.ClearCategory(currentCategory);
            errorMessagePrinted = false;

            // Get a resource manager
            ResourceManager resManager = UtahApplication.CachedResourceManager(typeof(TransferService));

            // Null or empty settings return FAULTED and no password is sent.
            if (!string.IsNullOrEmpty(transferSettings))
            {
                GetOnlineSettingParameters(transferSettings, out string internalDeviceType, out string deliveryVersion);

                // Create transfer server here if it does not exist
                if (this.transferServer == null)
                {
                    // It's possible that no device is online when a call comes though the message interface.
                    CreateTransferServer();
                }
                if (this.transferServer != null)
                {
                    // Second pass only after an ExternalException with a restarted server.
                    for (bool bRestarted = false; ;)
                    {
                        try
                        {
                            bool success = false;

                            TransferAction previousAction = currentAction;
                            currentAction = TransferAction.DateTime;
                            success = await Task.Run(() =>
                            {
                                // The password is passed unchanged to InternalSetRemotePassword on
                                // a thread pool task.
                                return InternalSetRemotePassword(internalDeviceType, deviceType: "UNKNOWN", deliveryVersion, hostName, password);
                            });
                            // A rejected write records the server's own last error code.
                            lastTransferResult = success ? TransferToolLib.ENTRCE_RESULT.SUCCESS : this.transferServer.GetLastError();
                            currentAction = previousAction;

                            return success ? TransferResults.CLEAN : TransferResults.FAULTED;
                        }
                        catch (ExternalException ex)
                        {
                            LogHelper.LogException(this, ex);
                            if (!bRestarted)
                            {
                                // Drop reference and create new transfer server
                                ResetTransferServer();
                                CreateTransferServer();

                                if (this.transferServer != null)
                                {
                                    bRestarted = true;
                                    continue;
                                }
                            }
                            // Leaving the loop here ends in FAULTED.
                            break;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogException(this, ex);
                            return TransferResults.FAULTED;
                        }
                    }
                }
            }
            return TransferResults.FAULTED;
        }

        #region ITransferEvents Members

        public bool IsEventsBound { get; set; }

        /// <summary>
        /// Gets if Transfer is running
        /// </summary>
        /// <returns>True if it is running, false if it is not</returns>
        public bool TransferRunning()
        {
            // Reports the bTransferRunning field; this file only reads it.
            return bTransferRunning;
        }

        /// <summary>
        /// Gets a device that beeing transfered
        /// </summary>
        /// <returns>IHmiDevice object, null when is not running</returns>
        public IHmiDevice CurrentTransferDevice { get => currentTransferEntry?.Device; }
        public System.Windows.Forms.IWin32Window CurrentParentWindow { get; set; }

        public CancellationStatus CancellationStatus { get; set; }
        #endregion
    }
}
