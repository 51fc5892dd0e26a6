namespace Peltafen.Compliance.Alerts
{
    /// <summary>
    /// Each mode has an explicit number, so a new mode needs a new number and must not reuse one.
    /// Workflow is 0, the default for an unset field, which keeps the one-alert-one-workflow
    /// behaviour.
    /// </summary>
    public enum WorkflowMappingMode
    {
        /// <summary>
        /// Modo normal: Una alerta se relaciona con un workflow (comportamiento actual).
        /// </summary>
        Workflow = 0,
        
        /// <summary>
        /// Modo Empresa-Persona: Una alerta puede estar relacionada con múltiples workflows.
        /// Cada workflow = combinación única de EmpresaId + PersonaId.
        /// </summary>
        EmpresaPersona = 1,
        
        /// <summary>
        /// Modo Empresa-Sucursal-Persona: Una alerta puede estar relacionada con múltiples workflows.
        /// Cada workflow = combinación única de EmpresaId + SucursalId + PersonaId.
        /// </summary>
        EmpresaSucursalPersona = 2,
        
        /// <summary>
        /// Modo Empresa-Operación: Una alerta puede estar relacionada con múltiples workflows.
        /// Cada workflow = combinación única de EmpresaId + Operaciones[].Codigo.
        /// Si una alerta tiene las operaciones A, B, C, puede tener múltiples instancias con diferentes combinaciones como A+B, B+C, A+C.
        /// </summary>
        EmpresaOperacion = 3,
        
        /// <summary>
        /// Modo Empresa-Sucursal-Operación: Una alerta puede estar relacionada con múltiples workflows.
        /// Cada workflow = combinación única de EmpresaId + SucursalId + Operaciones[].Codigo.
        /// Si una alerta tiene las operaciones A, B, C, puede tener múltiples instancias con diferentes combinaciones como A+B, B+C, A+C.
        /// </summary>
        EmpresaSucursalOperacion = 4,
        
        /// <summary>
        /// Modo OficialCuenta-Cliente: Una alerta puede estar relacionada con múltiples workflows.
        /// Cada workflow = combinación única de UsuarioId + PersonaId.
        /// Agrupa alertas por oficial de cuenta y cliente para generar workflows independientes.
        /// </summary>
        OficialCuentaCliente = 5
    }
}
