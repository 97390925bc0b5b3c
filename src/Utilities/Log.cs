/*
 * Appends one line per message, stamped with local time to the millisecond and a level tag. The
 * lock keeps writers in this process from interleaving.
 */
using System;
using System.IO;
using System.Reflection;

namespace Calbevex.BELVIZA.Utilities
{
    /// <summary>
    /// Appends time-stamped lines to %ProgramData%\Monitor\[assembly name].log.
    /// </summary>
    static class Log
    {
        private static readonly object _lock = new object();

        public static void WriteInformation(string message)
        {
            Write("INFO", message);
        }

        public static void WriteError(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Monitor");
            // GetExecutingAssembly gives the assembly this class is compiled into, which is why
            // the tests read IngenicoPinPadCapture.log.
            string file = Path.Combine(folder, Assembly.GetExecutingAssembly().GetName().Name + ".log");
            lock (_lock)
            {
                // Created on each write if missing; an existing folder is left as is.
                Directory.CreateDirectory(folder);
                File.AppendAllText(file, String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}
