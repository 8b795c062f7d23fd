using System;

namespace Torritix.Obviria.FrameworkCore.Shell
{
    public delegate void ArgumentsReadyEventHandler(object sender, ArgumentsReadyEventArgs e);

    /// <summary>
    /// The command line of a later start of the program in the same session.
    /// </summary>
    public class ArgumentsReadyEventArgs : EventArgs
    {
        public ArgumentsReadyEventArgs(string[] arguments)
        {
            Arguments = arguments;
        }

        /// <summary>
        /// Empty when the later start had none.
        /// </summary>
        public string[] Arguments { get; private set; }

        /// <summary>
        /// Set by a handler that has dealt with the arguments itself (such as a toast activation).
        /// </summary>
        public bool Cancel { get; set; }
    }
}
