using BrimerelFisher.Xcalibur.Service.Contract;
using BrimerelFisher.Xcalibur.Service.Contract.Constants;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;
using System;
using System.Collections.Concurrent;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.VirtualAutosamplerAccessor
{
    /// <summary>
    /// Implementations own disposable resources, so callers should dispose the accessor when done.
    /// </summary>
    public interface IVirtualAutosamplerAccessor : IAutosamplerBase, IDisposable
    {
        /// <summary>
        /// Return the injection volume limits
        /// </summary>
        /// <returns>injection volume limits</returns>
        InjectionVolLimits GetInjectionVolumeLimits();

        /// <summary>
        /// Validate if the vial name and the tray name are valid
        /// </summary>
        /// <param name="vial">vial name</param>
        /// <param name="trayName">the instance name of tray</param>
        /// <returns>tray validation result</returns>
        TrayValidationResult ValidateVial(string vial, string trayName, bool isInAcquisition, string id = null, ConcurrentDictionary<string, string> usedValidVials = null);
    }
}
