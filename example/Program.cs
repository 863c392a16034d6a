/*
 * Composes the plug-in's parts through MEF, fills static instrument, device, service and tray
 * data, and runs each host-facing call once, printing the results. The static data is filled
 * first. The logger and audit trail go into the container before any part is requested. The
 * manager is connected before devices, vials, the queue or run control are used. The device loader
 * runs last, and the manager is disconnected before the container is disposed.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.UXLibrary.Common.Logging;
using BrimerelFisher.Xalibur.Service.ImplAcquisition;
using BrimerelFisher.Xcalibur.Sequence.Data;
using BrimerelFisher.Xcalibur.Service.Contract;

namespace Example
{
    /// <summary>
    /// Plays the host application: composes the plug-in's parts with the host's logger and audit trail,
    /// sets the stand-ins up as a small instrument and calls each part once.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// One tray name for the tray setup, the vial calls and the submission, so all of them name
        /// the same tray.
        /// </summary>
        private const string Tray = "Tray A";

        private static void Main()
        {
            SetUpInstrument();
            var logger = new ConsoleLogger();
            var catalog = new AssemblyCatalog(typeof(DeviceLoader).Assembly);
            using (var container = new CompositionContainer(catalog))
            {
                // Both values are added before the first GetExportedValue, because MEF satisfies a
                // part's imports when it first creates that part.
                container.ComposeExportedValue<ILogger>(logger);
                container.ComposeExportedValue<IAuditTrailManager>(new AuditTrailManager());
                var manager = container.GetExportedValue<IAcquisitionManager>();
                var autosampler = container.GetExportedValue<IAutosamplerProvider>();

                Connect(manager);
                ShowDevices(manager);

                // An empty string is passed as the current vial.
                Console.WriteLine($"Next vial: {autosampler.GetNextAutosamplerVial(string.Empty, Tray)}");
                Console.WriteLine($"Vial 3 of {Tray} valid: {autosampler.ValidateVial("3", Tray, false, "example")}");

                SubmitAndShowQueue(manager);

                // Runs after SubmitAndShowQueue, so a sequence is queued when Start is called;
                // each Result blocks until its task finishes.
                Console.WriteLine($"Start: {manager.Start().Result}, state {manager.GetRunStateInfo(true, string.Empty).Result.RunState}");
                Console.WriteLine($"Pause: {manager.Pause().Result}, paused {manager.IsPaused().Result}");
                Console.WriteLine($"Resume: {manager.Resume().Result}, paused {manager.IsPaused().Result}");
                Console.WriteLine($"Stop: {manager.Stop().Result}, state {manager.GetRunStateInfo(true, string.Empty).Result.RunState}");

                // Created directly with the same logger, not taken from the container, and
                // disposed at the end of the block; the handler is attached before the calls so
                // their progress messages are printed.
                using (var loader = new DeviceLoader(logger))
                {
                    loader.ProgressChanged += message => Console.WriteLine($"  Device loader: {message}");
                    Console.WriteLine($"Unload devices: {loader.UnloadDevices()}");
                    Console.WriteLine($"Load devices: {loader.LoadDevices()}");
                }

                // Disconnects while the container, which disposes the parts it created, is still
                // alive.
                manager.DisconnectFromAcquisitionService();
            }
        }

        private static void SetUpInstrument()
        {
            AcquisitionServer.Instruments.Add("Instrument 1");
            AcquisitionServer.Devices.Add(new DeviceDetailStatus { Name = "Mass Spectrometer", DeviceType = DeviceTypes.MassSpectrometer, DeviceStatus = DeviceStatusEnum.Ready });
            AcquisitionServer.Devices.Add(new DeviceDetailStatus { Name = "Autosampler", DeviceType = DeviceTypes.Autosampler, DeviceStatus = DeviceStatusEnum.Ready });
            ServiceController.InstalledServices["BrimerelFisher.Foundation.AcquisitionService"] = ServiceControllerStatus.Running;
            ServiceController.InstalledServices["Brimerel.Foundation.Acquisition.Service.Monitor"] = ServiceControllerStatus.Running;
            AutoSamplerAccessorClient.Trays[Tray] = 48;
            AutoSamplerAccessorClient.DefaultTrayName = Tray;
        }

        private static void Connect(IAcquisitionManager manager)
        {
            using (var finished = new ManualResetEventSlim())
            {
                // Subscribed before connecting, so a notification raised during
                // ConnectToAcquisitionService is not missed; the string argument is ignored.
                manager.RequestConnectFinishedNotification += (sender, error) => finished.Set();
                manager.ConnectToAcquisitionService(TimeSpan.FromSeconds(30));
                // Waits 40 s, 10 s longer than the 30 s connect timeout; a timed-out wait returns
                // false, which is ignored, and IsConnected is printed as it stands.
                finished.Wait(TimeSpan.FromSeconds(40));
            }

            Console.WriteLine($"Connected: {manager.IsConnected}, instrument configuration: {manager.ActiveNamedInstrumentConfiguration}, configured devices: {manager.AnyConfiguredDevices}");
        }

        private static void ShowDevices(IAcquisitionManager manager)
        {
            foreach (var device in manager.GetDeviceStatusInfo(manager.ActiveNamedInstrumentConfiguration).Result)
            {
                Console.WriteLine($"Device {device.Name} ({device.DeviceType}): {device.DeviceStatus}");
            }

            // The device arrays are discarded; only the yes/no answers are printed.
            Console.WriteLine($"Instruments ready: {manager.AreInstrumentsReady(out _)}, in stand-by or off: {manager.AreAnyInstrumentsInStandByOff(out _)}, in error: {manager.AreAnyInstrumentsInError}");
            Console.WriteLine($"Configured autosampler: {manager.GetConfiguredAutosamplerDevice().Result}");
        }

        private static void SubmitAndShowQueue(IAcquisitionManager manager)
        {
            var sequence = new SequenceData { SequenceFileName = "/data/example.sld" };
            // Two samples in vials 1 and 2; the settings below, with StartRowNumber 1 and
            // EndRowNumber 2, span both rows.
            sequence.Samples.Add(new SequenceSample { Path = "/data", RawFileName = "blank", InstrumentMethod = "method", Position = "1", InjectionVolume = 5 });
            sequence.Samples.Add(new SequenceSample { Path = "/data", RawFileName = "standard", InstrumentMethod = "method", Position = "2", InjectionVolume = 5 });
            var settings = new ExperimentSettingsModel { UserName = "example", StartRowNumber = 1, EndRowNumber = 2 };
            Console.WriteLine($"Submit sequence: {manager.SubmitSequence(settings, sequence, Tray)}");

            foreach (var sequenceId in manager.GetSequenceQueue().Result)
            {
                var info = manager.GetSequenceInfo(sequenceId, string.Empty).Result;
                // Select is lazy: each GetSampleInformation call runs, and blocks, only when
                // string.Join enumerates the samples.
                var samples = info.SampleIds.Select(id => manager.GetSampleInformation(sequenceId, id).Result);
                Console.WriteLine($"Queued sequence {info.SequenceName}: " + string.Join(", ", samples.Select(s => $"{s.RawFileName} at vial {s.Position}")));
            }
        }

        /// <summary>
        /// Writes to the console's error stream; information messages are dropped, and an exception
        /// is written by its Message alone, without its type or stack trace.
        /// </summary>
        private sealed class ConsoleLogger : ILogger
        {
            public void LogInformation(string message)
            {
            }

            public void LogWarning(string message) => Console.Error.WriteLine("Warning: " + message);

            public void LogError(string message) => Console.Error.WriteLine("Error: " + message);

            public void LogError(Exception exception) => Console.Error.WriteLine("Error: " + exception.Message);
        }

        private sealed class AuditTrailManager : IAuditTrailManager
        {
            public string DatasetName => "Example dataset";
        }
    }
}
