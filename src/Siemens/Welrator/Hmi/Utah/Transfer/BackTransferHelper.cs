/*
 * Backs up the project database, copies the resulting .bak file to a fixed file in the temp folder
 * and zips that file into a caller-given archive, reporting progress text through an event.
 * BackupAndZipDB drives the whole flow: it picks a unique temp backup path, calls BackupDb
 * synchronously, copies and cleans files, then starts the zip and polls shared flags until the
 * zip-end handler, a timeout or Cancel stops the wait. ProcessExitedEventHandler runs when the zip
 * process ends; it sets the flag the wait loop watches and, on failure, hands cleanup to
 * HandleError. Errors are logged and shown in the status bar rather than thrown to the caller.
 */
using System;
using System.ComponentModel;
using System.Resources;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Database;
using Siemens.Welrator.Hmi.Utah.Framework;
using Siemens.Welrator.Hmi.Utah.Project;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using System.IO;
using System.Threading;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// Class Description: represents a helper class for the download use case which does a database backup, the
    /// backup result - the backup file(*.bak)- is copied to dbBackup.hmb and zipped to the given target archive
    /// Technical Details: -
    /// </summary>
    public class BackTransferHelper
    {
        public delegate void BackTransferMessageHandler(string message);
        public event BackTransferMessageHandler BackTransferMessage;

        public delegate void BackTransferStatusHandler(short percent);
        public event BackTransferStatusHandler BackTransferStatus;

        /// <summary>
        /// Used only to marshal the "ZipFinished" resource message onto the UI synchronization
        /// context.
        /// </summary>
        private delegate void BackTransferResourceMessage(string resourceID);

        private Siemens.Welrator.Hmi.Utah.Common.Base.IContext _context;
 
        /// <summary>
        /// Fetched from the context's service provider on each BackupDb call.
        /// </summary>
        protected IDatabaseBackupAndRestoreService dbBackupAndRestore;

        /// <summary>
        /// Extensionless-looking temp path given to the backup service; the service's output is
        /// expected at this path plus ".bak", and HandleError passes it to cleanup.
        /// </summary>
        private string backupPath;

        /// <summary>
        /// Set by ProcessExitedEventHandler on any zip end, success or failure; the wait loop in
        /// BackupAndZipDB polls it.
        /// </summary>
        private bool bZipFinished = false;
        private bool bTimeout = false;
        /// <summary>
        /// Set by Cancel and reset at the start of each BackupAndZipDB run; only the zip wait loop
        /// reacts to it.
        /// </summary>
        private bool bCancelled = false;
        /// <summary>
        /// The running flags only tell Cancel what to report; they do not stop any work.
        /// </summary>
        private bool bBackupRunning = false;
        private bool bZipRunning = false;
        /// <summary>
        /// Milliseconds: 1000 * 60 * 5 = 300000, so the zip wait gives up after five minutes.
        /// </summary>
        private long TIMEOUT=1000*60*5;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="context">utah context</param>
        public BackTransferHelper(Siemens.Welrator.Hmi.Utah.Common.Base.IContext context)
        {
            _context = context;
        }

        
        /// <summary>
        /// Representing a property for the incoming context
        /// </summary>
        private Siemens.Welrator.Hmi.Utah.Common.Base.IContext Context
        {
            get { return _context; }
            set { _context = value; }
        }

        /// <summary>
        /// 1. backups the project database
        /// 2. zips the result into the given target archive
        /// 3. incoming context is needed to get the project (in order to get its paths)
        /// </summary>
        public void BackupAndZipDB(string zipTargetName)
        {
            string projFilename = "";
            IHmiProject project = Context.Project as IHmiProject;

            if (project != null)
            {
                projFilename = project.FileName;
                String projFilePath = project.FilePath;

                if (projFilename == null || projFilename.Length == 0)
                {
                    // default filename;
                    projFilename = "BackTransfer";
                }
            }

            try
            {
                // Status texts come from the resources of TransferService; a missing key yields
                // null.
                ResourceManager rm = new ResourceManager(typeof(TransferService));

                string statusMessage = rm.GetString("CreateDBBackup");
                RaiseBackTransferMessage(statusMessage);

                // GetTempFileName creates an empty file to reserve a unique name; it is deleted so
                // only the name is reused.
                string temp = Path.GetTempFileName();
                if(File.Exists(temp))
                  File.Delete(temp);

                // Builds a private folder named after that temp file. For example, "tmp1A.tmp" in
                // the temp folder gives folder "tmp1A" and backupPath "tmp1A\tmp1A.tmp" inside it.
                DirectoryInfo dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(temp)));

                backupPath = Path.Combine(dir.FullName, Path.GetFileName(temp));
                
                TransferService.WriteLog("Creating database backup: " + backupPath);
                       
                // Cleared before the backup so a Cancel from an earlier run does not end this
                // run's zip wait at once.
                bCancelled = false;
                // BackupDb reports and swallows its own errors, so a failed backup shows up here
                // only when the .bak copy below fails.
                BackupDb(backupPath);

                // Fixed file name in the temp folder; any earlier copy is overwritten, so two runs
                // at once share this file.
                string backup = Path.Combine(Path.GetTempPath(), "dbBackup.hmb");

                try
                {
                    if (File.Exists(backup))
                        File.Delete(backup);

                    File.Copy(backupPath+".bak", backup, true);

                    if (File.Exists(backupPath))
                        File.Delete(backupPath);

                    // Removes an existing archive so the zip starts from an empty target.
                    if(File.Exists(zipTargetName))
                      File.Delete(zipTargetName);

                }
                catch (Exception ex)
                {
                    Siemens.Welrator.Hmi.Utah.SystemDiagnosis.ErrorService.AddMessageToLogFile(this,ex);
                    // Rethrown so the outer catch reports it to the status bar and the zip step is
                    // skipped.
                    throw;
                }

                statusMessage = rm.GetString("ZipBackup");
                RaiseBackTransferMessage(statusMessage);

                ZipHelper zipHelper = new ZipHelper(Context);
                if (zipHelper != null)
                {
                    
                    // pre-caution in case the event OnProcessEndEventHandler is never triggered...
                    bZipFinished = false;
                    bTimeout = false;
                    zipHelper.OnProcessEndEventHandler += new ZipHelper.ProcessEndEventHandler(ProcessExitedEventHandler);
                    zipHelper.ZipFileNameAndPath = zipTargetName;
                    
                    TransferService.WriteLog("zipping database backup " + backup + " to " + zipTargetName);
                    
                    bZipRunning = true;
                    zipHelper.Zip(backup);
                    DateTime start = DateTime.Now;
                    // Polls every 100 ms; the loop ends when the end handler sets bZipFinished,
                    // Cancel sets bCancelled, or 300000 ms pass.
                    while (!bZipFinished && !bTimeout && !bCancelled)
                    {
                        if ((DateTime.Now - start).TotalMilliseconds > TIMEOUT)
                        {
                            bTimeout = true;
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }

                    // skip waiting...
                    if (bTimeout)
                    {
                        string message = rm.GetString("ZipTimeout");
                        ErrorService.AddMessage(this, OutputChannels.StatusBar, 0, //messageId
                                MessageLevels.Default, message, null, null, null, //moreInformation
                                this, null);
                        TransferService.WriteLog("Zip TIMEOUT!");
                    }
                    // Cleared after the wait so a later Cancel returns false.
                    bZipRunning = false;
                }
            }
            catch (Exception ex)
            {
                // Every exception from the flow ends here and is only reported, so callers of
                // BackupAndZipDB never see it.
                string message = "BackTransferHelper::BackupAndZipDB() error! ";
                ErrorService.AddMessage(this, OutputChannels.StatusBar, 0, //messageId
                        MessageLevels.Default, message, null, ex, null, //moreInformation
                        this, null);
                TransferService.WriteLog(ex.ToString());
            }
           
            
        }

        private string GetCurrentProjectName()
        {
            // Returns "" when the context holds no IHmiProject; otherwise the project's FileName
            // as is.
            string projFileName = "";
            IHmiProject project = Context.Project as IHmiProject;

            if (project != null)
            {
                projFileName = project.FileName;
            }
            return projFileName;
        }

        /// <summary>
        /// representing the DB backup method
        /// </summary>
        private void BackupDb(string backupPath)
        {
            string errorMessage = "BackTransferHelper::BackupDb() error: ";

            // A null path raises ArgumentNullException and an empty path ArgumentException; both
            // are thrown before the try, so they reach the caller.
            if (backupPath == null)
                throw new ArgumentNullException("backupPath", errorMessage);
            else if (backupPath == "")
                throw new ArgumentException(errorMessage + "cannot be empty string", "backupPath");

            try
            {
                // If the context is not an IServiceProvider this throws, and the catch below
                // reports it.
                dbBackupAndRestore = (Context as IServiceProvider).GetService(typeof(IDatabaseBackupAndRestoreService)) as IDatabaseBackupAndRestoreService;

                // When the service is not registered, no backup is made and no message is posted.
                if (dbBackupAndRestore != null)
                {
                    bZipFinished = false;
                    // Wraps the synchronous backup call so Cancel returns true while it runs.
                    bBackupRunning = true;
                    dbBackupAndRestore.BackupDatabase(backupPath, Context);
                    bBackupRunning = false;
                }
                
            }
            catch (Exception ex)
            {
                // Clears the running flag on failure; the error is shown in the status bar but not
                // rethrown.
                bBackupRunning = false;
                errorMessage += ex.Message;
                ErrorService.AddMessage(this, OutputChannels.StatusBar, 0, //messageId
                        MessageLevels.Default, errorMessage, null, ex, null, //moreInformation
                        this, null);
            }
        }

        /**
         * Will be called when the ZIP process ends
         */
        private void ProcessExitedEventHandler(object sender, ProcessEndEventArgs e)
        {
            try
            {
                // Only a successful process named "Zip" sets the finished flag here; a successful
                // end under another name leaves the wait loop running until timeout or cancel.
                if (e.ProcessExitCode==ExitCode.Success)             
                {
                    string processName = e.ProcessName;
                    if (processName == "Zip")
                    {
                        bZipFinished = true;
                        ISynchronizeInvoke syncInvoke = UtahApplication.Configuration.SynchronizeInvoke;
                        // Event subscribers receive the finished message on the thread behind the
                        // application's ISynchronizeInvoke.
                        if (syncInvoke.InvokeRequired)
                        {
                            syncInvoke.Invoke(new BackTransferResourceMessage(BackTransferResourceMessageHandler), new object[] { "ZipFinished" });
                        }
                        else
                        {
                            BackTransferResourceMessageHandler("ZipFinished");
                        }
                    }
                }
                else
                {
                    // A failed process also ends the wait loop before the files are cleaned up.
                    bZipFinished = true;
                    HandleError(e);
                }
             }
            catch (Exception ex)
            {
                // Any exception during handling is turned into a Failed result so cleanup still
                // runs, then logged.
                HandleError(e.ProcessName, e.ProcessExitCode, ex.Message);
                ErrorService.AddMessageToLogFile(this, ex);
            }
        }

        private void BackTransferResourceMessageHandler(string resourceID)
        {
            // Looks up the text by resource ID; when the key is missing, no message event is
            // raised.
            ResourceManager rm = UtahApplication.CachedResourceManager(typeof(TransferService));
            string message = rm.GetString(resourceID);
            if (message != null)
            {
                RaiseBackTransferMessage(message);
            }
        }

        /// <summary>
        /// Cancels the backup and zip progress
        /// </summary>
        /// <returns>true when ZIP or backup is processing</returns>
        public bool Cancel()
        {
            // Sets the flag the zip wait loop watches; a backup already running is not
            // interrupted. Returns true while the zip or backup is running.
            bCancelled = true;
            if (bZipRunning)
                return true;
            if (bBackupRunning)
                return true;


            return false;
        }

        private void HandleError(string failedProcess, ExitCode exitCode, string message)
        {
            // Wraps the process name in Failed args so both error paths share one cleanup routine.
            ProcessEndEventArgs args = new ProcessEndEventArgs(failedProcess, ExitCode.Failed);
            HandleError(args);
        }

        private void HandleError(ProcessEndEventArgs args)
        {
            // Skipped only for an empty path; ZipHelper.CleanUp receives the temp backup path
            // built in BackupAndZipDB.
            if (backupPath != "")
            {
                ZipHelper  zipHelper = new ZipHelper(Context);
                if (zipHelper != null)
                {
                    zipHelper.CleanUp(backupPath);
                }
            }
        }

        #region Event handlers
        private void RaiseBackTransferMessage(string message)
        {
            // Raised only when there are subscribers, on the calling thread.
            if (BackTransferMessage != null)
                BackTransferMessage(message);
        }

        /// <summary>
        /// Raise the event.
        /// </summary>
        /// <param name="status">percentage of the operation;</param>
        private void RaiseBackTransferStatusHandler(short status)
        {
            // Passes the percentage straight to subscribers, if any.
            if (BackTransferStatus != null)
                BackTransferStatus(status);
        }
        #endregion
        
    }
}
