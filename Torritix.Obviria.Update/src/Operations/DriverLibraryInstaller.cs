/*
 * Installs a driver library package on the local machine by running the bundled DPInst executable
 * against driver folders listed in the package manifest. Validate must run first: it loads the
 * single manifest, picks the driver releases for this computer model and stores the model's root
 * driver path, and InstallAll, TimeStamp and the reinstall path all depend on that state.
 * InstallAll then runs InstallDrivers per driver. InstallDrivers repeats DPInst passes through
 * InvokeDpInst and InstallSingleDriver until the results settle, decodes each packed exit code,
 * reports progress and records one result per driver. The Windows DPINST.LOG is moved aside during
 * each driver and moved back afterwards, with every pass's log added to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Torritix.Obviria.Execution;
using Torritix.Obviria.FrameworkCore.WMI;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update.XmlModels;
using Torritix.Obviria.Update.XmlModels.ADR;
using Torritix.Obviria.Verification;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// Keeps the loaded manifest, the selected drivers and the per-driver results between calls, so
    /// one instance serves one package on one machine.
    /// </summary>
    internal sealed class DriverLibraryInstaller
    {
        #region Class Definitions
        /// <summary>
        /// Snapshot handed to the caller's progress callback after each driver finishes, carrying
        /// that driver's result and the combined log of all of its passes.
        /// </summary>
        public sealed class InstallProgress
        {
            public InstallProgress(ReleaseDriverInfo driver, int index, int total, DriverInstallResult installResult, string log)
            {
                Driver = driver;
                Index = index;
                Total = total;
                InstallResult = installResult;
                DPInstLog = log;
            }

            public ReleaseDriverInfo Driver { get; private set; }
            public int Index { get; private set; }
            public int Total { get; private set; }
            public DriverInstallResult InstallResult { get; private set; }
            public string DPInstLog { get; private set; }
        }
        #endregion

        #region Members
        private const string DRIVER_PACKAGE_MANIFEST_FILE_NAME = "Manifest.xml";
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(DriverLibraryInstaller));
        private readonly String _PackagePath;
        private readonly Inventory _Inventory;
        /// <summary>
        /// Set by Validate through its out argument; stays null until then, so TimeStamp fails if
        /// read earlier.
        /// </summary>
        private DriverLibraryManifest _DriverLibraryManifest;
        /// <summary>
        /// Fixed in the constructor: the live DPInst log in the Windows folder and the side file
        /// that holds the original log plus every pass's log until it is moved back.
        /// </summary>
        private string _winDir = string.Empty;
        private string _dpinstLogPath = string.Empty;
        private string _dpinstLogBackupPath = string.Empty;
        /// <summary>
        /// Root driver folder for this computer model, returned by GetDriverReleases; the reinstall
        /// path installs from here.
        /// </summary>
        private string _currentSysRootDriverPath = string.Empty;
        #endregion

        #region Properties
        /// <summary>
        /// Null until Validate succeeds; InstallAll sorts it in place by SortOrder.
        /// </summary>
        public List<ReleaseDriverInfo> Drivers { get; private set; }
        /// <summary>
        /// Holds one entry per driver installed in normal mode; reinstall runs add nothing here.
        /// </summary>
        public List<DriverInstallResult> InstallResults { get; }
        public DateTime TimeStamp
        {
            get { return _DriverLibraryManifest.Timestamp; }
        }

        /// <summary>
        /// True as soon as any recorded result asks for a reboot; an empty list gives false.
        /// </summary>
        public bool IsRebootRequired
        {
            get
            {
                if (InstallResults != null)
                {
                    foreach (var result in InstallResults)
                    {
                        if (result.IsRebootRequired)
                            return true;
                    }
                }
                return false;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Only stores paths and creates the empty result list; no package or system access happens
        /// until Validate.
        /// </summary>
        public DriverLibraryInstaller(String packagePath, Inventory inventory)
        {
            _PackagePath = packagePath;
            _Inventory = inventory;
            InstallResults = new List<DriverInstallResult>();
            _winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            _dpinstLogPath = Path.Combine(_winDir, "DPINST.LOG");
            _dpinstLogBackupPath = Path.Combine(_winDir, "DPINST.Backup.LOG");
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns false with a message when the manifest is missing or no drivers match this
        /// model; any thrown exception is only logged, and errorMessage then stays empty.
        /// </summary>
        public bool Validate(out String errorMessage)
        {
            errorMessage = String.Empty;

            try
            {
                // Succeeds only if exactly one Manifest.xml exists anywhere under the package
                // path.
                if (!ReadDriverLibraryManifest(_PackagePath, out _DriverLibraryManifest))
                {
                    errorMessage = "Cannot read driver library manifest file.";
                    return false;
                }

                // Single throws unless WMI reports exactly one computer system; the catch below
                // turns that into a false result.
                string sysModelId = ComputerSystem.GetInstances().Cast<ComputerSystem>().Single().Model;
                Drivers = _DriverLibraryManifest.GetDriverReleases(_PackagePath, _Inventory, sysModelId, out _currentSysRootDriverPath);
                if (Drivers == null || Drivers.Count <= 0)
                {
                    errorMessage = "The driver package is not for this system.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _Logger.Debug(ex);
                return false;
            }
        }

        /// <summary>
        /// With reinstall false, each selected driver is installed in SortOrder order with adaptive
        /// repeat passes; with reinstall true, one synthetic entry covering the whole model driver
        /// folder gets exactly two passes and no recorded result.
        /// </summary>
        public void InstallAll(Action<InstallProgress> progress, bool reinstall = false)
        {
            if (!reinstall)
            {
                // The stable sort keeps manifest order for drivers that share a SortOrder.
                Drivers = Drivers.OrderBy(p => p.SortOrder).ToList();
                foreach (var driver in Drivers)
                {
                    InstallDrivers(progress, driver);
                }
            }
            else
            {
                // Only DeviceDescription and DriverFilePath are set, which is all the reinstall
                // path reads.
                ReleaseDriverInfo driver = new ReleaseDriverInfo();
                driver.DeviceDescription = "All Drivers for system";
                driver.DriverFilePath = _currentSysRootDriverPath;
                InstallDrivers(progress, driver, reinstall);
            }

            _Logger.Debug("ADR Result:");
            _Logger.Debug(String.Format("library create date [{0}]", TimeStamp));
            foreach (DriverInstallResult result in InstallResults)
            {
                _Logger.Debug(String.Format(" IsCompleted [{0}] IsInstalled [{1}] IsRebootRequired [{2}] [{3}] ", result.IsCompleted, result.IsInstalled, result.IsRebootRequired, result.DeviceName));
            }
            _Logger.Debug("End of ADR Result.");
        }

        /// <summary>
        /// Runs DPInst on one driver folder, keeps the sticky reboot flag and the running installed
        /// count across passes, then builds one DriverInstallResult; failedDvrPkgs, copiedDrvrPkgs
        /// and the fail flag reflect only the last pass, because InvokeDpInst resets them each
        /// call.
        /// </summary>
        private void InstallDrivers(Action<InstallProgress> progress, ReleaseDriverInfo driverInfo, bool reInstall = false)
        {
            try
            {
                Boolean isDrvrRebootRequired = false;
                // Pass counter, starting at 1; it is also the iteration number written into the
                // combined log.
                int dpinstIterativeCallCount = 1;
                int iterativeDriverInstallTotalFails = 0;
                int failedDvrPkgs = 0;
                int copiedDrvrPkgs = 0;
                int installedDrvrPkgs = 0;
                DriverInstallResult driverInstallResult = new DriverInstallResult();
                // -1 guarantees the first pass never matches and so never ends the loop.
                int previousExitCode = -1;
                bool exitLoop = false;
                // The loop bound grows with the number of .inf files, because one installer pass
                // may install only some packages. GetFiles throws if the folder is missing; the
                // outer catch then logs it and records the driver as not installed.
                int totalInfsInSysModPath = Directory.GetFiles(driverInfo.DriverFilePath, "*.inf", SearchOption.AllDirectories).Length;
                int minimumPasses = 2; //We need to run DPInst twice, at least, regardless of any check.

                //Get Backup of Driver log file
                if (File.Exists(_dpinstLogPath))
                {
                    // File.Move throws if the target exists, so any old backup is deleted first,
                    // followed by a pause of 1 to 2 seconds.
                    if (File.Exists(_dpinstLogBackupPath))
                    {
                        File.Delete(_dpinstLogBackupPath);
                        Sleep(1 * 1024, 2 * 1024, "Delete old DPINST.Backup.LOG file");
                    }
                    File.Move(_dpinstLogPath, _dpinstLogBackupPath);
                }

                StringBuilder dpintConsoleLog = new StringBuilder();

                if (!reInstall)
                {
                    // Example: a folder with 3 .inf files allows up to 5 passes, and the loop
                    // stops earlier once two passes in a row return the same code with nothing
                    // installed.
                    while (!exitLoop && dpinstIterativeCallCount <= (totalInfsInSysModPath + minimumPasses))
                    {
                        InvokeDpInst(driverInfo, reInstall, out failedDvrPkgs, out copiedDrvrPkgs, ref installedDrvrPkgs, ref iterativeDriverInstallTotalFails, ref previousExitCode, ref isDrvrRebootRequired, ref dpintConsoleLog, ref dpinstIterativeCallCount, ref exitLoop);
                    }

                    //then pre-install all drivers for the system model
                    if (driverInfo.InstallAll)
                    {
                        // This extra pass always runs after the loop and uses the alternate
                        // install-all config written by PrepareDpInst.
                        _Logger.Debug(String.Format("Pre-installing drivers for {0}", driverInfo.ReleaseID));
                        InvokeDpInst(driverInfo, reInstall, out failedDvrPkgs, out copiedDrvrPkgs, ref installedDrvrPkgs, ref iterativeDriverInstallTotalFails, ref previousExitCode, ref isDrvrRebootRequired, ref dpintConsoleLog, ref dpinstIterativeCallCount, ref exitLoop, true);
                    }
                }
                else
                {
                    // No early exit here: InvokeDpInst never sets exitLoop in reinstall mode, so
                    // exactly two passes run.
                    while (dpinstIterativeCallCount <= minimumPasses)
                    {
                        InvokeDpInst(driverInfo, reInstall, out failedDvrPkgs, out copiedDrvrPkgs, ref installedDrvrPkgs, ref iterativeDriverInstallTotalFails, ref previousExitCode, ref isDrvrRebootRequired, ref dpintConsoleLog, ref dpinstIterativeCallCount, ref exitLoop);
                    }
                }

                // Reports a reboot need from the running total of installed packages over all
                // passes, separately from the DPInst restart flag below.
                bool isRebootRequired = installedDrvrPkgs > 0;

                // Precedence: a restart flag from any pass wins, then a failure on the last pass,
                // then success; only the restart case and a successful InstallAll driver pass true
                // as the fourth argument.
                if (isDrvrRebootRequired)
                {
                    GenerateExitCodeAsInt(FailedOrRestart.SystemRestartRequired1, failedDvrPkgs, copiedDrvrPkgs, installedDrvrPkgs);
                    driverInstallResult = new DriverInstallResult(driverInfo.DeviceDescription, true, isRebootRequired, true);
                }
                else
                {
                    if (iterativeDriverInstallTotalFails > 0)
                    {
                        GenerateExitCodeAsInt(FailedOrRestart.DriverPkgFailedToInstall, failedDvrPkgs, copiedDrvrPkgs, installedDrvrPkgs);
                        driverInstallResult = new DriverInstallResult(driverInfo.DeviceDescription, true, isRebootRequired, false);
                    }
                    else
                    {
                        if (driverInfo.InstallAll)
                        {
                            GenerateExitCodeAsInt(FailedOrRestart.DriverPkgSucceeded, failedDvrPkgs, copiedDrvrPkgs, installedDrvrPkgs);
                            driverInstallResult = new DriverInstallResult(driverInfo.DeviceDescription, true, isRebootRequired, true);
                        }
                        else
                        {
                            GenerateExitCodeAsInt(FailedOrRestart.DriverPkgSucceeded, failedDvrPkgs, copiedDrvrPkgs, installedDrvrPkgs);
                            driverInstallResult = new DriverInstallResult(driverInfo.DeviceDescription, true, isRebootRequired, false);
                        }
                    }
                }

                _Logger.Debug("Driver Installation Result...");
                _Logger.Debug(String.Format("Failed packages {0}", failedDvrPkgs.ToString()));
                _Logger.Debug(String.Format("Copied packages {0}", copiedDrvrPkgs.ToString()));
                _Logger.Debug(String.Format("Installed packages {0}", installedDrvrPkgs.ToString()));
                _Logger.Debug("Driver Installation Log:");
                _Logger.Debug(String.Format("{0}", dpintConsoleLog.ToString()));

                // Normal mode reports the driver's position after sorting; reinstall reports
                // Drivers.Count for both index and total, so the callers see completion.
                if (!reInstall)
                {
                    if (progress != null)
                        progress(new InstallProgress(driverInfo, Drivers.IndexOf(driverInfo), Drivers.Count, driverInstallResult, dpintConsoleLog.ToString()));
                }
                else
                {
                    if (progress != null)
                        progress(new InstallProgress(driverInfo, Drivers.Count, Drivers.Count, driverInstallResult, dpintConsoleLog.ToString()));
                }

                if (!reInstall)
                {
                    InstallResults.Add(driverInstallResult);
                }

                //restore old log file
                if (File.Exists(_dpinstLogBackupPath))
                {
                    // The side file now holds the original log followed by every pass's log;
                    // moving it back puts that combined text in DPINST.LOG.
                    File.Move(_dpinstLogBackupPath, _dpinstLogPath);
                }

            }
            catch (Exception ex)
            {
                // On any exception, the backup log is not moved back to DPINST.LOG.
                _Logger.Info(String.Format("### Exception of type {0} was thrown ###\r\n{1}", ex.GetType().FullName, ex));
                // The driver is still recorded, as not installed, so its failure is counted.
                if (!reInstall)
                {
                    InstallResults.Add(new DriverInstallResult(driverInfo.DeviceDescription, false, false, false));
                }
            }
        }

        /// <summary>
        /// Runs DPInst once in quiet mode and blocks until it ends; installExitCode stays -1 if
        /// preparation fails, the process does not finish as Completed, or anything throws.
        /// </summary>
        private void InstallSingleDriver(ReleaseDriverInfo driverInfo, ref StringBuilder logData, int attempt, out int installExitCode, bool preInstallAllDrvrs = false)
        {
            string dpintLogContents = string.Empty;
            installExitCode = -1;

            //Run the PNP install.
            try
            {
                // Rewrites dpinst.exe and DPInst.xml into the driver folder before every pass, so
                // the config always matches preInstallAllDrvrs.
                string dpinstPath = PrepareDpInst(driverInfo.DriverFilePath, preInstallAllDrvrs);
                _Logger.Debug(string.Format("Running Dpinst [{0}]...", dpinstPath));
                IExecutionOperation dpinstExec = ExecutionFactory.CreateExecution(dpinstPath, "/q", false, true, null);
                if (dpinstExec.StartAsync().Result == ExecutionStatus.Completed)
                {
                    installExitCode = dpinstExec.ExitCode;

                    //Read DPInst log back in, and append it the session log
                    try
                    {
                        // Each pass's log is framed with its iteration number and exit code in the
                        // session log, added to the backup file, and then deleted so the next pass
                        // starts with an empty log.
                        if (File.Exists(_dpinstLogPath))
                        {
                            using (StreamReader reader = new StreamReader(_dpinstLogPath))
                            {
                                dpintLogContents = reader.ReadToEnd();
                                logData.AppendLine("############### Iteration: " + attempt.ToString() + " ###############");
                                logData.AppendLine();
                                logData.AppendLine(dpintLogContents);
                                logData.AppendLine();
                                logData.AppendLine("############### ExitCode: " + dpinstExec.ExitCode.ToString() + " ###############");
                                logData.ToString();
                            }

                            //Add log to backup file
                            using (Stream source = File.OpenRead(_dpinstLogPath))
                            {
                                // FileMode.Append creates the backup file when no original log
                                // existed, so every pass's log is kept either way.
                                using (Stream destination = new FileStream(_dpinstLogBackupPath, FileMode.Append, FileAccess.Write, FileShare.None))
                                {
                                    source.CopyTo(destination);
                                }
                            }

                            //Clear the Driver log contents
                            File.Delete(_dpinstLogPath);

                            //Make sure DPINST.log is deleted, before allowing this function to exit.
                            while (File.Exists(_dpinstLogPath))
                            {
                                // Polls with a random 1 to 2 second wait until the deleted log is
                                // gone, so the next pass cannot read stale text.
                                Sleep(1 * 1024, 2 * 1024, "Purge DPINST.LOG file");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error(ex.ToString(), ex);
                    }

                    _Logger.Debug(string.Format(" Driver Install Results for iteration {0}: Exit Code: {1}",
                        attempt.ToString(), dpinstExec.ExitCode));
                }
            }
            catch (Exception ex)
            {
                _Logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes the DPInst executable and its config into the given folder and returns the
        /// executable path, or null on any failure.
        /// </summary>
        private string PrepareDpInst(string dst, bool preInstallDrivers)
        {
            string dpinstSrc;
            string dpinstHash;
            try
            {
                // Demo mode wins over architecture; otherwise the 64-bit or 32-bit build is picked
                // from the operating system, each with its own expected MD5.
                if (ServiceCfg.DemoMode.IsEnabled)
                {
                    dpinstSrc = String.Format("{0}.DPInst.Demo.dpinst.exe", GetType().Namespace);
                    dpinstHash = "9CD6E1C760492036B2D0EC9B57D3CCF5";
                }
                else if (Environment.Is64BitOperatingSystem)
                {
                    dpinstSrc = String.Format("{0}.DPInst.x64.dpinst.exe", GetType().Namespace);
                    dpinstHash = "874A65F615F61CE9E779DE6C943B0935";
                }
                else
                {
                    dpinstSrc = String.Format("{0}.DPInst.x86.dpinst.exe", GetType().Namespace);
                    dpinstHash = "93141212C4BCBAB31C4AC20488F29C78";
                }

                string dpinstDst = Path.Combine(dst, "dpinst.exe");
                if (!WriteEmbeddedResourceToFileSystem(dpinstSrc, dpinstDst))
                {
                    _Logger.Error("Unable to copy DPInst.exe into working directory");
                    return null;
                }
                // The written executable is checked against the expected MD5 before use, and a
                // mismatch returns null.
                if (!VerificationProvider.VerifyHash(dpinstDst, dpinstHash, HashType.Md5))
                {
                    _Logger.Error("Unable to verify the DPinst.exe.");
                    return null;
                }

                string dpintConfigFileName = "DPInst.xml";
                String configFile = String.Empty;
                // Both config resources land under the same file name, DPInst.xml, so DPInst loads
                // whichever was written last.
                if (preInstallDrivers)
                {
                    configFile = String.Format("{0}.DPInst.InstallAllConfig.DPInst.xml", GetType().Namespace);
                }
                else
                {
                    configFile = String.Format("{0}.DPInst.DPInst.xml", GetType().Namespace);
                }
                string dpinstCofigFile = Path.Combine(dst, dpintConfigFileName);
                if (!WriteEmbeddedResourceToFileSystem(configFile, dpinstCofigFile))
                {
                    _Logger.Error("Unable to copy the DPinst.xml into working directory");
                    return null;
                }

                return dpinstDst;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex.Message, ex);
                return null;
            }
        }

        private static Boolean ReadDriverLibraryManifest(String packagePath, out DriverLibraryManifest driverLibraryManifest)
        {
            driverLibraryManifest = null;

            try
            {
                // The search is recursive, so a second Manifest.xml in any subfolder makes the
                // count differ from one and the read fails.
                String[] manifestPaths = Directory.GetFiles(packagePath, DRIVER_PACKAGE_MANIFEST_FILE_NAME, SearchOption.AllDirectories);

                if (manifestPaths.Length == 1)
                {
                    driverLibraryManifest = XmlSerialized.LoadFromFile<DriverLibraryManifest>(manifestPaths[0]);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Copies a named manifest resource of this assembly to a file, overwriting any file
        /// already there; returns false on any error.
        /// </summary>
        private static Boolean WriteEmbeddedResourceToFileSystem(String resourceName, String destPath)
        {
            try
            {
                Assembly assebmly = Assembly.GetExecutingAssembly();
                int bufferSize = 10240; //10k bytes
                byte[] buffer = new byte[bufferSize];

                // A wrong resource name makes GetManifestResourceStream return null, the
                // BinaryReader constructor then throws, and the catch returns false.
                using (BinaryReader br = new BinaryReader(assebmly.GetManifestResourceStream(resourceName)))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        int bytes = 0;
                        while ((bytes = br.Read(buffer, 0, bufferSize)) > 0)
                        {
                            ms.Write(buffer, 0, bytes);
                        }
                        // The whole resource is buffered in memory in 10240-byte reads and then
                        // written to disk in one call.
                        File.WriteAllBytes(destPath, ms.ToArray());
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Splits an exit code into DataSize bytes, least significant first; with a DataSize of 4,
        /// 0x40000102 gives 0x02, 0x01, 0x00, 0x40.
        /// </summary>
        private byte[] IntToByteArray(int exitCode)
        {
            byte[] returnByteArray = new byte[DPInstReturnCodes.DataSize];
            for (int index = 0; index < DPInstReturnCodes.DataSize; index++)
            {
                returnByteArray[index] = Convert.ToByte(exitCode >> (8 * index) & 0xFF);
            }
            return returnByteArray;
        }
        
        /// <summary>
        /// Builds a DPInst-style exit code by putting the three package counts and a status byte
        /// into their DPInstReturnCodes slots and reading the array back as an Int32.
        /// </summary>
        private int GenerateExitCodeAsInt(FailedOrRestart state, int failedPkgs, int copiedPkgs, int installedPkgs)
        {
            byte[] returnByteArray = new byte[DPInstReturnCodes.DataSize];
            // Each count is cast to byte, so counts above 255 keep only the low 8 bits, e.g. 300
            // becomes 44.
            returnByteArray[DPInstReturnCodes.DriverPkgInstalled] = (byte)installedPkgs;
            returnByteArray[DPInstReturnCodes.DriverPkgsCopied] = (byte)copiedPkgs;
            returnByteArray[DPInstReturnCodes.DriverPkgFailed] = (byte)failedPkgs;

            // Status bytes: 0x40 for restart required, 0x00 for success, 0x80 for failure; any
            // other state leaves the slot at zero.
            switch (state)
            {
                case FailedOrRestart.SystemRestartRequired1:
                    returnByteArray[DPInstReturnCodes.DriverPkgFailedInstallOrRestart] = 0x40;
                    break;
                case FailedOrRestart.DriverPkgSucceeded:
                    returnByteArray[DPInstReturnCodes.DriverPkgFailedInstallOrRestart] = 0x00;
                    break;
                case FailedOrRestart.DriverPkgFailedToInstall:
                    returnByteArray[DPInstReturnCodes.DriverPkgFailedInstallOrRestart] = 0x80;
                    break;
                default:
                    break;
            }
            // ToInt32 reads the first four bytes in machine byte order, which is the inverse of
            // IntToByteArray on a little-endian machine.
            return BitConverter.ToInt32(returnByteArray, 0);

        }
        #endregion

        #region Helpers

        /// <summary>
        /// Waits a random time in [min, max) milliseconds; msgDebug is not used.
        /// </summary>
        private void Sleep(int min, int max, string msgDebug)
        {
            Random rand = new Random();
            int randomretryms = rand.Next(min, max);
            Thread.Sleep(randomretryms);
        }

        /// <summary>
        /// Runs one DPInst pass and folds its decoded exit code into the caller's counters:
        /// failures and copied counts are per pass, the installed count accumulates, the restart
        /// flag only turns on, and the pass counter advances.
        /// </summary>
        private void InvokeDpInst(ReleaseDriverInfo releaseDriverInfo, bool reInstallDrivers,
            out int failedDvrPkgs, out int copiedDrvrPkgs, ref int installedDrvrPkgs, ref int iterativeDriverInstallFails,
            ref int previousExitCode, ref bool isDrvrRebootRequired, ref StringBuilder previousLogInfo,
            ref int incrementedItrCount, ref bool isExitLoop, bool preInstallAllDrivers = false)
        {
            //Pre-Conditions
            iterativeDriverInstallFails = 0;
            // Reset per pass, so after the loop these show only the most recent pass.
            failedDvrPkgs = 0;
            copiedDrvrPkgs = 0;

            _Logger.Debug(String.Format("Installing driver {0} at {1}", releaseDriverInfo.DeviceDescription, releaseDriverInfo.DriverFilePath));

            int dpinstExitCode;
            InstallSingleDriver(releaseDriverInfo, ref previousLogInfo, incrementedItrCount, out dpinstExitCode, preInstallAllDrivers);

            _Logger.Debug(String.Format("Install complete for iteration {0} with exit code {1}", incrementedItrCount, dpinstExitCode.ToString()));
            // -1: DPInst did not run (it could not be verified or started); a failed pass with no packages.
            if (dpinstExitCode == -1)
            {
                // The failure code built here has zero counts, so it adds nothing to the installed
                // total.
                dpinstExitCode = GenerateExitCodeAsInt(FailedOrRestart.DriverPkgFailedToInstall, 0, 0, 0);
            }
            byte[] errorCodeByteArray = IntToByteArray(dpinstExitCode);
            // The status byte of the exit code chooses the outcome; both restart values set the
            // sticky reboot flag below.
            FailedOrRestart driverInstallResult = (FailedOrRestart)errorCodeByteArray[DPInstReturnCodes.DriverPkgFailedInstallOrRestart];

            if (driverInstallResult == FailedOrRestart.DriverPkgFailedToInstall)
            {
                iterativeDriverInstallFails = 1;
            }

            if (driverInstallResult == FailedOrRestart.SystemRestartRequired1 || driverInstallResult == FailedOrRestart.SystemRestartRequired2)
            {
                isDrvrRebootRequired = true;
            }

            // Counts are read straight from their bytes, so each is 0 to 255 per pass.
            if (errorCodeByteArray[DPInstReturnCodes.DriverPkgFailed] > 0)
            {
                failedDvrPkgs = errorCodeByteArray[DPInstReturnCodes.DriverPkgFailed];
            }

            if (errorCodeByteArray[DPInstReturnCodes.DriverPkgsCopied] > 0)
            {
                copiedDrvrPkgs = errorCodeByteArray[DPInstReturnCodes.DriverPkgsCopied];
            }
            // Installed packages add up, e.g. passes that report 2, 1 and 0 leave a total of 3.
            if (errorCodeByteArray[DPInstReturnCodes.DriverPkgInstalled] > 0)
            {
                installedDrvrPkgs = installedDrvrPkgs + errorCodeByteArray[DPInstReturnCodes.DriverPkgInstalled];
            }

            if (!reInstallDrivers)
            {
                // The first pass can never match, because previousExitCode starts at -1 and no
                // decoded code is -1 (a failed launch is decoded above), so at least two passes run.
                if ((previousExitCode == dpinstExitCode) && (errorCodeByteArray[DPInstReturnCodes.DriverPkgInstalled] == 0x0))
                {
                    // Two identical exit codes in a row with nothing newly installed mean another
                    // pass would change nothing, so the loop ends.
                    isExitLoop = true;
                }

                previousExitCode = dpinstExitCode;

            }

            // The counter advances even in reinstall mode, which is how the two-pass reinstall
            // loop ends; the one-second pause separates passes.
            incrementedItrCount += 1;
            Thread.Sleep(1000);
        }

        #endregion
    }
}
