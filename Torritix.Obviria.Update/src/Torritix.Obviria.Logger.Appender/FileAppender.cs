using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Torritix.Obviria.Logger.Appender
{
    /// <summary>
    /// Appends each event's text as a line to a file, creating the file and its folder.
    /// </summary>
    public class FileAppender : LogAppender
    {
        public string File { get; set; }

        /// <summary>
        /// Null when only this process writes the file.
        /// </summary>
        public InterProcessLock LockingModel { get; set; }

        protected override void Append(string text)
        {
            string path = Path.GetFullPath(File);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (LockingModel == null)
            {
                System.IO.File.AppendAllText(path, text + Environment.NewLine);
            }
            else
            {
                LockingModel.Append(path, text + Environment.NewLine);
            }
        }

        /// <summary>
        /// Lets several processes write one file: each write holds a named mutex of the file's
        /// path, and the file is open only while it is written.
        /// </summary>
        public class InterProcessLock
        {
            internal void Append(string path, string text)
            {
                string name = "Global\\TorritixLog." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
                using (Mutex mutex = new Mutex(false, name))
                {
                    try
                    {
                        mutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                        // The mutex is ours: its last owner ended without releasing it.
                    }

                    try
                    {
                        System.IO.File.AppendAllText(path, text);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }
    }
}
