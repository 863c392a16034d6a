using System;

namespace BrimerelFisher.Xcalibur.Service.Contract
{
    /// <summary>
    /// Loads and unloads the drivers of the acquisition service.
    /// </summary>
    public interface IDeviceLoader
    {
        event Action<string> ProgressChanged;

        bool LoadDevices();

        bool UnloadDevices();

        bool UnloadDevices(int timeOutInSeconds);

        string KillOrStartTheAcqTraySupportProgram(string programName, bool restartProgram);
    }
}
