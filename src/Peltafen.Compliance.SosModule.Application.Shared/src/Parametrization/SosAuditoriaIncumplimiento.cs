/*
 * Holds the non-compliance audit settings: whether they are active, the action timing and days,
 * notification and the users to notify, and alert generation with a workflow id.
 */
namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAuditoriaIncumplimiento
    {
        private long[] _notifyUsers;

        public bool IsActive { get; set; }

        public SosActionTime ActionTime { get; set; }

        public int ActionDays { get; set; }

        public bool SendNotification { get; set; }

        /// <summary>
        /// Reads never return null. A null backing value is replaced by an empty array and kept.
        /// </summary>
        public long[] NotifyUsers
        {
            get
            {
                if (_notifyUsers == null)
                {
                    _notifyUsers = new long[0];
                }
                return _notifyUsers;
            }
            set
            {
                _notifyUsers = value;
            }
        }

        public bool GenerateAlert { get; set; }

        public string AlertWorkflowId { get; set; }
    }
}
