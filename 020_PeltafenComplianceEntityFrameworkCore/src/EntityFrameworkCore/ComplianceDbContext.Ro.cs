using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.RoModule;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The Ro (operational risk) module's tables (schema "RO"): the risk map with its
    /// typifications and evaluations, the controls with their executions, the action plans, the
    /// system logs of each and the large texts they point to.
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<RoClobData> RoClobData { get; set; }

        public virtual DbSet<RoRiskMap> RoRiskMap { get; set; }

        public virtual DbSet<RoRiskMapNodeTypification> RoRiskMapNodeTypification { get; set; }

        public virtual DbSet<RoRiskMapEvaluation> RoRiskMapEvaluation { get; set; }

        public virtual DbSet<RoRiskMapEvaluationSystemLog> RoRiskMapEvaluationSystemLog { get; set; }

        public virtual DbSet<RoControl> RoControl { get; set; }

        public virtual DbSet<RoRelationControlRisk> RoRelationControlRisk { get; set; }

        public virtual DbSet<RoControlEjecucion> RoControlEjecucion { get; set; }

        public virtual DbSet<RoControlEjecucionSystemLog> RoControlEjecucionSystemLog { get; set; }

        public virtual DbSet<RoPlanDeAccion> RoPlanDeAccion { get; set; }

        public virtual DbSet<RoPlanDeAccionSystemLog> RoPlanDeAccionSystemLog { get; set; }

        partial void OnModelCreatingRo(ModelBuilder modelBuilder)
        {
            // Ids of the string-keyed entities are "<guid>@<tenantId>".
            modelBuilder.Entity<RoClobData>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(50);
            });

            modelBuilder.Entity<RoRiskMap>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(50);
                b.HasOne(x => x.ResponsibleOU).WithMany().HasForeignKey(x => x.ResponsibleOUId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.RiskEvaluation).WithMany().HasForeignKey(x => x.RiskEvaluationId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.WorstChildEvaluation).WithMany().HasForeignKey(x => x.WorstChildEvaluationId).OnDelete(DeleteBehavior.Restrict);
                b.HasMany(x => x.Typifications).WithOne().HasForeignKey(x => x.RiskNodeId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<RoRiskMapNodeTypification>(b =>
            {
                b.HasOne(x => x.Description).WithMany().HasForeignKey(x => x.DescriptionId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<RoRiskMapEvaluation>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(50);
                b.HasOne(x => x.RiskNode).WithMany().HasForeignKey(x => x.RiskNodeId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.CreatedByUser).WithMany().HasForeignKey(x => x.CreatedByUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.AsignadoOU).WithMany().HasForeignKey(x => x.AsignadoOUId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.AsignadoUser).WithMany().HasForeignKey(x => x.AsignadoUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.EvaluadorUser).WithMany().HasForeignKey(x => x.EvaluadorUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.NotaPlanificacion).WithMany().HasForeignKey(x => x.NotaPlanificacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.ComentarioEvaluacion).WithMany().HasForeignKey(x => x.ComentarioEvaluacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.DetalleMitigacion).WithMany().HasForeignKey(x => x.DetalleMitigacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.DetalleControles).WithMany().HasForeignKey(x => x.DetalleControlesId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.DetalleRiesgoPorNoSegregacion).WithMany().HasForeignKey(x => x.DetalleRiesgoPorNoSegregacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasMany(x => x.SystemLogs).WithOne().HasForeignKey(x => x.EvaluationId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<RoRiskMapEvaluationSystemLog>(b =>
            {
                b.HasOne(x => x.CreatorUser).WithMany().HasForeignKey(x => x.CreatorUserId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<RoControl>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(50);
                b.HasOne(x => x.ResponsibleOU).WithMany().HasForeignKey(x => x.ResponsibleOUId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.TipoMitigante).WithMany().HasForeignKey(x => x.TipoMitiganteId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.TipoMotivoFactor).WithMany().HasForeignKey(x => x.TipoMotivoFactorId).OnDelete(DeleteBehavior.Restrict);
                b.HasMany(x => x.RelatedRisks).WithOne().HasForeignKey(x => x.ControlId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<RoRelationControlRisk>(b =>
            {
                b.HasOne<RoRiskMap>().WithMany().HasForeignKey(x => x.RiskId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<RoControlEjecucion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(50);
                b.HasOne(x => x.Control).WithMany().HasForeignKey(x => x.ControlId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.CreatedByUser).WithMany().HasForeignKey(x => x.CreatedByUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.AsignadoOU).WithMany().HasForeignKey(x => x.AsignadoOUId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.AsignadoUser).WithMany().HasForeignKey(x => x.AsignadoUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.EjecutorUser).WithMany().HasForeignKey(x => x.EjecutorUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.NotaPlanificacion).WithMany().HasForeignKey(x => x.NotaPlanificacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.ComentarioEjecucion).WithMany().HasForeignKey(x => x.ComentarioEjecucionId).OnDelete(DeleteBehavior.Restrict);
                b.HasMany(x => x.SystemLogs).WithOne().HasForeignKey(x => x.ControlEjecucionId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<RoControlEjecucionSystemLog>(b =>
            {
                b.HasOne(x => x.CreatorUser).WithMany().HasForeignKey(x => x.CreatorUserId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<RoPlanDeAccion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(50);
                b.HasOne(x => x.ResponsibleOU).WithMany().HasForeignKey(x => x.ResponsibleOUId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.ResponsibleUser).WithMany().HasForeignKey(x => x.ResponsibleUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.ExecutionComment).WithMany().HasForeignKey(x => x.ExecutionCommentId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.ExecutionUser).WithMany().HasForeignKey(x => x.ExecutionUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.VerificationOpinion).WithMany().HasForeignKey(x => x.VerificationOpinionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.VerificationUser).WithMany().HasForeignKey(x => x.VerificationUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasMany(x => x.SystemLogs).WithOne().HasForeignKey(x => x.PlanDeAccionId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<RoPlanDeAccionSystemLog>(b =>
            {
                b.HasOne(x => x.CreatorUser).WithMany().HasForeignKey(x => x.CreatorUserId).OnDelete(DeleteBehavior.Restrict);
            });
        }
    }
}
