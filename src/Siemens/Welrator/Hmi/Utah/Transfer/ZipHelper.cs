using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using Siemens.Welrator.Hmi.Utah.WinCCProject.Interfaces;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
	/// <summary>
	/// Class encapsulated the usage of zip-Functionality.
	/// </summary>
	public class ZipHelper
	{
		/// <summary>
		/// Double queote string
		/// </summary>
		protected const string DoubleQuote = "\"";
		/// <summary>
		/// Extension of compressed files.
		/// </summary>
		internal const string FileExtension = ".pdz";
		private string zipFileNameAndPath;
        private string processPath;
		private ExitCode retCode;

		/// <summary>
		/// Process name
		/// </summary>
		protected string processName;
		private string processStandardOutput;
        /// <summary>
        /// Defines the currentContext
        /// </summary>
        protected IContext currentContext;

        #region public methods
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context">Context for getting <see cref="IConfiguration" />.</param>
		public ZipHelper(IContext context)
		{
            this.currentContext = context;
            // GetProcessPath reads currentContext, so the context must be assigned first. The path
            // is resolved once per instance.
            this.processPath = GetProcessPath();
		}

		/// <summary>
		/// Zip the source file into <see cref="ZipFileNameAndPath" />.
		/// </summary>
		/// <param name="sourceFileNameAndPath">Full path of the file to be zipped.</param>
		/// <exception cref="ArgumentNullException">Is thrown when <c>sourceFileNameAndPath</c> is <c>null</c>.</exception>
		/// <exception cref="ArgumentException">Is thrown when <c>sourceFileNameAndPath</c> is empty.</exception>
		/// <exception cref="IOException">is thrown when the source file could not be found.</exception>
		public void Zip(string sourceFileNameAndPath)
		{
			if(sourceFileNameAndPath == null)
			{
				string message = "ZipHelper::Zip() error: ";
				throw new ArgumentNullException("sourceFileNameAndPath", message);
			}
			if(sourceFileNameAndPath == "")
			{
				throw new ArgumentException("ZipHelper::Zip() error: " + "cannot be empty string",
					"sourceFileNameAndPath");
			}

			// change file name if invalid characters are used, ZIP will fail complaining about existing file
			if(File.Exists(sourceFileNameAndPath))
			{
				// try a few times if PDL file open (e.g. runtime export), if faild zip fails
				Exception fileExccess = null;
				int tries = 0;
				// Probes for exclusive access (File.Open defaults to read/write, no sharing) up to
				// 10 times, 100 ms apart, about one second in all. If every try fails, zipping
				// goes ahead anyway and the exception is dropped.
				do
				{
					FileStream fileTest = null;

					try
					{
						fileExccess = null;
						fileTest = File.Open(sourceFileNameAndPath, FileMode.Open);
					}
					catch(Exception ex)
					{
						fileExccess = ex;
						Thread.Sleep(100);
					}
					finally
					{
						if(fileTest != null)
						{
                            fileTest.Close();
						}
					}
				} while(fileExccess != null && ++tries < 10);
                LogHelper.WriteLog("Zip " + sourceFileNameAndPath);
				// From here on the archive gets the possibly renamed copy, not the original file.
				sourceFileNameAndPath = ValidateSourceFileName(sourceFileNameAndPath);
				StringBuilder args = new StringBuilder();
				// Archive path comes before the file to add. -j stores only the file name, without
				// folders, and -9 selects maximum compression.
				args.Append(" ")
					.Append("-j") //junk paths
					.Append(" ")
					.Append("-q") //quiet
                    .Append(" ")
                    .Append("-9")
                    .Append(" ")
					.Append(DoubleQuote)
					.Append(ZipFileNameAndPath)
					.Append(DoubleQuote)
					.Append(" ")
					.Append(DoubleQuote)
					.Append(sourceFileNameAndPath)
					.Append(DoubleQuote);

				// Set the field before RunProcess, because RunProcess branches on it and the end
				// event reports it. Each instance holds one such name, so runs on one instance
				// must not overlap.
				processName = "Zip";
				RunProcess("Zip", args.ToString());
			}
			else
			{
				throw new IOException("Project backup file not found!");
			}
		}

		/// <summary>
		/// Unzip <see cref="ZipFileNameAndPath" /> into the specified folder.
		/// </summary>
		/// <param name="filePath">Folder into that the file shall be unzipped.</param>
		public void UnZip(string filePath)
		{
            LogHelper.WriteLog("UnZip " + filePath);
            // A root such as "C:\" ends in a backslash that would escape the closing quote.
            // Appending one more gives "C:\\", which the command-line parser reads as C:\ followed
            // by the closing quote.
            if (Path.GetPathRoot(filePath) == filePath)
            {
                filePath = filePath + Path.DirectorySeparatorChar;
            }
            
			StringBuilder args = new StringBuilder();
			args.Append(" ")
                .Append("-o") //overwrite
                .Append(" ")
				.Append("-qq")
				.Append(" ")
				.Append(DoubleQuote)
				.Append(ZipFileNameAndPath)
				.Append(DoubleQuote)
				.Append(" ")
				.Append("-d")
				.Append(" ")
				.Append(DoubleQuote)
				.Append(filePath)
				.Append(DoubleQuote);
            
			processName = "Unzip";
			RunProcess("Unzip", args.ToString());
		}

		/// <summary>
		/// Deletes the zipped and unzpipped files.
		/// </summary>
		/// <param name="unzippedFileNameAndPath">Full path of the unzipped file to be deleted.</param>
		public void CleanUp(string unzippedFileNameAndPath)
		{
			// A null or empty name does nothing, not even deleting the archive.
			if(unzippedFileNameAndPath != null && unzippedFileNameAndPath != "")
			{
				if(File.Exists(ZipFileNameAndPath))
				{
					// try a few times to delete the pdz, if pdz removed correctly zip operation hopefully ok (see above)
					if(File.Exists(ZipFileNameAndPath))
					{
						Exception fileExccess = null;
						int tries = 0;
						do
						{
							FileStream fileTest = null;

							try
							{
								fileExccess = null;
								fileTest = File.Open(ZipFileNameAndPath, FileMode.Open);
							}
							catch(Exception ex)
							{
								fileExccess = ex;
								Thread.Sleep(100);
							}
							finally
							{
								if(fileTest != null)
								{
									fileTest.Close();
								}
							}
						} while(fileExccess != null && ++tries < 10);
					}

					// Clears read-only first, because File.Delete fails on read-only files.
					File.SetAttributes(ZipFileNameAndPath, FileAttributes.Normal);
					File.Delete(ZipFileNameAndPath);
				}
                // Deletes the ".bak" sibling, not the given file, e.g. "proj.xyz" becomes
                // "proj.bak".
                unzippedFileNameAndPath = Path.ChangeExtension(unzippedFileNameAndPath, ".bak");
				if(File.Exists(unzippedFileNameAndPath))
				{
					File.SetAttributes(unzippedFileNameAndPath, FileAttributes.Normal);
					File.Delete(unzippedFileNameAndPath);
				}
			}
		}

		/// <summary>
		/// Returns the zipped file name of an compressed imageset.
		/// </summary>
		/// <returns>The zippedFileName</returns>
		public string GetZippedFileName()
		{
			string zippedFileName = "";
			string result = ReadAllInfo();
			char[] separator = new char[] { '\n', '\r', '\t' };
			string imageSetExtension = ".hmb";
			result = result.Trim(separator);
			// "\r\n" splits into an empty entry, hence the empty check below.
			string[] resultArray = result.Split(separator);
			for(int i = 0; i < resultArray.Length; i++)
			{
				if(resultArray[i] != "" && resultArray[i].IndexOf(imageSetExtension) != -1)
				{
					zippedFileName = resultArray[i];
					zippedFileName = zippedFileName.Trim(separator);
					string strSeparator = "   ";
					// The name runs from after the first run of three spaces to the end of the
					// last extension match. E.g. "2048   a.hmb.old" gives start 7 and end 12, so
					// "a.hmb". Trim removes only \n, \r and \t, not spaces.
					int endIndex = zippedFileName.LastIndexOf(imageSetExtension) + imageSetExtension.Length;
					int startIndex = zippedFileName.IndexOf(strSeparator) + strSeparator.Length;
					zippedFileName = zippedFileName.Substring(startIndex, endIndex - startIndex);
					break;
				}
			}

			// A .hmb entry wins. The HMI extension is searched only when none was found, and "" is
			// returned if neither matches.
			if(zippedFileName.Length == 0)
			{
				// there might be an hmi file
				imageSetExtension = WinCCConfiguration.HmiExtension;
				resultArray = result.Split(separator);
				for(int i = 0; i < resultArray.Length; i++)
				{
					if(resultArray[i] != "" && resultArray[i].IndexOf(imageSetExtension) != -1)
					{
						zippedFileName = resultArray[i];
						zippedFileName = zippedFileName.Trim(separator);
						string strSeparator = "   ";
						int endIndex = zippedFileName.LastIndexOf(imageSetExtension) + imageSetExtension.Length;
						int startIndex = zippedFileName.IndexOf(strSeparator) + strSeparator.Length;
						zippedFileName = zippedFileName.Substring(startIndex, endIndex - startIndex);
						break;
					}
				}
			}

			return zippedFileName;
		}

		/// <summary>
		/// Returns the content information of a zip file.
		/// </summary>
		/// <returns>The result of the process.<c>null</c>.</returns>
		public string ReadAllInfo()
		{
            LogHelper.WriteLog("reading Info from " + ZipFileNameAndPath);
			StringBuilder args = new StringBuilder();
			args.Append(" ")
				.Append("-l")
				.Append(" ")
				.Append(DoubleQuote)
				.Append(ZipFileNameAndPath)
				.Append(DoubleQuote);
            processName = "Rlog";
            // -l lists the archive. The "Rlog" field makes RunProcess wait and capture standard
            // output, which is returned here.
            RunProcess("Unzip", args.ToString());
            string result = ProcessStandardOutput;
            LogHelper.WriteLog(result);
			return result;
		}
        #endregion

        #region internal properties
        /// <summary>
        /// Gets or sets the ZipFileNameAndPath
        /// </summary>
        internal string ZipFileNameAndPath
        {
            get
            {
                return this.zipFileNameAndPath;
            }
            set
            {
                // Any other extension is replaced, not appended to, e.g. "backup.zip" becomes
                // "backup.pdz".
                if (Path.GetExtension(value) != FileExtension)
                {
                    value = Path.ChangeExtension(value, FileExtension);
                }
                this.zipFileNameAndPath = Path.Combine("", value);
            }
        }

        /// <summary>
        /// Get the process return code.
        /// </summary>
        protected ExitCode ReturnCode
        {
            get
            {
                return this.retCode;
            }
        }

        /// <summary>
        /// Creates and starts a new process.
        /// </summary>
        /// <param name="processName">Name of the process to be started.</param>
        /// <param name="commandLine">Parameters for the specified process.</param>
        protected void RunProcess(string processName, string commandLine)
        {
            try
            {
                // start the process
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.CreateNoWindow = true;
                // The executable is the lower-cased name under processPath, e.g. "Zip" starts
                // <base>\Extern\VersionStore\zip.
                processStartInfo.FileName = System.IO.Path.Combine(processPath, processName.ToLower(CultureInfo.InvariantCulture));
                processStartInfo.Arguments = commandLine;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.UseShellExecute = false;

                LogHelper.WriteLog("RunProcess  " + processName + "( " + commandLine+ ")");
                Process process = Process.Start(processStartInfo);

                if (process != null)
                {
                    // The branch tests the field, not the parameter: ReadAllInfo starts the unzip
                    // executable but sets the field to "Rlog", so both listing and extraction run
                    // synchronously. Zip returns at once and its result arrives later through
                    // OnProcessEndEventHandler.
                    if (this.processName == "Unzip" || this.processName == "Rlog")
                    {
                        // read the output before waiting, else a full pipe blocks the process
                        this.processStandardOutput = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        if (process.HasExited)
                        {
                            EvaluateProcessExitCode(process);
                        }
                    }
                    else
                    {
                        // Exited is raised on another thread after Zip has returned, so the
                        // archive may not be complete when Zip returns.
                        process.EnableRaisingEvents = true;
                        process.Exited += new EventHandler(ProcessExitedEventHandler);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.ToString());
                // If the process cannot be started, a subscriber gets an end event carrying the
                // currently stored retCode. Without a subscriber a plain Exception is thrown that
                // keeps only the original message.
                if (this.OnProcessEndEventHandler != null)
                {
                    ProcessEndEventArgs endEventArgs = new ProcessEndEventArgs(this.processName, retCode);
                    this.OnProcessEndEventHandler(this, endEventArgs);
                }
                else
                {
                    throw new Exception("ZipHelper::RunProcess() error:\n " + ex.Message);
                }
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Get the current process path
        /// </summary>
        /// <returns>The <see cref="string"/></returns>
        private string GetProcessPath()
        {
            string baseDirectory = "";
            if (currentContext is not null)
            {
                // A non-null context must implement IServiceProvider, or the cast throws
                // InvalidCastException. If no IConfiguration is registered, baseDirectory stays ""
                // and the result is the relative "Extern\VersionStore".
                if (((IServiceProvider)currentContext).GetService(typeof(IConfiguration)) is IConfiguration configService)
                { 
                    baseDirectory = configService.BaseDirectory; 
                }
            }
            else
            {
                baseDirectory = Environment.CurrentDirectory;
            }

            return Path.Combine(baseDirectory, @"Extern\VersionStore");
        }

		/// <summary>
		/// Get the standard output/error of the specified process.
		/// </summary>
		/// <param name="process">The process.</param>
		/// <param name="errorOutput">Standard error output <c>true</c> or standard
		/// output <c>false</c>.</param>
		/// <returns>Standard output/error of the specified process.</returns>
		private string GetProcessOutput(Process process, bool errorOutput)
		{
			try
			{
				StreamReader processOutput;
				if(errorOutput)
				{
					processOutput = process.StandardError;
				}
				else
				{
					processOutput = process.StandardOutput;
				}

				return processOutput.ReadToEnd();
			}
			catch(Exception ex)
			{
				throw new Exception("ZipHelper::GetProcessOutput() error: " + ex.Message);
			}
		}

		/// <summary>
		/// Evaluate the output of the specified process.
		/// </summary>
		/// <param name="process">The process.</param>
		private void EvaluateProcessExitCode(Process process)
		{
			bool isErrorOutput = false;
			// Any non-zero exit code sets retCode and throws. The four listed codes map to fixed
			// ExitCode values, and NoVersionStore throws with an empty message. Other codes use
			// standard error, falling back to standard output when that is empty. Exit code 0
			// leaves retCode as it was.
			if(process.ExitCode != 0)
			{
				isErrorOutput = true;
				string processError = "";
                switch (process.ExitCode)
                {
                    case 0x335356:
                        this.retCode = ExitCode.NoVersionStore;
                        break;
                    case 0x315356:
                        this.retCode = ExitCode.LockedByMe;
                        processError = "Version file locked by me";
                        break;
                    case 0x325356:
                        this.retCode = ExitCode.Locked;
                        processError = "Version file locked by someone else";
                        break;
                    case 0x345356:
                        this.retCode = ExitCode.LabelNotUnique;
                        processError = "Please choose unique label";
                        break;
                    default:
                        processError = GetProcessOutput(process, isErrorOutput);
                        if (processError == "" && process.StandardOutput.Peek() != -1)
                        {
                            processError = GetProcessOutput(process, false);
                        }
                        this.retCode = ExitCode.Failed;
                        break;
                }
                LogHelper.WriteLog("ZIP returned " + processError);
				throw new Exception(processError);
			}

			// For Unzip and Rlog, standard output was already read to the end, so Peek returns -1
			// and the captured text is kept.
			if(process.StandardOutput.Peek() != -1)
			{
				this.processStandardOutput = GetProcessOutput(process, isErrorOutput);
			}
		}

        /// <summary>
		/// Handles the Exit event of the process.
        /// <br/>Retrieves the exit code of the process.
		/// </summary>
        private void ProcessExitedEventHandler(object sender, EventArgs e)
        {
            try
            {
                Process process = sender as Process;
                if(process != null)
                {
                    // get the exit code and generate the event arguemnts
                    EvaluateProcessExitCode(process);

                    ProcessEndEventArgs endEventArgs = new ProcessEndEventArgs(this.processName, retCode);

                    RaiseEvent(this, endEventArgs);
                }
            }
            catch(Exception)
            {
                ProcessEndEventArgs endEventArgs = new ProcessEndEventArgs(
                    this.processName,
                    retCode);

                RaiseEvent(this, endEventArgs);
            }
        }

		/// <summary>
		/// Gets the standard output of the zip process.
		/// </summary>
		protected string ProcessStandardOutput
		{
			get
			{
				return this.processStandardOutput;
			}
		}
		#endregion

		#region protected methods
		/// <summary>
		/// Raises the OnProcessEventHandler event if defined.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Arguments for the event.</param>
		protected void RaiseEvent(object sender, ProcessEndEventArgs e)
		{
			if(this.OnProcessEndEventHandler != null)
			{
				this.OnProcessEndEventHandler(sender, e);
			}
		}

		#endregion
		/// <summary>
		/// Make sure name is ascii compatible and valid MS file path
		/// </summary>
		/// <param name="sourceFileNameAndPath"></param>
		/// <returns></returns>
		string ValidateSourceFileName(string sourceFileNameAndPath)
		{
			string newFileNameAndPath = sourceFileNameAndPath;

			// detect invalid file path and replace invalid characters
			string fileName = Path.GetFileNameWithoutExtension(sourceFileNameAndPath);
            string extension = Path.GetExtension(sourceFileNameAndPath);
			try
			{
                LogHelper.WriteLog("ValidateSourceFileName " + sourceFileNameAndPath);
                System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
                // Every non-ASCII character becomes '?'. On Windows '?' is an invalid file name
                // character, so the loop turns it into '_', e.g. "Prüfung" becomes "Pr_fung". Any
                // '?' still left is removed. The extension is not sanitized.
                byte[] bytes = asciiEncoding.GetBytes(fileName);
				string fixedFileName = asciiEncoding.GetString(bytes);

				StringBuilder sb = new StringBuilder(fixedFileName);

				foreach(char c in Path.GetInvalidFileNameChars())
				{
					sb.Replace(c, '_');
				}
				// same as '?'
				sb.Replace("?", "");

				fixedFileName = sb.ToString();

			    newFileNameAndPath = Path.Combine(Path.GetDirectoryName(sourceFileNameAndPath), fixedFileName + extension);

				// Cut from the front end of the string to 259 characters, so the extension or part
				// of the name may be lost.
				if(newFileNameAndPath.Length > 260)
				{
					newFileNameAndPath = newFileNameAndPath.Substring(0, 259);
				}

				// The copy overwrites an existing file of that name and is left next to the
				// original after zipping.
				if(sourceFileNameAndPath != newFileNameAndPath)
				{
					File.Copy(sourceFileNameAndPath, newFileNameAndPath, true);
                    LogHelper.WriteLog("copied file " + sourceFileNameAndPath + " to " + newFileNameAndPath);
				}
			}
			catch(Exception exception)
			{
                LogHelper.WriteLog(exception.ToString());
                SystemDiagnosis.ErrorService.AddMessage(this, OutputChannels.DebugWindow, exception);
            }
			return newFileNameAndPath;
		}

		/// <summary>
		/// Delegate for handling process end events.
		/// </summary>
		public delegate void ProcessEndEventHandler(object sender, ProcessEndEventArgs e);

		/// <summary>
		/// Event raised when your process is finished. 
		/// </summary>
		public event ProcessEndEventHandler OnProcessEndEventHandler;
    }
}
