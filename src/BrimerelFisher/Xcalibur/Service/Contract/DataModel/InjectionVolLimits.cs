namespace BrimerelFisher.Xcalibur.Service.Contract.DataModel
{
    /// <summary>
    /// Lower and upper injection volume of an autosampler [ul].
    /// </summary>
    public class InjectionVolLimits
    {
        public InjectionVolLimits(double lowerLimit, double upperLimit)
        {
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public double LowerLimit { get; }

        public double UpperLimit { get; }
    }
}
