/*
 * Contract for backing up audit logs: CanBackup reports whether a backup is possible, and Backup
 * takes a list of ABP AuditLog entries.
 */
using System.Collections.Generic;
using Abp.Auditing;

namespace Peltafen.Compliance.Auditing
{
    public interface IExpiredAndDeletedAuditLogBackupService
    {
        bool CanBackup();
        void Backup(List<AuditLog> auditLogs);
    }
}
