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

        public virtual DbSet<CheckOneServiceUsage> CheckOneServicesUsage { get; set; }

        public virtual DbSet<CheckOneBatchControlConfig> CheckOneBatchControlConfigs { get; set; }

        public virtual DbSet<CheckOneBatchControlRecord> CheckOneBatchControlRecords { get; set; }

        public virtual DbSet<CheckOnePersonBatchControlRecord> CheckOnePersonBatchControlRecords { get; set; }

        public virtual DbSet<CheckOneBatchControlConfigGrid> CheckOneBatchControlConfigGrids { get; set; }

        partial void OnModelCreatingCho(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<CheckOne>(b =>
            {
                b.HasMany(x => x.PEPNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.TerrorismoNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.SancionadoNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.SujetoObligadoNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.ChqRechazadosNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.LicitacionesNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.NoticiasAdversasNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.ActividadesNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.ImpuestosNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.MarcasNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.SegurosNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.LegalesNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.TelefonosNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.DomiciliosNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.DomicilioFiscalNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.BancosNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.BoletinesNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.RelacionesNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.RelConocidosNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.RelFamiliaresNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.RelSociedadesNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);
                b.HasMany(x => x.QuiebrasNavigation).WithOne(x => x.CheckOne).HasForeignKey(x => x.CheckOneId);

                // ControlId holds the batch control's id; the run record is reached through the
                // ControlRecordId column that the grid queries read.
                b.HasOne(x => x.ControlRecord).WithMany().HasForeignKey("ControlRecordId").IsRequired(false);
            });

            modelBuilder.Entity<CheckOneBatchControlRecord>(b =>
            {
                b.HasOne(x => x.Control).WithMany().HasForeignKey(x => x.ControlId);
            });

            modelBuilder.Entity<CheckOnePersonBatchControlRecord>(b =>
            {
                b.HasOne<CheckOneBatchControlRecord>().WithMany().HasForeignKey(x => x.ControlRecordId);
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<CheckOneBatchControlConfigGrid>(b =>
            {
                b.HasOne(x => x.Control).WithMany().HasForeignKey(x => x.ControlId).IsRequired(false);
                b.HasOne(x => x.GridConfig).WithMany().HasForeignKey(x => x.GridConfigId);
            });
        }
    }
}
