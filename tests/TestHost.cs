/*
 * Resets shared static state, then builds a MEF container over the plug-in assembly that holds
 * DeviceLoader, adding a recording logger and a fixed audit trail as exports. An optional setUp
 * action, such as Instrument, runs after the reset and before composition, so the composed parts
 * see the instrument it describes. Connect starts a connection on the composed manager and blocks
 * until it reports back, and Eventually polls for work done on other threads. Test parallelization
 * is off because every host shares that static state.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Models;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.Configuration;
using BrimerelFisher.UXLibrary.Common.Logging;
using BrimerelFisher.Xalibur.Service.ImplAcquisition;
using BrimerelFisher.Xcalibur.Service.Contract;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.Tests
{
    /// <summary>
    /// Plays the host application: composes the plug-in with the host's logger and audit trail, after
    /// setting the stand-ins to an empty instrument.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// Instrument marks both of these service names as Running in
        /// ServiceController.InstalledServices.
        /// </summary>
        public const string AcquisitionService = "BrimerelFisher.Foundation.AcquisitionService";
        public const string MonitorService = "Brimerel.Foundation.Acquisition.Service.Monitor";

        /// <summary>
        /// Each host gets its own container, and Dispose releases it along with the parts it
        /// created.
        /// </summary>
        private readonly CompositionContainer _container;

        static TestHost()
        {
            // The service monitors of each composed manager keep pool threads waiting.
            ThreadPool.SetMinThreads(64, 64);
        }

        public TestHost(Action setUp = null)
        {
            // The host's context does not wait for the plug-in's endless service monitors (async void);
            // the context of a synchronous xunit test would.
            SynchronizationContext.SetSynchronizationContext(null);
            // Every host starts from no instruments, devices, queued items or installed services,
            // an idle run state and an empty tray list, whatever an earlier test left behind.
            AcquisitionServer.Instruments.Clear();
            AcquisitionServer.Devices.Clear();
            AcquisitionServer.Queue.Clear();
            AcquisitionServer.RunState = AcquisitionServer.Idle;
            ServiceController.InstalledServices.Clear();
            AutoSamplerAccessorClient.Trays.Clear();
            AutoSamplerAccessorClient.DefaultTrayName = string.Empty;
            AutoSamplerAccessorClient.InjectionVolumeLimits = null;
            AutoSamplerAccessorClient.TrayDialog = false;
            ConfigInfo.RegAcqSvcOperationStatus = "Idle";
            // Runs after the reset so that nothing clears its values, and before the container
            // exists so that composition reads them.
            setUp?.Invoke();

            // These exported values satisfy the plug-in's ILogger and IAuditTrailManager imports.
            _container = new CompositionContainer(new AssemblyCatalog(typeof(DeviceLoader).Assembly));
            _container.ComposeExportedValue<ILogger>(Logger);
            _container.ComposeExportedValue<IAuditTrailManager>(new AuditTrail());
        }

        /// <summary>
        /// The property initializer runs before the constructor body, so Logger is already set when
        /// it is exported.
        /// </summary>
        public TestLogger Logger { get; } = new TestLogger();

        public IAcquisitionManager Manager => _container.GetExportedValue<IAcquisitionManager>();

        public IAutosamplerProvider Autosampler => _container.GetExportedValue<IAutosamplerProvider>();

        public IMessageHub Hub => _container.GetExportedValue<IMessageHub>();

        /// <summary>
        /// An instrument with the given devices, its services running.
        /// </summary>
        public static void Instrument(params (string Name, DeviceTypes Type, DeviceStatusEnum Status)[] devices)
        {
            // The instrument is always named "Instrument 1", so a second call adds a second entry
            // with the same name.
            AcquisitionServer.Instruments.Add("Instrument 1");
            AcquisitionServer.Devices.AddRange(devices.Select(d => new DeviceDetailStatus { Name = d.Name, DeviceType = d.Type, DeviceStatus = d.Status }));
            ServiceController.InstalledServices[AcquisitionService] = ServiceControllerStatus.Running;
            ServiceController.InstalledServices[MonitorService] = ServiceControllerStatus.Running;
        }

        public IAcquisitionManager Connect()
        {
            // Read once so that the subscription and the connect call target the same exported
            // value.
            var manager = Manager;
            using (var finished = new ManualResetEventSlim())
            {
                // The handler is subscribed before connecting, so a notification raised during the
                // call is still seen; the error argument is ignored and IsConnected is checked
                // instead.
                manager.RequestConnectFinishedNotification += (sender, error) => finished.Set();
                manager.ConnectToAcquisitionService(TimeSpan.FromSeconds(30));
                // The 40-second wait is longer than the 30-second timeout passed to the plug-in,
                // so the plug-in's own timeout can report first.
                Assert.True(finished.Wait(TimeSpan.FromSeconds(40)));
            }

            Assert.True(manager.IsConnected);
            return manager;
        }

        /// <summary>
        /// Waits up to 20 seconds for what the plug-in does on another thread.
        /// </summary>
        public static void Eventually(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before any sleep. For example, one that becomes true at 120
            // ms fails at 0, 50 and 100 ms and passes at about 150 ms.
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            _container.Dispose();
        }

        private sealed class AuditTrail : IAuditTrailManager
        {
            public string DatasetName => "Test dataset";
        }
    }

    /// <summary>
    /// Records all levels in one thread-safe queue, because the plug-in logs from other threads;
    /// exceptions are recorded by their message only.
    /// </summary>
    internal sealed class TestLogger : ILogger
    {
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

        public void LogInformation(string message) => Messages.Enqueue(message);

        public void LogWarning(string message) => Messages.Enqueue(message);

        public void LogError(string message) => Messages.Enqueue(message);

        public void LogError(Exception exception) => Messages.Enqueue(exception.Message);
    }
}
