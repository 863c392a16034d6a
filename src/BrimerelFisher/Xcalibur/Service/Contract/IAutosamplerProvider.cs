/*
 * Adds injection-volume limits, vial validation and reloading to the base answers. UsedValidVials
 * is exposed here, and this ValidateVial takes no such dictionary, unlike the resolver's.
 */
using System.Collections.Concurrent;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;

namespace BrimerelFisher.Xcalibur.Service.Contract
{
    /// <summary>
    /// The autosampler as the application sees it.
    /// </summary>
    public interface IAutosamplerProvider : IAutosamplerBase
    {
        ConcurrentDictionary<string, string> UsedValidVials { get; }

        LocalLimits GetInjectionVolumeLimits();

        double GetInjectionVolumeLowLimit();

        double GetInjectionVolumeHighLimit();

        bool ValidateVial(string vial, string trayName, bool isInAcquisition, string id);

        void Reload();
    }
}
