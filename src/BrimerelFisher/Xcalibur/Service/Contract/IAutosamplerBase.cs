/*
 * Declares the autosampler answers that both the provider and the resolver give: whether one
 * exists, its kind, tray names and defaults, and the next vial. RevalidateVialsRequest is
 * set-only, so callers can hand in a callback but never read it back.
 */
using System;
using BrimerelFisher.Xcalibur.Service.Contract.Constants;

namespace BrimerelFisher.Xcalibur.Service.Contract
{
    /// <summary>
    /// Answers about the autosampler that every autosampler layer gives.
    /// </summary>
    public interface IAutosamplerBase
    {
        bool HasAutosampler { get; }

        VirtualAutosamplerType VirtualType { get; }

        Action RevalidateVialsRequest { set; }

        string GetAutosamplerDefaultTrayName();

        string[] GetAutosamplerTrayNames();

        double GetInjectionVolumeDefault();

        string GetNextAutosamplerVial(string currentVial, string trayName);

        bool HasTrayDialog();
    }
}
