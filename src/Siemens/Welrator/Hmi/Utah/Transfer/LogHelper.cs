using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;


namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// This class must be used to write log entries.
    /// </summary>
    public static class LogHelper
    {
        static string LogFile = Path.Combine(Path.GetTempPath(), "WinCCTransfer.log");

        static public void WriteLog(string text)
        {
            try
            {
                if (File.Exists(LogFile))
                {
                    // check encoding - if old file is found, we need to replace it
                    bool RecreateFile = false;
                    // The true flag lets the reader detect the encoding from the file's byte-order
                    // mark.
                    using (StreamReader sr = new StreamReader(LogFile, true))
                    {
                        // CurrentEncoding reflects the byte-order mark only after the first read,
                        // so Peek must come before it.
                        sr.Peek(); // the encoding is detected at the first read
                        Encoding encoding = sr.CurrentEncoding;
                        // Encoding.Unicode is UTF-16 little-endian. A file without that mark is
                        // rotated away so new UTF-16 lines never mix with another encoding.
                        if (encoding != Encoding.Unicode) // no Unicode mark? -> old file
                        {
                            RecreateFile = true;
                        }
                    }

                    FileInfo fi = new FileInfo(LogFile);
                    // Rotates at one million bytes. Only one backup, with the suffix .1, is kept.
                    if (fi.Length >= (1e6) || RecreateFile)
                    {
                        // rename file and start a new primary one
                        string NewLogFile = LogFile + ".1";
                        if (File.Exists(NewLogFile))
                            File.Delete(NewLogFile);
                        // File.Move throws if the target exists, so the old backup is deleted
                        // first.
                        File.Move(LogFile, NewLogFile);
                    }
                }
            }
            catch
            {
                // Ignore errors 
            }

            // This is a separate try, so a failed rotation still lets the entry be written.
            try
            {
                // other processes may read the log while it is written
                using (FileStream logFileStream = new FileStream(LogFile, FileMode.Append,
                                    FileAccess.Write, FileShare.Read))
                {
                    using (StreamWriter sw = new StreamWriter(logFileStream, Encoding.Unicode))
                    {
                        sw.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ES")); // write current time with 4-digit year

                        // Padding the process ID keeps the message column aligned for IDs of up to
                        // five digits.
                        string PID = (Process.GetCurrentProcess().Id).ToString().PadLeft(5); // pad PID to 5 characters
                        sw.Write("(" + PID + ") "); // put process ID on the log
                        
                        sw.WriteLine(text);
                    }
                }
            }
            catch
            {
                // Do not throw the exception, because writing of log doesn't influence the 
                // main functionality 
            }
        }


        /// <summary>
        /// Reports to ErrorService and also writes the full exception text, including the stack
        /// trace, to the log file.
        /// </summary>
        static public void LogException(object caller, Exception exception)
        {
            ErrorService.AddMessage(caller, Common.Base.OutputChannels.ERROR, exception);
            WriteLog(exception.ToString());
        } // LogException
    }
} // end namespace
