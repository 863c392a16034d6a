using System;
using System.Collections.Concurrent;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;

namespace BrimerelFisher.Xcalibur.Service.Contract
{
    /// <summary>
    /// Picks the autosampler accessor and falls back to defaults when there is none.
    /// </summary>
    public interface IAutosamplerResolver : IAutosamplerBase, IDisposable
    {
        void GetAutosamplerAccessorClient();

        LocalLimits GetInjectionVolumeLimits();

        bool ValidateVial(string vial, string trayName, bool isInAcquisition, string id, ConcurrentDictionary<string, string> usedValidVials);

        void Reload();
    }
}
