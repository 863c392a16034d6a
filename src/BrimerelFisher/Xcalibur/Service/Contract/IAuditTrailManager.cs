namespace BrimerelFisher.Xcalibur.Service.Contract
{
    /// <summary>
    /// Audit trail of the host application.
    /// </summary>
    public interface IAuditTrailManager
    {
        string DatasetName { get; }
    }
}
