/*
 * Decides, for every autosampler query, between a live autosampler accessor and built-in defaults.
 * It holds one IVirtualAutosamplerAccessor obtained from IVirtualAutosampler. Each method checks
 * HasAutosampler and either delegates to that accessor or returns a local fallback: no tray names,
 * 10 ul injection volume, a 0 to 1000 ul range, a next vial computed from the current one, or a
 * vial treated as valid. The default tray name and the default injection volume are cached after
 * their first read. Reload replaces the accessor and clears both caches so they are read again.
 * Dispose releases the current accessor once.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.UXLibrary.Common.Logging;
using BrimerelFisher.Xcalibur.Framework.Extensions;
using BrimerelFisher.Xcalibur.Service.Contract;
using BrimerelFisher.Xcalibur.Service.Contract.Constants;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;
using BrimerelFisher.Xcalibur.Service.Contract.Extensions;
using BrimerelFisher.Xcalibur.Service.ImplAcquisition.VirtualAutosamplerAccessor;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition
{
    [ExcludeFromCodeCoverage]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IAutosamplerResolver))]
    internal class AutosamplerResolver : IAutosamplerResolver
    {
        #region Private Constants
        /// <summary>
        /// Fallbacks used only when no autosampler is present: a 10 ul default volume and a 0 to
        /// 1000 ul range.
        /// </summary>
        private const double DefaultInjVol = 10.0;   // [ul]
        private const double DefaultMaxInjVol = 1000.0; // [ul]
        private const double DefaultMinInjVol = 0.0; // [ul]
        /// <summary>
        /// Next vial returned when no autosampler is present and the current vial is null or empty.
        /// </summary>
        private const string DefaultVialPosition = "1";
        #endregion

        #region Private Fields
        private readonly ILogger _logger;
        private readonly IVirtualAutosampler _virAutosampler;
        /// <summary>
        /// Replaced by GetAutosamplerAccessorClient and set to null by Initialization; null means
        /// every query takes its default branch.
        /// </summary>
        private IVirtualAutosamplerAccessor _virAutosamplerAccessor;
        private bool _isDisposed;
        /// <summary>
        /// Null means not read yet; filled lazily by GetInjectionVolumeDefault and reset by Reload.
        /// </summary>
        private double? _injectionVolumeDefault;
        /// <summary>
        /// Null means not read yet, as distinct from the empty string cached when no autosampler is
        /// present; reset by Reload.
        /// </summary>
        private string _autosamplerDefaultTrayName;
        #endregion

        #region IAutosamplerResolver implementation
        /// <inheritdoc />
        public bool HasAutosampler
        {
            // False both when no accessor is held and when the accessor reports none; every query
            // method checks this gate first.
            get => _virAutosamplerAccessor?.HasAutosampler ?? false;
        }

        /// <inheritdoc />
        public VirtualAutosamplerType VirtualType
        {
            get => _virAutosamplerAccessor?.VirtualType ?? VirtualAutosamplerType.None;
        }

        /// <inheritdoc />
        public Action RevalidateVialsRequest
        {
            set
            {
                if (_virAutosamplerAccessor != null)
                {
                    // The action reaches only the accessor held at this moment; with none it is
                    // dropped, and an accessor created later by Reload does not receive it from
                    // here.
                    _virAutosamplerAccessor.RevalidateVialsRequest = value;
                }
            }
        }
        #endregion


        [ImportingConstructor]
        public AutosamplerResolver(ILogger logger, IVirtualAutosampler virAutosampler)
        {
            _logger = logger;
            _virAutosampler = virAutosampler;
            // No accessor is held yet at construction, so Initialization only makes sure the field
            // is null before the first accessor is fetched.
            Initialization();
            GetAutosamplerAccessorClient();
        }
        

        #region Public Methods
        /// <summary>
        /// Get the Foundation Client for Autosampler
        /// </summary>
        public void GetAutosamplerAccessorClient()
        {
            try
            {
                // The previous accessor is disposed before a new one is requested, so the resolver
                // keeps at most one.
                _virAutosamplerAccessor?.Dispose();
                _virAutosamplerAccessor = _virAutosampler.GetVirtualAutosamplerAccessor();
            }
            catch (Exception ex)
            {
                // If the fetch throws, the field is disposed and cleared, HasAutosampler turns
                // false so every query uses its defaults, and the error is logged.
                Initialization();
                _logger?.LogError(ex);
            }
        }

        /// <inheritdoc />
        public string GetAutosamplerDefaultTrayName()
        {
            // Cached on first call until Reload clears it. With no autosampler the empty string
            // is cached too.
            if (_autosamplerDefaultTrayName == null)
            {
                _autosamplerDefaultTrayName = HasAutosampler ? _virAutosamplerAccessor.GetAutosamplerDefaultTrayName() : string.Empty;
            }

            return _autosamplerDefaultTrayName;
        }

        /// <inheritdoc />
        public string[] GetAutosamplerTrayNames()
        {
            if (!HasAutosampler)
            {
                // With no autosampler the result is an empty array, never null.
                return new string[0];
            }

            return _virAutosamplerAccessor.GetAutosamplerTrayNames();
        }

        /// <inheritdoc />
        public double GetInjectionVolumeDefault()
        {
            // Cached like the tray name: the first value, 10 ul when no autosampler is present,
            // is kept until the next Reload.
            if (!_injectionVolumeDefault.HasValue)
            {
                _injectionVolumeDefault = HasAutosampler ? _virAutosamplerAccessor.GetInjectionVolumeDefault() : DefaultInjVol;
            }

            return _injectionVolumeDefault.Value;
        }
        

        /// <inheritdoc />
        public LocalLimits GetInjectionVolumeLimits()
        {
            if (!HasAutosampler)
            {
                // Without an autosampler the range is 0 to 1000 ul.
                return new LocalLimits(DefaultMinInjVol, DefaultMaxInjVol);
            }

            // The accessor's InjectionVolLimits value is turned into LocalLimits by the Convert
            // extension.
            return _virAutosamplerAccessor.GetInjectionVolumeLimits().Convert();
        }

        /// <inheritdoc />
        public string GetNextAutosamplerVial(string currentVial, string trayName)
        {
            if (HasAutosampler)
            {
                // First ask with the tray given; any non-blank answer is returned unchanged.
                var response = _virAutosamplerAccessor.GetNextAutosamplerVial(currentVial, trayName);
                if (!string.IsNullOrWhiteSpace(response))
                {
                    return response;
                }

                // Try with default tray name, because it sometimes get empty tray name, so the response is always empty
                if (!string.IsNullOrWhiteSpace(trayName))
                {
                    // When a tray was named, a blank answer is returned as is; the retry with the
                    // default tray only happens when trayName is null, empty or whitespace.
                    return response;
                }

                // Read straight from the accessor, not from the cached
                // _autosamplerDefaultTrayName.
                var defaultTrayName = _virAutosamplerAccessor.GetAutosamplerDefaultTrayName();
                if (string.IsNullOrEmpty(defaultTrayName))
                {
                    // With no default tray either, the blank first answer is returned.
                    return response;
                }

                return _virAutosamplerAccessor.GetNextAutosamplerVial(currentVial, defaultTrayName);
            }

            // No autosampler: the next vial is computed locally from the current vial's leading
            // digits.
            return GetNextAutosamplerVialInformation(currentVial);
        }

        /// <inheritdoc />
        public bool HasTrayDialog()
        {
            // Short-circuits, so the accessor is not touched when there is no autosampler.
            return HasAutosampler && _virAutosamplerAccessor.HasTrayDialog();
        }

        /// <inheritdoc />
        public bool ValidateVial(string vial, string trayName, bool isInAcquisition, string id, ConcurrentDictionary<string, string> usedValidVials)
        {
            // With no autosampler every vial passes; otherwise only TrayValidationResult.Ok gives
            // true, and any other result gives false.
            return !HasAutosampler || _virAutosamplerAccessor.ValidateVial(vial, trayName, isInAcquisition, id, usedValidVials) == TrayValidationResult.Ok;
        }
        
        /// <inheritdoc />
        public void Reload()
        {
            // Called when we need to check the new autosampler connected; its defaults are read
            // anew.
            GetAutosamplerAccessorClient();
            // Clearing the caches after the swap makes the next getter calls read the new
            // accessor's defaults or the local fallbacks.
            _injectionVolumeDefault = null;
            _autosamplerDefaultTrayName = null;
        }
        #endregion

        #region IDisposable implementation

        /// <inheritdoc />
        public void Dispose()
        {
            if (!_isDisposed)
            {
                try
                {
                    // The flag is set before the accessor is disposed, so a throwing Dispose is
                    // logged once and not retried on later calls.
                    _isDisposed = true;
                    _virAutosamplerAccessor?.Dispose();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex);
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Initializes the autosampler
        /// </summary>
        private void Initialization()
        {
            _virAutosamplerAccessor?.Dispose();
            // Leaving no accessor makes HasAutosampler false.
            _virAutosamplerAccessor = null;
        }

        /// <summary>
        /// Performs a check vial information
        /// </summary>
        /// <param name="currentVial">The current vial</param>
        /// <returns>The next vial</returns>
        private string GetNextAutosamplerVialInformation(string currentVial)
        {
            // Default vial in the resolver
            if (string.IsNullOrEmpty(currentVial))
            {
                return DefaultVialPosition;
            }

            // Collects the digits at the start of the vial and stops at the first non-digit: "12A"
            // yields "12", and "A3" yields nothing.
            var position = new StringBuilder();
            foreach (var character in currentVial)
            {
                if (!char.IsDigit(character))
                {
                    break;
                }

                position.Append(character);
            }

            int num = 0;
            string pos = position.ToString();
            if (!string.IsNullOrEmpty(pos)) // for "s0000"
            {
                // "12" parses to 12. A digit run too long for int makes Convert.ToInt32 throw
                // OverflowException, which this method does not catch.
                num = Convert.ToInt32(pos);
            }

            // Worked values: "12A" gives "13", "0007" gives "8", and "s0000" gives "1" because no
            // leading digit was found.
            num++;
            return num.ToString();
        }
        #endregion

    }
}
