/*
 * Data contract for the paper-spray plate answer: two flags and three lists of strips. New
 * instances start with empty lists, but setters and deserialization can leave a list null, since
 * the data-contract serializer skips initializers, and SameItems allows for that. Equality
 * compares the flags and the lists item by item, in order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace BrimerelFisher.Xcalibur.Service.Contract.ViExtDataContracts
{
    /// <summary>
    /// Paper-spray plate information sent by the VI Extension. The hub keys messages by the type GUID.
    /// </summary>
    [DataContract]
    [Guid("3d83fad8-c64c-4db4-b5c6-ea4a7a65f5a3")]
    public class PaperSprayPlateInfoResponse
    {
        [DataMember]
        public bool IsPaperSprayInUse { get; set; }

        [DataMember]
        public bool IsElevatorModulePresent { get; set; }

        [DataMember]
        public List<string> AllPlateStrips { get; set; } = new List<string>();

        [DataMember]
        public List<string> PlateStrips { get; set; } = new List<string>();

        [DataMember]
        public List<string> BarcodeStrips { get; set; } = new List<string>();

        /// <summary>
        /// Equal when the flags and every strip list are the same, item by item.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is PaperSprayPlateInfoResponse other &&
                   IsPaperSprayInUse == other.IsPaperSprayInUse &&
                   IsElevatorModulePresent == other.IsElevatorModulePresent &&
                   SameItems(AllPlateStrips, other.AllPlateStrips) &&
                   SameItems(PlateStrips, other.PlateStrips) &&
                   SameItems(BarcodeStrips, other.BarcodeStrips);
        }

        public override int GetHashCode()
        {
            // Only values that Equals also compares feed the hash, so equal objects hash alike;
            // for example, in use, no elevator and three strips give 1 + 0 + 12 = 13.
            return (IsPaperSprayInUse ? 1 : 0) + (IsElevatorModulePresent ? 2 : 0) + (AllPlateStrips?.Count ?? 0) * 4;
        }

        private static bool SameItems(List<string> left, List<string> right)
        {
            // The same list or two nulls count as equal; a null against any list, even an empty
            // one, does not, and [A, B] differs from [B, A].
            return left == right || (left != null && right != null && left.SequenceEqual(right));
        }
    }
}
