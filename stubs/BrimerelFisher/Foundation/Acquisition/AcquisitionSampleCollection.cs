// Stand-in for the instrument platform's sample list of a sequence.
using System.Collections.Generic;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// The samples of a sequence in run order.
    /// </summary>
    public class AcquisitionSampleCollection : List<AcquisitionSample>
    {
    }
}
