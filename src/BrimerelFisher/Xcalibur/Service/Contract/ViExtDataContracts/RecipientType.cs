namespace BrimerelFisher.Xcalibur.Service.Contract.ViExtDataContracts
{
    /// <summary>
    /// Peers that a message is sent to.
    /// </summary>
    public enum RecipientType
    {
        All
    }
}
