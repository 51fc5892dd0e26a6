namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// Bulletins of an evaluation, and whether a bulletin search was run and is available at all.
    /// </summary>
    public class EvaluationDetailsBulletins
    {
        public EvaluationBulletinDto[] Bulletins { get; set; }

        public bool IsBulltinsFeatureEnabled { get; set; }

        public bool WasSearchPerformed { get; set; }
    }
}
