using Abp.Notifications;
using Abp.Webhooks;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Export;
using Peltafen.Compliance.Maintenance;
using Peltafen.Compliance.OrganizationUnitEx;
using Peltafen.Compliance.Parameterization;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The main application's base tables: the task status log (schema "Agent"), the numerators,
    /// the maintenance history, the tenants' flags, the export settings, the webhook events, the notifications and their subscriptions, the organization unit extras (details, levels, positions) and the
    /// regulatory look-ups and currencies (schema "Parameterization").
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<TaskStatus> TaskStatus { get; set; }

        public virtual DbSet<Numerator> Numerators { get; set; }

        public virtual DbSet<MaintenanceHistory> MaintenanceHistory { get; set; }

        public virtual DbSet<OrganizationUnitDetails> OrganizationUnitDetails { get; set; }

        public virtual DbSet<Level> Levels { get; set; }

        public virtual DbSet<UserPosition> UserPositions { get; set; }

        public virtual DbSet<OrganizationUnitUserPosition> OrganizationUnitUserPositions { get; set; }

        public virtual DbSet<Currency> Currencies { get; set; }

        public virtual DbSet<RegulationType> RegulationTypes { get; set; }

        public virtual DbSet<RegulationParameter> RegulationParameters { get; set; }

        public virtual DbSet<IvaCondition> IvaConditions { get; set; }

        public virtual DbSet<Flag> Flags { get; set; }

        public virtual DbSet<ExportConfiguration> ExportConfigurations { get; set; }

        public virtual DbSet<WebhookEvent> WebhookEvents { get; set; }

        public virtual DbSet<NotificationInfo> Notifications { get; set; }

        public virtual DbSet<TenantNotificationInfo> TenantNotifications { get; set; }

        public virtual DbSet<UserNotificationInfo> UserNotifications { get; set; }

        public virtual DbSet<NotificationSubscriptionInfo> NotificationSubscriptions { get; set; }

        partial void OnModelCreatingApplication(ModelBuilder modelBuilder)
        {
            // The task state is stored by member name, as the task status service writes it.
            modelBuilder.Entity<TaskStatus>().Property(x => x.State).HasConversion<string>();

            modelBuilder.Entity<TaskStatus>().HasIndex(x => new { x.TenantId, x.CreatedOnUtc });

            modelBuilder.Entity<OrganizationUnitDetails>().HasIndex(x => x.OrganizationUnitId);
        }
    }
}
