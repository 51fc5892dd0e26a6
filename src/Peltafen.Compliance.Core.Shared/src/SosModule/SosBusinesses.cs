namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// The business lines whose operations the Sos module captures; stored by name, numbered as
    /// the business pick lists' codes ("0" to "6").
    /// </summary>
    public enum SosBusinesses
    {
        Assurance = 0,
        Banking = 1,
        Concesionarios = 2,
        Alyc = 3,
        Psp = 4,
        Sgr = 5,
        Cva = 6
    }
}
