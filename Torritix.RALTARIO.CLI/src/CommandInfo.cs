using System;
using System.Collections.Generic;

namespace Torritix.RALTARIO.CLI
{
    /// <summary>
    /// One command of the command line with its options.
    /// </summary>
    public class CommandInfo
    {
        /// <summary>
        /// The command as typed, such as "/scan".
        /// </summary>
        public string Command { get; set; }

        /// <summary>
        /// The options as typed ("-silent") with their values; a null value for an option given
        /// without '='. Null when the command has no options.
        /// </summary>
        public Dictionary<string, string> CommandOption { get; set; }
    }
}
