using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace BrimerelFisher.Xcalibur.Service.Contract.ViExtDataContracts
{
    /// <summary>
    /// Asks the VI Extension for the paper-spray plate information. The hub keys messages by the type GUID.
    /// </summary>
    [DataContract]
    [Guid("e06b5c34-4da9-405a-b808-462449b0997a")]
    public class PaperSprayPlateInfoRequest
    {
    }
}
