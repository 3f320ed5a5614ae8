/*
 * Appends levelled messages to one text file in the temp folder, which is created on the first
 * write and shared by all callers through a static writer. Error, Warn and Info tag each line with
 * a three-letter level and the caller's file and line, which the compiler fills in through the
 * caller-info attributes. CloseLog ends the file.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Rhino;

namespace Callavo
{
    public static class Log
    {
        private static TextWriter s_writer;
        private static void Write(string prefix, string filepath, int linenum, string msg)
        {
            // A line looks like "[WRN path/File.cs:42]: message".
            var log = $"[{prefix} {filepath}:{linenum}]: {msg}";
            if (s_writer == null)
            {
                var now = DateTime.Now;
                // The name combines local time and a new GUID, so separate runs get distinct
                // files.
                string tempFile = Path.Combine(Path.GetTempPath(), "botchalog-" + now.ToString("yyyy-M-dd_HH-mm-ss") + "_" + Guid.NewGuid() +".log");
                // No AutoFlush is set, so lines may stay buffered until CloseLog runs.
                s_writer = new StreamWriter(tempFile);
            }
            s_writer.WriteLine(log);
        }

        public static void CloseLog()
        {
            s_writer?.Close();
        }

        public static void Error(string error,
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNum = 0)
            => Write("ERR", callerFilePath, callerLineNum, error);


        public static void Warn(string warn,
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNum = 0)
            => Write("WRN", callerFilePath, callerLineNum, warn);

        public static void Info(string info,
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNum = 0)
            => Write("NFO", callerFilePath, callerLineNum, info);
    }
}
