/*
 * Holds the dataset name for person evaluation results.
 */
namespace Peltafen.Compliance.LdiModule
{
    public static class LdiDataSetNames
    {
        public const string PersonEvaluationResults = "Ldi.Person.Evaluation.Results";
    }
}
