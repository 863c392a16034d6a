/*
 * Carries the options chosen when a sequence is submitted: the user, the row range, the power
 * scheme, the pre- and post-acquisition programs, the processing and report flags, and the
 * priority. It is plain settable data with no validation.
 */
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants;
using BrimerelFisher.Foundation.Acquisition;

namespace Brimerel.Xcalibur.Common.Models.Experiment
{
    /// <summary>
    /// Settings with which a sequence is submitted.
    /// </summary>
    public class ExperimentSettingsModel
    {
        public string UserName { get; set; }

        public bool StartWhenReady { get; set; }

        /// <summary>
        /// AcquisitionExtensions.ToDeviceOperatingMode converts this value for the platform.
        /// </summary>
        public DeviceOperatingModeEnum SystemPowerScheme { get; set; }

        public string[] AcquisitionDevices { get; set; }

        public int NamedInstConfgSelectedIndex { get; set; }

        public string PreAcquisitionProgram { get; set; }

        public bool PreAcquisitionSynchronous { get; set; }

        public string PostAcquisitionProgram { get; set; }

        public bool PostAcquisitionSynchronous { get; set; }

        public string StartupInstrumentMethod { get; set; }

        public string ShutdownInstrumentMethod { get; set; }

        /// <summary>
        /// The example passes 1 here and 2 as the end row for its two-sample sequence.
        /// </summary>
        public int StartRowNumber { get; set; }

        public int EndRowNumber { get; set; }

        public bool UseQualitativeProcess { get; set; }

        public bool UseQuantitativeProcess { get; set; }

        public bool GenerateReports { get; set; }

        public bool UsePrograms { get; set; }

        public bool UseQuantitativeSummaryProcess { get; set; }

        public bool IsAcquireXSubmission { get; set; }

        public AcquisitionPriority Priority { get; set; }
    }
}
