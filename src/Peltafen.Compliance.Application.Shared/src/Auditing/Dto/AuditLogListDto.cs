/*
 * Carries one row of the audit log list, keyed by a long Id from EntityDto<long>.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Auditing.Dto
{
    /// <summary>
    /// One audited call as listed.
    /// </summary>
    public class AuditLogListDto : EntityDto<long>
    {
        /// <summary>
        /// Nullable, so a row may have no user id.
        /// </summary>
        public long? UserId { get; set; }

        public string UserName { get; set; }

        public string ServiceName { get; set; }

        public string MethodName { get; set; }

        public System.DateTime ExecutionTime { get; set; }

        /// <summary>
        /// Whole units only; the field gives no unit.
        /// </summary>
        public int ExecutionDuration { get; set; }

        public string ClientIpAddress { get; set; }

        /// <summary>
        /// Exception text as stored for the call.
        /// </summary>
        public string Exception { get; set; }
    }
}
