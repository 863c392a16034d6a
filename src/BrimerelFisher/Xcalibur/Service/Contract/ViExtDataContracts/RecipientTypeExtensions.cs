using System.Collections.Generic;
using System.Linq;

namespace BrimerelFisher.Xcalibur.Service.Contract.ViExtDataContracts
{
    /// <summary>
    /// Converts recipients into the peer types that the VI Extension client sends to.
    /// </summary>
    public static class RecipientTypeExtensions
    {
        public static string[] ConvertTo(this List<RecipientType> recipients)
        {
            return recipients.Select(recipient => recipient.ToString()).ToArray();
        }
    }
}
