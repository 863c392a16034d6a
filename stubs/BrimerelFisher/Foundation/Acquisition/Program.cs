// Stand-in for the instrument platform's program run before or after a sequence.
namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// A program and whether the acquisition waits for it.
    /// </summary>
    public class Program
    {
        public Program(string path, bool isSynchronous)
        {
        }
    }
}
