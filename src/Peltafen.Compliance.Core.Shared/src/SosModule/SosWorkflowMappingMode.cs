namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// How the alerts of a configuration are grouped into workflows; stored by name (at most 32
    /// characters). Workflow (0) is one workflow per alert.
    /// </summary>
    public enum SosWorkflowMappingMode
    {
        Workflow = 0,
        EmpresaPersona = 1,
        EmpresaOperacion = 2,
        GrupoEmpresaSucursalPersona = 3,
        GrupoEmpresaSucursalOperacion = 4,
        OficialCuentaCliente = 5
    }
}
