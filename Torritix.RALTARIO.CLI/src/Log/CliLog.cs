using System;
using System.Diagnostics;
using System.IO;

namespace Torritix.RALTARIO.CLI.Log
{
    /// <summary>
    /// The log of the command-line program. Messages go to the console unless -silent is given,
    /// and to the -outputLog file when one is given; debug messages go to the file only. The
    /// engine's log (System.Diagnostics.Trace) goes to the file as well.
    /// </summary>
    public static class CliLog
    {
        private static readonly object _lock = new object();
        private static bool _silent;
        private static StreamWriter _logFile;
        private static bool _indicatorShown;
        private static readonly TraceListener _engineLog = new LogFileTraceListener();

        /// <summary>
        /// Whether console output is suppressed (-silent).
        /// </summary>
        public static bool IsSilent
        {
            get { return _silent; }
        }

        /// <summary>
        /// Sets where the following messages go.
        /// </summary>
        /// <param name="silent">Whether to keep the console quiet.</param>
        /// <param name="logFilePath">The file the messages are appended to; null for none.</param>
        public static void Configure(bool silent, string logFilePath)
        {
            lock (_lock)
            {
                CloseLogFile();
                if (!Trace.Listeners.Contains(_engineLog))
                {
                    Trace.Listeners.Add(_engineLog);
                }
                _silent = silent;
                if (!string.IsNullOrEmpty(logFilePath))
                {
                    string fullPath = Path.GetFullPath(logFilePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                    _logFile = new StreamWriter(fullPath, true);
                    _logFile.AutoFlush = true;
                }
            }
        }

        /// <summary>
        /// Logs a message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="writeToLogFile">Whether it goes to the -outputLog file.</param>
        /// <param name="writeToConsole">Whether it is shown on the console (unless -silent).</param>
        public static void LogInfo(string message, bool writeToLogFile, bool writeToConsole)
        {
            LogInfo(message, null, writeToLogFile, writeToConsole);
        }

        /// <summary>
        /// Logs a message; the exception, if any, goes to the -outputLog file only.
        /// </summary>
        public static void LogInfo(string message, Exception exception, bool writeToLogFile, bool writeToConsole)
        {
            lock (_lock)
            {
                if (writeToConsole && !_silent)
                {
                    ClearWorkingIndicator();
                    Console.WriteLine(message);
                }

                if (writeToLogFile)
                {
                    WriteToLogFile("INFO", message, exception);
                }
            }
        }

        /// <summary>
        /// Writes a message, and the exception if any, to the -outputLog file only.
        /// </summary>
        public static void LogDebug(string message, Exception exception)
        {
            lock (_lock)
            {
                WriteToLogFile("DEBUG", message, exception);
            }
        }

        /// <summary>
        /// Shows one step of the working indicator at the start of the current console line,
        /// where the next message overwrites it.
        /// </summary>
        internal static void ShowWorkingIndicator(char step)
        {
            lock (_lock)
            {
                if (!_silent)
                {
                    Console.Write(step);
                    Console.Write('\b');
                    _indicatorShown = true;
                }
            }
        }

        internal static void ClearWorkingIndicator()
        {
            lock (_lock)
            {
                if (_indicatorShown)
                {
                    Console.Write(" \b");
                    _indicatorShown = false;
                }
            }
        }

        /// <summary>
        /// Closes the -outputLog file.
        /// </summary>
        public static void Close()
        {
            lock (_lock)
            {
                CloseLogFile();
            }
        }

        private static void WriteToLogFile(string level, string message, Exception exception)
        {
            if (_logFile == null)
            {
                return;
            }

            _logFile.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, level, message);
            if (exception != null)
            {
                _logFile.WriteLine(exception.ToString());
            }
        }

        /// <summary>
        /// Writes the engine's trace lines, as they are, to the -outputLog file.
        /// </summary>
        private sealed class LogFileTraceListener : TraceListener
        {
            public override void Write(string message)
            {
                lock (_lock)
                {
                    if (_logFile != null)
                    {
                        _logFile.Write(message);
                    }
                }
            }

            public override void WriteLine(string message)
            {
                Write(message + Environment.NewLine);
            }
        }

        private static void CloseLogFile()
        {
            if (_logFile != null)
            {
                _logFile.Dispose();
                _logFile = null;
            }
        }
    }
}
