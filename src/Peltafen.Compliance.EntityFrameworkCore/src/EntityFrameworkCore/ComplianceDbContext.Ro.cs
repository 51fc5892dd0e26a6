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
            foreach (var type in new[] { typeof(RoClobData), typeof(RoRiskMap), typeof(RoRiskMapEvaluation), typeof(RoControl), typeof(RoControlEjecucion), typeof(RoPlanDeAccion) })
            {
                modelBuilder.Entity(type).Property<string>("Id").HasMaxLength(50);
            }

            // A node points to two of its evaluations, and each evaluation to its node.
            modelBuilder.Entity<RoRiskMap>(b =>
            {
                b.HasOne(x => x.RiskEvaluation).WithMany();
                b.HasOne(x => x.WorstChildEvaluation).WithMany();
                b.HasMany(x => x.Typifications).WithOne().HasForeignKey(x => x.RiskNodeId);
            });

            modelBuilder.Entity<RoRiskMapEvaluation>(b =>
            {
                b.HasOne(x => x.RiskNode).WithMany();
                b.HasMany(x => x.SystemLogs).WithOne().HasForeignKey(x => x.EvaluationId);
            });

            modelBuilder.Entity<RoControl>().HasMany(x => x.RelatedRisks).WithOne().HasForeignKey(x => x.ControlId);

            modelBuilder.Entity<RoRelationControlRisk>().HasOne<RoRiskMap>().WithMany().HasForeignKey(x => x.RiskId);

            modelBuilder.Entity<RoControlEjecucion>().HasMany(x => x.SystemLogs).WithOne().HasForeignKey(x => x.ControlEjecucionId);

            modelBuilder.Entity<RoPlanDeAccion>().HasMany(x => x.SystemLogs).WithOne().HasForeignKey(x => x.PlanDeAccionId);

            RestrictDeletes(modelBuilder, Consts.SchemaName);
        }
    }
}
