using System;
using Torritix.RALTARIO.CLI.Operations;

namespace Torritix.RALTARIO.CLI
{
    public static partial class Program
    {
        /// <summary>
        /// The folder of the settings files (SETTINGS_DIR_VARIABLE or its default), set when the
        /// settings are bound.
        /// </summary>
        public static string SettingsFolder { get; private set; }

        /// <summary>
        /// Runs /configure with its options.
        /// </summary>
        private static void RunConfigure(CommandInfo command)
        {
            new ConfigureConsole(command, SettingsFolder).Run();
        }
    }
}
