using System;
using System.Threading;
using Torritix.Obviria.FrameworkCore.ApplicationModel;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Update.Client
{
    /// <summary>
    /// Runs a client's calls on the update engine of the process: one Update for every client
    /// of the process, so that its operations, progress and results are shared.
    /// </summary>
    public class InstanceHandler
    {
        private const int RETRY_DELAY_MILLISECONDS = 1000;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(InstanceHandler));
        private static readonly Update _engine = new Update();

        private readonly ApplicationInfo _applicationInfo;

        public InstanceHandler(ApplicationInfo applicationInfo)
        {
            _applicationInfo = applicationInfo;
        }

        /// <summary>
        /// Runs the call on the engine. A call that throws (such as a start while another
        /// operation runs) is tried again a second later, up to the given number of tries; the
        /// error of the last try is thrown.
        /// </summary>
        public void ExecuteClient(Action<Update> call, int tries)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    call(_engine);
                    return;
                }
                catch (Exception ex) when (attempt < tries)
                {
                    _logger.Debug(string.Format("Engine call of {0} failed (try {1} of {2})", _applicationInfo.Name, attempt, tries), ex);
                    Thread.Sleep(RETRY_DELAY_MILLISECONDS);
                }
            }
        }
    }
}
