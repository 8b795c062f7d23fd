using System;
using Torritix.Obviria.FrameworkCore.Shell;
using Torritix.Obviria.Logger;

namespace Torritix.RALTARIO
{
    /// <summary>
    /// What the program does with the answer of SingleInstance at its start.
    /// </summary>
    public static class AppHandler
    {
        /// <summary>
        /// App's exit code when another instance runs.
        /// </summary>
        private const int EXIT_CODE_ALREADY_RUNNING = 2;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(AppHandler));

        /// <summary>
        /// A start that found the program running (its arguments went to the running instance)
        /// shows no window and ends.
        /// </summary>
        public static void StartUpEventHandler(StartupResult result, App app)
        {
            if (result != StartupResult.Normal)
            {
                _logger.Info("RALTARIO is running already in this session; its instance took the arguments");
                app.CanShowMainWindow = false;
                app.Shutdown(EXIT_CODE_ALREADY_RUNNING);
            }
        }
    }
}
