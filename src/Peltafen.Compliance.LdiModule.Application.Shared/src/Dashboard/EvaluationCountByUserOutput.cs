namespace Peltafen.Compliance.LdiModule.Dashboard
{
    /// <summary>
    /// Evaluations reviewed by one user in a period, with how many ended positive or negative.
    /// </summary>
    public class EvaluationCountByUserOutput
    {
        public long UserId { get; set; }

        public string UserName { get; set; }

        public int Total { get; set; }

        public int Positives { get; set; }

        public int Negatives { get; set; }
    }
}
