/*
 * Declares the workflow and process sets and maps their relations by foreign key only, mostly with
 * Restrict deletes, plus indexes on definition units and jobs. It makes OrganizationUnit.Depth a
 * stored computed column counting the dotted parts of Code, so "00001.00002" has depth 2.
 * MapInboxView turns InboxViewDto, when its assembly is present, into a keyless query with one row
 * per job. WorkflowsTable supplies the joined table names as the model holds them at that moment,
 * so the query follows the hook order in OnModelCreating.
 */
using System;
using Abp.Organizations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.People;
using Peltafen.Compliance.RiskMatrix.Operational;
using Peltafen.Compliance.Workflows;
using Peltafen.Compliance.Workflows.Processes;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The workflow tables (schema "Workflows"): the definitions' organization units, steps,
    /// choices and their targets, the running instances and their jobs, and the inbox rows read
    /// by WorkflowApplicationService (Set&lt;InboxViewDto&gt;).
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<WorkflowDefinitionOU> WorkflowDefinitionsOUs { get; set; }

        public virtual DbSet<Step> Steps { get; set; }

        public virtual DbSet<Choice> Choices { get; set; }

        public virtual DbSet<ChoiceTarget> ChoiceTargets { get; set; }

        public virtual DbSet<WorkflowInstance> WorkflowInstances { get; set; }

        public virtual DbSet<Job> Jobs { get; set; }

        public virtual DbSet<Module> Modules { get; set; }

        public virtual DbSet<Process> Processes { get; set; }

        public virtual DbSet<ProcessFlow> ProcessFlows { get; set; }

        public virtual DbSet<ProcessInstance> ProcessInstances { get; set; }

        public virtual DbSet<ProcessInstanceDestination> ProcessInstanceDestinations { get; set; }

        public virtual DbSet<ProcessInstanceDestinationUser> ProcessInstanceDestinationUsers { get; set; }

        public virtual DbSet<ProcessInstanceDestinationUserOpened> ProcessInstanceDestinationUserOpeneds { get; set; }

        partial void OnModelCreatingWorkflows(ModelBuilder modelBuilder)
        {
            // Non-unique index led by TenantId, so lookups of a tenant's units for a workflow can
            // use it; the same unit may still be listed twice.
            modelBuilder.Entity<WorkflowDefinitionOU>().HasIndex(x => new { x.TenantId, x.WorkflowId, x.OrganizationUnitId });
            // Units, steps, choices and targets point up the definition tree by key only. With
            // Restrict, a definition, step or choice that still has rows below it cannot be
            // deleted.
            modelBuilder.Entity<WorkflowDefinitionOU>().HasOne<WorkflowDefinition>().WithMany().HasForeignKey(x => x.WorkflowId).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<Step>().HasOne<WorkflowDefinition>().WithMany().HasForeignKey(x => x.WorkflowId).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<Choice>().HasOne<Step>().WithMany().HasForeignKey(x => x.StepId).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<ChoiceTarget>().HasOne<Choice>().WithMany().HasForeignKey(x => x.ChoiceId).OnDelete(DeleteBehavior.Restrict);
            // A target also points to the step it leads to, so a step cannot be deleted while any
            // choice targets it, even a choice belonging to another step.
            modelBuilder.Entity<ChoiceTarget>().HasOne<Step>().WithMany().HasForeignKey(x => x.TargetStepId).OnDelete(DeleteBehavior.Restrict);
            // PrevJobId chains each job to the one before it; with Restrict, an earlier job cannot
            // be deleted while a later job points to it.
            modelBuilder.Entity<Job>().HasOne<Job>().WithMany().HasForeignKey(x => x.PrevJobId).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<Job>().HasIndex(x => new { x.TenantId, x.AssignedOUId, x.State });
            // Serves the latest-job subqueries and the job-to-instance joins in this context's SQL
            // queries.
            modelBuilder.Entity<Job>().HasIndex(x => x.InstanceId);
            modelBuilder.Entity<Process>().HasOne<Module>().WithMany().HasForeignKey(x => x.ModuleId);
            modelBuilder.Entity<ProcessFlow>().HasOne<Process>().WithMany().HasForeignKey(x => x.ProcessId);
            modelBuilder.Entity<ProcessInstanceDestinationUserOpened>().HasOne<ProcessInstanceDestination>().WithMany(x => x.ProcessInstanceDestinationUserOpeneds).HasForeignKey(x => x.ProcessInstanceDestinationId);
            // The process inbox orders units by their level in the tree.
            modelBuilder.Entity<OrganizationUnit>().Property(x => x.Depth)
                .HasComputedColumnSql("array_length(string_to_array(\"Code\", '.'), 1)", stored: true);
            RestrictDeletes(modelBuilder, "Workflows");
            RestrictDeletes(modelBuilder, "Processes");

            // Runs last in this hook, so the names it reads include the mappings made above and by
            // the hooks that run before Workflows.
            MapInboxView(modelBuilder);
        }

        /// <summary>
        /// One inbox row per job, with its instance, users, unit, person and the person's current
        /// risk assessment (the latest one without a successor). State is "Active" for an open job
        /// and "Closed" for a completed one; RegardTo is the job's assigned user, else the user who
        /// took it.
        /// </summary>
        private static void MapInboxView(ModelBuilder modelBuilder)
        {
            // With throwOnError false, Type.GetType yields null when Application.Shared cannot be
            // found or lacks the type, and the inbox is then not mapped.
            var inboxView = Type.GetType("Peltafen.Compliance.Workflows.Inbox.InboxViewDto, Peltafen.Compliance.Application.Shared", false);
            if (inboxView == null)
            {
                return;
            }

            // The process inbox's members are filled by its own projection, not by this query.
            var view = modelBuilder.Entity(inboxView);
            // Every other InboxViewDto property must be a column of the query below. A new
            // property that is neither listed here nor selected makes reading the view fail on the
            // missing column.
            foreach (var member in new[] { "ProcessInstanceId", "Type", "Body", "Module", "EntityGroup", "EntityGuid", "Message", "Title",
                "CreationTime", "Date", "Tag", "Sender", "SenderOU", "Status", "ProcessInstanceDestinationId", "SenderId", "ProcessInstance", "ProcessInstanceDestination" })
            {
                view.Ignore(member);
            }

            // Resolved once because users are joined three times (assigned, treating and taking
            // user) and units twice (the assigned unit and its root).
            var users = WorkflowsTable(modelBuilder, typeof(User));
            var ous = WorkflowsTable(modelBuilder, typeof(OrganizationUnit));
            // The inner JOIN drops jobs whose instance row is absent; every other join is LEFT, so
            // missing users, units, persons or assessments give nulls. Names are Name, a space and
            // Surname, with nulls treated as empty, then trimmed: Name 'A' with no surname gives
            // 'A', and no user gives ''. AssignedOURootId is the tenant's unit whose Code equals
            // the first dotted part of the assigned unit's Code, for example '00001' for
            // '00001.00004'. The LATERAL subquery keeps the highest-Id assessment without a
            // successor, and ON TRUE keeps jobs whose person has none.
            modelBuilder.Entity(inboxView).HasNoKey().ToSqlQuery(
                "SELECT i.\"TreatmentEndpoint\", i.\"ViewEndpoint\", j.\"TenantId\", j.\"Id\" AS \"JobId\", " +
                "CASE WHEN j.\"State\" IN ('Completed', 'Closed') THEN 'Closed' ELSE 'Active' END AS \"State\", " +
                "j.\"Priority\", j.\"AssignedOUId\", j.\"AssignedUserId\", " +
                "TRIM(COALESCE(au.\"Name\", '') || ' ' || COALESCE(au.\"Surname\", '')) AS \"AssignedUserName\", " +
                "j.\"AssignedToManager\", j.\"CreatedOnUtc\", j.\"ExpirationDate\", j.\"ExpirationDate\" AS \"ScheduleEndDateUtc\", j.\"TreatedOnUtc\", j.\"TreatedByUserId\", " +
                "TRIM(COALESCE(tu.\"Name\", '') || ' ' || COALESCE(tu.\"Surname\", '')) AS \"TreatedByUserName\", " +
                "j.\"TakenAtUtc\", j.\"TakenByUserId\", " +
                "TRIM(COALESCE(ku.\"Name\", '') || ' ' || COALESCE(ku.\"Surname\", '')) AS \"TakenByUserName\", " +
                "j.\"InstanceId\", i.\"EventId\", i.\"EventName\", i.\"EventType\", i.\"EventExpirationDate\", i.\"PersonId\", " +
                "p.\"Name\" AS \"PersonName\", p.\"Identification\" AS \"PersonIdentification\", it.\"Name\" AS \"PersonIdentificationType\", " +
                "ra.\"Igr\" AS \"PersonRiskAssessmentIgr\", ra.\"PonderacionTotal\" AS \"PersonRiskAssessmentPonderacionTotal\", " +
                "COALESCE(j.\"AssignedUserId\", j.\"TakenByUserId\") AS \"RegardTo\", i.\"CreatedByUserId\" AS \"CreatedBy\", " +
                "FALSE AS \"IsUrgent\", CAST(NULL AS integer) AS \"EventTypeId\", CAST(NULL AS integer) AS \"EventTypeNumeration\", " +
                $"(SELECT r.\"Id\" FROM {ous} r WHERE r.\"TenantId\" = ou.\"TenantId\" AND r.\"Code\" = split_part(ou.\"Code\", '.', 1) LIMIT 1) AS \"AssignedOURootId\" " +
                $"FROM {WorkflowsTable(modelBuilder, typeof(Job))} j " +
                $"JOIN {WorkflowsTable(modelBuilder, typeof(WorkflowInstance))} i ON i.\"Id\" = j.\"InstanceId\" " +
                $"LEFT JOIN {ous} ou ON ou.\"Id\" = j.\"AssignedOUId\" " +
                $"LEFT JOIN {users} au ON au.\"Id\" = j.\"AssignedUserId\" " +
                $"LEFT JOIN {users} tu ON tu.\"Id\" = j.\"TreatedByUserId\" " +
                $"LEFT JOIN {users} ku ON ku.\"Id\" = j.\"TakenByUserId\" " +
                $"LEFT JOIN {WorkflowsTable(modelBuilder, typeof(Person))} p ON p.\"Id\" = i.\"PersonId\" " +
                $"LEFT JOIN {WorkflowsTable(modelBuilder, typeof(IdentificationType))} it ON it.\"Id\" = p.\"IdentificationTypeId\" " +
                $"LEFT JOIN LATERAL (SELECT a.\"Igr\", a.\"PonderacionTotal\" FROM {WorkflowsTable(modelBuilder, typeof(RiskAssessment))} a " +
                "WHERE a.\"PersonId\" = i.\"PersonId\" AND a.\"NextAssessmentId\" IS NULL ORDER BY a.\"Id\" DESC LIMIT 1) ra ON TRUE");
        }

        /// <summary>
        /// The quoted "schema"."table" name an entity is mapped to.
        /// </summary>
        private static string WorkflowsTable(ModelBuilder modelBuilder, Type entityType)
        {
            // Entity(entityType) adds the type to the model if needed, and the schema and table
            // read are those configured so far.
            IMutableEntityType entity = modelBuilder.Entity(entityType).Metadata;
            string schema = entity.GetSchema();
            // Quoted so PostgreSQL keeps their case: schema "Workflows" with table "Jobs" gives
            // "Workflows"."Jobs". Without a schema, only the quoted table name is returned.
            return schema == null ? $"\"{entity.GetTableName()}\"" : $"\"{schema}\".\"{entity.GetTableName()}\"";
        }
    }
}
