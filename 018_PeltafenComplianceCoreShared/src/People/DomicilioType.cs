namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Kind of address of a person. The longer names are those the alert report uses for the
    /// same kinds.
    /// </summary>
    public enum DomicilioType
    {
        Personal = 0,
        Laboral = 1,
        PersonaFisicaLaboral = Laboral,
        Legal = 2,
        PersonaJuridicaLegal = Legal
    }
}
