// Stand-in for the instrument platform's acquisition server connection: the server is one in-process object.
namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// Connects to the acquisition server of a computer.
    /// </summary>
    public static class AcquisitionService
    {
        public static IAcquisition GetServer(string computerName)
        {
            return AcquisitionServer.Instance;
        }

        public static void Disconnect(string computerName, int tcpPort)
        {
        }
    }
}
