using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Torritix.Obviria.Logger;

namespace Torritix.RALTARIO
{
    /// <summary>
    /// The desktop program's command line: /Name or -Name, optionally =true or =false. The
    /// notifications (NewUpdatesToDownload, UpdatesApplied, ...) go to argumentResult; a run mode
    /// (OutOfBoxExperience, Automation, ChainedUpdate) to commandLineResult. Names are not
    /// case-sensitive; others are logged and left out.
    /// </summary>
    public static class Arguments
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Arguments));

        private static readonly string[] NOTIFICATIONS =
        {
            "NewUpdatesToDownload", "NewUpdatesReadyToApply", "SystemRebootScheduled", "FirstScanAfterOOBE",
            "MeteredConnection", "UpdatesApplied", "UpdatesAppliedRequiresReboot", "BIOSUpdatesRequiresReboot"
        };

        private static readonly string[] MODES = { "OutOfBoxExperience", "Automation", "ChainedUpdate" };

        /// <summary>
        /// The notifications of the last parsed command line, by their names above.
        /// </summary>
        public static Dictionary<string, bool> argumentResult = new Dictionary<string, bool>();

        /// <summary>
        /// The run mode of the last parsed command line; empty when none.
        /// </summary>
        public static string commandLineResult = string.Empty;

        /// <summary>
        /// Parses the command line, replacing the results of the one before.
        /// </summary>
        /// <param name="application">The program the command line is for; App applies the results itself.</param>
        public static void ParseCommandLine(string[] args, Application application)
        {
            argumentResult = new Dictionary<string, bool>();
            commandLineResult = string.Empty;
            foreach (string arg in args)
            {
                string[] parts = arg.TrimStart('/', '-').Split(new[] { '=' }, 2);
                string notification = NOTIFICATIONS.FirstOrDefault(name => string.Equals(name, parts[0], StringComparison.OrdinalIgnoreCase));
                string mode = MODES.FirstOrDefault(name => string.Equals(name, parts[0], StringComparison.OrdinalIgnoreCase));
                bool value = true;
                if (notification != null && (parts.Length == 1 || bool.TryParse(parts[1], out value)))
                {
                    argumentResult[notification] = value;
                }
                else if (mode != null && parts.Length == 1)
                {
                    commandLineResult = mode;
                }
                else
                {
                    _logger.Info(string.Format("Command line argument left out: {0}", arg));
                }
            }
        }
    }
}
