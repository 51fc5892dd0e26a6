namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Kind of address of a person; 0, 1 and 2 are the Tipo codes the capture options offer. The
    /// longer names are those the alert report uses for the same kinds.
    /// </summary>
    public enum DomicilioType
    {
        Laboral = 0,
        PersonaFisicaLaboral = Laboral,
        Legal = 1,
        PersonaJuridicaLegal = Legal,
        Personal = 2
    }
}
