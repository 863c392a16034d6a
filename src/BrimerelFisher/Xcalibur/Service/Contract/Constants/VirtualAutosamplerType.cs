namespace BrimerelFisher.Xcalibur.Service.Contract.Constants
{
    /// <summary>
    /// Kind of autosampler behind the autosampler accessor.
    /// </summary>
    public enum VirtualAutosamplerType
    {
        None,
        AS40,
        PaperSpray
    }
}
