namespace Peltafen.Compliance.People.DueDilligence
{
    /// <summary>
    /// Flags telling the client which side effects one reviewer action caused.
    /// </summary>
    public class DueDilligenceActionResult
    {
        /// <summary>
        /// Indicates if a supplier external user was created as a result of the distribution of the DDP forms to supplier.
        /// </summary>
        public bool PersonExternalUserCreated { get; set; }
        /// <summary>
        /// Indicates if a mail request was sent to supplier.
        /// </summary>
        public bool InformationRequestMailSent { get; set; }

        /// <summary>
        /// The id of the currently finished process, if such a process was finished.
        /// </summary>
        public long FinishedDueDilligenceProcessId { get; set; }

        /// <summary>
        /// Indicates if the reviewer activity finish the currently active process.
        /// </summary>
        public bool DueDilligenceProcessFinished { get; set; }

        /// <summary>
        /// Indicates if after the reviewer activity a new process is created.
        /// </summary>
        public bool DueDilligenceProcessStartedOrContinues { get; set; }
        /// <summary>
        /// Indicates if a risk assessment job was launched.
        /// </summary>
        public bool RiskAssessmentJobLaunched { get; set; }
    }
}
