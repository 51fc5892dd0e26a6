/*
 * Lists the repository names of the SOS module as string constants, with each value being the
 * constant's name prefixed with "Sos".
 */
namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Define los nombres de repositorios del módulo SOS.
    /// </summary>
    public class SosSystemRepositoryNames
    {
        /// <summary>
        /// Because these are const, the values are compiled into every caller, so changing a value
        /// requires rebuilding each assembly that uses it.
        /// </summary>
        public const string AcumulatorInternal = "SosAcumulatorInternal";
        public const string AlycBoleto = "SosAlycBoleto";
        /// <summary>
        /// Eight names have a twin ending in "CaptureOnly", while AcumulatorInternal, Cuenta and
        /// Moneda have none.
        /// </summary>
        public const string AlycBoletoCaptureOnly = "SosAlycBoletoCaptureOnly";
        public const string AlycOperacion = "SosAlycOperacion";
        public const string AlycOperacionCaptureOnly = "SosAlycOperacionCaptureOnly";
        public const string ConcesionariosOperacion = "SosConcesionariosOperacion";
        public const string ConcesionariosOperacionCaptureOnly = "SosConcesionariosOperacionCaptureOnly";
        /// <summary>
        /// Cuenta and CuentaPerson share a prefix but are separate names, and only CuentaPerson has
        /// a capture-only twin.
        /// </summary>
        public const string Cuenta = "SosCuenta";
        public const string CuentaPerson = "SosCuentaPerson";
        public const string CuentaPersonCaptureOnly = "SosCuentaPersonCaptureOnly";
        public const string BankingOperacion = "SosBankingOperacion";
        public const string BankingOperacionCaptureOnly = "SosBankingOperacionCaptureOnly";
        public const string Moneda = "SosMoneda";
        public const string PspOperacion = "SosPspOperacion";
        public const string PspOperacionCaptureOnly = "SosPspOperacionCaptureOnly";
        public const string SgrOperacion = "SosSgrOperacion";
        public const string SgrOperacionCaptureOnly = "SosSgrOperacionCaptureOnly";
        public const string CvaOperacion = "SosCvaOperacion";
        public const string CvaOperacionCaptureOnly = "SosCvaOperacionCaptureOnly";
    }
}
