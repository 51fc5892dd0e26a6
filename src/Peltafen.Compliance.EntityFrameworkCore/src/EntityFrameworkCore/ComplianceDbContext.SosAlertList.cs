/*
 * Maps what the Sos alert list reads besides its own tables: database defaults for three SosAlert
 * flags, and IOWorkflow and IOWorkflowStatus as SQL queries over the workflow instances and jobs.
 * The table names in those queries are taken from the model through Table.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.IO;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// What the Sos alert list reads besides the alert tables: the workflows and their statuses
    /// (keyless queries over the Workflows tables) and the persons' control list.
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<IOWorkflow> IOWorkflow { get; set; }

        public virtual DbSet<IOWorkflowStatus> IOWorkflowStatus { get; set; }

        public virtual DbSet<ControlList> ControlList { get; set; }

        /// <summary>
        /// Called from OnModelCreatingSos after the list views; it reads the names WorkflowInstance
        /// and Job carry by then.
        /// </summary>
        private static void OnModelCreatingSosAlertList(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SosAlert>(b =>
            {
                // Rows inserted without these columns, whether by EF or by plain SQL, get false
                // from the database.
                b.Property(x => x.IsForzable).HasDefaultValue(false);
                b.Property(x => x.WorkflowContinued).HasDefaultValue(false);
                b.Property(x => x.WorkflowContinuedStarted).HasDefaultValue(false);
            });

            string instances = Table(modelBuilder, typeof(WorkflowInstance));
            string jobs = Table(modelBuilder, typeof(Job));
            // The job's state (stored by name) as its JobState number.
            string state = "CASE {0}.\"State\" " + string.Concat(Enum.GetNames(typeof(JobState))
                .Select(name => $"WHEN '{name}' THEN {(int)Enum.Parse<JobState>(name)} ")) + "END";
            // Shared tail of two subqueries: it picks the newest job of instance i by
            // CreatedOnUtc. The {0} in the state CASE is filled with the job's alias, lj here and
            // j for the job rows.
            string latestJob = $"FROM {jobs} lj WHERE lj.\"InstanceId\" = i.\"Id\" ORDER BY lj.\"CreatedOnUtc\" DESC LIMIT 1";

            // Queries, not tables: the DbSet's name would otherwise map a table as well.
            modelBuilder.Entity<IOWorkflow>().HasKey(x => x.Id);
            modelBuilder.Entity<IOWorkflow>().ToTable((string)null);
            // UNION ALL stacks one row per instance and one row per job. An instance row has a
            // null ParentId, takes its status and responsible from its newest job, and gets as
            // AggregateId the lowest alert Id using the instance. A job row has its InstanceId as
            // ParentId and a null AggregateId. An instance with no jobs gets a null status and a
            // null responsible.
            modelBuilder.Entity<IOWorkflow>().ToSqlQuery(
                "SELECT i.\"Id\", i.\"TenantId\", CAST(NULL AS varchar(50)) AS \"ParentId\", " +
                $"(SELECT {string.Format(state, "lj")} {latestJob}) AS \"WorkflowStatusId\", " +
                $"(SELECT COALESCE(lj.\"AssignedUserId\", lj.\"TakenByUserId\") {latestJob}) AS \"ResponsibleId\", " +
                "(SELECT MIN(a.\"Id\") FROM \"Sos\".\"Alert\" a WHERE a.\"WorkflowInstanceId\" = i.\"Id\") AS \"AggregateId\", i.\"CreatedOnUtc\" " +
                $"FROM {instances} i " +
                "UNION ALL " +
                $"SELECT j.\"Id\", j.\"TenantId\", j.\"InstanceId\", {string.Format(state, "j")}, COALESCE(j.\"AssignedUserId\", j.\"TakenByUserId\"), " +
                $"CAST(NULL AS bigint), j.\"CreatedOnUtc\" FROM {jobs} j");

            modelBuilder.Entity<IOWorkflowStatus>().HasKey(x => x.Id);
            modelBuilder.Entity<IOWorkflowStatus>().ToTable((string)null);
            // One status row per instance, sharing its Id; IsClosure is true once ClosedOnUtc is
            // set.
            modelBuilder.Entity<IOWorkflowStatus>().ToSqlQuery(
                "SELECT i.\"Id\", i.\"TenantId\", i.\"Id\" AS \"WorkflowId\", i.\"ClosedOnUtc\" IS NOT NULL AS \"IsClosure\" " +
                $"FROM {instances} i");
        }
    }
}
