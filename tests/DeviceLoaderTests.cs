/*
 * Tests for `DeviceLoader` against a `TestHost`. Unloading and loading are checked through the
 * operation status in `ConfigInfo` and the progress messages the loader raises. Unloads are
 * refused while the status shows a run, unless the caller gives a timeout to wait for the run to
 * end. A copy of `/bin/sleep` named acqtraytest stands as a tray support program that can be
 * killed or started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using BrimerelFisher.Foundation.Configuration;
using BrimerelFisher.Xalibur.Service.ImplAcquisition;
using BrimerelFisher.Xcalibur.Localization;
using Xunit;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.Tests
{
    public class DeviceLoaderTests
    {
        [Fact]
        public void Unload_and_load_the_devices()
        {
            using (var host = new TestHost())
            using (var loader = new DeviceLoader(host.Logger))
            {
                var messages = new List<string>();
                // Progress messages are gathered in the order they are raised, so the assertion
                // below checks their sequence.
                loader.ProgressChanged += messages.Add;
                Assert.True(DeviceLoader.CanUnloadDevices());

                Assert.True(loader.UnloadDevices());
                // A successful unload leaves the status at "Stopped", and loading sets it back to
                // "Idle".
                Assert.Equal("Stopped", ConfigInfo.RegAcqSvcOperationStatus);
                Assert.Equal(new[] { AcquisitionServiceStrings.AcqSvcUnloadingDrivers, AcquisitionServiceStrings.AcqSvcShuttingDown,
                    AcquisitionServiceStrings.AcqSvcSuccessfulStop }, messages);

                Assert.True(loader.LoadDevices());
                Assert.Equal("Idle", ConfigInfo.RegAcqSvcOperationStatus);

                var program = Path.Combine(Path.GetTempPath(), "acqtraytest");
                // The copy gives a running process the name that
                // `KillOrStartTheAcqTraySupportProgram` looks for.
                File.Copy("/bin/sleep", program, true);
                try
                {
                    var running = Process.Start(program, "60");
                    // With false, the named program is stopped and an empty string returned;
                    // `WaitForExit` confirms the sleep ended early.
                    Assert.Equal(string.Empty, loader.KillOrStartTheAcqTraySupportProgram("acqtraytest", false));
                    Assert.True(running.WaitForExit(10000));
                }
                finally
                {
                    File.Delete(program);
                }
            }
        }

        [Fact]
        public async Task Refusals_and_forced_unload()
        {
            using (var host = new TestHost())
            using (var loader = new DeviceLoader(host.Logger))
            {
                // A timeout of 0 makes the unload return false here.
                Assert.False(loader.UnloadDevices(0));

                ConfigInfo.RegAcqSvcOperationStatus = "Acquiring";
                Assert.False(DeviceLoader.CanUnloadDevices());
                // While the status is "Acquiring", the plain unload refuses and leaves the status
                // as it is.
                Assert.False(loader.UnloadDevices());
                Assert.Equal("Acquiring", ConfigInfo.RegAcqSvcOperationStatus);

                // Forced, the unload waits for the run to end.
                var unload = Task.Run(() => loader.UnloadDevices(60));
                await Task.Delay(3000);
                Assert.False(unload.IsCompleted);
                ConfigInfo.RegAcqSvcOperationStatus = "Idle";
                Assert.True(await unload);
                Assert.Equal("Stopped", ConfigInfo.RegAcqSvcOperationStatus);

                // The wait ends after the caller's timeout, and its last poll does not answer the next unload.
                ConfigInfo.RegAcqSvcOperationStatus = "Acquiring";
                var watch = Stopwatch.StartNew();
                // A 1-second timeout gives up while the run goes on. The next call, made after the
                // status turns to "Idle", succeeds.
                Assert.False(loader.UnloadDevices(1));
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
                ConfigInfo.RegAcqSvcOperationStatus = "Idle";
                Assert.True(loader.UnloadDevices(1));

                // The program is not running here, and starting it fails with this message.
                Assert.StartsWith("Unable to restart the following program:", loader.KillOrStartTheAcqTraySupportProgram("acqtraytest", true));
            }
        }
    }
}
