/*
 * Chooses one matrix id for each person type, with a flag per type that is read against the last
 * registered result.
 */
namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosCaptureConfigurationRiskMatrixCnfg
    {
        public long PersonTypePersonaFisicaMatrixId { get; set; }

        public bool PersonTypePersonaFisicaNotRegisterIfEqualsToLast { get; set; }

        public long PersonTypePersonaJuridicaMatrixId { get; set; }

        public bool PersonTypePersonaJuridicaNotRegisterIfEqualsToLast { get; set; }
    }
}
