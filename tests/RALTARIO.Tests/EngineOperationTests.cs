/*
 * Tests OperationContainer's rules (one operation at a time, cancel only by the owner, results
 * kept after later starts), and runs Update's scan on the stubs catalog against a per-test temp
 * copy of Computer.xml. The constructor points the simulated-computer variable at the copy;
 * Dispose restores it and deletes the file. The scan tests start through Update and spin on
 * GetProgress until it reports completion. The container tests use WaitingOperation, which blocks
 * on an event until the test sets it or cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.Stubs;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;
using Xunit;

namespace RALTARIO.Tests
{
    /// <summary>
    /// The OperationContainer rules, and the scan through Update on the stand-in catalog and
    /// computer (stubs/).
    /// </summary>
    [Collection("Engine")]
    public class EngineOperationTests : IDisposable
    {
        private static readonly string StubsFolder = EngineApplyTests.FindStubs();

        /// <summary>
        /// Unique per test, so SetValue edits this instance's computer only.
        /// </summary>
        private readonly string _computerPath = Path.Combine(Path.GetTempPath(), "raltario-computer-" + Guid.NewGuid().ToString("N") + ".xml");
        private readonly string _previousComputer = Environment.GetEnvironmentVariable(SimulatedComputer.EnvironmentVariable);

        public EngineOperationTests()
        {
            File.Copy(Path.Combine(StubsFolder, "computer", "Computer.xml"), _computerPath);
            Environment.SetEnvironmentVariable(SimulatedComputer.EnvironmentVariable, _computerPath);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(SimulatedComputer.EnvironmentVariable, _previousComputer);
            File.Delete(_computerPath);
        }

        [Fact]
        public void Scan_OnTheStandIns_ReturnsTheUpdatesTheCatalogAndComputerImply()
        {
            Update update = new Update();
            string catalog = Path.Combine(StubsFolder, "repository", "catalog.xml");

            // The copied computer's SystemID matches the catalog, so the catalog is supported.
            Assert.True(update.IsCatalogSupported("Tests", catalog));
            Guid id = update.StartScan("Tests", catalog);
            OperationProgress progress = WaitForCompletion(update);

            Assert.False(progress.IsFaulted || progress.IsCanceled || update.IsBusy);
            // Five updates apply to this system; UPD-APP-210 is listed under Catalog
            // applicability, so the scan returns six in all.
            Assert.Equal("BIOS-0A7F-150 GFX-1F95-A02 NET-15FB-A02 PWR-APP-330 TBT-FW-430", Describe(update.GetScanResult(id), false));
            Assert.Equal("UPD-APP-210", Describe(update.GetScanResult(id), true));

            // Changing only the SystemID in the copy makes the same catalog unsupported.
            SimulatedComputer.SetValue(_computerPath, "SystemID", "0C99");
            Assert.False(update.IsCatalogSupported("Tests", catalog));
        }

        [Theory]
        [InlineData("catalog.xml", true)]
        [InlineData("missing.xml", false)]
        public void Scan_DownloadsAnHttpCatalogAndReportsADownloadFailure(string file, bool found)
        {
            // The repository folder is served over HTTP, so the catalog is fetched by URL.
            HttpListener listener = EngineApplyTests.StartServer(Path.Combine(StubsFolder, "repository"), out string prefix);
            try
            {
                Update update = new Update();
                Guid id = update.StartScan("Tests", prefix + file);
                OperationProgress progress = WaitForCompletion(update);

                // The found catalog gives the same six updates as the file scan; after a failed
                // download, GetScanResult returns null and the ?. gives null.
                Assert.Equal(found ? 6 : (int?)null, update.GetScanResult(id)?.Count);
                // The download failure is reported as the progress exception, recognised by
                // IsRemoteDownloadException.
                Assert.Equal(!found, RemoteDownloadException.IsRemoteDownloadException(progress.Exception, out string details));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void Container_RunsOneOperationAtATimeAndKeepsResults()
        {
            OperationContainer container = new OperationContainer();
            WaitingOperation first = new WaitingOperation("A");
            container.Start(first);

            // A second Start while the first operation runs throws, even from the same owner.
            Assert.Throws<InvalidOperationException>(() => container.Start(new WaitingOperation("A")));
            // The rejected Start left the first operation running.
            Assert.False(container.IsCompleted);

            first.Release.Set();
            Assert.True(SpinWait.SpinUntil(() => container.IsCompleted == true, 5000));
            // The container's IsRebootRequired comes from the finished operation's result.
            Assert.True(container.IsRebootRequired);
            WaitingOperation second = new WaitingOperation("B");
            container.Start(second);

            // The first operation's result can still be fetched by its id after another operation
            // has started.
            Assert.IsType<ApplyOperationResult>(container.GetResult(first.Id));
            Assert.Equal(second.Id, container.GetProgress().OperationId);
            // The second operation is released so it does not stay blocked after the test ends.
            second.Release.Set();
        }

        [Fact]
        public void Container_CancelsOnlyForTheOwner()
        {
            OperationContainer container = new OperationContainer();
            WaitingOperation operation = new WaitingOperation("A");
            container.Start(operation);

            // A cancel from another owner throws, and the running operation is not flagged for
            // cancellation.
            Assert.Throws<InvalidOperationException>(() => container.Cancel("B"));
            Assert.False(container.GetProgress().IsCancellationRequested);

            container.Cancel("A");
            // Cancellation makes the Wait inside Execute throw, which ends the operation.
            Assert.True(SpinWait.SpinUntil(() => container.IsCompleted == true, 5000));
            Assert.True(container.GetProgress().IsCanceled);
            // A cancelled operation has no result.
            Assert.Null(container.GetResult(operation.Id));
        }

        private static OperationProgress WaitForCompletion(Update update)
        {
            Assert.True(SpinWait.SpinUntil(() => update.GetProgress().IsCompleted, 30000));
            return update.GetProgress();
        }

        private static string Describe(List<ComponentInfo> updates, bool catalogOnly)
        {
            // SystemApplicability is compared through its string form. The IDs are sorted, so scan
            // order does not matter.
            return string.Join(" ", updates.Where(u => catalogOnly == (u.SystemApplicability.ToString() == "Catalog")).Select(u => u.ReleaseID).OrderBy(id => id));
        }

        /// <summary>
        /// Runs until released or cancelled; its result is an ApplyOperationResult that asks for a reboot.
        /// </summary>
        private sealed class WaitingOperation : Operation
        {
            public WaitingOperation(string owner)
                : base(owner, new OperationRequest("Test", null))
            {
            }

            /// <summary>
            /// Each instance has its own event, so releasing one operation never frees another.
            /// </summary>
            public ManualResetEventSlim Release { get; } = new ManualResetEventSlim();

            protected override OperationResult Execute(CancellationToken cancellationToken)
            {
                // Wait throws OperationCanceledException when the token is cancelled; otherwise it
                // returns once Release is set.
                Release.Wait(cancellationToken);
                return new ApplyOperationResult { IsRebootRequired = true };
            }
        }
    }
}
