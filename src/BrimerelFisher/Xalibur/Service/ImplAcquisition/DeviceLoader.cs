using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.Composition;
using System.Linq;

using Common = BrimerelFisher.UXLibrary.Common;
using Contract = BrimerelFisher.Xcalibur.Service.Contract;
using AcqLocalization = BrimerelFisher.Xcalibur.Localization.AcquisitionServiceStrings;

using Brimerel.Xcalibur.Common.Models;

using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.Configuration;
using BrimerelFisher.Xcalibur.Sequence.Data;
using BrimerelFisher.Xcalibur.Service.ImplAcquisition;

namespace BrimerelFisher.Xalibur.Service.ImplAcquisition
{
    /// <summary>
    /// Use this class to load/unload/reset the Drivers, apply Plate and Stage Profiles and create Sequence DataTables.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class DeviceLoader : IDisposable, Contract.IDeviceLoader
    {
        #region Constant Fields

        /// <summary>
        /// Maximum delay in seconds
        /// </summary>
        private const int MaxDelayInSeconds = 80;

        /// <summary>
        /// Milliseconds per second
        /// </summary>
        private const int MillisecondsInSecond = 1000;

        #endregion

        #region Fields

        /// <summary>
        /// Object to log some debugging
        /// </summary>
        private readonly Common.Logging.ILogger _logger;
        private BackgroundWorker _backgroundWorker;
        /// <summary>
        /// AutoResetEvent resets itself once a waiting thread is released. One Set from each worker
        /// therefore releases exactly one WaitOne call in WaitOnState or WaitOnRequest.
        /// </summary>
        private readonly AutoResetEvent _finished = new AutoResetEvent(false);
        private int _timeOutInSeconds = MaxDelayInSeconds;
        private string _acqSupportTrayExecutable = "BrimerelFisher.Foundation.AcqSupportTray.exe";

        private bool _disposed;
        private bool _stateReached;
        private string _stateToWaitFor;
        private AcqSvcOperationRequest _request;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceLoader"/> class. 
        /// </summary>
        /// <param name="logger">Object to log some debugging/exception; cannot be null</param>
        public DeviceLoader(Common.Logging.ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// *** WARNING: Integration Object! ***
        /// Checks the status of the Acquisition Service to determine if the devices can be unloaded
        /// </summary>
        /// <returns>True, if the Acquisition Service is either idle or already stopped</returns>
        public static bool CanUnloadDevices()
        {
            string stateOfTheService = ConfigInfo.RegAcqSvcOperationStatus;
            return
                string.Compare("Idle", stateOfTheService, StringComparison.OrdinalIgnoreCase) == 0 ||
                string.Compare("Stopped", stateOfTheService, StringComparison.OrdinalIgnoreCase) == 0;
        }
        /// <summary>
        /// Ask the Acquisition Service to unload the drivers if ready for that
        /// </summary>
        /// <returns>True, if successful</returns>
        public bool UnloadDevices()
        {
            return ChangeAcquisitionState(false, MaxDelayInSeconds, AcqSvcOperationRequest.Stop);
        }
        /// <summary>
        /// Ask the Acquisition Service to unload the drivers
        /// </summary>
        /// <param name="timeOutInSeconds">Number of seconds to wait before timing out a request</param>
        /// <returns>True, if successful</returns>
        public bool UnloadDevices(int timeOutInSeconds)
        {
            return ChangeAcquisitionState(true, timeOutInSeconds, AcqSvcOperationRequest.Stop);
        }
        /// <summary>
        /// Ask the Acquisition Service to load the drivers
        /// </summary>
        /// <returns>True, if successful</returns>
        public bool LoadDevices()
        {
            return ChangeAcquisitionState(true, MaxDelayInSeconds, AcqSvcOperationRequest.Start);
        }
        /// <summary>
        /// Kills the specified process and then restarts it if requested
        /// </summary>
        /// <param name="programName">Name of the program to kill then restart</param>
        /// <param name="restartProgram">True, if the Support Tray should be restarted after is has been killed; otherwise, False to skip restarting the program</param>
        /// <returns>String.Empty, if success; otherwise, return an error message</returns>
        public string KillOrStartTheAcqTraySupportProgram(string programName, bool restartProgram)
        {
            // Every process with this name is killed, and each one gets up to 5 s to exit. The
            // executable path is taken from the last process found. If none is running, the
            // default file name is used to restart.
            foreach (var runningProcess in Process.GetProcessesByName(programName))
            {
                // Get the path and name of the executable; sometimes is not null but empty
                _acqSupportTrayExecutable = runningProcess.MainModule?.FileName ?? string.Empty;
                runningProcess.Kill();
                runningProcess.WaitForExit(5000);
                runningProcess.Dispose();
            }

            if (restartProgram)
            {
                string error = string.Empty;

                try
                {
                    using (Process proc = Process.Start(_acqSupportTrayExecutable))
                    {
                        // A null process, or a program that is not idle for input within 5 s, counts
                        // as a failure. The message says it may still start shortly.
                        if (!(proc?.WaitForInputIdle(5000) ?? false))
                        {
                            error = AcqLocalization.SupportTrayStartIn10Sec;
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                if (!string.IsNullOrWhiteSpace(error))
                {
                    // An empty return means success. Any other text is a user-facing message that
                    // includes the executable path.
                    return "Unable to restart the following program:\n\n" + _acqSupportTrayExecutable + "\n\n" + error;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, 
        /// or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Changes that state of the Acquisition Service, then reload or unload it and hosted software support tray progrm
        /// as needed
        /// </summary>
        /// <param name="forceIt">True to override the normal state validation based upon context</param>
        /// <param name="timeOutInSeconds">Maximum time to wait before giving up</param>
        /// <param name="request">Specify desired action</param>
        /// <returns>True, if successful</returns>
        private bool ChangeAcquisitionState(bool forceIt, int timeOutInSeconds, AcqSvcOperationRequest request)
        {
            // A zero or negative timeout is rejected before any progress message is sent or any
            // state is read.
            if (timeOutInSeconds < 1)
            {
                return false;
            }

            // The workers poll for at most this long.
            _timeOutInSeconds = timeOutInSeconds;

            string customMsg = (request == AcqSvcOperationRequest.Stop ? 
                                AcqLocalization.AcqSvcUnloadingDrivers : AcqLocalization.AcqSvcReloadingDrivers);
            // Progress is reported directly on the calling thread. This blocks for one second per
            // message, because the handler sleeps.
            BackgroundWorkerProgressChanged(null, new ProgressChangedEventArgs(0, customMsg));

            if (request != AcqSvcOperationRequest.Stop)
            {
                // Any status other than "Stopped", including empty or unknown text, is treated as
                // already started. A start then returns true without writing a request.
                if (request == AcqSvcOperationRequest.Start &&
                    string.Compare(ConfigInfo.RegAcqSvcOperationStatus, "Stopped", System.StringComparison.OrdinalIgnoreCase) != 0)
                {
                    // Already started
                    return true;
                }
            }
            else
            {
                // A stop on a service that is already stopped succeeds at once. It writes no
                // request and does not wait.
                if (string.Compare(ConfigInfo.RegAcqSvcOperationStatus, "Stopped", System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Already stopped
                    return true;
                }

                // Without forcing, unloading goes ahead only from "Idle". The parameterless
                // UnloadDevices passes false, and UnloadDevices(int) passes true.
                if (!forceIt)
                {
                    if (string.Compare(ConfigInfo.RegAcqSvcOperationStatus, "Idle", System.StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        return false;
                    }
                }
            }


            // Determine what state we are waiting for, then determine if now is a good time to proceed
            _stateToWaitFor = (request == AcqSvcOperationRequest.Stop ? "Idle" : "Stopped");

            // The first wait checks that the service has settled in the state that comes before
            // the request: "Idle" before a stop, "Stopped" before a start. Only then is the
            // request written.
            bool outcome = WaitOnState(request);
            // Final check that we are really ready to make the change
            if (outcome)
            {
                customMsg = (request == AcqSvcOperationRequest.Stop ? AcqLocalization.AcqSvcShuttingDown : AcqLocalization.AcqSvcStartingUp);
                BackgroundWorkerProgressChanged(null, new ProgressChangedEventArgs(0, customMsg));

                // The request is sent by writing its enum name into configuration. _request is
                // stored so that WaitOnRequestWorker can poll for the matching outcome.
                ConfigInfo.RequestOperationToAcquisitionService = request.ToString();
                _request = request;

                outcome = WaitOnRequest(request);
                if (outcome)
                {
                    // A successful start reports the same StartingUp text as the step before it.
                    // Only a stop gets a distinct success message.
                    customMsg = (request == AcqSvcOperationRequest.Stop ? AcqLocalization.AcqSvcSuccessfulStop : AcqLocalization.AcqSvcStartingUp);

                    BackgroundWorkerProgressChanged(null, new ProgressChangedEventArgs(0, customMsg));
                }
            }

            return outcome;
        }

        /// <summary>
        /// Blocks this thread from continuing until the background worker can check back in on state being active 
        /// or until the time has elapsed
        /// </summary>
        /// <param name="request">Request to Reload or Unload the drivers</param>
        /// <returns>True, if detected the requested state was achieved</returns>
        private bool WaitOnState(AcqSvcOperationRequest request)
        {
            // Ideally, we shouldn't do a "wait" at all, but here we do; sigh....
            _backgroundWorker?.Dispose();
            _backgroundWorker = new BackgroundWorker {WorkerReportsProgress = true};
            _backgroundWorker.DoWork += WaitOnStateWorker;
            _backgroundWorker.RunWorkerCompleted += BackgroundWorkerRunWorkerCompleted;
            _backgroundWorker.ProgressChanged += BackgroundWorkerProgressChanged;

            _backgroundWorker.RunWorkerAsync(request);

            // Keeps this thread from continuing until the worker has made its last poll, which is
            // at most one poll past the timeout
            _finished.WaitOne();
            // _stateReached is written on the worker thread. It is read here after _finished is
            // signalled.
            return _stateReached;
        }
        /// <summary>
        /// Blocks this thread from continuing until the background worker can check back in on request being in effect 
        /// or until the time has elapsed
        /// </summary>
        /// <param name="request">Request to Stop or Start the service</param>
        /// <returns>True, if detected the requested state was achieved</returns>
        private bool WaitOnRequest(AcqSvcOperationRequest request)
        {
            // Ideally, we shouldn't do a "wait" at all, but here we do; sigh....
            _backgroundWorker?.Dispose();
            _backgroundWorker = new BackgroundWorker { WorkerReportsProgress = true };
            _backgroundWorker.DoWork += WaitOnRequestWorker;
            _backgroundWorker.RunWorkerCompleted += BackgroundWorkerRunWorkerCompleted;
            _backgroundWorker.ProgressChanged += BackgroundWorkerProgressChanged;

            _backgroundWorker.RunWorkerAsync(request);

            // Keeps this thread from continuing until the worker has made its last poll, which is
            // at most one poll past the timeout
            _finished.WaitOne();
            return _stateReached;
        }
        /// <summary>
        /// Called once the progress of the other task "has been made"
        /// </summary>
        private void FinalizeProgress()
        {
            // This allows the request to be exited
            _finished.Set();
        }

        /// <summary>
        /// Polls the Acquisition Service until the awaited state is reached or the time has elapsed
        /// </summary>
        /// <param name="sender">IGNORED</param>
        /// <param name="e">IGNORED</param>
        private void WaitOnStateWorker(object sender, DoWorkEventArgs e)
        {
            DateTime start = DateTime.Now;
            _stateReached = false;

            TimeSpan timeToWait = new TimeSpan(0, 0, _timeOutInSeconds);
            // The assignment sits inside the loop condition, so _stateReached keeps the last poll
            // result. If time runs out, it is still false. Each poll also sleeps one second inside
            // AcquisitionStateReached, so a check can finish up to about a second after the
            // timeout.
            try
            {
                while (timeToWait > (DateTime.Now - start) && !(_stateReached = AcquisitionStateReached(_stateToWaitFor)))
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                FinalizeProgress();
            }
        }
        /// <summary>
        /// Polls the Acquisition Service until the requested operation is in effect or the time has elapsed
        /// </summary>
        /// <param name="sender">IGNORED</param>
        /// <param name="e">IGNORED</param>
        private void WaitOnRequestWorker(object sender, DoWorkEventArgs e)
        {
            DateTime start = DateTime.Now;
            _stateReached = false;

            TimeSpan timeToWait = new TimeSpan(0, 0, _timeOutInSeconds);
            // This loop polls with the request overload. Start is satisfied by any status other
            // than "Stopped", and Stop only by "Stopped".
            try
            {
                while (timeToWait > (DateTime.Now - start) && !(_stateReached = AcquisitionStateReached(_request)))
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                FinalizeProgress();
            }
        }
        /// <summary>
        /// Called to notify any subscribers about the progress being made
        /// </summary>
        /// <param name="sender">IGNORED</param>
        /// <param name="e">Progress made</param>
        private void BackgroundWorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState must not be null, because ToString is called on it. Every call in this
            // class passes a message string.
            ProgressChanged?.Invoke(e.UserState.ToString());

            // This ensures that the UI Thread can see the progress changed
            Thread.Sleep(MillisecondsInSecond);
        }
        /// <summary>
        /// Called once a background worker has completed
        /// </summary>
        /// <param name="sender">IGNORED</param>
        /// <param name="e">IGNORED</param>
        private void BackgroundWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
            }
        }
        /// <summary>
        /// When checking state, determines whether we are ready to unload the drivers or not or if we are ready to load the 
        /// drivers or not
        /// </summary>
        /// <param name="request">The action being requested; either, load/start or unload/stop the drivers</param>
        /// <returns>True, if the wait should be stopped</returns>
        private static bool AcquisitionStateReached(AcqSvcOperationRequest request)
        {
            bool isStopped = (0 == string.Compare("Stopped",
                ConfigInfo.RegAcqSvcOperationStatus, StringComparison.OrdinalIgnoreCase));

            if (AcqSvcOperationRequest.Start == request)
            {
                return !isStopped;
            }

            return isStopped;
        }
        /// <summary>
        /// When checking state, determines whether we are ready to unload the drivers or not or if we are ready to load the 
        /// drivers or not
        /// </summary>
        /// <param name="status">The state of the Acquisition Service</param>
        /// <returns>True, if the wait should be stopped</returns>
        private static bool AcquisitionStateReached(string status)
        {
            // Slow this down somewhat to ensure that any other action our GUI might impose one has a chance to complete
            Thread.Sleep(MillisecondsInSecond);
            // A null or empty status never matches a non-empty stored status, so the wait runs
            // until timeout.
            return 0 == string.Compare(status, ConfigInfo.RegAcqSvcOperationStatus, StringComparison.OrdinalIgnoreCase);
        }

        #region IDisposable Support

        /// <summary>
        /// Helper method to support the "IDisposable" interface
        /// </summary>
        /// <param name="disposing">True, when called from Dispose to release the managed resources as well</param>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Earlier workers were disposed when later ones replaced them.
                    _backgroundWorker?.Dispose();
                    _finished.Dispose();
                }

                _disposed = true;
            }

        }

        /// <summary>
        /// Finalizer of the instance class
        /// </summary>
        ~DeviceLoader()
        {
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// Event that indicates state has been programmatical changed
        /// </summary>
        public event Action<string> ProgressChanged;
    }
}
