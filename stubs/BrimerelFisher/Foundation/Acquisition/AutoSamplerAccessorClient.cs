// Stand-in for the instrument platform's client of the configured autosampler device. Its trays and settings
// are public static members that the example and the tests set; vials of a tray are numbered from 1.
using System.Collections.Generic;
using System.Linq;
using BrimerelFisher.Xcalibur.Service.Contract.Constants;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// Answers about the configured autosampler device.
    /// </summary>
    public class AutoSamplerAccessorClient
    {
        /// <summary>
        /// Tray names and the number of vials of each; no tray means no autosampler.
        /// </summary>
        public static readonly Dictionary<string, int> Trays = new Dictionary<string, int>();

        public static string DefaultTrayName { get; set; } = string.Empty;

        public static double InjectionVolumeDefault { get; set; }

        /// <summary>
        /// Null when the device has no injection volume limits.
        /// </summary>
        public static InjectionVolLimits InjectionVolumeLimits { get; set; }

        public static bool TrayDialog { get; set; }

        public bool HasAutoSampler()
        {
            return Trays.Count > 0;
        }

        public string GetAutoSamplerDefaultTrayName()
        {
            return DefaultTrayName;
        }

        public string[] GetAutoSamplerTrayNames()
        {
            return Trays.Keys.ToArray();
        }

        public double GetInjectionVolumeDefault()
        {
            return InjectionVolumeDefault;
        }

        public InjectionVolLimits GetInjectionVolumeLimits()
        {
            return InjectionVolumeLimits;
        }

        public bool HasTrayDialog()
        {
            return TrayDialog;
        }

        /// <summary>
        /// The vial after the current one in the tray: the first for an empty current vial, empty past the
        /// last vial and for an unknown tray.
        /// </summary>
        public string GetNextAutoSamplerVial(string currentVial, string trayName)
        {
            if (string.IsNullOrEmpty(trayName) || !Trays.TryGetValue(trayName, out var vialCount))
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(currentVial))
            {
                return vialCount > 0 ? "1" : string.Empty;
            }

            return int.TryParse(currentVial, out var vial) && vial >= 0 && vial < vialCount ? (vial + 1).ToString() : string.Empty;
        }

        public TrayValidationResult ValidateVial(string vial, string trayName, bool isInAcquisition)
        {
            return trayName != null && Trays.TryGetValue(trayName, out var vialCount) && int.TryParse(vial, out var number) &&
                   number >= 1 && number <= vialCount
                ? TrayValidationResult.Ok
                : TrayValidationResult.InvalidOrUsed;
        }
    }
}
