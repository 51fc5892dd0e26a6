namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Kind of person, stored as a byte. The parts name the natural and the legal person in
    /// several ways; each of those names stands for the same value.
    /// </summary>
    public enum PersonType : byte
    {
        Unknown = 0,
        PersonaFisica = 1,
        Fisica = PersonaFisica,
        FisicaPerson = PersonaFisica,
        Natural = PersonaFisica,
        PhysicalPerson = PersonaFisica,
        Person = PersonaFisica,
        PersonaJuridica = 2,
        Juridica = PersonaJuridica,
        JURIDICA = PersonaJuridica,
        Juridical = PersonaJuridica,
        JuridicaPerson = PersonaJuridica
    }
}
