namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Qualification of a Sos alert; stored by name (at most 16 characters).
    /// </summary>
    public enum SosAlertQualification
    {
        Default = 0,
        Undefined = 1,
        UnderClassified = 2,
        Unusual = 3
    }
}
