/*
 * Converts the application's models into the acquisition platform's: injection-volume limits,
 * sequence rows, power schemes, and submission settings as JSON text. Each conversion copies
 * fields one to one and checks nothing, so a null argument to the first three methods throws on
 * its first member access.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Constants;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Xcalibur.Sequence.Data;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;

namespace BrimerelFisher.Xcalibur.Service.Contract.Extensions
{
    /// <summary>
    /// Conversions between the application's data and the acquisition platform's.
    /// </summary>
    public static class AcquisitionExtensions
    {
        public static LocalLimits Convert(this InjectionVolLimits limits)
        {
            return new LocalLimits(limits.LowerLimit, limits.UpperLimit);
        }

        public static AcquisitionSample ConvertSample(this SequenceSample sample, int rowNumber)
        {
            // The row number is not stored in the sample and comes from the caller; a null Path,
            // which marks an empty vial, is copied unchanged.
            return new AcquisitionSample(sample.InstrumentMethod)
            {
                Path = sample.Path,
                RawFileName = sample.RawFileName,
                Position = sample.Position,
                InjectionVolume = sample.InjectionVolume,
                RowNumber = rowNumber
            };
        }

        public static DeviceOperatingMode ToDeviceOperatingMode(this DeviceOperatingModeEnum powerScheme)
        {
            switch (powerScheme)
            {
                case DeviceOperatingModeEnum.StandBy:
                    return DeviceOperatingMode.StandBy;
                case DeviceOperatingModeEnum.Off:
                    return DeviceOperatingMode.Off;
                // On, and any value outside the enum such as (DeviceOperatingModeEnum)7, both map
                // to On.
                default:
                    return DeviceOperatingMode.On;
            }
        }

        public static string Serialize(this OtherSubmitSequenceData data)
        {
            var serializer = new DataContractJsonSerializer(typeof(OtherSubmitSequenceData));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, data);
                // DataContractJsonSerializer writes UTF-8 by default, so decoding with UTF8 gives
                // the JSON text; ToArray copies only the bytes that were written.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
