namespace Brimerel.Xcalibur.Common.Models.DeviceSystem.Models
{
    /// <summary>
    /// A configured instrument.
    /// </summary>
    public class InstrumentModel
    {
        public string Name { get; set; }
    }
}
