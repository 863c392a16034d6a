// Stand-in for the instrument platform's identity of this machine.
namespace BrimerelFisher.Foundation.Enterprise.Client
{
    public static class SystemIdentityUtility
    {
        /// <summary>
        /// An address of this machine.
        /// </summary>
        public static string IpAddressOnThisMachine => "127.0.0.1";
    }
}
