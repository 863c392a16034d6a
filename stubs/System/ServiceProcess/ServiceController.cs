// Stand-in for the Windows service manager, which Mono leaves unimplemented on Linux. The installed services
// and their states are a public static table that the example and the tests set.
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    /// <summary>
    /// A Windows service and its state.
    /// </summary>
    public class ServiceController : IDisposable
    {
        /// <summary>
        /// The installed services by name and their states.
        /// </summary>
        public static readonly ConcurrentDictionary<string, ServiceControllerStatus> InstalledServices =
            new ConcurrentDictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        private ServiceControllerStatus? _status;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        /// <summary>
        /// The state as of the first read or the last Refresh.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (_status == null)
                {
                    if (!InstalledServices.TryGetValue(ServiceName, out var status))
                    {
                        throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                    }

                    _status = status;
                }

                return _status.Value;
            }
        }

        public static ServiceController[] GetServices()
        {
            return InstalledServices.Keys.Select(name => new ServiceController(name)).ToArray();
        }

        public void Refresh()
        {
            _status = null;
        }

        /// <summary>
        /// Blocks until the service is in the given state.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            Refresh();
            while (Status != desiredStatus)
            {
                Thread.Sleep(100);
                Refresh();
            }
        }

        public void Dispose()
        {
        }
    }
}
