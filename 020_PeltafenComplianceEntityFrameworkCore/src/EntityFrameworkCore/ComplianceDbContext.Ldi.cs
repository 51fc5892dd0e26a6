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

        public virtual DbSet<SearchConfiguration> SearchConfigurations { get; set; }

        public virtual DbSet<HostSource> HostSources { get; set; }

        public virtual DbSet<HostSourceKind> HostSourceKinds { get; set; }

        public virtual DbSet<HostBulletinsCountry> HostBulletinsCountries { get; set; }

        public virtual DbSet<HostBulletinsCountryRegion> HostBulletinsCountriesRegions { get; set; }

        public virtual DbSet<HostBulletinsTerm> HostBulletinsTerms { get; set; }

        public virtual DbSet<Tag> Tags { get; set; }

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
                b.HasOne(x => x.CreatedBy).WithMany().HasForeignKey(x => x.CreatedById).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.EvaluatedBy).WithMany().HasForeignKey(x => x.EvaluatedById).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.NextEvaluation).WithMany().HasForeignKey(x => x.NextEvaluationId).OnDelete(DeleteBehavior.Restrict);
                b.HasMany(x => x.Matches).WithOne(x => x.Evaluation).HasForeignKey(x => x.EvaluationId);
                b.HasMany(x => x.Bulletins).WithOne(x => x.Evaluation).HasForeignKey(x => x.EvaluationId);
            });

            modelBuilder.Entity<EvaluationMatch>(b =>
            {
                b.HasOne(x => x.Source).WithMany().HasForeignKey(x => x.SourceId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.SourceKind).WithMany().HasForeignKey(x => x.SourceKindId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<EvaluationBulletin>(b =>
            {
                b.HasOne(x => x.Country).WithMany().HasForeignKey(x => x.CountryId);
            });

            // One row of large texts per evaluation.
            modelBuilder.Entity<EvaluationClobData>(b =>
            {
                b.HasKey(x => x.EvaluationId);
                b.Property(x => x.EvaluationId).ValueGeneratedNever();
            });

            modelBuilder.Entity<HostSource>(b =>
            {
                b.HasOne(x => x.Kind).WithMany().HasForeignKey(x => x.KindId);
            });

            modelBuilder.Entity<HostBulletinsCountryRegion>(b =>
            {
                b.HasOne(x => x.Country).WithMany().HasForeignKey(x => x.CountryId);
            });

            modelBuilder.Entity<BatchControlConfig>(b =>
            {
                b.HasOne(x => x.SearchConfiguration).WithMany().HasForeignKey(x => x.SearchConfigurationId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<BatchControlRecord>(b =>
            {
                b.HasOne(x => x.Control).WithMany().HasForeignKey(x => x.ControlId);
            });

            modelBuilder.Entity<PersonControlRecord>(b =>
            {
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId);
                b.HasOne(x => x.Control).WithMany().HasForeignKey(x => x.ControlId);
                b.HasOne(x => x.LastEvaluation).WithMany().HasForeignKey(x => x.LastEvaluationId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SourceKindBatchControlAlert>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(50).ValueGeneratedNever();
                b.HasOne(x => x.BatchControlConfig).WithMany().HasForeignKey(x => x.BatchControlConfigId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.BatchControlRecord).WithMany().HasForeignKey(x => x.BatchControlRecordId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.PersonControlRecord).WithMany().HasForeignKey(x => x.PersonControlRecordId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Evaluation).WithMany().HasForeignKey(x => x.EvaluationId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.CreatedByUser).WithMany().HasForeignKey(x => x.CreatedByUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.TreatedByUser).WithMany().HasForeignKey(x => x.TreatedByUserId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SourceKindBatchControlAlertAttachment>(b =>
            {
                b.HasOne(x => x.BinaryObject).WithMany().HasForeignKey(x => x.BinaryObjectId);
            });
        }
    }
}
