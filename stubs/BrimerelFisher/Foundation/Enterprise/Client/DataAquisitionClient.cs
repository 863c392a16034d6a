// Stand-in for the instrument platform's VI Extension messaging client. The broker is in-process: a raised
// event goes to every handler of the static EventRaised, each on a thread of its own, as a network receive would.
using System;
using System.Threading.Tasks;

namespace BrimerelFisher.Foundation.Enterprise.Client
{
    /// <summary>
    /// A peer of the VI Extension messaging.
    /// </summary>
    public class DataAquisitionClient : IDisposable
    {
        private bool _isRegistered;

        public DataAquisitionClient(string address)
        {
            _isRegistered = true;
        }

        /// <summary>
        /// Raised for every event that a peer sends: the sender's peer type and the message.
        /// </summary>
        public static event Action<string, VIExtensionMessage> EventRaised;

        /// <summary>
        /// Raised for every response to a request: the sender's peer type, the request id and the message.
        /// </summary>
        public static event Action<string, Guid, VIExtensionMessage> ResponseRaised;

        public string MyPeerType => "DataAcquisition";

        public bool IsRegistered()
        {
            return _isRegistered;
        }

        public void RaiseEvent(string[] recipients, VIExtensionMessage message)
        {
            foreach (Action<string, VIExtensionMessage> handler in EventRaised?.GetInvocationList() ?? new Delegate[0])
            {
                Task.Run(() => handler(MyPeerType, message));
            }
        }

        public void Dispose()
        {
            _isRegistered = false;
        }
    }
}
