/*
 * Immutable pair of an int Igr and an EvaluatedValue text, set only by the constructor; a default
 * instance holds 0 and null.
 */
namespace Peltafen.Compliance.RiskMatrix.Functions
{
    public readonly struct ComputationResult
    {
        private readonly int _igr;
        private readonly string _evaluatedValue;

        public ComputationResult(int igr, string evaluatedValue)
        {
            _igr = igr;
            _evaluatedValue = evaluatedValue;
        }

        public int Igr => _igr;
        public string EvaluatedValue => _evaluatedValue;
    }
}
