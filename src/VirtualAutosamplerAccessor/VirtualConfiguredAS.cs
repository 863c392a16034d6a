/*
 * Adapts AutoSamplerAccessorClient to IVirtualAutosamplerAccessor. The constructor creates the
 * client once and asks whether an autosampler is configured, which sets HasAutosampler and
 * VirtualType (AS40 or None). Every query forwards to the client. An exception from the client is
 * logged and replaced with a fixed fallback value, which the resolver then treats like any other
 * answer. Dispose only clears the two flags.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.UXLibrary.Common.Logging;
using BrimerelFisher.Xcalibur.Service.Contract.Constants;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.VirtualAutosamplerAccessor
{
    [ExcludeFromCodeCoverage]
    public class VirtualConfiguredAS : IVirtualAutosamplerAccessor
    {
        #region Private Constants
        /// <summary>
        /// Returned by GetInjectionVolumeDefault when the client call fails.
        /// </summary>
        private const double DefaultInjVol = 10.0; // [ul]
        #endregion

        private readonly AutoSamplerAccessorClient _autoSamplerAccessorClient;
        private readonly ILogger _logger;
        private bool _isDisposed;

        public VirtualConfiguredAS(ILogger logger)
        {
            try
            {
                _logger = logger;
                _autoSamplerAccessorClient = new AutoSamplerAccessorClient();
                // If creating or asking the client throws, HasAutosampler stays false. A failed
                // creation leaves the client null, so every later call fails inside its try and
                // returns its fallback.
                HasAutosampler = _autoSamplerAccessorClient != null && _autoSamplerAccessorClient.HasAutoSampler();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }

            // Set after the try, so VirtualType is assigned even when the constructor caught an
            // error.
            VirtualType = HasAutosampler ? VirtualAutosamplerType.AS40 : VirtualAutosamplerType.None;
        }

        #region IVirtualAutosamplerAccessor implementation

        /// <inheritdoc />
        public VirtualAutosamplerType VirtualType { get; private set; }

        /// <inheritdoc />
        public bool HasAutosampler { get; private set; }

        /// <inheritdoc />
        public Action RevalidateVialsRequest { get; set; }

        #endregion

        #region IDisposable implementation

        /// <inheritdoc />
        public void Dispose()
        {
            if (!_isDisposed)
            {
                try
                {
                    _isDisposed = true;

                    // Clearing the flags makes a disposed accessor read as absent, so the
                    // resolver's HasAutosampler check routes queries to its defaults.
                    HasAutosampler = false;
                    VirtualType = VirtualAutosamplerType.None;
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex);
                }
            }
        }
        #endregion

        #region IAutosamplerBase implementation

        /// <inheritdoc />
        public string GetAutosamplerDefaultTrayName()
        {
            try
            {
                return _autoSamplerAccessorClient.GetAutoSamplerDefaultTrayName();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }

            // Empty string on failure; the resolver's next-vial retry treats an empty default tray
            // as no tray.
            return string.Empty;
        }

        /// <inheritdoc />
        public string[] GetAutosamplerTrayNames()
        {
            try
            {
                return _autoSamplerAccessorClient.GetAutoSamplerTrayNames();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }

            return new string[0];
        }

        /// <inheritdoc />
        public double GetInjectionVolumeDefault()
        {
            try
            {
                return _autoSamplerAccessorClient.GetInjectionVolumeDefault();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }

            return DefaultInjVol;
        }
        
        /// <inheritdoc />
        public InjectionVolLimits GetInjectionVolumeLimits()
        {
            try
            { 
                var limits = _autoSamplerAccessorClient.GetInjectionVolumeLimits();
                
                // For as40 when do not have limits is null
                return limits != null ? new InjectionVolLimits(limits.LowerLimit, limits.UpperLimit) : 
                                        new InjectionVolLimits(0.0, 0.0);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }

            // A failed call gives the 0 to 0 pair, not the resolver's 0 to 1000 range, because the
            // resolver uses its own range only when no autosampler is present.
            return new InjectionVolLimits(0.0, 0.0);
        }

        /// <inheritdoc />
        public string GetNextAutosamplerVial(string currentVial, string trayName)
        {
            try
            {
                return _autoSamplerAccessorClient.GetNextAutoSamplerVial(currentVial, trayName);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }

            // Empty string on failure; when no tray name was given, this sends the resolver into
            // its default-tray retry.
            return string.Empty;
        }

        /// <inheritdoc />
        public bool HasTrayDialog()
        {
            try
            {
                return _autoSamplerAccessorClient.HasTrayDialog();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }

            return false;
        }

        /// <inheritdoc />
        public TrayValidationResult ValidateVial(string vial, string trayName, bool isInAcquisition, string id, ConcurrentDictionary<string, string> usedValidVials)
        {
            try
            {
                // id and usedValidVials are not passed on; this accessor validates only by vial,
                // tray and the acquisition flag.
                return _autoSamplerAccessorClient.ValidateVial(vial, trayName, isInAcquisition);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }

            // NoSetting on failure, which the resolver turns into false because only Ok passes.
            return TrayValidationResult.NoSetting;
        }
        #endregion IAutosamplerBase implementation
    }
}
