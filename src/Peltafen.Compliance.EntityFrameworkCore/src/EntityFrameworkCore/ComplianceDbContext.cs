/*
 * Defines the single ABP-based context and the order in which each module's mapping hook runs.
 * Each hook is a partial method, so a module that supplies no implementation is skipped.
 */
using Abp.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The program's one database context. Each module maps its entities in its own partial file
    /// (ComplianceDbContext.Module.cs) and its fluent settings in its OnModelCreatingModule.
    /// </summary>
    public partial class ComplianceDbContext : AbpDbContext
    {
        public ComplianceDbContext(DbContextOptions<ComplianceDbContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Later hooks can override what earlier ones set. The SQL queries built in the Workflows
        /// and Sos hooks also read table names from the model as it stands when they run, so
        /// reordering these calls can change the mapping.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // ABP's own entity configuration comes first so the module hooks can build on it and
            // adjust it.
            base.OnModelCreating(modelBuilder);
            OnModelCreatingZero(modelBuilder);
            OnModelCreatingApplication(modelBuilder);
            OnModelCreatingPeople(modelBuilder);
            OnModelCreatingDataCapture(modelBuilder);
            OnModelCreatingWorkflows(modelBuilder);
            OnModelCreatingCore(modelBuilder);
            OnModelCreatingLdi(modelBuilder);
            OnModelCreatingCho(modelBuilder);
            OnModelCreatingSos(modelBuilder);
            OnModelCreatingRo(modelBuilder);
            OnModelCreatingGdd(modelBuilder);
            OnModelCreatingPyc(modelBuilder);
        }

        /// <summary>
        /// Declared without bodies here; each module file that implements one supplies its body.
        /// </summary>
        partial void OnModelCreatingZero(ModelBuilder modelBuilder);
        partial void OnModelCreatingApplication(ModelBuilder modelBuilder);
        partial void OnModelCreatingPeople(ModelBuilder modelBuilder);
        partial void OnModelCreatingDataCapture(ModelBuilder modelBuilder);
        partial void OnModelCreatingWorkflows(ModelBuilder modelBuilder);
        partial void OnModelCreatingCore(ModelBuilder modelBuilder);
        partial void OnModelCreatingLdi(ModelBuilder modelBuilder);
        partial void OnModelCreatingCho(ModelBuilder modelBuilder);
        partial void OnModelCreatingSos(ModelBuilder modelBuilder);
        partial void OnModelCreatingRo(ModelBuilder modelBuilder);
        partial void OnModelCreatingGdd(ModelBuilder modelBuilder);
        partial void OnModelCreatingPyc(ModelBuilder modelBuilder);
    }
}
