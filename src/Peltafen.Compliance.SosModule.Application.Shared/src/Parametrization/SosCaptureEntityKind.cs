namespace Peltafen.Compliance.SosModule.Parametrization
{
    /// <summary>
    /// The kind of record an import configuration of a capture configuration loads.
    /// </summary>
    public enum SosCaptureEntityKind
    {
        People = 0,
        CorporateStructure = 1,
        Domicilio = 2,
        PersonActividad = 3,
        SosCuenta = 4,
        SosCuentaPerson = 5,
        OtherCapture = 6,
        Operacion = 7,
        Persona = 8,
        Empresa = 9,
        Contrato = 10,
        ContratoLaboral = 11,
        PersonaEmpresaRelacion = 12,
        PersonaSucursalRelacion = 13,
        PersonaRolEnEmpresa = 14,
        OtherEntities = 15,
        PersonAccount = 16
    }
}
