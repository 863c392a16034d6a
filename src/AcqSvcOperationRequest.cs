namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition
{
    /// <summary>
    /// Stop is zero, so a default-initialized value means Stop.
    /// </summary>
    public enum AcqSvcOperationRequest
    {
        // Request to stop acquisition files transfer
        Stop,

        // Request to start or resume acquisition files transfer
        Start
    }
}
