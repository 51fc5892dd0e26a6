/*
 * Registers the Ldi module's tables. OnModelCreatingLdi restricts nearly all configured links, so
 * deleting a referenced row fails in the database rather than cascading. Labels are the exception:
 * they hang off their evaluation through a required key. EvaluationClobData and
 * SourceKindBatchControlAlert take keys assigned by the code, not by the database.
 */
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule;
using Peltafen.Compliance.LdiModule.Batch;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The Ldi module's tables (schema "Ldi"): evaluations with their matches, bulletins and large
    /// texts, the host sources, the search configurations, the batch controls and the usage log.
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<Evaluation> Evaluations { get; set; }

        public virtual DbSet<EvaluationMatch> EvaluationMatches { get; set; }

        public virtual DbSet<EvaluationBulletin> EvaluationBulletins { get; set; }

        public virtual DbSet<EvaluationClobData> EvaluationClobData { get; set; }

        public virtual DbSet<EvaluationLabel> EvaluationLabels { get; set; }

        public virtual DbSet<SearchConfiguration> SearchConfigurations { get; set; }

        public virtual DbSet<HostSource> HostSources { get; set; }

        public virtual DbSet<HostSourceKind> HostSourceKinds { get; set; }

        public virtual DbSet<HostBulletinsCountry> HostBulletinsCountries { get; set; }

        public virtual DbSet<HostBulletinsCountryRegion> HostBulletinsCountriesRegions { get; set; }

        public virtual DbSet<HostBulletinsTerm> HostBulletinsTerms { get; set; }

        public virtual DbSet<Tag> Tags { get; set; }

        /// <summary>
        /// Several property names differ from their types (ServicesUsage for ServiceUsage,
        /// SourceKindsBatchControlAttachments for the attachment type); without a Table attribute,
        /// EF names the table after the property.
        /// </summary>
        public virtual DbSet<ServiceUsage> ServicesUsage { get; set; }

        public virtual DbSet<BatchControlConfig> BatchControlConfigs { get; set; }

        public virtual DbSet<BatchControlRecord> BatchControlRecords { get; set; }

        public virtual DbSet<PersonControlRecord> PersonControlRecords { get; set; }

        public virtual DbSet<SourceKindBatchControlAlert> SourceKindsBatchControlAlerts { get; set; }

        public virtual DbSet<SourceKindBatchControlAlertAttachment> SourceKindsBatchControlAttachments { get; set; }

        partial void OnModelCreatingLdi(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Evaluation>(b =>
            {
                // Deleting a user or evaluation that an evaluation references through these three
                // links fails.
                b.HasOne(x => x.CreatedBy).WithMany().OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.EvaluatedBy).WithMany().OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.NextEvaluation).WithMany().OnDelete(DeleteBehavior.Restrict);
                // The key is named by string, so it may exist only as a shadow property. Because
                // it is required, EF's default delete cascades from an evaluation to its labels.
                b.HasMany(x => x.Labels).WithOne().HasForeignKey("EvaluationId").IsRequired();
            });

            // A kind still used by a source is refused (DeleteHostSourceKind answers DeleteConstrained).
            modelBuilder.Entity<HostSource>().HasOne(x => x.Kind).WithMany().OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<EvaluationMatch>(b =>
            {
                // Sources and source kinds that a match uses cannot be deleted.
                b.HasOne(x => x.Source).WithMany().OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.SourceKind).WithMany().OnDelete(DeleteBehavior.Restrict);
            });

            // One row of large texts per evaluation.
            modelBuilder.Entity<EvaluationClobData>(b =>
            {
                // The key is the evaluation's id itself, and with ValueGeneratedNever the caller
                // must set EvaluationId before saving, since the database supplies none.
                b.HasKey(x => x.EvaluationId);
                b.Property(x => x.EvaluationId).ValueGeneratedNever();
            });

            modelBuilder.Entity<BatchControlConfig>().HasOne(x => x.SearchConfiguration).WithMany().OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<PersonControlRecord>().HasOne(x => x.LastEvaluation).WithMany().OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<SourceKindBatchControlAlert>(b =>
            {
                // Ids are up to 50 characters and are set by the code before insert rather than
                // generated.
                b.Property(x => x.Id).HasMaxLength(50).ValueGeneratedNever();
                // An alert blocks the delete of its configuration, batch run, person record,
                // evaluation and users while it references them.
                b.HasOne(x => x.BatchControlConfig).WithMany().OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.BatchControlRecord).WithMany().OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.PersonControlRecord).WithMany().OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Evaluation).WithMany().OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.CreatedByUser).WithMany().OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.TreatedByUser).WithMany().OnDelete(DeleteBehavior.Restrict);
            });
        }
    }
}
