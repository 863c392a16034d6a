/*
 * Exposes one method that returns an accessor for a virtual autosampler.
 */
namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.VirtualAutosamplerAccessor
{
    public interface IVirtualAutosampler
    {
        IVirtualAutosamplerAccessor GetVirtualAutosamplerAccessor();
    }
}
