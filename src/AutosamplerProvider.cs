/*
 * Exposes autosampler settings to the rest of the acquisition service by forwarding each call to
 * the IAutosamplerResolver that MEF injects. The provider keeps one piece of state of its own: the
 * UsedValidVials dictionary. It lives as long as this shared instance and is handed to the
 * resolver on every ValidateVial call. The properties and Reload tolerate a null resolver and fall
 * back to false, None or no action, while the query methods call the resolver directly. The low
 * and high injection volume limits are read through a fresh GetInjectionVolumeLimits call each
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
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
    /// <summary>
    ///     This a wrapper of the AutosamplerResolver
    /// </summary>
    [ExcludeFromCodeCoverage]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IAutosamplerProvider))]
    internal class AutosamplerProvider : IAutosamplerProvider
    {
        #region Private fields
        private readonly IAutosamplerResolver _autosamplerResolver;
        #endregion

        #region Constructor
        /// <summary>
        ///    Constructor using MEF to initialize the autosampler provider
        /// </summary>
        /// <param name="autosamplerResolver"></param>
        [ImportingConstructor]
        public AutosamplerProvider(IAutosamplerResolver autosamplerResolver)
        {
            _autosamplerResolver = autosamplerResolver;
            // Created empty once; the provider itself never clears it, so entries stay for as long
            // as this shared instance exists.
            UsedValidVials = new ConcurrentDictionary<string, string>();
        }
        #endregion

        #region IAutosamplerProvider interface members
        /// <inheritdoc />
        public bool HasAutosampler
        {
            // False when no resolver was injected, so callers see "no autosampler" rather than an
            // exception.
            get => _autosamplerResolver?.HasAutosampler ?? false;
        }

        /// <inheritdoc />
        public VirtualAutosamplerType VirtualType
        {
            get => _autosamplerResolver?.VirtualType ?? VirtualAutosamplerType.None;
        }

        /// <inheritdoc />
        public ConcurrentDictionary<string, string> UsedValidVials { get; }

        /// <inheritdoc />
        public Action RevalidateVialsRequest
        {
            set
            { 
                if (_autosamplerResolver != null)
                {
                   // Only a setter exists; the action passes straight to the resolver and is
                   // dropped when the resolver is null.
                   _autosamplerResolver.RevalidateVialsRequest = value;
                }
            }
        }

        /// <inheritdoc />
        public string GetAutosamplerDefaultTrayName()
        {
            return _autosamplerResolver.GetAutosamplerDefaultTrayName();
        }

        /// <inheritdoc />
        public string[] GetAutosamplerTrayNames()
        {
            return _autosamplerResolver.GetAutosamplerTrayNames();
        }

        /// <inheritdoc />
        public double GetInjectionVolumeDefault()
        {
            return _autosamplerResolver.GetInjectionVolumeDefault();
        }

        /// <inheritdoc />
        public LocalLimits GetInjectionVolumeLimits()
        {
            return _autosamplerResolver.GetInjectionVolumeLimits();
        }

        /// <inheritdoc />
        public double GetInjectionVolumeLowLimit()
        {
            // Each call reads the whole limits pair again and keeps only the lower bound; the
            // high-limit getter below does the same for the upper bound.
            return _autosamplerResolver.GetInjectionVolumeLimits().LowerLimit;
        }

        /// <inheritdoc />
        public double GetInjectionVolumeHighLimit()
        {
            return _autosamplerResolver.GetInjectionVolumeLimits().UpperLimit;
        }

        /// <inheritdoc />
        public string GetNextAutosamplerVial(string currentVial, string trayName)
        {
            return _autosamplerResolver.GetNextAutosamplerVial(currentVial, trayName);
        }

        /// <inheritdoc />
        public bool HasTrayDialog()
        {
            return _autosamplerResolver.HasTrayDialog();
        }

        /// <inheritdoc />
        public bool ValidateVial(string vial, string trayName, bool isInAcquisition, string id)
        {
            // Passes the provider's own UsedValidVials, so every validation made through this
            // instance shares one record of used vials.
            return _autosamplerResolver.ValidateVial(vial, trayName, isInAcquisition, id, UsedValidVials);
        }

        /// <inheritdoc />
        public void Reload()
        {
            // Null-conditional: with no resolver, Reload does nothing.
            _autosamplerResolver?.Reload();
        }
        #endregion
    }
}
