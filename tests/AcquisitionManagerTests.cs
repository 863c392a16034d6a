/*
 * Drives the acquisition manager against the in-memory acquisition server, service table and
 * registry. Each test gives TestHost a setup action that fills the static instrument, device or
 * service tables, then takes the manager from the host, usually connects it, and checks its
 * answers against what the stubs hold. The queue, device list and service table are static and
 * shared, and registry keys outlive a test, so keys made here are deleted in finally blocks.
 * Effects that the manager applies later, such as operating mode and service state changes, are
 * checked through TestHost.Eventually instead of a direct assert.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Xcalibur.Localization;
using BrimerelFisher.Xcalibur.Sequence.Data;
using BrimerelFisher.Xcalibur.Service.Contract;
using Microsoft.Win32;
using Xunit;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.Tests
{
    public class AcquisitionManagerTests
    {
        private const string CurrentConfigKey = @"Software\Wow6432Node\Daltelix\Xcalibur\CurrentConfig";
        /// <summary>
        /// This is the same path whose subkeys ConfigInfo.GetAllDeviceNames lists, so a subkey made
        /// here counts as an installed device.
        /// </summary>
        private const string DevicesKey = @"Software\Wow6432Node\Daltelix\Xcalibur\Devices";
        /// <summary>
        /// Device names shared by the device tables and registry keys of the tests below.
        /// </summary>
        private const string Ms = "mass spectrometer";
        private const string As = "autosampler";

        /// <summary>
        /// Builds the host with no setup action and checks that it exposes the manager, the
        /// autosampler part and the hub.
        /// </summary>
        [Fact]
        public void Compose_yields_the_exported_parts()
        {
            using (var host = new TestHost())
            {
                Assert.NotNull(host.Manager);
                Assert.NotNull(host.Autosampler);
                Assert.NotNull(host.Hub);
            }
        }

        [Fact]
        public void Connect_and_disconnect()
        {
            // The key is made before the host is built, and the whole CurrentConfig tree is
            // removed in finally because the registry outlives the test.
            Registry.LocalMachine.CreateSubKey(CurrentConfigKey + @"\" + Ms).Dispose();
            try
            {
                using (var host = new TestHost(() => TestHost.Instrument((Ms, DeviceTypes.MassSpectrometer, DeviceStatusEnum.Ready))))
                {
                    var manager = host.Connect();
                    Assert.Equal("Instrument 1", manager.ActiveNamedInstrumentConfiguration);
                    Assert.True(manager.AnyConfiguredDevices);

                    // After disconnecting, the manager reports no devices and refuses to submit,
                    // so nothing is added to the static queue.
                    manager.DisconnectFromAcquisitionService();
                    Assert.False(manager.IsConnected);
                    Assert.False(manager.AnyConfiguredDevices);
                    Assert.False(manager.SubmitSequence(Settings(1, 1), Sequence("a"), "Tray A"));
                    Assert.Empty(AcquisitionServer.Queue);
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(CurrentConfigKey);
            }
        }

        [Fact]
        public void Connect_without_instrument_shows_the_error_and_the_monitor_connects_once_the_service_runs()
        {
            // The acquisition service is installed but stopped and no instrument is set, so the
            // first connection attempt fails.
            using (var host = new TestHost(() => ServiceController.InstalledServices[TestHost.AcquisitionService] = ServiceControllerStatus.Stopped))
            {
                var manager = host.Manager;
                string error = null;
                var errors = 0;
                var statuses = new ConcurrentQueue<string>();
                // One handler keeps the message and the other counts the raises, so the test can
                // check that the error is shown exactly once.
                manager.RequestShowErrorMessage += (sender, message) => error = message;
                manager.RequestShowErrorMessage += (sender, message) => Interlocked.Increment(ref errors);
                // A concurrent queue is used because status texts may arrive while the test reads
                // them.
                manager.RefreshRestartAcquisitionServiceStatus += statuses.Enqueue;

                manager.ConnectToAcquisitionService(TimeSpan.FromSeconds(30));
                TestHost.Eventually(() => error != null && errors == 1);
                Assert.Equal("There is no instrument configured.\n", error);
                Assert.False(manager.IsConnected);

                // Once the manager waits for a connection, adding an instrument through
                // TestHost.Instrument is enough for it to connect without another call, and it
                // passes through the connecting status on the way.
                TestHost.Eventually(() => statuses.Contains(AcquisitionServiceStrings.AcqSvcWaitingForConnection));
                Assert.False(manager.IsConnected);
                TestHost.Instrument();
                TestHost.Eventually(() => manager.IsConnected);
                Assert.Contains(AcquisitionServiceStrings.AcqSvcConnecting, statuses);
            }
        }

        [Fact]
        public async Task Device_status_follows_the_devices()
        {
            // A subkey under the devices key makes the mass spectrometer an installed device,
            // because ConfigInfo lists subkey names; the tree is deleted in finally.
            Registry.LocalMachine.CreateSubKey(DevicesKey + @"\" + Ms).Dispose();
            try
            {
                using (var host = new TestHost(() => TestHost.Instrument((Ms, DeviceTypes.MassSpectrometer, DeviceStatusEnum.Ready), (As, DeviceTypes.Autosampler, DeviceStatusEnum.Ready))))
                {
                    var manager = host.Connect();
                    // Names come back in the order of the device table.
                    Assert.Equal(new[] { Ms, As }, (await manager.GetDeviceStatusInfo("Instrument 1")).Select(d => d.Name));
                    Assert.True(manager.AreInstrumentsReady(out var notReady));
                    Assert.Empty(notReady);
                    // The configured autosampler here is As, the only device of autosampler type.
                    Assert.Equal(As, await manager.GetConfiguredAutosamplerDevice());
                    Assert.Equal(new[] { Ms }, manager.GetInstalledDeviceNames());

                    // In SystemMonitorClient, StandBy maps to DeviceStatusEnum.StandBy, Off maps
                    // to Off and any other mode maps to Ready; the test polls the status query
                    // until the change shows.
                    manager.SetDeviceOperatingMode(Ms, DeviceOperatingModeEnum.StandBy);
                    TestHost.Eventually(() => manager.GetDeviceStatusInfo(string.Empty).Result.Any(d => d.DeviceStatus == DeviceStatusEnum.StandBy));
                    Assert.True(manager.AreAnyInstrumentsInStandByOff(out var standBy));
                    Assert.Equal(Ms, standBy.Single().Name);

                    // On falls to the default case and maps to Ready, so every device returns to
                    // Ready.
                    manager.SetAllDevicesOperationMode(DeviceOperatingModeEnum.On);
                    TestHost.Eventually(() => manager.GetDeviceStatusInfo(string.Empty).Result.All(d => d.DeviceStatus == DeviceStatusEnum.Ready));
                    Assert.False(manager.AreAnyInstrumentsInStandByOff(out _));

                    // This changes only the manager's last known status, not the device table, yet
                    // the error and readiness checks below already follow it.
                    manager.UpdateTheLastDeviceStatusInfo(new DeviceDetailStatus { Name = As, DeviceType = DeviceTypes.Autosampler, DeviceStatus = DeviceStatusEnum.Error });
                    Assert.True(manager.AreAnyInstrumentsInError);
                    Assert.False(manager.AreInstrumentsReady(out notReady));
                    Assert.Equal(As, notReady.Single().Name);
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(DevicesKey);
            }
        }

        [Fact]
        public async Task Readiness_and_stand_by_sets()
        {
            using (var host = new TestHost(() => TestHost.Instrument(("A", DeviceTypes.MassSpectrometer, DeviceStatusEnum.Ready),
                       ("B", DeviceTypes.MassSpectrometer, DeviceStatusEnum.Warmup), ("C", DeviceTypes.Autosampler, DeviceStatusEnum.StandBy),
                       ("D", DeviceTypes.Autosampler, DeviceStatusEnum.Off))))
            {
                var manager = host.Connect();
                // The status query runs before the checks, which go by the last fetched statuses.
                await manager.GetDeviceStatusInfo(string.Empty);

                // Of the four devices, only B, in Warmup, counts as not ready; C in StandBy and D
                // in Off are reported by the stand-by check instead.
                Assert.False(manager.AreInstrumentsReady(out var notReady));
                Assert.Equal(new[] { "B" }, notReady.Select(d => d.Name));
                Assert.True(manager.AreAnyInstrumentsInStandByOff(out var standByOff));
                Assert.Equal(new[] { "C", "D" }, standByOff.Select(d => d.Name));

                // An update for E, a name that is not among the devices, raises no error; the
                // later update for B leaves no device counted as not ready.
                manager.UpdateTheLastDeviceStatusInfo(new DeviceDetailStatus { Name = "E", DeviceStatus = DeviceStatusEnum.Error });
                Assert.False(manager.AreAnyInstrumentsInError);
                manager.UpdateTheLastDeviceStatusInfo(new DeviceDetailStatus { Name = "B", DeviceStatus = DeviceStatusEnum.Ready });
                Assert.True(manager.AreInstrumentsReady(out _));
            }
        }

        [Fact]
        public async Task Submit_sequence_queues_startup_samples_and_shutdown_in_order()
        {
            using (var host = new TestHost(() => TestHost.Instrument()))
            {
                var manager = host.Connect();
                // Settings(1, 2) takes both rows, which gives startup, a, b, shutdown; the startup
                // and shutdown samples carry no raw file name.
                Assert.True(manager.SubmitSequence(Settings(1, 2), Sequence("a", "b"), "Tray A"));

                var sequenceId = (await manager.GetSequenceQueue()).Single();
                var samples = await Samples(manager, sequenceId);
                Assert.Equal(new[] { "startup", "method", "method", "shutdown" }, samples.Select(s => s.InstrumentMethod));
                Assert.Equal(new[] { null, "a", "b", null }, samples.Select(s => s.RawFileName));
            }
        }

        [Fact]
        public void Submit_sequence_takes_the_row_range()
        {
            using (var host = new TestHost(() => TestHost.Instrument()))
            {
                var manager = host.Connect();
                // Rows 2 to 4; row 3 is an empty vial and uses no row number.
                Assert.True(manager.SubmitSequence(Settings(2, 4), Sequence("a", "b", null, "d", "e"), "Tray A"));
                // Each submission is appended to the static queue, so its last entry is the
                // sequence just submitted.
                var samples = AcquisitionServer.Queue.Last().Samples;
                Assert.Equal(new[] { null, "b", "d", null }, samples.Select(s => s.RawFileName));
                // The startup and shutdown samples keep row number 0.
                Assert.Equal(new[] { 0, 2, 3, 0 }, samples.Select(s => s.RowNumber));
                Assert.True(samples.First().IsStartUpMethod);
                Assert.True(samples.Last().IsShutDownMethod);

                // A start row below 1 starts at the first row.
                Assert.True(manager.SubmitSequence(Settings(0, 1), Sequence("a", "b"), "Tray A"));
                // Rows 1 to 1 hold only a.
                Assert.Equal(new[] { null, "a", null }, AcquisitionServer.Queue.Last().Samples.Select(s => s.RawFileName));

                // The startup and shutdown samples go around the rows that have a path.
                Assert.True(manager.SubmitSequence(Settings(1, 2), Sequence(null, "b"), "Tray A"));
                // Rows 1 to 2 are an empty vial and b, so only b is wrapped by startup and
                // shutdown.
                Assert.Equal(new[] { null, "b", null }, AcquisitionServer.Queue.Last().Samples.Select(s => s.RawFileName));
                // The trailing empty row is dropped, and the shutdown sample follows b directly.
                Assert.True(manager.SubmitSequence(Settings(1, 3), Sequence("a", "b", null), "Tray A"));
                samples = AcquisitionServer.Queue.Last().Samples;
                Assert.Equal(new[] { null, "a", "b", null }, samples.Select(s => s.RawFileName));
                Assert.True(samples.Last().IsShutDownMethod);

                // A range past the end submits the sequence without samples.
                Assert.True(manager.SubmitSequence(Settings(1, 3), Sequence("a", "b"), "Tray A"));
                // Settings(1, 3) on two rows rejects the whole range, so not even the startup and
                // shutdown samples are queued, though the submission still returns true.
                Assert.Empty(AcquisitionServer.Queue.Last().Samples);
            }
        }

        [Fact]
        public async Task Run_control()
        {
            using (var host = new TestHost(() => TestHost.Instrument()))
            {
                var manager = host.Connect();
                // Start fails while the queue is empty.
                Assert.False(await manager.Start());
                manager.SubmitSequence(Settings(1, 1), Sequence("a"), "Tray A");
                var sequenceId = (await manager.GetSequenceQueue()).Single();

                Assert.True(await manager.Start());
                // Once started, the run state reports Running and the id of the only queued
                // sequence.
                var state = await manager.GetRunStateInfo(true, string.Empty);
                Assert.Equal(AcquisitionServer.Running, state.RunState);
                Assert.Equal(sequenceId, state.SequenceId);
                // Resume fails unless the run is paused; Stop returns the state to Idle.
                Assert.False(await manager.Resume());
                Assert.True(await manager.Pause());
                Assert.True(await manager.IsPaused());
                Assert.True(await manager.Resume());
                Assert.False(await manager.IsPaused());
                Assert.True(await manager.Stop());
                Assert.Equal(AcquisitionServer.Idle, (await manager.GetRunStateInfo(true, string.Empty)).RunState);
            }
        }

        [Fact]
        public async Task Sequence_queue_edits()
        {
            using (var host = new TestHost(() => TestHost.Instrument()))
            {
                var manager = host.Connect();
                // The first sequence holds startup, a, b, c, d and shutdown, which are six sample
                // ids at indexes 0 to 5.
                manager.SubmitSequence(Settings(1, 4), Sequence("a", "b", "c", "d"), "Tray A");
                manager.SubmitSequence(Settings(1, 1), Sequence("e"), "Tray A");
                var queue = await manager.GetSequenceQueue();
                Assert.Equal(2, queue.Length);

                var info = await manager.GetSequenceInfo(queue[0], string.Empty);
                Assert.Equal("sequence", info.SequenceName);
                // The startup sample comes first.
                var sample = await manager.GetSampleInformation(queue[0], info.SampleIds[3]);
                Assert.Equal("c", sample.RawFileName);
                // Position is the 1-based row from the Sequence helper, and c is the third row.
                Assert.Equal("3", sample.Position);

                // An empty sample id removes the running sample.
                manager.RemoveSample(queue[0], Guid.Empty);
                // In SequenceDataClient an empty id removes the first sample of the first queued
                // sequence, here the startup sample, which leaves 5.
                TestHost.Eventually(() => manager.GetSequenceInfo(queue[0], string.Empty).Result.SampleIds.Length == 5);
                // Index 4 is d; after it, a and c are removed, which leaves b and shutdown at
                // indexes 2 and 5.
                manager.RemoveSample(queue[0], info.SampleIds[4]);
                manager.RemoveSamples(queue[0], new[] { info.SampleIds[1], info.SampleIds[3] });
                TestHost.Eventually(() => manager.GetSequenceInfo(queue[0], string.Empty).Result.SampleIds.Length == 2);
                Assert.Equal(new[] { info.SampleIds[2], info.SampleIds[5] }, (await manager.GetSequenceInfo(queue[0], string.Empty)).SampleIds);

                Assert.True(await manager.RemoveSequence(queue[1]));
                // A second removal of the same sequence finds nothing and returns false.
                Assert.False(await manager.RemoveSequence(queue[1]));
                Assert.Equal(new[] { queue[0] }, await manager.GetSequenceQueue());
            }
        }

        [Fact]
        public async Task Answers_when_not_connected()
        {
            using (var host = new TestHost(() => TestHost.Instrument((As, DeviceTypes.Autosampler, DeviceStatusEnum.Ready))))
            {
                // The manager is taken without connecting: every query answers null, false or
                // empty, and submission queues nothing, even with an autosampler in the device
                // table.
                var manager = host.Manager;
                Assert.False(manager.IsConnected);
                Assert.Null(await manager.GetRunStateInfo(true, string.Empty));
                Assert.Null(await manager.GetSequenceInfo(Guid.NewGuid(), string.Empty));
                Assert.Null(await manager.GetSampleInformation(Guid.NewGuid(), Guid.NewGuid()));
                Assert.False(await manager.Start());
                Assert.False(await manager.Pause());
                Assert.False(await manager.IsPaused());
                Assert.False(await manager.RemoveSequence(Guid.NewGuid()));
                Assert.Empty(await manager.GetDeviceStatusInfo(string.Empty));
                Assert.Equal(string.Empty, await manager.GetConfiguredAutosamplerDevice());
                Assert.False(manager.SubmitSequence(Settings(1, 1), Sequence("a"), "Tray A"));
                Assert.Empty(AcquisitionServer.Queue);
            }
        }

        [Fact]
        public async Task Simulator_checks()
        {
            using (var host = new TestHost(() => TestHost.Instrument(("SimulationMS", DeviceTypes.MassSpectrometer, DeviceStatusEnum.Ready),
                       ("SiiXcalibur", DeviceTypes.MassSpectrometer, DeviceStatusEnum.Ready))))
            {
                var manager = host.Connect();
                // The MS simulator check is false before the first status query and true after it.
                Assert.False(manager.IsMsSimulatorConfigured());
                await manager.GetDeviceStatusInfo(string.Empty);
                Assert.True(manager.IsMsSimulatorConfigured());
                Assert.True(manager.IsSiiSimulationConfigured());

                // The pickup folder comes from PickupDir under the SimulationMS settings key, and
                // the location is empty while that key is absent.
                Assert.Equal(string.Empty, manager.GetSimSourceDataLocation());
                using (var key = Registry.LocalMachine.CreateSubKey(DevicesKey + @"\SimulationMS\Settings"))
                {
                    key.SetValue("PickupDir", "/data/pickup");
                }

                try
                {
                    Assert.Equal("/data/pickup", manager.GetSimSourceDataLocation());
                }
                finally
                {
                    Registry.LocalMachine.DeleteSubKeyTree(DevicesKey);
                }
            }
        }

        [Fact]
        public void Service_status_and_its_changes()
        {
            using (var host = new TestHost(() =>
            {
                // Both services start stopped, so the monitor is not running and acquisition is
                // stopped.
                ServiceController.InstalledServices[TestHost.AcquisitionService] = ServiceControllerStatus.Stopped;
                ServiceController.InstalledServices[TestHost.MonitorService] = ServiceControllerStatus.Stopped;
            }))
            {
                var manager = host.Manager;
                Assert.False(manager.IsMonitorServiceRunning());
                Assert.True(manager.IsAcquisitionServiceStopped());
                var changes = 0;
                // The handler may run off the test thread, which is why the count uses
                // Interlocked.
                manager.FoundationServicesStateChanged += () => Interlocked.Increment(ref changes);

                // Each change of a service state in the table raises
                // FoundationServicesStateChanged once, so running, then paused, then the monitor
                // running give counts 1, 2 and 3.
                ServiceController.InstalledServices[TestHost.AcquisitionService] = ServiceControllerStatus.Running;
                TestHost.Eventually(() => changes == 1);
                Assert.False(manager.IsAcquisitionServiceStopped());
                ServiceController.InstalledServices[TestHost.AcquisitionService] = ServiceControllerStatus.Paused;
                TestHost.Eventually(() => changes == 2);
                Assert.True(manager.IsAcquisitionServicePaused());

                ServiceController.InstalledServices[TestHost.MonitorService] = ServiceControllerStatus.Running;
                TestHost.Eventually(() => changes == 3);
                Assert.True(manager.IsMonitorServiceRunning());
            }
        }

        /// <summary>
        /// Rows StartRowNumber to EndRowNumber are submitted, and the startup and shutdown methods
        /// become samples around them.
        /// </summary>
        private static ExperimentSettingsModel Settings(int startRow, int endRow)
        {
            return new ExperimentSettingsModel
            {
                UserName = "tester",
                StartRowNumber = startRow,
                EndRowNumber = endRow,
                StartupInstrumentMethod = "startup",
                ShutdownInstrumentMethod = "shutdown"
            };
        }

        /// <summary>
        /// Makes one sample per raw file name with 1-based positions; a null name gives a row with
        /// no path, which the submit tests treat as an empty vial.
        /// </summary>
        private static SequenceData Sequence(params string[] rawFileNames)
        {
            return new SequenceData
            {
                SequenceFileName = "/data/sequence.sld",
                Samples = rawFileNames.Select((name, row) => new SequenceSample
                {
                    Path = name == null ? null : "/data",
                    RawFileName = name,
                    InstrumentMethod = "method",
                    Position = (row + 1).ToString()
                }).ToList()
            };
        }

        /// <summary>
        /// Reads the sample ids of the sequence and fetches each sample; Task.WhenAll keeps the
        /// results in the order of the ids, which is the queued order.
        /// </summary>
        private static async Task<Brimerel.Xcalibur.Common.Models.SequenceData.Models.SampleInformationModel[]> Samples(IAcquisitionManager manager, Guid sequenceId)
        {
            var info = await manager.GetSequenceInfo(sequenceId, string.Empty);
            return await Task.WhenAll(info.SampleIds.Select(id => manager.GetSampleInformation(sequenceId, id)));
        }
    }
}
