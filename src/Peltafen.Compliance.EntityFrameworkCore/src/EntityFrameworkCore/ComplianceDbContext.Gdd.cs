using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.GddModule.Entities;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The Gdd module's tables: API calls, forms, workflows with their steps, data
    /// repositories with their columns, and description types with their items.
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<Api> GddApis { get; set; }

        public virtual DbSet<Formulario> GddFormularios { get; set; }

        public virtual DbSet<Workflow> GddWorkflows { get; set; }

        public virtual DbSet<WorkflowPaso> GddWorkflowPasos { get; set; }

        public virtual DbSet<TipoDescripcion> GddTiposDescripcion { get; set; }

        public virtual DbSet<ItemDescripcion> GddItemsDescripcion { get; set; }

        public virtual DbSet<Repositorio> GddRepositorios { get; set; }

        public virtual DbSet<RepositorioColumna> GddRepositorioColumnas { get; set; }

        partial void OnModelCreatingGdd(ModelBuilder modelBuilder)
        {
            // A row still referenced by another makes its hard delete fail with a constraint
            // violation, which the services report to the user.
            modelBuilder.Entity<Formulario>(b =>
            {
                b.HasOne<Repositorio>().WithMany().HasForeignKey(x => x.RepositorioId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<WorkflowPaso>(b =>
            {
                b.HasOne<Workflow>().WithMany().HasForeignKey(x => x.WorkflowId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne<WorkflowPaso>().WithMany().HasForeignKey(x => x.PasoAnteriorId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.OUTratamiento).WithMany().OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<ItemDescripcion>(b =>
            {
                b.HasOne<TipoDescripcion>().WithMany().HasForeignKey(x => x.TipoDescripcionId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<RepositorioColumna>(b =>
            {
                b.HasOne<Repositorio>().WithMany().HasForeignKey(x => x.RepositorioId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne<TipoDescripcion>().WithMany().HasForeignKey(x => x.TipoDescripcionId).OnDelete(DeleteBehavior.Restrict);
            });
        }
    }
}
