namespace BrimerelFisher.Xcalibur.Service.Contract.Constants
{
    /// <summary>
    /// Result of a vial validation. Valid is the same result as Ok.
    /// </summary>
    public enum TrayValidationResult
    {
        Ok,
        Valid = Ok,
        InvalidOrUsed,
        NoSetting
    }
}
