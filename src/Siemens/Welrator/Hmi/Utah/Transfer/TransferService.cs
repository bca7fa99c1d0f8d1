/*
 * Drives project transfer, backup and restore for HMI devices through an external transfer server
 * object, transferServer, which each entry point creates on first use through CreateTransferServer
 * and, after an unexpected exception, resets and recreates. Backup and Restore turn either a
 * device or a pair of key=value strings into a device type, a link and a link parameter, post an
 * info line, and hand one ExecuteCommand call to the server. ModifyTransferInfoFile stages a
 * transfer info file and the files it lists into a fresh temp directory, rewriting their
 * references to short paths. Synchronous transfers are queued and run from a one-shot 50 ms timer.
 * Calls share state through fields such as currentCategory, lastTransferResult,
 * errorMessagePrinted, currentAction and the HTTP settings parsed from info strings.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Resources;
using System.Threading;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

using Siemens.Welrator.Hmi.Utah.Common;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Utils.Helpers;
using Siemens.Welrator.Hmi.Utah.Common.Utils.Win32;
using Siemens.Welrator.Hmi.Utah.Device;
using Siemens.Welrator.Hmi.Utah.Utils;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.Common.Services.Interfaces;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using Siemens.Welrator.Hmi.Utah.Framework;
using Siemens.Welrator.Hmi.Utah.Project;
using Siemens.Welrator.Hmi.Utah.Text;

using TransferToolLib;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    public partial class TransferService : ITransferService, ITransferStatus, ILoadable, ITransferEvents
    {
        #region private_methods
        /// <summary>
        /// A result counts as passing authentication unless it is one of the four listed cancel,
        /// rejection or no-authentication outcomes. Any other value, including other error codes
        /// such as WRONG_PARAMS, returns true, so this gives only the authentication verdict and
        /// not overall success.
        /// </summary>
        private bool IsAuthenticationPassed(ENTRCE_RESULT transferResult)
        {
            return 
            (
                transferResult != ENTRCE_RESULT.USER_CANCELLED &&
                transferResult != ENTRCE_RESULT.USER_REJECTED_AUTHENTICATION &&
                transferResult != ENTRCE_RESULT.USER_NO_CONNECTION_WITHOUT_PW &&
                transferResult != ENTRCE_RESULT.CONNECTION_TO_GP_NO_AUTH
            );
        }

        /// <summary>
        /// Converts a path to its short form through the Win32 GetShortPathNameW call. When the
        /// call fails the input comes back unchanged, so callers test File.Exists on the result
        /// before relying on it.
        /// </summary>
        private string GetShortPathName(string path)
        {
            string shortPath = path;
            // The first attempt uses a 260-character buffer, which covers ordinary paths.
            int bufferLen = 260;
            StringBuilder shortPathBuffer = new StringBuilder(bufferLen);

            uint res = Kernel32.GetShortPathNameW(path, shortPathBuffer, (uint)bufferLen);
            // When the buffer is too small the call returns the length it needs instead of the
            // copied length. A result larger than the buffer therefore triggers exactly one retry
            // with a 32767-character buffer.
            if (res > bufferLen)
            {
                // shortPathBuffer is too small for path
                bufferLen = 32767;
                shortPathBuffer = new StringBuilder(bufferLen);
                res = Kernel32.GetShortPathNameW(path, shortPathBuffer, (uint)bufferLen);
            }
            // A zero result means the call failed, for example because the file does not exist,
            // and shortPath keeps the original path.
            if (res != 0)
            {
                shortPath = shortPathBuffer.ToString();
            }
            return shortPath;
        }

        /// <summary>
        /// Overload for ordinary devices, which uses the "pdata" base name.
        /// </summary>
        private string CreateUniqueName(string filePath)
        {
            return CreateUniqueName(filePath, false);
        }

        /// <summary>
        /// Returns a free file name in the directory of filePath. Only the extension is kept,
        /// lowercased; the original name is discarded. Non-CSV files try baseName, then baseName1,
        /// baseName2 and so on: with pdata.xml and pdata1.xml present in C:\t, "C:\t\Info.XML"
        /// yields C:\t\pdata2.xml, and with isSmartDevice the series is p.xml, p1.xml. CSV files
        /// always use Recipe_1.csv, Recipe_2.csv and so on, whatever isSmartDevice says. The check
        /// is File.Exists at call time, so a name is not reserved until the caller creates the
        /// file.
        /// </summary>
        private string CreateUniqueName(string filePath, bool isSmartDevice)
        {
            string OutputDir = System.IO.Path.GetDirectoryName(filePath);
            string outputFile = System.IO.Path.GetFileName(filePath);
            string ext = System.IO.Path.GetExtension(filePath).ToLower(ConversionCultureInfo);
            string baseName = "pdata";
            if (isSmartDevice)
            {
                baseName = "p";
            }
            string name = baseName;
            int n = 0;
            string uniqueFile = System.IO.Path.Combine(OutputDir, name + ext);
            // if it's csv, try "recipe", else try "p"
            if (".csv" == ext)
            {
                // CSV names start at Recipe_1 and never use the unnumbered candidate built above.
                name = "Recipe_" + 1;
                uniqueFile = System.IO.Path.Combine(OutputDir, name + ext);
                n = 1;
                while (System.IO.File.Exists(uniqueFile))
                {
                    n++;
                    name = "Recipe_" + n;
                    uniqueFile = System.IO.Path.Combine(OutputDir, name + ext);
                }
            }
            else
            {
                // n starts at 0, so the first collision moves to suffix 1.
                while (System.IO.File.Exists(uniqueFile))
                {
                    n++;
                    name = baseName + n;
                    uniqueFile = System.IO.Path.Combine(OutputDir, name + ext);
                }
            }
            return uniqueFile;
        }

        /// <summary>
        /// Copies the transfer info file and each existing file it references into a new temp
        /// directory and returns the path of the rewritten info copy there. It throws
        /// ArgumentException when the info file is missing. The format is decided by content: XML
        /// info files are edited as a DOM, and any other file is treated as UTF-16 text with a
        /// [FILES] section.
        /// </summary>
        private string ModifyTransferInfoFile(string infoFilePath, bool smartServer, string internalVersionAndName, string deviceAlias = null)
        {
            if (!System.IO.File.Exists(infoFilePath))
            {
                LogHelper.WriteLog("*** ModifyTransferInfoFile could not find file " + infoFilePath);
                throw new ArgumentException("The transfer info file path is not a valid path!", infoFilePath);
            }
            string newInfoFilePath = infoFilePath;
            try
            {
                string infoDirectory = System.IO.Path.GetDirectoryName(infoFilePath);
                // create a temp directory for the files and info
                bool bPathCreated = false;

                // we need a directory, so don't use Path.GetTempFileName
                System.IO.DirectoryInfo tmpdir = new System.IO.DirectoryInfo(System.IO.Path.GetTempPath());
                // Each round takes a fresh temp file name and deletes the empty file that
                // GetTempFileName creates. It reuses that file's stem, prefixed with "WCF", as a
                // directory name under the temp path. If such a directory already exists the loop
                // tries another name, so the directory it ends with is newly created and empty.
                while (!bPathCreated)
                {
                    string filename = System.IO.Path.GetTempFileName();
                    if (System.IO.File.Exists(filename))
                        System.IO.File.Delete(filename);

                    filename = "WCF" + System.IO.Path.GetFileNameWithoutExtension(filename);
                    string tmpdirpath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), filename);
                    if (!System.IO.Directory.Exists(tmpdirpath))
                    {
                        tmpdir = System.IO.Directory.CreateDirectory(tmpdirpath);
                        bPathCreated = true;
                    }
                }
                string tmpDirPath = tmpdir.FullName;
                // The directory is recorded both through AddObjectToDelete and in
                // tempDirectoriesToDelete before anything is copied into it, so it is tracked even
                // if a later step throws.
                AddObjectToDelete(tmpDirPath);

                tempDirectoriesToDelete.Add(tmpDirPath);

                // The info copy gets a "pdata"-based name in the new, empty directory; for example
                // an info file ending in ".XML" becomes pdata.xml.
                newInfoFilePath = CreateUniqueName(System.IO.Path.Combine(tmpDirPath, System.IO.Path.GetFileName(infoFilePath)));

                // test info file type and run different code

                // look for xml declaration
                bool docIsXml = false;
                // XML is detected when any line, not only the first, starts with "<?xml " in any
                // letter case. Read errors other than out-of-memory are logged and leave docIsXml
                // false, so the file falls through to the text branch.
                try
                {
                    using (System.IO.FileStream fs = System.IO.File.OpenRead(infoFilePath))
                    using (System.IO.StreamReader fileStreamReader = new System.IO.StreamReader(fs, System.Text.Encoding.Default))
                    {
                        string line = fileStreamReader.ReadLine();
                        while (line != null)
                        {
                            line = line.ToUpper(ConversionCultureInfo);
                            if (line.StartsWith("<?XML "))
                            {
                                docIsXml = true;
                                break;
                            }
                            line = fileStreamReader.ReadLine();
                        }
                    }
                }
                catch (OutOfMemoryException outOfMemEx)
                {
                    // Out-of-memory is rethrown here and in the other OutOfMemoryException catches
                    // below, instead of being logged and absorbed like other exceptions.
                    throw (outOfMemEx);
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(this, ex);
                }

                if (docIsXml) // transfer info in xml format
                {
                    try
                    {
                        // read transfer info file
                        XmlDocument infoDoc = new XmlDocument();
                        infoDoc.Load(infoFilePath);

                        // Each File element under Datastore//FilesTransfer whose Key names an
                        // existing file is copied into the temp directory under a "p"-based unique
                        // name, and its Key is replaced with the copy's short path. Keys naming
                        // missing files, and File elements without a Key, stay as they are. The
                        // Key value is used as given and is not resolved against the info file's
                        // directory.
                        var filesToCopy = infoDoc.DocumentElement.SelectNodes("Datastore//FilesTransfer//File");
                        if (filesToCopy != null && filesToCopy.Count > 0)
                        {
                            foreach (var file in filesToCopy)
                            {
                                var xmlnode = file as XmlNode;
                                XmlAttribute xa = xmlnode.Attributes["Key"];
                                if (null != xa)
                                {
                                    var filePath = xa.Value;
                                    if (System.IO.File.Exists(filePath))
                                    {
                                        string newFilePath = CreateUniqueName(System.IO.Path.Combine(tmpDirPath, System.IO.Path.GetFileName(filePath)), true);
                                        // File.Copy runs without overwrite; the unique name was
                                        // just found free, so copies of equally named sources land
                                        // side by side as p.ext, p1.ext and so on.
                                        System.IO.File.Copy(filePath, newFilePath);
                                        LogHelper.WriteLog("copied " + filePath + " to " + newFilePath);
                                        // If no short form can be obtained, GetShortPathName
                                        // returns the long path of the copy, which exists, so the
                                        // Key still ends up pointing at the copy.
                                        string shortPath = GetShortPathName(newFilePath);
                                        if (System.IO.File.Exists(shortPath))
                                        {
                                            xa.Value = shortPath;
                                        }
                                    }
                                }
                            }
                        }

                        // 6.1 stuff: change ProVersion7 ("3082") to ProVersion5("1034") if necessary:
                        XmlNode uiLanguageAttribute = infoDoc.DocumentElement.SelectSingleNode("//Datastore//@UiLanguage");
                        // Only the exact value "3082" is rewritten; any other UiLanguage, or a
                        // missing attribute, is left alone.
                        if (uiLanguageAttribute != null && uiLanguageAttribute.Value.Equals("3082"))
                        {
                            //UiLanguage (Projectsprache) in XML-File: 3082 -> 1034
                            uiLanguageAttribute.Value = "1034";
                        }
                        // A non-blank deviceAlias replaces the first Projectname attribute found
                        // under a Datastore element. A null, empty or whitespace alias leaves the
                        // project name unchanged.
                        if (!String.IsNullOrWhiteSpace(deviceAlias))
                        {
                            XmlNode projectname = infoDoc.DocumentElement.SelectSingleNode("//Datastore//@Projectname");
                            if (projectname != null)
                            {
                                projectname.Value = deviceAlias;
                            }
                        }

                        // Unlike the queries above, this selects only a Datastore element that is
                        // a direct child of the root element.
                        XmlNode deviceNode = infoDoc.DocumentElement.SelectSingleNode("Datastore");
                        if (deviceNode != null) // backup e.g. for REAL or TP70 devices
                        {
                            XmlAttribute xaDevice = deviceNode.Attributes["DeviceType"];
                            if (xaDevice != null)
                            {
                                string strDevice = xaDevice.Value;
                                // DeviceType is uppercased with ConversionCultureInfo, so the
                                // result does not depend on the machine's current culture.
                                strDevice = strDevice.ToUpper(ConversionCultureInfo);
                                xaDevice.Value = strDevice;
                            }
                            // check Interfacetype !!!
                            bool bCstOk = false;
                            XmlAttribute xa = deviceNode.Attributes["Interfacetype"];
                            if (xa != null)
                            {
                                if (!String.IsNullOrEmpty(xa.Value))
                                {
                                    bCstOk = true;
                                }
                            }
                            // A missing or empty Interfacetype is replaced by serial defaults:
                            // DEVICEMODESERIAL with COM1 at 115200. SetNamedItem replaces existing
                            // attributes of the same name, so an empty Interfacetype and any
                            // existing InterfaceParam1 or InterfaceParam2 are overwritten. A
                            // failure here is logged, and the edits made so far are kept.
                            if (!bCstOk)
                            {
                                LogHelper.WriteLog(">Interfacetype< is incomplete. Setting default values:");
                                try
                                {
                                    XmlAttribute xaNew = infoDoc.CreateAttribute("Interfacetype");
                                    xaNew.Value = DEVICEMODESERIAL;
                                    deviceNode.Attributes.SetNamedItem(xaNew);

                                    xaNew = infoDoc.CreateAttribute("InterfaceParam1");
                                    xaNew.Value = "COM1";
                                    deviceNode.Attributes.SetNamedItem(xaNew);

                                    xaNew = infoDoc.CreateAttribute("InterfaceParam2");
                                    xaNew.Value = "115200";
                                    deviceNode.Attributes.SetNamedItem(xaNew);
                                }
                                catch (OutOfMemoryException outOfMemEx)
                                {
                                    throw (outOfMemEx);
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.LogException(this, ex);
                                }
                            }
                        }
                        // The edited DOM is saved as the info copy. The unmodified original info
                        // file is also copied into the temp directory as p.trf, overwriting any
                        // file of that name.
                        infoDoc.Save(newInfoFilePath);
                        string trf_file = System.IO.Path.Combine(tmpDirPath, "p.trf");
                        System.IO.File.Copy(infoFilePath, trf_file, true);
                    }
                    catch (XmlException xmlExc)
                    {
                        // An XmlException from loading or editing is logged and not rethrown, and
                        // the method still returns newInfoFilePath.
                        LogHelper.LogException(this, xmlExc);
                    }
                } // ...transfer info in xml format
                else
                {
                    // Text format: the file is read as UTF-16 (Encoding.Unicode) and written in
                    // the same encoding. Lines up to and including the first line starting with
                    // "[FILES]" are copied verbatim, and each later line is taken as a file path
                    // relative to the info file's directory.
                    try
                    {
                        // read transfer info file
                        using (System.IO.StreamReader fileStreamReader =
                            new System.IO.StreamReader(System.IO.File.Open(infoFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read), System.Text.Encoding.Unicode))
                        {
                            using (System.IO.StreamWriter fileStreamWriter =
                                new System.IO.StreamWriter(System.IO.File.Open(newInfoFilePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read), System.Text.Encoding.Unicode))
                            {
                                // search for [FILES] and copy file names - && copy files
                                string strLine = fileStreamReader.ReadLine();
                                // bFileSection is set only after the current line is written. The
                                // "[FILES]" header therefore goes out unchanged, and only the
                                // lines after it are treated as file names. Every later line stays
                                // in file mode, including another section header; such a line is
                                // written unchanged unless a file of that name exists.
                                bool bFileSection = false;
                                while (strLine != null)
                                {
                                    if (!bFileSection)
                                    {
                                        fileStreamWriter.WriteLine(strLine);
                                    }
                                    else
                                    {
                                        // Path.Combine returns strLine itself when it is an
                                        // absolute path, so absolute entries are resolved as
                                        // given.
                                        string filePath = System.IO.Path.Combine(infoDirectory, strLine);
                                        if (System.IO.File.Exists(filePath))
                                        {
                                            // 2. create unique name
                                            string newFilePath = CreateUniqueName(System.IO.Path.Combine(tmpDirPath, System.IO.Path.GetFileName(filePath)));
                                            // and copy file
                                            System.IO.File.Copy(filePath, newFilePath);
                                            LogHelper.WriteLog("copied " + filePath + " to " + newFilePath);
                                            // 3. report short file name
                                            string shortFilePath = GetShortPathName(newFilePath);
                                            // For a staged file the entry is replaced by the
                                            // copy's short file name only, without a directory,
                                            // because the copy sits beside the info copy. For
                                            // example, with info file x.txt already copied as
                                            // pdata.txt, an entry logo.bmp is copied and written
                                            // as pdata.bmp.
                                            if (System.IO.File.Exists(shortFilePath))
                                            {
                                                string fileNameOnly = System.IO.Path.GetFileName(shortFilePath);
                                                fileStreamWriter.WriteLine(fileNameOnly);
                                            }
                                            else
                                            {
                                                fileStreamWriter.WriteLine(strLine);
                                            }
                                        }
                                        else
                                        {
                                            fileStreamWriter.WriteLine(strLine);
                                        }
                                    }
                                    if (strLine.StartsWith("[FILES]"))
                                    {
                                        bFileSection = true;
                                    }
                                    strLine = fileStreamReader.ReadLine();
                                }
                            }
                        }
                    }
                    catch (OutOfMemoryException outOfMemEx)
                    {
                        throw (outOfMemEx);
                    }
                    catch (Exception ex)
                    {
                        // Unlike the XML branch, failures here are logged and rethrown; the outer
                        // handler then logs them again and rethrows.
                        LogHelper.LogException(this, ex);
                        throw;
                    }

                    // SmartServer.rld is copied from the info file's directory, with overwrite,
                    // only for text-format info files with smartServer set. If the file is
                    // missing, File.Copy throws and the outer handler logs and rethrows.
                    if (smartServer)
                    {
                        string sourceRuntimeFilePath = System.IO.Path.Combine(infoDirectory, "SmartServer.rld");
                        string runtimeFilePath = System.IO.Path.Combine(tmpDirPath, "SmartServer.rld");
                        System.IO.File.Copy(sourceRuntimeFilePath, runtimeFilePath, true);
                    }
                } // ...no xml format
            } // try
            catch (OutOfMemoryException outOfMemEx)
            {
                throw (outOfMemEx);
            }
            catch (Exception ex)
            {
                // The exception reaches the caller after logging; the temp directory stays
                // registered for deletion.
                LogHelper.LogException(this, ex);
                throw;
            }
            return newInfoFilePath;
        }
        #endregion
        #region public_methods
        #region TransferUSB
        /// <summary>
        /// Our own USB Transfer, interface OEM99.
        /// </summary>
        /// <param name="infoFilePath">Streaming info file for Transfer.DLL, see
        /// Engineering > .doc > Electronic Documentation > H2000InterOperability Programmers Reference
        /// Chapter F: Image Runtime File Considerations
        /// </param>
        private void GenerateTransferFilesForUSBStick(string infoFilePath, string projectName, string deviceName, string outputFile)
        {
            // The transfer server is created on first use. If it is still null afterwards, the
            // method returns without a transfer or a message.
            if (null == transferServer)
            {
                CreateTransferServer();
            }
            if (null != transferServer)
            {
                // The settings file gets a random name ending in .tmp in the temp directory and is
                // registered for deletion before it is written. It is written in UTF-16 as "Key:
                // value" lines for Project, Device, LongName (the info path), ShortName (the info
                // path's short form) and USBTransfer TRUE.
                string tmpSettingsFilename = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName()) + ".tmp";
                string tmpSettingsPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), tmpSettingsFilename);
                if (System.IO.File.Exists(tmpSettingsPath))
                    System.IO.File.Delete(tmpSettingsPath);
                AddObjectToDelete(tmpSettingsPath);
                using (StreamWriter writer = new StreamWriter(tmpSettingsPath, false, System.Text.Encoding.Unicode))
                {
                    writer.Write("Project: ");
                    writer.WriteLine(projectName);
                    writer.Write("Device: ");
                    writer.WriteLine(deviceName);
                    writer.Write("LongName: ");
                    writer.WriteLine(infoFilePath);
                    writer.Write("ShortName: ");
                    writer.WriteLine(GetShortPathName(infoFilePath));
                    writer.Write("USBTransfer: ");
                    writer.WriteLine("TRUE");
                }
                // The server receives the settings file through its short path.
                string shortPath = GetShortPathName(tmpSettingsPath);

                LogHelper.WriteLog(" now calling Transfer( " + shortPath + " ) to DownLoadTask.xml and ProjectCharacteristics.rdf.");
                bSkipFirstFinished = true;
                Int32 LCID = Thread.CurrentThread.CurrentUICulture.LCID;
                Boolean bLoadSettings;
                // The current UI culture's LCID is passed to the server. A false return is only
                // logged together with GetLastError's code, and the method returns nothing either
                // way, so callers cannot read the outcome from it.
                if (!transferServer.TransferSync(shortPath, deviceName, outputFile, LCID, out bLoadSettings))
                {
                    ENTRCE_RESULT lastResult = transferServer.GetLastError();
                    LogHelper.WriteLog("Transfer returned " + lastResult.ToString());
                }
                else
                {
                    LogHelper.WriteLog("Transfer returned successfully.");
                }
            }
        }
        #endregion
        #endregion
        #region network_activity
        public TransferResults Transfer(IHmiDevice device, string sOutputFile, string info)
        {
            // A null info throws before any setting changes.
            string[] parts = info.Split('|');
            foreach (string part in parts)
            {
                string[] assignment = part.Split('*');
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
                        imagePath = assignment[1]?.Replace("\"", "");
                    }
                }
            }
            return Transfer(device, sOutputFile);
        }


        /// <summary>
        /// Queues the request and returns TransferOk at once; here TransferOk means only that the
        /// request was queued, and the transfer itself runs on a later timer tick. A timer is
        /// created only when none is pending, so calls within the same 50 ms share one tick. An
        /// exception while queuing is logged and gives TransferFailed.
        /// </summary>
        public TransferResults TransferSync(IHmiDevice device, string sOutputFile)
        {
            try
            {
                AddToTransferQueue(new SyncTransferQueueEntry(device, sOutputFile));
                if (null == SyncTransferTimer)
                {
                    SyncTransferTimer = new UtahTimer();
                    SyncTransferTimer.Enabled = false;
                    SyncTransferTimer.Interval = 50;
                    SyncTransferTimer.Tick += new EventHandler(SyncTransferTimerEvent);
                    SyncTransferTimer.Start();
                }
                return TransferResults.TransferOk;
            }
            catch (OutOfMemoryException outOfMemEx)
            {
                throw (outOfMemEx);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
            }
            return TransferResults.TransferFailed;
        }

        /// <summary>
        /// One-shot handler. The timer is stopped, unhooked and cleared first, so the next
        /// TransferSync creates a new one. Then at most one entry is dequeued and passed to
        /// Transfer. Entries queued behind it wait until a later TransferSync call starts another
        /// timer, and a dequeued object that is not a SyncTransferQueueEntry is dropped.
        /// </summary>
        private void SyncTransferTimerEvent(System.Object source, System.EventArgs e)
        {
            SyncTransferTimer.Stop();
            SyncTransferTimer.Enabled = false;
            // Removing a newly built delegate works because delegate equality compares the target
            // and the method.
            SyncTransferTimer.Tick -= new EventHandler(SyncTransferTimerEvent);
            SyncTransferTimer = null;
            if (null != SyncTransferQueue && SyncTransferQueue.Count > 0)
            {
                SyncTransferQueueEntry entry = SyncTransferQueue.Dequeue() as SyncTransferQueueEntry;
                if (null != entry)
                {
                    Transfer(entry.Device, entry.OutputFile);
                }
            }
        }
        #endregion
        #region backup_and_restore

        /// <summary>
        /// Backs up a registered device. The method resets the backup error category and per-call
        /// state, derives the link and link parameter from device.DeviceInterface, posts an info
        /// line and issues one BACKUP command. A null device throws ArgumentNullException; a device
        /// whose Context.Project is not an IHmiProject returns TransferFailed without any message.
        /// Other exceptions, except out-of-memory, are logged, reported as TransferException, and
        /// the server is reset and recreated, with the result left at TransferFailed.
        /// </summary>
        public TransferResults Backup(IHmiDevice device, string backupType, string backupFile)
        {
            RegisterCategories();
            currentCategory = categoryBackup;
            ErrorService.ClearCategory(currentCategory);
            TransferResults transferResults = TransferResults.TransferFailed;
            // These are cleared at the start of each call, so a result or printed-error flag from
            // an earlier action does not carry into this one.
            lastTransferResult = ENTRCE_RESULT.NO_ERROR;
            errorMessagePrinted = false;
            if (null != device)
            {
                IHmiProject project = device.Context.Project as IHmiProject;
                if (null != project)
                {
                    string devName = device.Name;
                    string zieltyp = string.Empty;
                    string deviceLink = string.Empty;
                    string linkParam = string.Empty;
                    ResourceManager rm = UtahApplication.CachedResourceManager(typeof(TransferService));
                    MultiLanguageString backupInfoLine = new MultiLanguageString("BackupInfoLine", typeof(TransferService));
                    Int32 LCID = Thread.CurrentThread.CurrentUICulture.LCID;

                    DeviceInterfaceInfo di = device.DeviceInterface;
                    string dif_type = di.InterfaceType;

                    try
                    {
                        Device_Interfaces di_list = (Device_Interfaces)device.GetDeviceTypeInfo(typeof(Device_Interfaces).Name);

                        zieltyp = device.GetDeviceTypeInfo().InternalVersionAndName;
                        backupInfoLine += (MultiLanguageString)(" " + devName + " (" + LookUpOfficialName(zieltyp) + ") ");

                        // Link mapping by interface type. Serial uses Parameter1 as the link, and
                        // Parameter2 plus the localized baud text as the parameter. MPI uses the
                        // type name with Parameter1. Ethernet and S7 Ethernet use the type name
                        // with Parameter2. USB and USB serial use the type name with an empty
                        // parameter. PPI uses Parameter1 and Parameter2, both required. HTTP uses
                        // the type name with Parameter1. The same two strings go into the info
                        // line and into ExecuteCommand.
                        if (dif_type == DEVICEMODESERIAL)
                        {
                            deviceLink = di.Parameter1;
                            linkParam = di.Parameter2 + " " + rm.GetString("Baud.Text");
                        }
                        else if (dif_type == DEVICEMODEMPI)
                        {
                            deviceLink = di.InterfaceType;
                            linkParam = di.Parameter1;
                        }
                        else if (dif_type == DEVICEMODEETHERNET)
                        {
                            deviceLink = di.InterfaceType;
                            linkParam = di.Parameter2;
                        }
                        else if (dif_type == DEVICEMODES7ETHERNET)
                        {
                            deviceLink = di.InterfaceType;
                            linkParam = di.Parameter2;
                        }
                        else if (dif_type == DEVICEMODEUSB)
                        {
                            deviceLink = di.InterfaceType;
                            linkParam = string.Empty;
                        }
                        else if (dif_type == DEVICEMODEUSBSERIAL)
                        {
                            deviceLink = di.InterfaceType;
                            linkParam = string.Empty;
                        }
                        else if (dif_type == DEVICEMODESERIALPPI)
                        {
                            // For PPI, a blank parameter records WRONG_PARAMS, runs
                            // TransferFinishedHandler(false) as a finished failed transfer, and
                            // returns before any info line or server call.
                            if (String.IsNullOrWhiteSpace(di.Parameter1) || String.IsNullOrWhiteSpace(di.Parameter2))
                            {
                                lastTransferResult = ENTRCE_RESULT.WRONG_PARAMS;  // Wrong parameters
                                TransferFinishedHandler(false);
                                transferResults = TransferResults.TransferFailed;
                                return transferResults;
                            }

                            deviceLink = di.Parameter1;
                            linkParam = di.Parameter2;
                        }
                        else if (dif_type == DEVICEMODEHTTP)
                        {
                            deviceLink = di.InterfaceType;
                            linkParam = di.Parameter1;
                        }
                        else
                        {
                            // Any other interface type is reported as NoValidSettings through
                            // TransferErrorHandler, and the method returns without contacting the
                            // server.
                            string err = rm.GetString("NoValidSettings");
                            TransferErrorHandler(err);
                            transferResults = TransferResults.TransferFailed;
                            return transferResults;
                        }
                        backupInfoLine += (MultiLanguageString)(deviceLink + ": " + linkParam);
                        // The posted line reads as the BackupInfoLine text, the device name, the
                        // official type name in parentheses, then "link: parameter". It passes
                        // through GetFriendlyLinkInfo and is posted as a silent message at Action
                        // level.
                        SilentTransferMessageHandler((MultiLanguageString)GetFriendlyLinkInfo(backupInfoLine.ToString(), false), MessageLevels.Action);

                        if (null == transferServer)
                        {
                            CreateTransferServer();
                        }
                        if (null != transferServer)
                        {
                            Int32 commType = 0;
                            // The target is the backup path followed by " /" and the uppercased
                            // backup type; for example "C:\b.bak" with "full" gives "C:\b.bak
                            // /FULL". The path is not quoted in this overload.
                            string targetFile = backupFile + " /" + backupType.ToUpper(ConversionCultureInfo);
                            string proTypeString = LookUpProSaveName(zieltyp);
                            currentAction = TransferAction.Backup;
                            // ExecuteCommand receives the save name from LookUpProSaveName, the
                            // BACKUP verb, the link and parameter, the target with its switch,
                            // numeric argument 0 and the LCID. Its bool return alone decides
                            // between TransferOk and TransferFailed.
                            if (transferServer.ExecuteCommand(proTypeString, "BACKUP", deviceLink, linkParam, targetFile, commType, LCID))
                            {
                                transferResults = TransferResults.TransferOk;
                            }
                            else
                            {
                                transferResults = TransferResults.TransferFailed;
                            }
                        }
                        else
                        {
                            // A server that is still null is reported as a missing
                            // TransferTool.exe. The catch below absorbs this exception, so callers
                            // see TransferFailed and a TransferException message rather than the
                            // exception.
                            throw new FileNotFoundException(rm.GetString("TransferNotFound"), "TransferTool.exe");
                        }
                    }
                    catch (OutOfMemoryException outOfMemEx)
                    {
                        throw (outOfMemEx);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogException(this, ex);
                        TransferErrorHandler(rm.GetString("TransferException"));
                        // The server is reset and then recreated, so the next call starts with a
                        // fresh server.
                        ResetTransferServer();
                        CreateTransferServer();
                    }
                } // if project is valid
            }
            else
            {
                throw new ArgumentNullException("Device", "Device cannot be null!");
            }
            return transferResults;
        }

        /// <summary>
        /// String-driven backup. deviceType carries the type after its first '=', and deviceLink
        /// holds ';'-separated key=value entries. After parsing, the flow matches the device
        /// overload, apart from the link mapping and the quoting of the backup path.
        /// </summary>
        public TransferResults Backup(string deviceType, string deviceLink, string backupType, string backupFile)
        {
            RegisterCategories();
            currentCategory = categoryBackup;
            ErrorService.ClearCategory(currentCategory);
            TransferResults transferResults = TransferResults.TransferFailed;
            lastTransferResult = ENTRCE_RESULT.NO_ERROR;
            errorMessagePrinted = false;
            ResourceManager rm = UtahApplication.CachedResourceManager(typeof(TransferService));
            MultiLanguageString backupInfoLine = new MultiLanguageString("BackupInfoLine", typeof(TransferService));
            Int32 LCID = Thread.CurrentThread.CurrentUICulture.LCID;
            string zieltyp = string.Empty;
            string dif_type = string.Empty;
            string linkParam = string.Empty;
            try
            {
                // Example: "TYPE=ABC" gives zieltyp "ABC". Without an '=', no type is taken here,
                // and only a DEVICE entry in deviceLink can supply one.
                int found = deviceType.IndexOf('=');
                if (found > -1)
                {
                    zieltyp = deviceType.Substring(found + 1);
                }
                string[] deviceProperties = deviceLink.Split(';');
                string interfaceType = string.Empty;
                string param1 = string.Empty;
                string param2 = string.Empty;
                string param3 = string.Empty;
                // Keys are matched case-sensitively. INTERFACE sets the interface type; DEVICE
                // overrides the type from deviceType; PARAMS is split on '#' into up to three
                // positional parameters. An entry without '=' is a key with an empty value and,
                // like an unknown key, changes nothing. Later duplicate keys win. Example:
                // "PARAMS=COM2#19200" gives param1 COM2 and param2 19200.
                foreach (string dp in deviceProperties)
                {
                    string devAccessValuePart = string.Empty;
                    string devAccessKeyPart = string.Empty;
                    int foundPart = dp.IndexOf('=');
                    if (foundPart > -1)
                    {
                        devAccessKeyPart = dp.Substring(0, foundPart);
                        devAccessValuePart = dp.Substring(foundPart + 1);
                    }
                    else
                    {
                        devAccessKeyPart = dp;
                    }
                    switch (devAccessKeyPart)
                    {
                        case "PARAMS":
                            {
                                string[] defaultparams = devAccessValuePart.Split('#');
                                int ct = defaultparams.Length;
                                if (ct > 0)
                                {
                                    param1 = defaultparams[0];
                                    if (ct > 1)
                                    {
                                        param2 = defaultparams[1];
                                        if (ct > 2)
                                        {
                                            param3 = defaultparams[2];
                                        }
                                    }
                                }
                            }
                            break;
                        case "INTERFACE":
                            interfaceType = devAccessValuePart;
                            break;
                        case "DEVICE":
                            zieltyp = devAccessValuePart;
                            break;
                        case "OTHER":
                        default:
                            break;
                    }
                }
                // Unlike the device overload, the info line has no device name, only the official
                // name looked up for zieltyp, even when zieltyp is empty.
                backupInfoLine += (MultiLanguageString)(" (" + LookUpOfficialName(zieltyp) + ") ");

                // Serial here puts param1 in the link slot and param2 as the parameter, without
                // the baud text; the other interface types map as in the device overload.
                if (interfaceType == DEVICEMODESERIAL)
                {
                    dif_type = param1;
                    linkParam = param2;
                }
                else if (interfaceType == DEVICEMODEMPI)
                {
                    dif_type = interfaceType;
                    linkParam = param1;
                }
                else if (interfaceType == DEVICEMODEETHERNET)
                {
                    dif_type = interfaceType;
                    linkParam = param2;
                }
                else if (interfaceType == DEVICEMODES7ETHERNET)
                {
                    dif_type = interfaceType;
                    linkParam = param2;
                }
                else if (interfaceType == DEVICEMODEUSB)
                {
                    dif_type = interfaceType;
                    linkParam = string.Empty;
                }
                else if (interfaceType == DEVICEMODEUSBSERIAL)
                {
                    dif_type = interfaceType;
                    linkParam = string.Empty;
                }
                else if (interfaceType == DEVICEMODESERIALPPI)
                {
                    // As in the device overload, a blank PPI parameter ends the call as a finished
                    // failure with WRONG_PARAMS and no server call.
                    if (String.IsNullOrWhiteSpace(param1) || String.IsNullOrWhiteSpace(param2))
                    {
                        lastTransferResult = ENTRCE_RESULT.WRONG_PARAMS;  // Wrong parameters
                        TransferFinishedHandler(false);
                        transferResults = TransferResults.TransferFailed;
                        return transferResults;
                    }

                    dif_type = param1;
                    linkParam = param2;
                }
                else if (interfaceType == DEVICEMODEHTTP)
                {
                    dif_type = interfaceType;
                    linkParam = param1;
                }
                else
                {
                    string err = rm.GetString("NoValidSettings");
                    TransferErrorHandler(err);
                    transferResults = TransferResults.TransferFailed;
                    return transferResults;
                }
                backupInfoLine += (MultiLanguageString)(" " + dif_type + ": " + linkParam);
                SilentTransferMessageHandler((MultiLanguageString)GetFriendlyLinkInfo(backupInfoLine.ToString(), false), MessageLevels.Action);

                if (null == transferServer)
                {
                    CreateTransferServer();
                }
                if (null != transferServer)
                {
                    Int32 commType = 0;
                    // A backup path containing a space is wrapped in double quotes before the
                    // switch is appended, so "C:\My Data\b.bak" with "std" gives "\"C:\My
                    // Data\b.bak\" /STD".
                    if (backupFile.IndexOf(' ') > -1)
                    {
                        backupFile = "\"" + backupFile + "\"";
                    }
                    // This local hides the member named targetPath that Transfer assigns, so that
                    // member is not changed here.
                    string targetPath = backupFile + " /" + backupType.ToUpper(ConversionCultureInfo);
                    string proTypeString = LookUpProSaveName(zieltyp);
                    currentAction = TransferAction.Backup;
                    if (transferServer.ExecuteCommand(proTypeString, "BACKUP", dif_type, linkParam, targetPath, commType, LCID))
                    {
                        transferResults = TransferResults.TransferOk;
                    }
                    else
                    {
                        transferResults = TransferResults.TransferFailed;
                    }
                }
                else
                {
                    // As in the device overload, this exception is caught below and turns into
                    // TransferFailed with a TransferException message.
                    throw new FileNotFoundException(rm.GetString("TransferNotFound"), "TransferTool.exe");
                }
            }
            catch (OutOfMemoryException outOfMemEx)
            {
                throw (outOfMemEx);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(this, ex);
                string transferExceptionErrorMsg = rm.GetString("TransferException");
                TransferErrorHandler(transferExceptionErrorMsg);
                ResetTransferServer();
                CreateTransferServer();
            }
            return transferResults;
        }

        /// <summary>
        /// Restores from a file using the same deviceType and deviceLink parsing as the string
        /// Backup, with the restore error category and a RESTORE command. If no type is found, the
        /// whole deviceType becomes the type, the link is fixed to COM1 at 115200, 1 is passed as
        /// the numeric argument instead of 0, interface settings are ignored, and no info line is
        /// posted.
        /// </summary>
        public TransferResults Restore(string deviceType, string deviceLink, string restoreFile)
        {
            RegisterCategories();
            currentCategory = categoryRestore;
            ErrorService.ClearCategory(currentCategory);
            TransferResults transferResults = TransferResults.TransferFailed;
            lastTransferResult = ENTRCE_RESULT.NO_ERROR;
            errorMessagePrinted = false;
            ResourceManager rm = UtahApplication.CachedResourceManager(typeof(TransferService));
            MultiLanguageString restoreInfoLine = new MultiLanguageString("RestoreInfoLine", typeof(TransferService));
            Int32 LCID = Thread.CurrentThread.CurrentUICulture.LCID;
            string zieltyp = string.Empty;
            string dif_type = string.Empty;
            string linkParam = string.Empty;
            try
            {
                int found = deviceType.IndexOf('=');
                if (found > -1)
                {
                    zieltyp = deviceType.Substring(found + 1);
                }

                string[] deviceProperties = deviceLink.Split(';');
                string interfaceType = string.Empty;
                string param1 = string.Empty;
                string param2 = string.Empty;
                string param3 = string.Empty;
                foreach (string dp in deviceProperties)
                {
                    string devAccessValuePart = string.Empty;
                    string devAccessKeyPart = string.Empty;
                    int foundPart = dp.IndexOf('=');
                    if (foundPart > -1)
                    {
                        devAccessKeyPart = dp.Substring(0, foundPart);
                        devAccessValuePart = dp.Substring(foundPart + 1);
                    }
                    else
                    {
                        devAccessKeyPart = dp;
                    }
                    switch (devAccessKeyPart)
                    {
                        case "PARAMS":
                            {
                                string[] defaultparams = devAccessValuePart.Split('#');
                                int ct = defaultparams.Length;
                                if (ct > 0)
                                {
                                    param1 = defaultparams[0];
                                    if (ct > 1)
                                    {
                                        param2 = defaultparams[1];
                                        if (ct > 2)
                                        {
                                            param3 = defaultparams[2];
                                        }
                                    }
                                }
                            }
                            break;
                        case "INTERFACE":
                            interfaceType = devAccessValuePart;
                            break;
                        case "DEVICE":
                            zieltyp = devAccessValuePart;
                            break;
                        case "OTHER":
                        default:
                            break;
                    }
                }
                // fBoot is the numeric argument later passed to ExecuteCommand; it stays 0
                // whenever a type was parsed.
                int fBoot = 0;
                if (zieltyp != String.Empty)
                {
                    restoreInfoLine += (MultiLanguageString)(" (" + LookUpOfficialName(zieltyp) + ") ");

                    if (interfaceType == DEVICEMODESERIAL)
                    {
                        dif_type = param1;
                        linkParam = param2;
                    }
                    else if (interfaceType == DEVICEMODEMPI)
                    {
                        dif_type = interfaceType;
                        linkParam = param1;
                    }
                    else if (interfaceType == DEVICEMODEETHERNET)
                    {
                        dif_type = interfaceType;
                        linkParam = param2;
                    }
                    else if (interfaceType == DEVICEMODES7ETHERNET)
                    {
                        dif_type = interfaceType;
                        linkParam = param2;
                    }
                    else if (interfaceType == DEVICEMODEUSB)
                    {
                        dif_type = interfaceType;
                        linkParam = string.Empty;
                    }
                    else if (interfaceType == DEVICEMODEUSBSERIAL)
                    {
                        dif_type = interfaceType;
                        linkParam = string.Empty;
                    }
                    else if (interfaceType == DEVICEMODESERIALPPI)
                    {
                        // A blank PPI parameter records WRONG_PARAMS and ends the call as a
                        // finished failure before any server call.
                        if (String.IsNullOrWhiteSpace(param1) || String.IsNullOrWhiteSpace(param2))
                        {
                            lastTransferResult = ENTRCE_RESULT.WRONG_PARAMS;  // Wrong parameters
                            TransferFinishedHandler(false);
                            transferResults = TransferResults.TransferFailed;
                            return transferResults;
                        }

                        dif_type = param1;
                        linkParam = param2;
                    }
                    else if (interfaceType == DEVICEMODEHTTP)
                    {
                        dif_type = interfaceType;
                        linkParam = param1;
                    }
                    else
                    {
                        string err = rm.GetString("NoValidSettings");
                        TransferErrorHandler(err);
                        transferResults = TransferResults.TransferFailed;
                        return transferResults;
                    }
                    restoreInfoLine += (MultiLanguageString)(dif_type + ": " + linkParam);
                    SilentTransferMessageHandler((MultiLanguageString)GetFriendlyLinkInfo(restoreInfoLine.ToString(), false), MessageLevels.Action);
                }
                else
                {
                    zieltyp = deviceType;
                    dif_type = "COM1";
                    linkParam = "115200";
                    fBoot = 1;
                }

                if (null == transferServer)
                {
                    CreateTransferServer();
                }
                if (null != transferServer)
                {
                    // A restore string containing a space is quoted unless it contains
                    // GET_FILE_INFO, GET_LOADER_TYPE or /DOWNLOAD_BOOT; strings holding those
                    // markers pass through exactly as given. For example, "C:\My Data\r.bak"
                    // becomes "\"C:\My Data\r.bak\"".
                    if (restoreFile.IndexOf(' ') > -1 
                        && restoreFile.IndexOf("GET_FILE_INFO") <= -1 
                        && restoreFile.IndexOf("GET_LOADER_TYPE") <= -1
                        && restoreFile.IndexOf("/DOWNLOAD_BOOT") <= -1
                    )
                    {
                        restoreFile = "\"" + restoreFile + "\"";
                    }

                    string targetPath = restoreFile;
                    string proSaveName = LookUpProSaveName(zieltyp);

                    // Only a GET_FILE_INFO request selects the RestoreFileInfo action; every other
                    // string, including GET_LOADER_TYPE and /DOWNLOAD_BOOT requests, uses Restore.
                    if (restoreFile.IndexOf("GET_FILE_INFO") > -1)
                    {
                        currentAction = TransferAction.RestoreFileInfo;
                    }
                    else
                    {
                        currentAction = TransferAction.Restore;
                    }

                    // The restore string goes to the server unchanged after quoting, with fBoot as
                    // the numeric argument; the bool return alone decides the result.
                    if (transferServer.ExecuteCommand(proSaveName, "RESTORE", dif_type, linkParam, targetPath, fBoot, LCID))
                    {
                        transferResults = TransferResults.TransferOk;
                    }
                    else
                    {
                        transferResults = TransferResults.TransferFailed;
                    }
                }
                else
                {
                    throw new FileNotFoundException(rm.GetString("TransferNotFound"), "TransferTool.exe");
                }
            }
            catch (OutOfMemoryException outOfMemEx)
            {
                throw (outOfMemEx);
            }
            catch (Exception ex)
            {
                // As in Backup, the exception is logged and reported, the server is reset and
                // recreated, and the result stays TransferFailed.
                LogHelper.LogException(this, ex);
                string transferExceptionErrorMsg = rm.GetString("TransferException");
                TransferErrorHandler(transferExceptionErrorMsg);
                ResetTransferServer();
                CreateTransferServer();
            }
            return transferResults;
        }

        #endregion
    }
}
