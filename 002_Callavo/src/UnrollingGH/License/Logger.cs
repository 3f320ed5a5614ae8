/*
 * Writes licensing log lines to a file in the temp folder, and exposes the same static Error,
 * Warning and Info methods through the JalriMex.ILogger interface via a lazily created shared
 * instance. The first message opens the file and records the Rhino version and a build date taken
 * from the assembly version. Each line after that is stamped with the time and flushed at once. If
 * a write fails, the error goes to the Rhino command line and the writer is dropped, so the next
 * message opens a new file. CloseStream ends a session, and a later message starts another file.
 */
using JalriMex;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnrollingGH.License
{
    public class Logger : ILogger
    {
        private static JalriMex.ILogger s_instance;
        /// <summary>
        /// Created on first access and reused after that; code that works through the interface
        /// uses this instead of the static methods.
        /// </summary>
        public static JalriMex.ILogger Instance
        {
            get
            {
                if (s_instance == null)
                    s_instance = new Logger();
                return s_instance;
            }
        }

        #region Extended Functionality

        /// <summary>
        /// The caller-info attributes are filled in at this call, so entries logged through the
        /// interface show this file and line rather than the original caller.
        /// </summary>
        public void IError(string msg)
        {
            Logger.Error(msg);
        }

        public void IWarning(string msg)
        {
            Logger.Warning(msg);
        }

        public void IInfo(string msg)
        {
            Logger.Info(msg);
        }

        #endregion

        #region RhinoCommon Logger

        /// <summary>
        /// Set this to true to suppress all warnings (errors still get through)
        /// </summary>
        public static bool SuppressWarnings = false;

        /// <summary>
        /// Log an error message to file, including the file name and line where the error function was called
        /// </summary>
        /// <param name="message">Custom message - ie "Couldn't delete file"</param>
        /// <param name="sourceFilePath">This is automatically filled in by the compiler, do not set explicitly</param>
        /// <param name="sourceLineNumber">This is automatically filled in by the compiler, do not set explicitly</param>
        public static void Error(string message, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            var msg = "[ERR " + sourceFilePath + ":" + sourceLineNumber + "]: " + message;
            WriteLine(msg);
        }

        /// <summary>
        /// Log a warning message to file unless Logger.SuppressWarnings is set to true.
        /// Includes the file name and line where the error function was called
        /// </summary>
        /// <param name="message">Custom message - ie "File not found, using defaults"</param>
        /// <param name="sourceFilePath">This is automatically filled in by the compiler, do not set explicitly</param>
        /// <param name="sourceLineNumber">This is automatically filled in by the compiler, do not set explicitly</param>
        public static void Warning(string message, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Only warnings are filtered here; errors and info messages always reach WriteLine.
            if (SuppressWarnings)
                return;

            var msg = "[WRN " + sourceFilePath + ":" + sourceLineNumber + "]: " + message;
            WriteLine(msg);
        }

        /// <summary>
        /// Log an info message to file, including the file name and line where the info function was called
        /// </summary>
        /// <param name="message">Custom message - ie "About to attempt delete"</param>
        /// <param name="sourceFilePath">This is automatically filled in by the compiler, do not set explicitly</param>
        /// <param name="sourceLineNumber">This is automatically filled in by the compiler, do not set explicitly</param>
        public static void Info(string message, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            var msg = "[NFO " + sourceFilePath + ":" + sourceLineNumber + "]: " + message;
            WriteLine(msg);
        }

        /// <summary>
        /// Null until the first message, and null again after a failed write or CloseStream;
        /// WriteLine opens a new file whenever it finds the writer null.
        /// </summary>
        private static StreamWriter s_writer = null;
        private static void WriteLine(string message)
        {
            try
            {
                // open log file if we haven't yet
                if (s_writer == null)
                {
                    // Get a creation timestamp out of the assembly build date
                    var rhino_version = Rhino.RhinoApp.Version;
                    var assembly_name = Assembly.GetExecutingAssembly().GetName();
                    var version = assembly_name.Version;
                    // Build counts days from this base date and MinorRevision counts two-second
                    // steps, so Build 100 with MinorRevision 1800 gives 100 days after the base
                    // date plus one hour.
                    var baseDate = new DateTime(2000, 01, 01);
                    var creationDate = baseDate.AddDays(version.Build);
                    DateTime basicCreationDate = creationDate.AddSeconds(version.MinorRevision * 2);

                    string logFile = SetLoggerFilename();
                    // The file is opened in append mode, and AutoFlush together with the explicit
                    // Flush below writes each line out as soon as it is logged.
                    s_writer = new StreamWriter(Path.GetTempPath() + "\\" + logFile, true);
                    s_writer.AutoFlush = true;

                    s_writer.WriteLine("Rhino version: " + rhino_version);
                    s_writer.WriteLine("Plugin build date: " + basicCreationDate);
                }
                s_writer.WriteLine(DateTime.Now.ToLongTimeString() + ": " + message);
                s_writer.Flush(); // in case process crashes or is terminated
            }
            catch (Exception ex){
                Rhino.RhinoApp.WriteLine("Failed to write to log file: " + ex.Message + "\n" + ex.StackTrace);
                // Dropping the writer makes the next message try to open a fresh file.
                s_writer = null;
            }
        }

        private static String SetLoggerFilename() {
            var executionDate = DateTime.Now;
            var assembly_name = Assembly.GetExecutingAssembly().GetName();
            var versionObject = assembly_name.Version;

            // The name holds the major and minor version plus the date, time and milliseconds, so
            // each session gets its own file; version 1.2, for example, gives a name starting
            // "jeverolog[v1.2]".
            String logFile = "jeverolog" + "[v" + versionObject.Major + "." + versionObject.Minor + "]";
            logFile += executionDate.ToShortDateString() + "_" + executionDate.ToLongTimeString() + "_" + executionDate.Millisecond + ".log";
            // Colons and slashes that come from the date and time strings are replaced because
            // Windows file names cannot contain them.
            logFile = logFile.Replace(':', '-');
            logFile = logFile.Replace('/', '-');
            return logFile;
        }

        public static void CloseStream()
        {
            // A second call does nothing, because the writer is already null.
            if (s_writer != null)
            {
                s_writer.Close();
                s_writer.Dispose();
                s_writer = null;
            }
        }

        #endregion
    }
}
