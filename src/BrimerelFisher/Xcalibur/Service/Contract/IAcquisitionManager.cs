/*
 * Declares what the host needs from the acquisition service: connecting and disconnecting, device
 * status and operating modes, submitting and removing sequences and samples, and starting,
 * pausing, resuming and stopping the run. ConnectToAcquisitionService returns nothing; the example
 * host learns that the attempt is finished from RequestConnectFinishedNotification and only then
 * reads IsConnected. Most queries return tasks, and the example blocks on their Result. The
 * interface extends IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.SequenceData.Models;
using BrimerelFisher.Xcalibur.Sequence.Data;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;

namespace BrimerelFisher.Xcalibur.Service.Contract
{
    /// <summary>
    /// Connection to the acquisition service: devices, sequences and run control.
    /// </summary>
    public interface IAcquisitionManager : IDisposable
    {
        event EventHandler<string> RequestShowErrorMessage;

        /// <summary>
        /// Raised when a connect attempt finishes; the example ignores the string argument and only
        /// sets its wait event.
        /// </summary>
        event EventHandler<string> RequestConnectFinishedNotification;

        event Action<string> RefreshRestartAcquisitionServiceStatus;

        event Action FoundationServicesStateChanged;

        /// <summary>
        /// The example passes this name to GetDeviceStatusInfo to list the devices of the active
        /// configuration.
        /// </summary>
        string ActiveNamedInstrumentConfiguration { get; }

        bool AnyConfiguredDevices { get; }

        string InProcessSeqFile { get; set; }

        bool IsConnected { get; }

        string LastCompletedRawFile { get; set; }

        string LastCompletedSeqFile { get; set; }

        string LastReprocessedSeqFile { get; set; }

        string LastUsedInstrumentMethodFile { get; set; }

        string DeviceErrorMessage { get; set; }

        AcquisitionSequenceInfo CurrentAcquisitionSeqInfo { get; set; }

        bool AreAnyInstrumentsInError { get; }

        void DisconnectFromAcquisitionService();

        Task<string> GetConfiguredAutosamplerDevice();

        Task<IList<DeviceDetailStatus>> GetDeviceStatusInfo(string namedInstrumentConfiguration);

        Task<RunStateModelInfo> GetRunStateInfo(bool refresh, string instrumentName);

        Task<SampleInformationModel> GetSampleInformation(Guid sequenceId, Guid sampleId);

        Task<AcquisitionSequenceInfo> GetSequenceInfo(Guid sequenceId, string instrumentName);

        /// <summary>
        /// The example relies on the empty default; the IDs it gets back are passed to
        /// GetSequenceInfo and GetSampleInformation.
        /// </summary>
        Task<Guid[]> GetSequenceQueue(string instrumentName = "");

        Task<bool> IsPaused();

        Task<bool> Pause();

        Task<bool> Resume();

        void SetAllDevicesOperationMode(DeviceOperatingModeEnum operatingMode);

        void SetDeviceOperatingMode(string deviceName, DeviceOperatingModeEnum operatingMode);

        void RemoveSample(Guid seqId, Guid sampleId);

        void RemoveSamples(Guid seqId, Guid[] sampleIds);

        Task<bool> RemoveSequence(Guid sequenceId);

        Task<bool> Start();

        Task<bool> Stop();

        /// <summary>
        /// Unlike the run-control methods, it returns a plain bool rather than a task.
        /// </summary>
        bool SubmitSequence(ExperimentSettingsModel experimentSettingsModel, ISequenceData sequenceData, string selectedTrayName);

        /// <summary>
        /// The out array gives the devices behind the answer; the example discards it with out _.
        /// </summary>
        bool AreInstrumentsReady(out DeviceDetailStatus[] devicesModelInfo);

        bool AreAnyInstrumentsInStandByOff(out DeviceDetailStatus[] devicesModelInfo);

        void UpdateTheLastDeviceStatusInfo(DeviceDetailStatus deviceStatus);

        bool IsMsSimulatorConfigured();

        bool IsSiiSimulationConfigured();

        string GetSimSourceDataLocation();

        void MonitorAcquisitionServiceStartEvent(bool isResumedState);

        bool IsMonitorServiceRunning();

        bool IsAcquisitionServicePaused();

        bool IsAcquisitionServiceStopped();

        /// <summary>
        /// Returns nothing; completion is signalled through RequestConnectFinishedNotification.
        /// </summary>
        void ConnectToAcquisitionService(TimeSpan timeout);

        string[] GetInstalledDeviceNames();
    }
}
