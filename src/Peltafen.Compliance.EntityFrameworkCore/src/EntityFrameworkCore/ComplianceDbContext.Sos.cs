/*
 * Declares the Sos sets and finishes their mapping in OnModelCreatingSos, which sizes the string
 * keys, keys the alert large-text rows by alert and calls RestrictDeletes for the "Sos" schema. It
 * then maps the read-only list queries. The list view types are found by name at run time and
 * mapped as keyless SQL queries. Their joined table names come from Table, which reads them from
 * the model being built. OnModelCreatingSosAlertList then adds the workflow queries the alert list
 * reads. Because Table sees only what earlier hooks have set, these queries depend on the hook
 * order in ComplianceDbContext.OnModelCreating.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Alyc;
using Peltafen.Compliance.SosModule.Banking;
using Peltafen.Compliance.SosModule.Cases;
using Peltafen.Compliance.SosModule.Concesionarios;
using Peltafen.Compliance.SosModule.Cva;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Psp;
using Peltafen.Compliance.SosModule.Sgr;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The Sos module's tables (schema "Sos"): the parametrization, the accounts, the operations of
    /// each business with their deletion copies, the accumulators, the capture process controls,
    /// the alerts with their origins and logs, and the cases.
    /// </summary>
    public partial class ComplianceDbContext
    {
        #region Parametrization

        public virtual DbSet<SosMoneda> SosMoneda { get; set; }

        public virtual DbSet<SosCotizacion> SosCotizacion { get; set; }

        public virtual DbSet<SosUmbral> SosUmbral { get; set; }

        public virtual DbSet<SosAlertConfiguration> SosAlertConfiguration { get; set; }

        public virtual DbSet<SosAlertScheduleConfiguration> SosAlertScheduleConfiguration { get; set; }

        public virtual DbSet<SosCaptureConfiguration> SosCaptureConfiguration { get; set; }

        public virtual DbSet<SosAperturacionOperacionCuentaPersonConfig> SosAperturacionOperacionCuentaPersonConfig { get; set; }

        public virtual DbSet<SosAcumulatorConfiguration> SosAcumulatorConfiguration { get; set; }

        #endregion

        #region Universal

        public virtual DbSet<SosCuenta> SosCuenta { get; set; }

        public virtual DbSet<SosCuentaPerson> SosCuentaPerson { get; set; }

        public virtual DbSet<SosAcumulator> SosAcumulator { get; set; }

        public virtual DbSet<SosCaptureBusinessRulesProcessControl> SosCaptureBusinessRulesProcessControl { get; set; }

        public virtual DbSet<SosCaptureImportProcessControl> SosCaptureImportProcessControl { get; set; }

        #endregion

        #region Operations

        public virtual DbSet<SosAlycBoleto> SosAlycBoleto { get; set; }

        public virtual DbSet<SosAlycOperacion> SosAlycOperacion { get; set; }

        public virtual DbSet<SosAlycOperacionDeletion> SosAlycOperacionDeletion { get; set; }

        public virtual DbSet<SosBankingOperacion> SosBankingOperacion { get; set; }

        public virtual DbSet<SosBankingOperacionDeletion> SosBankingOperacionDeletion { get; set; }

        public virtual DbSet<SosConcesionariosOperacion> SosConcesionariosOperacion { get; set; }

        public virtual DbSet<SosConcesionariosOperacionDeletion> SosConcesionariosOperacionDeletion { get; set; }

        public virtual DbSet<SosCvaOperacion> SosCvaOperacion { get; set; }

        public virtual DbSet<SosCvaOperacionDeletion> SosCvaOperacionDeletion { get; set; }

        public virtual DbSet<SosPspOperacion> SosPspOperacion { get; set; }

        public virtual DbSet<SosPspOperacionDeletion> SosPspOperacionDeletion { get; set; }

        public virtual DbSet<SosSgrOperacion> SosSgrOperacion { get; set; }

        public virtual DbSet<SosSgrOperacionDeletion> SosSgrOperacionDeletion { get; set; }

        #endregion

        #region Alerts & Cases

        public virtual DbSet<SosAlert> SosAlert { get; set; }

        public virtual DbSet<SosAlertAttachment> SosAlertAttachment { get; set; }

        public virtual DbSet<SosAlertClobData> SosAlertClobData { get; set; }

        public virtual DbSet<SosAlertOriginIdentifier> SosAlertOriginIdentifier { get; set; }

        public virtual DbSet<SosAlertOriginOperation> SosAlertOriginOperation { get; set; }

        public virtual DbSet<SosAlertOriginRule> SosAlertOriginRule { get; set; }

        public virtual DbSet<SosAlertOriginRuleColumn> SosAlertOriginRuleColumn { get; set; }

        public virtual DbSet<SosAlertOriginRuleRecord> SosAlertOriginRuleRecord { get; set; }

        public virtual DbSet<SosAlertSystemLog> SosAlertSystemLog { get; set; }

        public virtual DbSet<SosCase> SosCase { get; set; }

        #endregion

        partial void OnModelCreatingSos(ModelBuilder modelBuilder)
        {
            // Ids are "<column values>:<person id>:<period parts>".
            modelBuilder.Entity<SosAcumulator>(b =>
            {
                // 2048 leaves room for the composite Id, whose length grows with the number and
                // size of the configured column values; a longer Id does not fit the column.
                b.Property(x => x.Id).HasMaxLength(2048);
                // AcumulatorId, not Id, is the foreign key to the configuration. WithMany()
                // without a navigation lets many accumulator rows share one configuration, while
                // the configuration holds no collection of them.
                b.HasOne(x => x.AcumulatorConfiguration).WithMany().HasForeignKey(x => x.AcumulatorId);
            });

            // Ids of the operations are "<guid>@<tenantId>"; the deletion copies keep the Id of the
            // deleted operation.
            foreach (var type in new[]
            {
                typeof(SosCaptureBusinessRulesProcessControl),
                typeof(SosAlycOperacion), typeof(SosAlycOperacionDeletion),
                typeof(SosBankingOperacion), typeof(SosBankingOperacionDeletion),
                typeof(SosConcesionariosOperacion), typeof(SosConcesionariosOperacionDeletion),
                typeof(SosCvaOperacion), typeof(SosCvaOperacionDeletion),
                typeof(SosPspOperacion), typeof(SosPspOperacionDeletion),
                typeof(SosSgrOperacion), typeof(SosSgrOperacionDeletion)
            })
            {
                // The generic Property<string>("Id") is used because the types arrive as Type
                // values, so each listed type must have a string Id. A "<guid>@<tenantId>" Id
                // takes 36 characters for the guid, one for the "@" and the tenant id's digits,
                // well under 128.
                modelBuilder.Entity(type).Property<string>("Id").HasMaxLength(128);
            }

            // One row per alert, keyed by the alert's own Id.
            modelBuilder.Entity<SosAlertClobData>(b =>
            {
                // The alert's Id is the key, so each alert has at most one row here, and adding a
                // second row for the same alert fails on the key.
                b.HasKey(x => x.AlertId);
                // EF never asks the database for a value: the row is written with the AlertId set
                // on it, which must be the Id of the existing alert.
                b.Property(x => x.AlertId).ValueGeneratedNever();
            });

            RestrictDeletes(modelBuilder, "Sos");
            OnModelCreatingSosListViews(modelBuilder);
            // Adds the SosAlert column defaults and the workflow queries the alert list reads. It
            // also uses Table, so it depends on the workflow mappings made by the earlier hooks.
            OnModelCreatingSosAlertList(modelBuilder);
        }

        /// <summary>
        /// The list screens of the Sos application read their rows through Set&lt;...ListView&gt;().
        /// Those types live in the Sos application contracts (Application.Shared), which this layer
        /// does not reference, so they are looked up by name and mapped, when that assembly is
        /// present, as keyless queries over the tables above.
        /// </summary>
        private static void OnModelCreatingSosListViews(ModelBuilder modelBuilder)
        {
            // Assembly part of the names passed to Type.GetType; the list view types resolve only
            // if this assembly can be found.
            const string assembly = "Peltafen.Compliance.SosModule.Application.Shared";

            // Resolved once and reused by each of the six queries. Descriptive is joined twice per
            // query, as t for the operation type and as p for the product.
            string descriptive = Table(modelBuilder, typeof(Descriptive));
            string person = Table(modelBuilder, typeof(Person));

            foreach (var (business, table) in new[]
            {
                ("Alyc", "AlycOperacion"),
                ("Banking", "BankingOperacion"),
                ("Concesionarios", "ConcesionariosOperacion"),
                ("Cva", "CvaOperacion"),
                ("Psp", "PspOperacion"),
                ("Sgr", "SgrOperacion")
            })
            {
                // For ("Cva", "CvaOperacion") this looks up
                // Peltafen.Compliance.SosModule.Cva.SosCvaOperacionListView. With throwOnError
                // false, a type that is not found yields null instead of an exception.
                var type = Type.GetType($"Peltafen.Compliance.SosModule.{business}.Sos{table}ListView, {assembly}", false);
                if (type == null)
                {
                    continue;
                }

                // Every query returns the same columns, so each list view's property names must
                // match these aliases. The LEFT JOINs keep operations whose type, product or
                // person has no row, returning null text. AlertCount counts the alert origins in
                // the same tenant that point at this operation with OperationKind equal to the
                // table name, for example 'CvaOperacion' for the Cva view. The cast turns
                // PostgreSQL's bigint COUNT into an integer.
                modelBuilder.Entity(type).HasNoKey().ToSqlQuery(
                    "SELECT o.\"Id\", o.\"TenantId\", o.\"FechaOperacion\", o.\"OperacionNro\", o.\"OperacionTipoId\", " +
                    "t.\"Description\" AS \"OperacionTipoDescription\", o.\"ProductoId\", p.\"Description\" AS \"ProductoDescription\", " +
                    "o.\"MontoMonedaLocal\", per.\"Name\" AS \"PersonName\", o.\"Expansion\", " +
                    "(SELECT CAST(COUNT(*) AS integer) FROM \"Sos\".\"AlertOriginOperation\" ao " +
                    $"WHERE ao.\"TenantId\" = o.\"TenantId\" AND ao.\"OperationId\" = o.\"Id\" AND ao.\"OperationKind\" = '{table}') AS \"AlertCount\" " +
                    $"FROM \"Sos\".\"{table}\" o " +
                    $"LEFT JOIN {descriptive} t ON t.\"Id\" = o.\"OperacionTipoId\" " +
                    $"LEFT JOIN {descriptive} p ON p.\"Id\" = o.\"ProductoId\" " +
                    $"LEFT JOIN {person} per ON per.\"Id\" = o.\"PersonId\"");
            }

            var alertListView = Type.GetType($"Peltafen.Compliance.SosModule.Alerts.SosAlertListView, {assembly}", false);
            if (alertListView != null)
            {
                var alertView = modelBuilder.Entity(alertListView);
                // Keyless: rows are only read and never tracked, so alerts cannot be updated
                // through this type.
                alertView.HasNoKey();
                // Read by name from the nvarchar(16) column, as on SosAlert.
                alertView.Property(typeof(SosAlertQualification), "Qualification")
                    .HasConversion<string>().HasColumnType("varchar(16)");
                // The LEFT JOINs keep alerts that have no configuration, no treating user, no
                // person or no identification type; the missing names come back null.
                alertView.ToSqlQuery(
                    "SELECT a.\"Id\", a.\"TenantId\", a.\"AlertNo\", a.\"AlertConfigurationId\", c.\"Name\" AS \"AlertConfigurationName\", " +
                    "a.\"CreatedOnUtc\", a.\"ExpirationDate\", a.\"TreatedOnUtc\", u.\"Name\" AS \"TreatedByUserName\", " +
                    "u.\"Surname\" AS \"TreatedByUserSurname\", a.\"PersonId\", per.\"Name\" AS \"PersonName\", " +
                    "per.\"Identification\" AS \"PersonIdentification\", it.\"Name\" AS \"PersonIdentificationTypeName\", " +
                    "a.\"CaseNumber\", a.\"ForcedClosure\", a.\"Noncompliance\", a.\"NoncomplianceAlert\", a.\"WorkflowInstanceId\", " +
                    "a.\"Qualification\" " +
                    "FROM \"Sos\".\"Alert\" a " +
                    "LEFT JOIN \"Sos\".\"AlertConfiguration\" c ON c.\"Id\" = a.\"AlertConfigurationId\" " +
                    $"LEFT JOIN {Table(modelBuilder, typeof(User))} u ON u.\"Id\" = a.\"TreatedByUserId\" " +
                    $"LEFT JOIN {person} per ON per.\"Id\" = a.\"PersonId\" " +
                    $"LEFT JOIN {Table(modelBuilder, typeof(IdentificationType))} it ON it.\"Id\" = per.\"IdentificationTypeId\"");
            }
        }

        /// <summary>
        /// The quoted "schema"."table" name an entity of another module is mapped to.
        /// </summary>
        private static string Table(ModelBuilder modelBuilder, Type entityType)
        {
            // Entity(entityType) returns the entity's builder and adds the entity to the model if
            // it is not there yet. The name read is whatever has been configured for it by this
            // point.
            IMutableEntityType entity = modelBuilder.Entity(entityType).Metadata;
            string schema = entity.GetSchema();
            // Both parts are quoted so PostgreSQL keeps their case: schema "Sos" with table
            // "Alert" gives "Sos"."Alert". With no schema set, only "Alert" is returned and the
            // database's search path picks the schema.
            return schema == null ? $"\"{entity.GetTableName()}\"" : $"\"{schema}\".\"{entity.GetTableName()}\"";
        }
    }
}
