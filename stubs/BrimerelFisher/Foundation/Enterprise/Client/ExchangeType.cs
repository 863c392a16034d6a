// Stand-in for the instrument platform's kind of VI Extension message.
namespace BrimerelFisher.Foundation.Enterprise.Client
{
    public enum ExchangeType
    {
        Event
    }
}
