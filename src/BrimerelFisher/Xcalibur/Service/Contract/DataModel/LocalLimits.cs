namespace BrimerelFisher.Xcalibur.Service.Contract.DataModel
{
    /// <summary>
    /// Lower and upper limit of a value.
    /// </summary>
    public class LocalLimits
    {
        public LocalLimits(double lowerLimit, double upperLimit)
        {
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public double LowerLimit { get; }

        public double UpperLimit { get; }
    }
}
