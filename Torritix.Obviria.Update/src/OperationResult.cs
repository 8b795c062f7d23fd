using System.Collections.Generic;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The result an operation leaves when it completes normally.
    /// </summary>
    public abstract class OperationResult
    {
    }

    /// <summary>
    /// The result of a scan: the applicable updates.
    /// </summary>
    public sealed class ScanOperationResult : OperationResult
    {
        public ScanOperationResult(List<ComponentInfo> updates)
        {
            Updates = updates;
        }

        public List<ComponentInfo> Updates { get; private set; }
    }

    /// <summary>
    /// The result of applying updates: one entry per update, in the order they were handled.
    /// </summary>
    public class ApplyOperationResult : OperationResult
    {
        /// <summary>
        /// True when an installed update asks for a restart of the computer.
        /// </summary>
        public bool IsRebootRequired { get; set; }

        public List<UpdateInstallResult> Updates { get; } = new List<UpdateInstallResult>();
    }

    /// <summary>
    /// What became of one update of an apply.
    /// </summary>
    public sealed class UpdateInstallResult
    {
        public UpdateInstallResult(ComponentInfo update, UpdateInstallStatus status, string message)
        {
            ReleaseId = update.ReleaseID;
            Name = update.SoftwareComponent.Name?.Display?.Value;
            Version = update.Version;
            Status = status;
            Message = message;
        }

        public string ReleaseId { get; private set; }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public UpdateInstallStatus Status { get; private set; }

        /// <summary>
        /// What happened, in a sentence: why the update was skipped or failed, or that it was
        /// installed.
        /// </summary>
        public string Message { get; private set; }
    }

    /// <summary>
    /// How the handling of one update ended.
    /// </summary>
    public enum UpdateInstallStatus
    {
        /// <summary>The package exited with 0.</summary>
        Installed,
        /// <summary>The package exited with 2: installed, the computer must restart.</summary>
        RebootRequired,
        /// <summary>The package could not run or exited with another code.</summary>
        Failed,
        /// <summary>Not run; Message tells why (a missing or uninstalled prerequisite, BitLocker).</summary>
        Skipped,
        /// <summary>The package could not be downloaded.</summary>
        DownloadFailed,
        /// <summary>The downloaded package does not have the catalog's hash; it was deleted, not run.</summary>
        HashMismatch
    }
}
