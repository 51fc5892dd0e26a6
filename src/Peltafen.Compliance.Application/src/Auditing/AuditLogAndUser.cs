/*
 * Pairs one audit log entry with a user, in two settable properties.
 */
using Abp;
using Abp.Auditing;
using Abp.Dependency;
using Abp.Json;
using Newtonsoft.Json;

namespace Peltafen.Compliance.Auditing;

public class AuditLogAndUser
{
    public AuditLog AuditLog { get; set; }

    public Authorization.Users.User User { get; set; }
}
