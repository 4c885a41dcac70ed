/*
 * Appends timestamped lines to log.txt beside the executing assembly through a lazily created
 * singleton, and echoes each message to the console. Each LogWrite recomputes the folder, rotates
 * the file once it reaches the size limit, then opens, writes and closes the file for that one
 * line. The caller's line number, file path and member name come from the CallerLineNumber,
 * CallerFilePath and CallerMemberName attributes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Jellyfish_Connect
{
    public sealed class LogWriter
    {
        // ATTRIBUTES ----------------------------------------------------------
        private string writePath;

        // CONSTRUCTORS ----------------------------------------------------------
        private LogWriter()
        {
            // Stays empty until the first LogWrite, so openLogFolder called earlier starts
            // Explorer with an empty argument.
            this.writePath = string.Empty;
        }

        public static LogWriter Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        private static readonly Lazy<LogWriter> lazy =
            new Lazy<LogWriter>(() => new LogWriter());

        // METHODS ----------------------------------------------------------
        public void LogWrite(string logMessage, [CallerLineNumber] int line = 0, [CallerFilePath] string path = "", [CallerMemberName] string func = "")
        {
            this.writePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            rollOverLogFile();
            try
            {

                using (StreamWriter w = File.AppendText(this.writePath + "\\log.txt"))
                {
                    this.Log(logMessage, w, line, path, func);
                }

            }
            catch (Exception e)
            {
                // A failed write is reported only on the console and is not rethrown.
                Console.WriteLine("Failed to write to log with error: " + e.Message);
            }
        }

        private void Log(string logMessage, TextWriter txtWriter, int line, string path, string func)
        {
            DateTime moment = DateTime.Now;
            string fileNameOnly = Path.GetFileName(path);

            Console.WriteLine(logMessage);
            // 12-hour clock with an AM/PM designator, followed by the abbreviated weekday and
            // month.
            var formattedDate = moment.ToString("hh:mm:ss tt ddd, MMM d, yyyy");

            // A negative line must be passed explicitly by the caller and selects the short form
            // with no file or member.
            if (line < 0)
            {
                txtWriter.WriteLine("[{0}] {1}", formattedDate, logMessage);
                return;
            }


            // With isDebug false, lines look like "[time] File.cs(12) - message"; the debug form
            // adds ":member" after the parenthesis.
            if (AppData.Instance.isDebug)
            {
                txtWriter.WriteLine("[{0}] {3}({2}):{4} - {1}", formattedDate, logMessage, line, fileNameOnly, func);
            } else
            {
                txtWriter.WriteLine("[{0}] {3}({2}) - {1}", formattedDate, logMessage, line, fileNameOnly);
            }
        
        }

        private void rollOverLogFile()
        {
            try
            {
                FileInfo info = new FileInfo(this.writePath + "\\log.txt");
                long size = info.Length;

                // 10,000,000 bytes; only one older generation survives, since an existing
                // log_old.txt is removed first.
                if (size >= 10000000)
                {
                    // This method deletes the file, then moves the old log message to log_old and puts it in its place
                    if (File.Exists(this.writePath + "\\log_old.txt"))
                    {
                        File.Delete(this.writePath + "\\log_old.txt");
                    }

                    
                    File.Move(this.writePath + "\\log.txt", this.writePath + "\\log_old.txt");
                    
                }

            } catch (Exception e)
            {
                // The missing file is detected from the exception text; an empty log.txt is
                // created so later size checks find it.
                if (e.Message.Contains("Could not find file"))
                {
                    FileStream fs = File.Create(this.writePath + "\\log.txt");
                    fs.Close();
                }
            }
        }

        public void openLogFolder()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.Arguments = this.writePath;
            // explorer.exe is started directly with the folder as its argument, and the Process
            // handle is disposed at once without waiting.
            startInfo.UseShellExecute = false;
            startInfo.FileName = "explorer.exe";

            Process process = Process.Start(startInfo);
            process.Dispose();
        }
    }
}
