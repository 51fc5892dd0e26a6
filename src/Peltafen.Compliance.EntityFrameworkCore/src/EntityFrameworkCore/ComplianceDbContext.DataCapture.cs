/*
 * Registers the data capture, dynamic form and risk matrix tables. OnModelCreatingDataCapture
 * configures the risk assessment's links, the precision of its weights, and lookup indexes on
 * batch execution ids and form configurations.
 */
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data.Capture;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.RiskMatrix.Operational;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// Data capture (import configurations, their column option mappings and the import runs'
    /// file positions), dynamic form configurations, and the risk matrix (schema "RM"): matrices,
    /// batch configurations, assessments with their concepts and the batch run history.
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<ImportConfiguration> ImportConfiguration { get; set; }

        public virtual DbSet<ImportConfigurationApi> ImportConfigurationApi { get; set; }

        public virtual DbSet<RepositoryColumnOptionsMappings> RepositoryColumnOptionsMappings { get; set; }

        public virtual DbSet<ImportProcessPosition> ImportProcessPosition { get; set; }

        public virtual DbSet<DynamicFormConfig> DynamicFormConfig { get; set; }

        public virtual DbSet<MatrixConfiguration> MatrixConfiguration { get; set; }

        public virtual DbSet<RiskAssessmentBatchConfig> RiskAssessmentBatchConfig { get; set; }

        public virtual DbSet<RiskAssessment> RiskAssessment { get; set; }

        public virtual DbSet<RiskAssessmentConcept> RiskAssessmentConcept { get; set; }

        public virtual DbSet<RiskAssessmentBatchHistory> RiskAssessmentBatchHistory { get; set; }

        partial void OnModelCreatingDataCapture(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<RiskAssessment>(b =>
            {
                // Each assessment points to the one before it, so deleting an assessment that a
                // later one references fails instead of cascading.
                b.HasOne(x => x.PrevAssessment).WithMany().HasForeignKey(x => x.PrevAssessmentId).OnDelete(DeleteBehavior.Restrict);
                b.HasMany(x => x.Concepts).WithOne(x => x.Assessment).HasForeignKey(x => x.AssessmentId);
                // numeric(18,4) allows at most 14 digits before the point and 4 after, so 12.34567
                // is stored rounded as 12.3457.
                b.Property(x => x.PonderacionTotal).HasPrecision(18, 4);
                b.HasIndex(x => x.BatchExecutionId);
            });

            modelBuilder.Entity<RiskAssessmentConcept>().Property(x => x.Ponderacion).HasPrecision(18, 4);

            // A matrix that a batch configuration uses cannot be deleted while that configuration
            // exists.
            modelBuilder.Entity<RiskAssessmentBatchConfig>().HasOne(x => x.Matrix).WithMany().HasForeignKey(x => x.MatrixId).OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<RiskAssessmentBatchHistory>().HasIndex(x => x.ExecutionId);

            // The index is not unique, so several rows may share a tenant, entity name and
            // version. With TenantId first, it also serves lookups by TenantId alone or by
            // TenantId and EntityName.
            modelBuilder.Entity<DynamicFormConfig>().HasIndex(x => new { x.TenantId, x.EntityName, x.Version });
        }
    }
}
