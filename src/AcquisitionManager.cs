using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.SequenceData.Models;
using Brimerel.Xcalibur.Service.Contracts.Common.Client;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.Configuration;
using BrimerelFisher.UXLibrary.Common.Logging;
using BrimerelFisher.Xcalibur.Framework.Extensions;
using BrimerelFisher.Xcalibur.Localization;
using BrimerelFisher.Xcalibur.Sequence.Data;
using BrimerelFisher.Xcalibur.Service.Contract;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;
using BrimerelFisher.Xcalibur.Service.Contract.Extensions;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition
{
    /// <summary>
    /// Acquisition Manager.
    /// </summary>
    //  Have to exclude from code coverage because we cannot unit test this class.
    [ExcludeFromCodeCoverage]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IAcquisitionManager))]
    internal partial class AcquisitionManager : IAcquisitionManager, IDisposable
    {
        #region Constants

        private const string MsSimulatorName = "SimulationMS";
        private const string SiiXcaliburName = "SiiXcalibur";
        private const string RegTopLevelMsSimulatorKey = @"Software\Wow6432Node\Daltelix\Xcalibur\Devices\SimulationMS\Settings";     // 64 bit

        private const string RegSimSourceLocationKey = "PickupDir";

        private const string RegTopLevelCurrentConfigDevicesKey = @"Software\Wow6432Node\Daltelix\Xcalibur\CurrentConfig";   // 64 bit

        private const string AcquisitionServiceName = "BrimerelFisher.Foundation.AcquisitionService";
        private const string MonitorServiceName = "Brimerel.Foundation.Acquisition.Service.Monitor";
        private const int ConnectionRetryCount = 5;
        private const int StartServiceTimeout = 12;

        #endregion Constants

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the AcquisitionManager class.
        /// </summary>
        /// <param name="autosamplerProvider">IAutosamplerProvider.</param>
        /// <param name="auditTrailManager">IAuditTrailManager.</param>
        /// <param name="logger">ILogger.</param>
        [ImportingConstructor]
        public AcquisitionManager(IAutosamplerProvider autosamplerProvider, IAuditTrailManager auditTrailManager, ILogger logger)
        {
            _autosamplerProvider = autosamplerProvider;
            _auditTrailManager = auditTrailManager;
            _logger = logger;

            _serviceClientHelper = new ServiceClientHelper(ConfigurationManager.AppSettings["XcalServiceUri"]);

            _systemMonitorClient = _serviceClientHelper.GetSystemMonitorClient();
            _sequenceDataClient = _serviceClientHelper.GetSequenceDataClient();
            _experimentClient = _serviceClientHelper.GetExperimentClient();

            // The status cache starts as an empty array rather than null, so the state checks can
            // enumerate it before the first poll.
            _lastDeviceStatusInfo = new DeviceDetailStatus[0];

            _serviceUtility = new ServiceUtility(_logger);

            // Pass through the state change event
            _serviceUtility.FoundationServicesStateChanged += OnMonitorServiceStateChanged;

            // Set default values
            _computerName = "localhost";
            // These file names start as empty strings and are never null.
            InProcessSeqFile = LastCompletedSeqFile =
                LastReprocessedSeqFile = LastUsedInstrumentMethodFile = LastCompletedRawFile = string.Empty;

            // Initialize
            _wait2Minutes = new TimeSpan(0, 0, 2, 0);

            // The connection state is held as an int (0 or 1) so that Interlocked.Exchange can
            // switch it atomically. IsConnected reads it as 1 meaning connected.
            _isConnectedToAcquisitionService = AcquisitionConstants.ServiceDisconnected;
        }
        
        ~AcquisitionManager()
        {
            Dispose();
        }

        #endregion Constructors

        #region Event Handlers

        /// <summary>
        /// Request to show an error message that occurred while connecting to the Acquisition Service
        /// </summary>
        public event EventHandler<string> RequestShowErrorMessage;

        /// <summary>
        /// Event to notify that we have connected to the Acquisition Service
        /// </summary>
        public event EventHandler<string> RequestConnectFinishedNotification;

        /// <summary>
        /// Event to notify that the Acquisition Service is restarting 
        /// </summary>
        public event Action<string> RefreshRestartAcquisitionServiceStatus;

        /// <summary>
        /// Event raised whenever the monitor defined by MonitorServiceName has transitioned its running state. 
        /// This event is fired regardless of the initial state at the time the watcher was started.
        /// </summary>
        public event Action FoundationServicesStateChanged;

        #endregion Event Handlers

        #region Public Proprties

        /// <summary>
        /// Gets the active named instrument configuration.
        /// </summary>
        public string ActiveNamedInstrumentConfiguration
        {
            get { return _activeNamedInstrumentConfiguration; }
        }

        /// <summary>
        /// Gets a value indicating whether any devices are configured.
        /// </summary>
        public bool AnyConfiguredDevices { get; private set; }

        /// <summary>
        /// Gets or sets the sequence file in process.
        /// </summary>
        public string InProcessSeqFile { get; set; }

        /// <summary>
        /// Gets a value indicating whether we are connected to the Acquisition Service.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnectedToAcquisitionService == AcquisitionConstants.ServiceConnected; }
        }

        /// <summary>
        /// Gets or sets the last completed raw file.
        /// </summary>
        public string LastCompletedRawFile { get; set; }

        /// <summary>
        /// Gets or sets the last completed sequence file.
        /// </summary>
        public string LastCompletedSeqFile { get; set; }

        /// <summary>
        /// Gets or sets the last reprocessed sequence file.
        /// </summary>
        public string LastReprocessedSeqFile { get; set; }

        /// <summary>
        /// Gets or sets the last used instrument method file.
        /// </summary>
        public string LastUsedInstrumentMethodFile { get; set; }

        /// <summary>
        /// Gets or sets the device error message.
        /// </summary>
        public string DeviceErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the current acquisition sequence information.
        /// </summary>
        public AcquisitionSequenceInfo CurrentAcquisitionSeqInfo { get; set; }

        /// <summary>
        /// This returns true when any device in the last cached status is in Error. It does not
        /// poll the devices.
        /// </summary>
        public bool AreAnyInstrumentsInError
        {
            get
            {
                if (_lastDeviceStatusInfo != null)
                {
                    return _lastDeviceStatusInfo.Any(devices => devices.DeviceStatus == DeviceStatusEnum.Error);
                }
                return false;
            }
        }

        #endregion Public Proprties

        /// <summary>
        /// This is async void: callers cannot await it, and it returns before the remote Disconnect
        /// finishes. The connected flag and the service reference are cleared first, so other calls
        /// see the manager as disconnected at once.
        /// </summary>
        public async void DisconnectFromAcquisitionService()
        {
            AnyConfiguredDevices = false;
            // The service reference is cleared before the remote call, even when the manager was
            // not connected, so a connect made while that call runs keeps its own reference.
            _acqService = null;
            if (IsConnected)
            {
                // The flag is cleared before the remote call, so a failing or slow Disconnect
                // still leaves the manager marked as disconnected.
                Interlocked.Exchange(ref _isConnectedToAcquisitionService, AcquisitionConstants.ServiceDisconnected);
                await Task.Run(() =>
                {
                    try
                    {
                        AcquisitionService.Disconnect(_computerName, _tcpPort);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Error removing acquisition monitor: " + ex.ToMessageAndCompleteStacktrace());
                    }
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Dispose runs only once. It is also reached from the finalizer, which calls
        /// DisconnectFromAcquisitionService and therefore touches other objects during
        /// finalization.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                // This starts an asynchronous disconnect that Dispose does not wait for.
                DisconnectFromAcquisitionService();
                _serviceUtility.Dispose();
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        ///  Gets the first configured auto sampler device name from the device status information.
        /// </summary>
        /// <returns>Auto sampler device name.</returns>
        public async Task<string> GetConfiguredAutosamplerDevice()
        {
            var availableAutoSamplers = await Task.Run(() => GetConfiguredDeviceByType(DeviceTypes.Autosampler)).ConfigureAwait(false);
            var configuredAutoSampler = string.Empty;
            if (availableAutoSamplers == null || availableAutoSamplers.Count <= 0)
            {
                return configuredAutoSampler;
            }

            var configDevice = availableAutoSamplers.FirstOrDefault();
            if (null != configDevice)
            {
                configuredAutoSampler = configDevice;
            }

            return configuredAutoSampler;
        }

        /// <summary>
        /// Gets the all devices status information asynchronously for the specified named instrument configuration.
        /// </summary>
        /// <param name="namedInstrumentConfiguration">
        /// The named instrument configuration of the instrument for which the device statuses are returned.
        /// </param>
        /// <returns>
        /// A task value that represents an array of DeviceDetailStatus objects that contain the device
        /// status information.
        /// </returns>
        public async Task<IList<DeviceDetailStatus>> GetDeviceStatusInfo(string namedInstrumentConfiguration)
        {
            // The named configuration argument is not used; the status comes from the current
            // system monitor connection. This call also replaces the cached device status.
            return await Task.Run(async () => await GetDeviceStatusInformation()).ConfigureAwait(false);
        }

        /// <summary>
        /// Get Run State Model Info
        /// </summary>
        /// <param name="refresh">refresh</param>
        /// <param name="instrumentName">instrumentName</param>
        /// <returns>task of run state model info</returns>
        public async Task<RunStateModelInfo> GetRunStateInfo(bool refresh, string instrumentName)
        {
            // This returns null when not connected and also when the remote call throws. The
            // exception is logged.
            return !IsConnected ? null : await Task.Run(() =>
            {
                try
                {
                    return _experimentClient.GetExperimentAcqRunStateInfo();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex);
                }

                return null;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Get sample info for given sequence id and sample id.
        /// </summary>
        /// <param name="sequenceId">The sequence ID.</param>
        /// <param name="sampleId">The sample ID.</param>
        /// <returns>The sample information, or null if not connected.</returns>
        public async Task<SampleInformationModel> GetSampleInformation(Guid sequenceId, Guid sampleId)
        {
            // Blocking on Result inside Task.Run keeps the caller off the blocking wait. A failure
            // surfaces as an AggregateException.
            return !IsConnected ? null : await Task.Run(() => _sequenceDataClient.GetSample(sequenceId, sampleId).Result).ConfigureAwait(false);
        }

        /// <summary>
        /// Get Sequence information from the Acquisition Service
        /// </summary>
        /// <returns>AcqInfo.SeqInfo or null</returns>
        public async Task<AcquisitionSequenceInfo> GetSequenceInfo(Guid sequenceId, string instrumentName)
        {
            return !IsConnected ? null : await Task.Run(() => _sequenceDataClient.GetSequenceDetails(sequenceId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the sequence queue.
        /// </summary>
        /// <param name="instrumentName">The instrument name.</param>
        /// <returns>Sequence IDs of the queued sequences</returns>
        public async Task<Guid[]> GetSequenceQueue(string instrumentName = "")
        {
            // Here Task.Run unwraps the inner Task<Guid[]>. On error the result is an empty array
            // instead of an exception, and this happens whether or not the manager is connected.
            return await Task.Run(() =>
            {
                try
                {
                    return _sequenceDataClient.GetSequenceQueue();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex);
                    return Task.FromResult(new Guid[0]);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Verify that the acquisition has the Pause state
        /// </summary>
        /// <returns>true or false</returns>
        public async Task<bool> IsPaused()
        {
            // This returns false when not connected, without calling the service.
            return IsConnected && await Task.Run(() => _experimentClient.IsPausedExperimentAcqService()).ConfigureAwait(false);
        }

        /// <summary>
        /// Pause the Acquisition Service using ExperimentClient
        /// </summary>
        /// <returns>true or false</returns>
        public async Task<bool> Pause()
        {
            return IsConnected && await Task.Run(() => _experimentClient.PauseExperimentAcqService()).ConfigureAwait(false);
        }

        /// <summary>
        /// Resume the Acquisition Service using ExperimentClient
        /// </summary>
        /// <returns>true or false</returns>
        public async Task<bool> Resume()
        {
            return IsConnected && await Task.Run(() => _experimentClient.ResumeExperimentAcqService()).ConfigureAwait(false);
        }

        /// <summary>
        /// This is fire-and-forget: it does nothing when disconnected, and exceptions from the
        /// client are not seen by the caller.
        /// </summary>
        public async void SetAllDevicesOperationMode(DeviceOperatingModeEnum operatingMode)
        {
            if (IsConnected)
            {
                await Task.Run(() => _systemMonitorClient.SetAllDevicesOperatingMode(operatingMode)).ConfigureAwait(false);
            }
        }

        public async void SetDeviceOperatingMode(string deviceName, DeviceOperatingModeEnum operatingMode)
        {
            if (IsConnected)
            {
                await Task.Run(() => _systemMonitorClient.SetDeviceOperatingMode(deviceName, operatingMode)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Remove the specified sample from the sequence. If the sequence is
        /// currently running, then pass an empty ID to remove the currently
        /// running sample.
        /// </summary>
        /// <param name="seqId">The sequence ID.</param>
        /// <param name="sampleId">The sample ID — or Guid.Empty to remove the currently-running sample.</param>
        public async void RemoveSample(Guid seqId, Guid sampleId)
        {
            if (IsConnected)
            {
                await Task.Run(() =>
                {
                    _sequenceDataClient.RemoveSample(seqId, sampleId);
                }).ConfigureAwait(false);
            }
        }

        public async void RemoveSamples(Guid seqId, Guid[] sampleIds)
        {
            if (IsConnected)
            {
                await Task.Run(() =>
                {
                    _sequenceDataClient.RemoveSamples(seqId, sampleIds);
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Remove the specified sequence from the unacquired queue.
        /// </summary>
        /// <param name="sequenceId">The sequence ID.</param>
        /// <returns>True, if we are able to remove the sequence from the queue.</returns>
        public async Task<bool> RemoveSequence(Guid sequenceId)
        {
            return IsConnected && await Task.Run(() => _sequenceDataClient.RemoveSequence(sequenceId)).ConfigureAwait(false);
        }

        /// <summary>
        /// This method to request the Acquisition Service to start the acquisition 
        /// </summary>
        /// <returns>Service client status indicating whether start was accepted.</returns>
        public async Task<bool> Start()
        {
            // This returns false when disconnected or when the service refuses to start. Only a
            // refusal is logged.
            return IsConnected && await Task.Run(async () =>
            {
                if (!await _experimentClient.StartRunExperimentAcqService().ConfigureAwait(false))
                {
                    _logger.LogError("Acquisition service is not able to start the acquisition.");
                    return false;
                }
                return true;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// This method to request the Acquisition Service to stop the acquisition 
        /// </summary>
        /// <returns>Service client status indicating whether stop was accepted.</returns>
        public async Task<bool> Stop()
        {
            // This returns false when disconnected or when the service refuses to stop. Only a
            // refusal is logged.
            return IsConnected && await Task.Run(async () =>
            {
                if (!await _experimentClient.StopRunExperimentAcqService().ConfigureAwait(false))
                {
                    _logger.LogError("Acquisition service is not able to stop the acquisition.");
                    return false;
                }
                return true;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Submit a sequence to the acquisition service for processing.
        /// </summary>
        /// <param name="experimentSettingsModel">The experimentSettingsModel data which need to send to Acquisition service.</param>
        /// <param name="sequenceData">This sequenceData value is used for sending data to CFR report.</param>
        /// <param name="selectedTrayName">The tray name that user like to run according to the instrument.</param>
        /// <returns>True if the sequence is submitted and accepted.</returns>
        public bool SubmitSequence(ExperimentSettingsModel experimentSettingsModel, ISequenceData sequenceData, string selectedTrayName)
        {
            // The CFR audit data records both the Windows account running the process and the user
            // name given in the experiment settings.
            // CFR auditing data.
            CfrAuditData cfrAuditData;
            using (var windowsIdentity = WindowsIdentity.GetCurrent())
            {
                cfrAuditData = new CfrAuditData(windowsIdentity.Name, experimentSettingsModel.UserName,
                    Environment.MachineName, AppStrings.ApplicationName, _auditTrailManager.DatasetName, string.Empty);
            }

            // No valid instrument selected so quit.
            if (string.IsNullOrWhiteSpace(ActiveNamedInstrumentConfiguration))
            {
                return false;
            }

            // StartRowNumber is one-based and becomes a zero-based index here, clamped so that a
            // row of 0 or below starts at the first sample. For example, a start row of 3 gives
            // index 2.
            var zeroStartSeqLine = Math.Max(0, experimentSettingsModel.StartRowNumber - 1);
            // This is the number of rows to take, counted from the zero-based start. For rows 3 to
            // 10 it gives 10 - 2 = 8 rows, which are indices 2 to 9. When the start is index 0
            // both arguments are equal, so the count is EndRowNumber.
            var rowCount = Math.Min(experimentSettingsModel.EndRowNumber, experimentSettingsModel.EndRowNumber - zeroStartSeqLine);

            var seqParameters = new AcquisitionParameters(experimentSettingsModel.UserName, experimentSettingsModel.StartWhenReady,
                experimentSettingsModel.SystemPowerScheme.ToDeviceOperatingMode(), experimentSettingsModel.AcquisitionDevices,
                experimentSettingsModel.NamedInstConfgSelectedIndex, selectedTrayName, sequenceData.Info.UserLabel)
            {
                OriginalSequenceFileName = sequenceData.SequenceFileName,
                PreAcquisitionProgram = new Foundation.Acquisition.Program(experimentSettingsModel.PreAcquisitionProgram,
                    experimentSettingsModel.PreAcquisitionSynchronous),
                PostAcquisitionProgram = new Foundation.Acquisition.Program(experimentSettingsModel.PostAcquisitionProgram,
                    experimentSettingsModel.PostAcquisitionSynchronous),
                FinalDestinationFolder = string.Empty
            };

            // Build the Acquisition sample.
            var acqSamples = new AcquisitionSampleCollection();
            var cfrSampleInfoObject = sequenceData.Samples;
            var seqFolder = Path.GetDirectoryName(sequenceData.SequenceFileName);

            // Samples are built only when the requested range fits inside the sequence. If the
            // range runs past the end, no samples are added, but the sequence is still submitted
            // with an empty sample collection.
            if (zeroStartSeqLine >= 0 && zeroStartSeqLine + rowCount <= cfrSampleInfoObject.Count)
            {
                // Get the startup/shutdown methods from the Default method for the instrument.
                var startupMethod = experimentSettingsModel.StartupInstrumentMethod;
                AcquisitionSample startupSample = null;
                if (!string.IsNullOrEmpty(startupMethod))
                {
                    startupSample = new AcquisitionSample(startupMethod)
                    {
                        IsStartUpMethod = true,
                        Comment = DeviceAndRunStateInfoStrings.StartupMethod,
                        Path = seqFolder
                    };
                }

                var shutdownMethod = experimentSettingsModel.ShutdownInstrumentMethod;
                AcquisitionSample shutdownSample = null;
                if (!string.IsNullOrEmpty(shutdownMethod))
                {
                    shutdownSample = new AcquisitionSample(shutdownMethod)
                    {
                        IsShutDownMethod = true,
                        Comment = DeviceAndRunStateInfoStrings.ShutdownMethod,
                        Path = seqFolder
                    };
                }

                // Create Acquisition Sample list from the specified user samples. Empty vial
                // positions at the end of the range are left out, so the shutdown sample follows
                // the last row that has a path.
                var lastRowNumber = zeroStartSeqLine + rowCount - 1;
                while (lastRowNumber >= zeroStartSeqLine && null == cfrSampleInfoObject[lastRowNumber].Path) { lastRowNumber--; }
                // Row numbers given to converted samples are one-based and count only rows that
                // have a path. Skipped empty vials do not use up a number.
                var rowNumber = zeroStartSeqLine + 1;

                for (var rowIndex = zeroStartSeqLine; rowIndex <= lastRowNumber; rowIndex++)
                {
                    // A null Path marks an empty vial position.
                    if (null == cfrSampleInfoObject[rowIndex].Path)
                    {
                        // Empty vial position -- ignore.
                        continue;
                    }

                    // Convert the source sample (which already has the right path).
                    var sample = cfrSampleInfoObject[rowIndex].ConvertSample(rowNumber++);
                    // Each converted sample gets a fresh Id, so submitting the same sequence twice
                    // never reuses sample IDs.
                    sample.Id = Guid.NewGuid();

                    // If we are at the first sample, add the startup sample if any.
                    if (acqSamples.Count == 0 && startupSample != null)
                    {
                        // The startup sample goes ahead of the first user sample. It receives its
                        // Id only when it is actually added.
                        startupSample.Id = Guid.NewGuid();
                        acqSamples.Add(startupSample);
                    }

                    // Add the sample to the samples that we are going to process.
                    acqSamples.Add(new AcquisitionSample(sample));

                    // If we are at the end, add the shutdown sample if any.
                    if (rowIndex == lastRowNumber && shutdownSample != null)
                    {
                        // The shutdown sample goes after the last user sample, so the run order is
                        // startup, samples, shutdown.
                        shutdownSample.Id = Guid.NewGuid();
                        acqSamples.Add(shutdownSample);
                    }
                }
            }

            var sequencePrivateMetadata = new OtherSubmitSequenceData()
            {
                StartSequenceRowNumber = experimentSettingsModel.StartRowNumber,
                EndSequenceRowNumber = experimentSettingsModel.EndRowNumber,
                QualitativeProcess = experimentSettingsModel.UseQualitativeProcess,
                QuantitativeProcess = experimentSettingsModel.UseQuantitativeProcess,
                Reports = experimentSettingsModel.GenerateReports,
                Programs = experimentSettingsModel.UsePrograms,
                QuantitativeSummary = experimentSettingsModel.UseQuantitativeSummaryProcess,
                IsAcquireXSubmission = experimentSettingsModel.IsAcquireXSubmission,
            };

            // Now create the sequence object we are going to send to the acquisition service.
            var acqSequence = new AcquisitionSequence(Path.GetFileNameWithoutExtension(sequenceData.SequenceFileName), acqSamples, seqParameters)
            {
                ApplicationName = AppStrings.ApplicationName,
                BracketType = sequenceData.Info.Bracket,
                SequencePrivateMetadataJson = sequencePrivateMetadata.Serialize()
            };

            // _acqService is only assigned after a successful connect and is set to null again on
            // disconnect; without it the sequence is not submitted.
            return _acqService?.SubmitSequence(_activeNamedInstrumentConfiguration, acqSequence, experimentSettingsModel.Priority,
                false, cfrAuditData) ?? false;
        }

        #region Device Status

        /// <summary>
        /// Verify if all the instruments are ready
        /// </summary>
        /// <param name="devicesModelInfo">Instrument info of the specified instrument</param>
        /// <returns>true if the instruments are ready</returns>
        public bool AreInstrumentsReady(out DeviceDetailStatus[] devicesModelInfo)
        {
            // Any device in one of these states makes the whole set "not ready". The result is
            // based only on the cached status from the last poll.
            var requiredStatus = new[] { DeviceStatusEnum.NotReady, DeviceStatusEnum.Error, DeviceStatusEnum.Initializing, DeviceStatusEnum.OffLine, DeviceStatusEnum.Paused, DeviceStatusEnum.Warmup};
            // The devices that block readiness are returned through devicesModelInfo.
            return !AreAnyDevicesInTheseStates(_lastDeviceStatusInfo, requiredStatus, out devicesModelInfo);
        }

        /// <summary>
        /// Verify if any of the instruments are in Standby or Off mode
        /// </summary>
        /// <param name="devicesModelInfo">Instrument info of the specified instrument</param>
        /// <returns>True if the any of the instruments are in standby</returns>
        public bool AreAnyInstrumentsInStandByOff(out DeviceDetailStatus[] devicesModelInfo)
        {
            var requiredStatus = new[] { DeviceStatusEnum.Off, DeviceStatusEnum.StandBy };
            return AreAnyDevicesInTheseStates(_lastDeviceStatusInfo, requiredStatus, out devicesModelInfo);
        }

        /// <summary>
        /// Method to upadte the last device status information.
        /// </summary>
        /// <param name="deviceStatus">The device status model.</param>
        public void UpdateTheLastDeviceStatusInfo(DeviceDetailStatus deviceStatus)
        {
            if (null == deviceStatus || null == _lastDeviceStatusInfo || _lastDeviceStatusInfo.Length == 0)
            {
                return;
            }

            // find there device name in our last device status array
            var name = deviceStatus.Name;
            // Names are matched with ordinal string equality.
            var idx = Array.FindIndex(_lastDeviceStatusInfo, l => l.Name == name);
            if (idx >= 0)
            {
                _lastDeviceStatusInfo[idx] = deviceStatus;
            }
        }

        #endregion Device Status

        #region Simulator

        /// <summary>
        /// Whether the MS Simulator instrument has been configured or not.
        /// </summary>
        /// <returns>returns true if configured.</returns>
        public bool IsMsSimulatorConfigured()
        {
            // Verify that the MsSimulator is the specified device
            return _lastDeviceStatusInfo != null && _lastDeviceStatusInfo.Any(devices => devices.Name == MsSimulatorName);
        }

        /// <summary>
        /// Whether SII simulation mode is enabled and the SII instrument is configured.
        /// </summary>
        /// <returns>returns true if configured.</returns>
        public bool IsSiiSimulationConfigured()
        {
            // A missing or unparseable setting counts as false.
            bool.TryParse(ConfigurationManager.AppSettings["AcqxUseSiiSimulationMode"], out bool isUseSimulator);

            return isUseSimulator && _lastDeviceStatusInfo != null && _lastDeviceStatusInfo.Any(devices => devices.Name == SiiXcaliburName);
        }

        /// <summary>
        /// This reads the simulator pickup folder from the 32-bit registry view under HKLM. It
        /// returns an empty string when the key or value is missing or blank.
        /// </summary>
        public string GetSimSourceDataLocation()
        {
            var regEntryKey = Registry.LocalMachine.OpenSubKey(RegTopLevelMsSimulatorKey);
            var dataLocation = regEntryKey?.GetValue(RegSimSourceLocationKey) as string;
            regEntryKey?.Dispose();
            if (!string.IsNullOrWhiteSpace(dataLocation))
            {
                return dataLocation;
            }

            return string.Empty;
        }

        #endregion Simulator

        #region Monitor Acquisition Service

        /// <summary>
        /// This cancels any earlier monitor before starting a new one. An earlier loop that is
        /// already running stops before its next attempt, without disconnecting.
        /// </summary>
        public void MonitorAcquisitionServiceStartEvent(bool isResumedState)
        {
            // new monitor
            _monitorAcquisitionServiceStartEventTokenSource?.Cancel(false);
            _monitorAcquisitionServiceStartEventTokenSource = new CancellationTokenSource();

            RefreshRestartAcquisitionServiceStatus?.Invoke(isResumedState
                ? AcquisitionServiceStrings.AcqSvcResumed
                : AcquisitionServiceStrings.AcqSvcStopped);

            // pause to let the Acquisition Service to be ready to restart
            Thread.Sleep(_2SecTimeSpan);

            var cancellationToken = _monitorAcquisitionServiceStartEventTokenSource.Token;
            Task.Run(() =>
            {
                var isSucceeded = false;
                // The loop retries until a connect succeeds or a newer monitor cancels it. Each
                // failure waits about five seconds.
                while (!isSucceeded && !cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        _logger?.LogInformation("[AcquisitionManager.MonitorAcquisitionServiceStartEvent] ***Start***");

                        using (var serviceController = new ServiceController(AcquisitionServiceName))
                        {
                            RefreshRestartAcquisitionServiceStatus?.Invoke(AcquisitionServiceStrings.AcqSvcWaitingForConnection);
                            // This waits with no timeout until the service reports Running.
                            serviceController.WaitForStatus(ServiceControllerStatus.Running);

                            RefreshRestartAcquisitionServiceStatus?.Invoke(AcquisitionServiceStrings.AcqSvcConnecting);
                            // This blocks on the connect result inside the background task. The
                            // connect itself gives up after two minutes.
                            isSucceeded = ConnectToAcquisitionServiceEx(_wait2Minutes).Result;

                            if (isSucceeded)
                            {
                                _logger?.LogInformation("[AcquisitionManager.MonitorAcquisitionServiceStartEvent] Reload auto sampler provider");
                                // Listeners are told about the change first, and then autosampler
                                // data is reloaded against the new connection.
                                OnMonitorServiceStateChanged();
                                _autosamplerProvider.Reload();
                            }
                        }
                    }
                    catch (OperationCanceledException ex)
                    {
                        _logger?.LogError(ex);
                    }
                    catch (ArgumentException ex)
                    {
                        _logger?.LogError(ex);
                    }
                    catch (Win32Exception ex)
                    {
                        _logger?.LogError(ex);
                    }
                    catch (InvalidOperationException ex)
                    {
                        _logger?.LogError(ex);
                    }
                    catch (System.Exception ex)
                    {
                        _logger?.LogError(ex);
                    }
                    finally
                    {
                        if (!isSucceeded && !cancellationToken.IsCancellationRequested)
                        {
                            var waitCacheMsg = AcquisitionServiceStrings.AcqSvcServiceBusy;
                            RefreshRestartAcquisitionServiceStatus?.Invoke(waitCacheMsg);

                            _logger?.LogError("[AcquisitionManager.MonitorAcquisitionServiceStartEvent] Not able to connect to acquisition service, will retry it in 5 seconds");

                            // let the user some time to view the status.
                            for (var retryCount = 0; retryCount < ConnectionRetryCount; retryCount++)
                            {
                                Thread.Sleep(_1SecTimeSpan);
                                waitCacheMsg += "..";
                                RefreshRestartAcquisitionServiceStatus?.Invoke(waitCacheMsg);
                            }
                            // Local connection state is reset before the next attempt.
                            DisconnectFromAcquisitionService();
                        }

                        _logger?.LogInformation("[AcquisitionManager.MonitorAcquisitionServiceStartEvent] ***End***");
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Get the Service Status of the MonitorService using ServiceUtility
        /// </summary>
        /// <returns>true or false</returns>
        public bool IsMonitorServiceRunning()
        {
            // A timeout of 0 is passed, so this returns the current state without waiting.
            return _serviceUtility?.IsServiceRunning(MonitorServiceName, 0) ?? false;
        }

        /// <summary>
        /// Verify whether the Acquisition service is paused
        /// </summary>
        /// <returns>true or false</returns>
        public bool IsAcquisitionServicePaused()
        {
            return _serviceUtility?.IsServicePaused(AcquisitionServiceName) ?? false;
        }

        /// <summary>
        /// Verify whether the Acquisition service is stopped
        /// </summary>
        /// <returns>true or false</returns>
        public bool IsAcquisitionServiceStopped()
        {
            return _serviceUtility?.IsServiceStopped(AcquisitionServiceName) ?? false;
        }

        /// <summary>
        /// Estalish the acquisition service connection with time-out.
        /// </summary>
        /// <param name="timeout">A time interval that represents the number of milliseconds to wait,
        /// or a time interval that represents -1 milliseconds to wait indefinitely.</param>
        public void ConnectToAcquisitionService(TimeSpan timeout)
        {
            if (IsConnected)
            {
                _logger?.LogInformation("AcquisitionManager:ConnectToAcquisitionService: Already connected");
                return;
            }

            Task.Run(() =>
            {
                _logger?.LogInformation("AcquisitionManager:ConnectToAcquisitionService: Establishing acquisition service connection: Enter");

                using (var cancellationTokenSource = new CancellationTokenSource(timeout))
                {
                    var errorMsg = string.Empty;

                    try
                    {
                        // If the timeout passes, the caller stops waiting, but the connect attempt
                        // can keep running in the background.
                        Task.Run(() => EstablishAcquisitionServiceConnection(), cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        errorMsg = "Timeout: " + ErrorStrings.AcqServiceNotAvailable;
                    }
                    catch (AggregateException ex)
                    {
                        // Only the first inner exception message is kept.
                        errorMsg = ex.Flatten().InnerException?.Message ?? string.Empty;
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                    }

                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        // Failed connect to acquisitionService.
                        _logger?.LogError("AcquisitionManager:ConnectToAcquisitionService: Error: " + errorMsg);

                        // The error handlers run asynchronously, each one of them.
                        Task.Run(() => RequestShowErrorMessage?.Invoke(this, errorMsg));
                        MonitorAcquisitionServiceStartEvent(false);
                    }

                    // Notify the user control that we have finished connecting to the Acquisition Service
                    if (RequestConnectFinishedNotification != null)
                    {
                        // Listeners run in parallel through DynamicInvoke, so the order is not
                        // fixed and a handler that throws makes ForEach throw.
                        Parallel.ForEach(RequestConnectFinishedNotification.GetInvocationList(), listener =>
                        {
                            listener?.DynamicInvoke(this, errorMsg);
                        });
                    }

                    _logger?.LogInformation("AcquisitionManager:ConnectToAcquisitionService: Establishing acquisition service connection: Exit");
                }
            });
        }

        #endregion Monitor Acquisition Service

        public string[] GetInstalledDeviceNames()
        {
            try
            {
                return ConfigInfo.GetAllDeviceNames();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }

            return new string[0];
        }

        #region Private Methods

        /// <summary>
        /// Verify if the any of the devices are one of the specified states
        /// </summary>
        /// <param name="devices">Array of device info to check for the required states</param>
        /// <param name="requiredStates">Array of required states that you want to return</param>
        /// <param name="results">An array of device info that satisfy the required states</param>
        /// <returns>True if we have found devices with the required states else false</returns>
        private bool AreAnyDevicesInTheseStates(DeviceDetailStatus[] devices, DeviceStatusEnum[] requiredStates, out DeviceDetailStatus[] results)
        {
            var returnResults = new List<DeviceDetailStatus>();

            // The list passed in must not be null; a null array throws here.
            foreach (var device in devices)
            {
                foreach (var requiredState in requiredStates)
                {
                    if (device.DeviceStatus == requiredState)
                    {
                        returnResults.Add(device);
                        break;
                    }
                }
            }

            results = returnResults.ToArray();

            return (results.Length > 0);
        }

        private void EstablishAcquisitionServiceConnection()
        {
            var errorMessage = string.Empty;
            _logger?.LogInformation("AcquisitionManager:EstablishAcquisitionServiceConnection: Enter");

            try
            {
                // The configured-device flag is set before the connect and stays set even if the
                // connect fails.
                AnyConfiguredDevices = GetCurrentConfigDevices() > 0;
                // Passing -1 as the port selects the default port.
                var started = EstablishAcquisitionServiceConnection("localhost", -1, true);

                if (started)
                {
                    _logger?.LogInformation("AcquisitionManager:EstablishAcquisitionServiceConnection: Connected to Acquisition Service");
                }
                else
                {
                    errorMessage = "Acquisition service is unavailable";
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            finally
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    _logger?.LogError("AcquisitionManager:EstablishAcquisitionServiceConnection: Errors: " + errorMessage);
                    // Any failure turns into a plain Exception carrying only the message, which
                    // callers read back.
                    throw new Exception(errorMessage);
                }
            }

            _logger?.LogInformation("AcquisitionManager:EstablishAcquisitionServiceConnection: Exit");
        }

        /// <summary>
        /// Connect to the Acquisition Service for the specified localhost or IP-Address
        /// </summary>
        /// <param name="computerName">Computer name of the Acquisition Service to connect</param>
        /// <param name="tcpPort">Port number that the TCP server is using for communications</param>
        /// <param name="shouldThrowExceptionOnError">Throw the exception if any.</param>
        /// <returns>True if successfully connect to the acquisitionService</returns>
        private bool EstablishAcquisitionServiceConnection(string computerName, int tcpPort, bool shouldThrowExceptionOnError)
        {
            var errorMessages = new StringBuilder();
            var isEnsuredConnection = false;
            IAcquisition acquisition = null;

            _computerName = string.IsNullOrEmpty(computerName) ? "localhost" : computerName;
            // -1 means the default port, 9920.
            _tcpPort = (tcpPort == -1) ? 9920 : tcpPort;

            // Any existing connection is dropped before reconnecting. That disconnect runs
            // asynchronously.
            if (IsConnected) { DisconnectFromAcquisitionService(); }

            try
            {
                acquisition = AcquisitionService.GetServer(_computerName);
                var instrumentNames = GetInstrumentNames();

                if (acquisition == null)
                {
                    _logger.LogError("ConnectToAcquisitionService: AcquisitionService.GetServer() - returned NULL but did not cause an Exception");
                    errorMessages.Append(ErrorStrings.AcqServiceNotAvailable);
                }
                else
                {
                    try
                    {
                        if (instrumentNames == null)
                        {
                            errorMessages.Append(ErrorStrings.AcqServiceNotAvailable);
                        }
                        else if (instrumentNames.Length == 0)
                        {
                            _logger.LogError("ConnectToAcquisitionService: There is no instrument configured.");
                            errorMessages.Append("There is no instrument configured.\n");
                        }
                        else
                        {
                            // Only the first configured instrument is used as the active
                            // configuration.
                            _activeNamedInstrumentConfiguration = instrumentNames[0];
                            isEnsuredConnection = true;
                        }
                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        _logger.LogError("ConnectToAcquisitionService: acquisitionService.GetInstrumentNames() - Exception thrown\n" + ex.ToMessageAndCompleteStacktrace());
                        errorMessages.Append(ErrorStrings.AcqServiceNotAvailable);
                    }
                }
            }
            catch (SystemException ex)
            {
                _logger.LogError("ConnectToAcquisitionService: acquisitionService.GetServer() - Exception thrown\n" + ex.ToMessageAndCompleteStacktrace());
                errorMessages.Append(ErrorStrings.AcqServiceNotAvailableRetry);
            }
            catch (Exception ex)
            {
                _logger.LogError("ConnectToAcquisitionService: acquisitionService.GetServer() - Exception thrown\n" + ex.ToMessageAndCompleteStacktrace());
                errorMessages.Append(ErrorStrings.AcqServiceNotAvailableRetry);
            }

            // Check for any errors on connect
            if (errorMessages.Length > 0)
            {
                // On failure the manager is left disconnected. The return value is false whether
                // or not an exception is thrown.
                DisconnectFromAcquisitionService();
                if (shouldThrowExceptionOnError)
                {
                    throw (new Exception(errorMessages.ToString()));
                }
            }
            else
            {
                _acqService = acquisition;
                // The service reference is set before the connected flag, so a caller that sees
                // IsConnected can use _acqService.
                Interlocked.Exchange(ref _isConnectedToAcquisitionService, AcquisitionConstants.ServiceConnected);
            }

            return isEnsuredConnection;
        }

        /// <summary>
        /// This method to retrieve the configured instrument names from the system monitor.
        /// </summary>
        /// <returns>Instrument names, or an empty array</returns>
        private string[] GetInstrumentNames()
        {
            // This blocks on the remote call. A null system info yields an empty array, which the
            // caller reports as no configured instrument.
            var systemInfoModel = _systemMonitorClient.GetSystemInformation().Result;
            return systemInfoModel?.Instruments.Select(inst => inst.Name).ToArray() ?? new string[0];
        }

        private async Task<IList<string>> GetConfiguredDeviceByType(DeviceTypes deviceType)
        {
            var devStatusInfo = new List<DeviceDetailStatus>();

            if (IsConnected)
            {
                var deviceStatusInformation = await GetDeviceStatusInformation();
                devStatusInfo.AddRange(deviceStatusInformation.Where(dev => dev.DeviceType == deviceType));
            }

            var configuredDevices = new List<string>();
            foreach (var deviceInfo in devStatusInfo)
            {
                configuredDevices.Add(deviceInfo.Name);
            }

            return configuredDevices;
        }

        private async Task<DeviceDetailStatus[]> GetDeviceStatusInformation()
        {
            // Every call replaces the shared cache. When disconnected the cache becomes empty, so
            // readiness and simulator checks then see no devices.
            return this._lastDeviceStatusInfo = IsConnected ? await _systemMonitorClient.GetAllDevicesStatus() : new DeviceDetailStatus[0];
        }

        /// <summary>
        /// This version connects only when the service is already running, waiting up to
        /// StartServiceTimeout for it. Unlike ConnectToAcquisitionService it does not start the
        /// restart monitor on failure; the result is just the connected flag.
        /// </summary>
        private async Task<bool> ConnectToAcquisitionServiceEx(TimeSpan timeout)
        {
            return await Task.Run(() =>
            {
                _logger?.LogInformation("AcquisitionManager:ConnectToAcquisitionService: Establishing acquisition service connection: Enter");

                var isServiceRunning = _serviceUtility?.IsServiceRunning(AcquisitionServiceName, StartServiceTimeout) ?? false;

                if (IsConnected)
                {
                    _logger?.LogInformation("AcquisitionManager:ConnectToAcquisitionService: Already connected");
                }
                else if (!isServiceRunning)
                {
                    _logger?.LogWarning("[AcquisitionManager:ConnectToAcquisitionService] Acquisition Service is not running");
                }
                else
                {
                    using (var cancellationTokenSource = new CancellationTokenSource(timeout))
                    {
                        var errorMsg = string.Empty;

                        try
                        {
                            Task.Run(() => EstablishAcquisitionServiceConnection(), cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            errorMsg = "Timeout: " + ErrorStrings.AcqServiceNotAvailable;
                        }
                        catch (AggregateException ex)
                        {
                            errorMsg = ex.Flatten().InnerException?.Message ?? string.Empty;
                        }
                        catch (Exception ex)
                        {
                            errorMsg = ex.Message;
                        }

                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            // Failed connect to acquisitionService.
                            _logger?.LogError("AcquisitionManager:ConnectToAcquisitionService: Error: " + errorMsg);
                        }

                        // Notify the user control that we have finished connecting to the Acquisition Service
                        if (RequestConnectFinishedNotification != null)
                        {
                            Parallel.ForEach(RequestConnectFinishedNotification.GetInvocationList(), listener =>
                            {
                                listener?.DynamicInvoke(this, errorMsg);
                            });
                        }

                        _logger?.LogInformation("AcquisitionManager:ConnectToAcquisitionService: Establishing acquisition service connection: Exit");
                    }
                }

                return IsConnected;
            }).ConfigureAwait(false);
        }

        private void OnMonitorServiceStateChanged()
        {
            FoundationServicesStateChanged?.Invoke();
        }

        #endregion Private Methods

        #region Private Members

        private readonly ILogger _logger;
        private readonly IAuditTrailManager _auditTrailManager;
        private readonly ServiceUtility _serviceUtility;
        private readonly IAutosamplerProvider _autosamplerProvider;

        private readonly ISystemMonitorClient _systemMonitorClient;
        private readonly ISequenceDataClient _sequenceDataClient;
        private readonly IExperimentClient _experimentClient;
        private readonly ServiceClientHelper _serviceClientHelper;

        private readonly TimeSpan _wait2Minutes;
        private int _isConnectedToAcquisitionService;
        private CancellationTokenSource _monitorAcquisitionServiceStartEventTokenSource;
        private DeviceDetailStatus[] _lastDeviceStatusInfo;

        private readonly TimeSpan _1SecTimeSpan = TimeSpan.FromSeconds(1);
        private readonly TimeSpan _2SecTimeSpan = TimeSpan.FromSeconds(2);
        private int _tcpPort = -1;

        private IAcquisition _acqService;

        private string _activeNamedInstrumentConfiguration;

        private string _computerName;

        private bool _isDisposed;

        #endregion Private Members
    }
}
