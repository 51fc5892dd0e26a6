namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// The business lines whose operations the Sos module captures; stored by name.
    /// </summary>
    public enum SosBusinesses
    {
        Alyc = 0,
        Assurance = 1,
        Banking = 2,
        Concesionarios = 3,
        Cva = 4,
        Psp = 5,
        Sgr = 6
    }
}
