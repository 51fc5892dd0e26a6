/*
 * Registers the Cho module's result, usage and batch control tables. OnModelCreatingCho configures
 * only the person batch record, linking it to its control record by ControlRecordId and to its
 * person with a restricted delete; all other Cho mappings come from conventions and attributes.
 */
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.ChoModule.Batch;
using Peltafen.Compliance.ChoModule.Entities;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The Cho module's tables (schema "Cho"): the checking-service results with their detail
    /// rows, the service usage log and the batch controls.
    /// </summary>
    public partial class ComplianceDbContext
    {
        /// <summary>
        /// Where an entity has no Table attribute, EF names its table after the DbSet property, not
        /// the type, so renaming one of these properties can rename a table in the next migration.
        /// </summary>
        public virtual DbSet<CheckOne> CheckOnes { get; set; }

        public virtual DbSet<CheckOneActividades> CheckOneActividades { get; set; }

        public virtual DbSet<CheckOneBancos> CheckOneBancos { get; set; }

        public virtual DbSet<CheckOneBoletines> CheckOneBoletines { get; set; }

        public virtual DbSet<CheckOneChqRechazados> CheckOneChqRechazados { get; set; }

        public virtual DbSet<CheckOneDomicilioFiscal> CheckOneDomicilioFiscal { get; set; }

        public virtual DbSet<CheckOneDomicilios> CheckOneDomicilios { get; set; }

        public virtual DbSet<CheckOneImpuestos> CheckOneImpuestos { get; set; }

        public virtual DbSet<CheckOneLegales> CheckOneLegales { get; set; }

        public virtual DbSet<CheckOneLicitaciones> CheckOneLicitaciones { get; set; }

        public virtual DbSet<CheckOneMarcas> CheckOneMarcas { get; set; }

        public virtual DbSet<CheckOneNoticiasAdversas> CheckOneNoticiasAdversas { get; set; }

        public virtual DbSet<CheckOnePEP> CheckOnePEP { get; set; }

        public virtual DbSet<CheckOneQuiebras> CheckOneQuiebras { get; set; }

        public virtual DbSet<CheckOneRelaciones> CheckOneRelaciones { get; set; }

        public virtual DbSet<CheckOneRelConocidos> CheckOneRelConocidos { get; set; }

        public virtual DbSet<CheckOneRelFamiliares> CheckOneRelFamiliares { get; set; }

        public virtual DbSet<CheckOneRelSociedades> CheckOneRelSociedades { get; set; }

        public virtual DbSet<CheckOneSancionado> CheckOneSancionado { get; set; }

        public virtual DbSet<CheckOneSeguros> CheckOneSeguros { get; set; }

        public virtual DbSet<CheckOneSujetoObligado> CheckOneSujetoObligado { get; set; }

        public virtual DbSet<CheckOneTelefonos> CheckOneTelefonos { get; set; }

        public virtual DbSet<CheckOneTerrorismo> CheckOneTerrorismo { get; set; }

        /// <summary>
        /// The property name (CheckOneServicesUsage) differs from the type name
        /// (CheckOneServiceUsage); the property name is the one EF uses by default for the table.
        /// </summary>
        public virtual DbSet<CheckOneServiceUsage> CheckOneServicesUsage { get; set; }

        public virtual DbSet<CheckOneBatchControlConfig> CheckOneBatchControlConfigs { get; set; }

        public virtual DbSet<CheckOneBatchControlRecord> CheckOneBatchControlRecords { get; set; }

        public virtual DbSet<CheckOnePersonBatchControlRecord> CheckOnePersonBatchControlRecords { get; set; }

        public virtual DbSet<CheckOneBatchControlConfigGrid> CheckOneBatchControlConfigGrids { get; set; }

        partial void OnModelCreatingCho(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<CheckOnePersonBatchControlRecord>(b =>
            {
                // Neither side has a navigation, so the link rests on the ControlRecordId key
                // alone, and its delete behaviour follows EF's default for that key's nullability.
                b.HasOne<CheckOneBatchControlRecord>().WithMany().HasForeignKey(x => x.ControlRecordId);
                // Deleting a person that a batch record points to fails in the database instead of
                // removing the record.
                b.HasOne(x => x.Person).WithMany().OnDelete(DeleteBehavior.Restrict);
            });
        }
    }
}
