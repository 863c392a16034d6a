using System.Collections.Generic;

namespace Brimerel.Xcalibur.Common.Models.DeviceSystem.Models
{
    /// <summary>
    /// The instruments that the system monitor knows.
    /// </summary>
    public class SystemInformationModel
    {
        public List<InstrumentModel> Instruments { get; set; }
    }
}
