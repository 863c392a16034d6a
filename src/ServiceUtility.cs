/*
 * Reports the state of Windows services and raises FoundationServicesStateChanged when two
 * foundation services change state. The constructor starts two background monitors right away.
 * Each monitor checks that its service is installed, then loops: it waits for the service to reach
 * Running, then waits for Stopped (monitor service) or Paused (acquisition service), and raises
 * the event after each wait. The IsService queries open a ServiceController per call; any
 * exception is logged and false is returned. Dispose cancels the token the monitors share, and
 * they only check it between status waits.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using BrimerelFisher.UXLibrary.Common.Logging;
using BrimerelFisher.Xcalibur.Framework.Extensions;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition
{
    [ExcludeFromCodeCoverage]
    public class ServiceUtility : IDisposable
    {
        private readonly ILogger _logger;
        private bool _isDisposed;
        /// <summary>
        /// Shared by both monitors and cancelled by Dispose.
        /// </summary>
        private CancellationTokenSource _ct;

        /// <summary>
        /// Poll interval used by IsServiceRunning while a service is StartPending.
        /// </summary>
        private readonly int _250Milliseconds = 250;

        /// <summary>
        /// Raised from the monitors through BeginInvoke, so handlers run asynchronously and the
        /// monitor does not wait for them to finish.
        /// </summary>
        public event Action FoundationServicesStateChanged;

        public ServiceUtility(ILogger logger)
        {
            _logger = logger;
            _isDisposed = false;
            _ct = new CancellationTokenSource();
            // Both monitors are async void and start running before the constructor returns;
            // errors inside them are logged, not thrown to the creator.
            MonitorFoundationMonitorService();
            MonitorFoundationAcquisitionService();
        }

        /// <nhidoc>
        /// <div>
        /// <p> Description: Checks whether the provided service is running or not </p>
        /// <p> Returns: True if the service is running </p>
        /// </div>
        /// </nhidoc>
        public bool IsServiceRunning(string serviceName, int numRetry = 12)
        {
            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    // Wait number reties or service running
                    if (serviceController.Status == ServiceControllerStatus.StartPending)
                    {
                        // Only a StartPending status is waited on: up to numRetry polls 250 ms
                        // apart, so the default of 12 allows about 3 s before the final check. Any
                        // other status is judged at once.
                        for (var i = 0; i < numRetry; i++)
                        {
                            Thread.Sleep(_250Milliseconds);
                            // Refresh is needed because ServiceController keeps the status from
                            // its first read until refreshed.
                            serviceController.Refresh();
                            if (serviceController.Status == ServiceControllerStatus.Running)
                            {
                                break;
                            }
                        }
                    }

                    // If the retries run out, the status may still be StartPending, which gives
                    // false.
                    return serviceController.Status == ServiceControllerStatus.Running;
                }
            }
            catch (ArgumentException e)
            {
                // Every catch only logs; the method then returns false, so an unknown or
                // unreachable service reads as not running.
                _logger?.LogError(e);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                _logger?.LogError(e);
            }
            catch (System.InvalidOperationException e)
            {
                _logger?.LogError(e);
            }
            catch (Exception e)
            {
                _logger?.LogError(e);
            }

            return false;
        }

        /// <nhidoc>
        /// <div>
        /// <p> Description: Checks whether the provided service is stopped or not </p>
        /// <p> Returns: True if the service is not running </p>
        /// </div>
        /// </nhidoc>
        public bool IsServiceStopped(string serviceName)
        {
            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    // StopPending also counts as stopped.
                    return serviceController.Status == ServiceControllerStatus.Stopped ||
                           serviceController.Status == ServiceControllerStatus.StopPending;
                }
            }
            catch (ArgumentException e)
            {
                _logger?.LogError(e);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                _logger?.LogError(e);
            }
            catch (System.InvalidOperationException e)
            {
                _logger?.LogError(e);
            }
            catch (Exception e)
            {
                _logger?.LogError(e);
            }


            // Initial state on the UI -> (Stopped = PAUSED)
            return false;
        }

        /// <nhidoc>
        /// <div>
        /// <p> Description: Checks whether the provided service is paused or not </p>
        /// <p> Returns: True if the service is paused </p>
        /// </div>
        /// </nhidoc>
        public bool IsServicePaused(string serviceName)
        {
            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    // Both pending transitions count as paused, as does Paused itself.
                    return serviceController.Status == ServiceControllerStatus.ContinuePending ||
                           serviceController.Status == ServiceControllerStatus.PausePending ||
                           serviceController.Status == ServiceControllerStatus.Paused;
                }
            }
            catch (ArgumentException e)
            {
                _logger?.LogError(e);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                _logger?.LogError(e);
            }
            catch (System.InvalidOperationException e)
            {
                _logger?.LogError(e);
            }
            catch (Exception e)
            {
                _logger?.LogError(e);
            }


            // Initial state on the UI -> (Stopped = PAUSED)
            return false;
        }

        /// <summary>
        ///    Dispose the class
        /// </summary>
        public void Dispose()
        {
            if(_isDisposed)
            {
                // Repeated calls do nothing after the first.
                return;
            }
            _isDisposed = true;

            // Only signals cancellation: a monitor blocked in WaitForStatus keeps waiting until
            // its service next reaches the awaited state.
            _ct?.Cancel();
        }

        private async void MonitorFoundationMonitorService()
        {
            await Task.Run(() =>
            {
                _logger?.LogInformation("[ServiceUtility.MonitorFoundationMonitorService] ***Start***");

                try
                {
                    // Existence is checked once; if the service is installed later, this monitor
                    // has already ended.
                    if (ServiceExists("Brimerel.Foundation.Acquisition.Service.Monitor"))
                    {
                        while (!_ct.IsCancellationRequested)
                        {
                            using (var sc =
                                new ServiceController("Brimerel.Foundation.Acquisition.Service.Monitor"))
                            {
                                // WaitForStatus is called without a timeout and blocks until the
                                // state is reached; a service already Running returns at once, so
                                // the event fires right after startup.
                                sc.WaitForStatus(ServiceControllerStatus.Running); // Foundation Acquisition Service started
                                FoundationServicesStateChanged?.BeginInvoke(null, null);
                                // Cancellation is checked between the two waits; a pending cancel
                                // throws OperationCanceledException, which the catch below logs.
                                _ct.Token.ThrowIfCancellationRequested();

                                // Only Stopped releases this wait; a Paused service keeps the
                                // monitor blocked here.
                                sc.WaitForStatus(ServiceControllerStatus.Stopped); // Foundation Acquisition Service stopped
                                FoundationServicesStateChanged?.BeginInvoke(null, null);
                            }
                        }
                    }
                    else
                    {
                        _logger?.LogInformation("[ServiceUtility.MonitorFoundationMonitorService] Service doesn't exist " + "Brimerel.Foundation.Acquisition.Service.Monitor");
                    }
                }
                catch (OperationCanceledException e)
                {
                    _logger?.LogError(e);
                }
                catch (Exception e)
                {
                    _logger?.LogError(e);
                }
                finally
                {
                    _logger?.LogInformation("[ServiceUtility.MonitorFoundationMonitorService] ***End***");
                }
            }, _ct.Token).ConfigureAwait(false);
        }
        private async void MonitorFoundationAcquisitionService()
        {
            await Task.Run(() =>
            {
                _logger?.LogInformation("[ServiceUtility.MonitorFoundationAcquisitionService] ***Start***");

                try
                {
                    // Same loop as the monitor above, for a different service name, except that
                    // the second wait is for Paused.
                    if (ServiceExists("BrimerelFisher.Foundation.AcquisitionService"))
                    {
                        while (!_ct.IsCancellationRequested)
                        {
                            using (var sc =
                                new ServiceController("BrimerelFisher.Foundation.AcquisitionService"))
                            {
                                sc.WaitForStatus(ServiceControllerStatus.Running); // Foundation Acquisition Service started
                                FoundationServicesStateChanged?.BeginInvoke(null, null);
                                _ct.Token.ThrowIfCancellationRequested();

                                // Only Paused releases this wait; a service that goes straight to
                                // Stopped keeps the monitor blocked here.
                                sc.WaitForStatus(ServiceControllerStatus.Paused); // Foundation Acquisition Service is paused
                                FoundationServicesStateChanged?.BeginInvoke(null, null);
                            }
                        }
                    }
                    else
                    {
                        _logger?.LogInformation("[ServiceUtility.MonitorFoundationAcquisitionService] Service doesn't exist " + "BrimerelFisher.Foundation.AcquisitionService");
                    }
                }
                catch (OperationCanceledException e)
                {
                    _logger?.LogError(e);
                }
                catch (Exception e)
                {
                    _logger?.LogError(e);
                }
                finally
                {
                    _logger?.LogInformation("[ServiceUtility.MonitorFoundationAcquisitionService] ***End***");
                }
            }, _ct.Token).ConfigureAwait(false);
        }

        private bool ServiceExists(string serviceName)
        {
            try
            {
                // Compares the name against all installed services, ignoring case.
                return ServiceController.GetServices()
                    .FirstOrDefault(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase)) != null;
            }
            catch (Exception e)
            {
                // Failures are logged at information level and reported as the service not
                // existing.
                _logger?.LogInformation("[ServiceUtility.ServiceExists] " + e.ToMessageAndCompleteStacktrace());
            }

            return false;
        }
    }
}
