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
            #region Parametrization

            modelBuilder.Entity<SosMoneda>(b =>
            {
                b.HasOne(x => x.Country).WithMany().HasForeignKey(x => x.CountryId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosCotizacion>(b =>
            {
                b.HasOne(x => x.Moneda).WithMany().HasForeignKey(x => x.MonedaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.TipoCotizacion).WithMany().HasForeignKey(x => x.TipoCotizacionId).OnDelete(DeleteBehavior.Restrict);
            });

            // The enums marked nvarchar(n) are stored by member name (see MapSqlServerTextColumns).
            modelBuilder.Entity<SosAlertConfiguration>(b =>
            {
                b.HasOne(x => x.Workflow).WithMany().HasForeignKey(x => x.WorkflowId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.ApprovedByUser).WithMany().HasForeignKey(x => x.ApprovedByUserId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosAperturacionOperacionCuentaPersonConfig>(b =>
            {
                b.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Restrict);
            });

            // The alert generation reads Business back by name (Enum.Parse).
            modelBuilder.Entity<SosAcumulatorConfiguration>(b =>
            {
                b.Property(x => x.Business).HasConversion<string>().HasMaxLength(32);
            });

            #endregion

            #region Universal

            modelBuilder.Entity<SosCuenta>(b =>
            {
                b.HasOne(x => x.TipoCuenta).WithMany().HasForeignKey(x => x.TipoCuentaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosCuentaPerson>(b =>
            {
                b.HasOne(x => x.Cuenta).WithMany().HasForeignKey(x => x.CuentaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.TipoRelacion).WithMany().HasForeignKey(x => x.TipoRelacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.TipoFirmante).WithMany().HasForeignKey(x => x.TipoFirmanteId).OnDelete(DeleteBehavior.Restrict);
            });

            // Ids are "<column values>:<person id>:<period parts>".
            modelBuilder.Entity<SosAcumulator>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(2048);
                b.HasOne(x => x.AcumulatorConfiguration).WithMany().HasForeignKey(x => x.AcumulatorId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosCaptureBusinessRulesProcessControl>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
            });

            #endregion

            #region Operations

            // Ids of the operations are "<guid>@<tenantId>"; the deletion copies keep the Id of the
            // deleted operation.
            modelBuilder.Entity<SosAlycBoleto>(b =>
            {
                b.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Cuenta).WithMany().HasForeignKey(x => x.CuentaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Producto).WithMany().HasForeignKey(x => x.ProductoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.AgenteUser).WithMany().HasForeignKey(x => x.AgenteUserId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosAlycOperacion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
                b.HasOne(x => x.OperacionTipo).WithMany().HasForeignKey(x => x.OperacionTipoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Boleto).WithMany().HasForeignKey(x => x.BoletoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Cuenta).WithMany().HasForeignKey(x => x.CuentaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Producto).WithMany().HasForeignKey(x => x.ProductoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.OrigenFondos).WithMany().HasForeignKey(x => x.OrigenFondosId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.ModalidadPago).WithMany().HasForeignKey(x => x.ModalidadPagoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.OficialCuentaUser).WithMany().HasForeignKey(x => x.OficialCuentaUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.MonedaOperacion).WithMany().HasForeignKey(x => x.MonedaOperacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.EmpresaTransaccion).WithMany().HasForeignKey(x => x.EmpresaTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.SucursalTransaccion).WithMany().HasForeignKey(x => x.SucursalTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.PaisTransaccion).WithMany().HasForeignKey(x => x.PaisTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.BeneficiarioIdentificationType).WithMany().HasForeignKey(x => x.BeneficiarioIdentificationTypeId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosAlycOperacionDeletion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
                b.HasOne(x => x.OperacionTipo).WithMany().HasForeignKey(x => x.OperacionTipoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Boleto).WithMany().HasForeignKey(x => x.BoletoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Cuenta).WithMany().HasForeignKey(x => x.CuentaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Producto).WithMany().HasForeignKey(x => x.ProductoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.OrigenFondos).WithMany().HasForeignKey(x => x.OrigenFondosId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.ModalidadPago).WithMany().HasForeignKey(x => x.ModalidadPagoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.OficialCuentaUser).WithMany().HasForeignKey(x => x.OficialCuentaUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.MonedaOperacion).WithMany().HasForeignKey(x => x.MonedaOperacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.EmpresaTransaccion).WithMany().HasForeignKey(x => x.EmpresaTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.SucursalTransaccion).WithMany().HasForeignKey(x => x.SucursalTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.PaisTransaccion).WithMany().HasForeignKey(x => x.PaisTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.BeneficiarioIdentificationType).WithMany().HasForeignKey(x => x.BeneficiarioIdentificationTypeId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.DeletedByUser).WithMany().HasForeignKey(x => x.DeletedByUserId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosBankingOperacion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
                b.HasOne(x => x.OperacionTipo).WithMany().HasForeignKey(x => x.OperacionTipoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Cuenta).WithMany().HasForeignKey(x => x.CuentaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Producto).WithMany().HasForeignKey(x => x.ProductoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.OficialCuentaUser).WithMany().HasForeignKey(x => x.OficialCuentaUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.MonedaOperacion).WithMany().HasForeignKey(x => x.MonedaOperacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.EmpresaTransaccion).WithMany().HasForeignKey(x => x.EmpresaTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.SucursalTransaccion).WithMany().HasForeignKey(x => x.SucursalTransaccionId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosBankingOperacionDeletion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
                b.HasOne(x => x.OperacionTipo).WithMany().HasForeignKey(x => x.OperacionTipoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Cuenta).WithMany().HasForeignKey(x => x.CuentaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Producto).WithMany().HasForeignKey(x => x.ProductoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.OficialCuentaUser).WithMany().HasForeignKey(x => x.OficialCuentaUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.MonedaOperacion).WithMany().HasForeignKey(x => x.MonedaOperacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.EmpresaTransaccion).WithMany().HasForeignKey(x => x.EmpresaTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.SucursalTransaccion).WithMany().HasForeignKey(x => x.SucursalTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.DeletedByUser).WithMany().HasForeignKey(x => x.DeletedByUserId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosConcesionariosOperacion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
                b.HasOne(x => x.OperacionTipo).WithMany().HasForeignKey(x => x.OperacionTipoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Cuenta).WithMany().HasForeignKey(x => x.CuentaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Producto).WithMany().HasForeignKey(x => x.ProductoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.MonedaOperacion).WithMany().HasForeignKey(x => x.MonedaOperacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.EmpresaTransaccion).WithMany().HasForeignKey(x => x.EmpresaTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.SucursalTransaccion).WithMany().HasForeignKey(x => x.SucursalTransaccionId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosConcesionariosOperacionDeletion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
            });

            modelBuilder.Entity<SosCvaOperacion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
                b.HasOne(x => x.OperacionTipo).WithMany().HasForeignKey(x => x.OperacionTipoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Producto).WithMany().HasForeignKey(x => x.ProductoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.MonedaOperacion).WithMany().HasForeignKey(x => x.MonedaOperacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.EmpresaTransaccion).WithMany().HasForeignKey(x => x.EmpresaTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.SucursalTransaccion).WithMany().HasForeignKey(x => x.SucursalTransaccionId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosCvaOperacionDeletion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
            });

            modelBuilder.Entity<SosPspOperacion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
                b.HasOne(x => x.OperacionTipo).WithMany().HasForeignKey(x => x.OperacionTipoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Cuenta).WithMany().HasForeignKey(x => x.CuentaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Producto).WithMany().HasForeignKey(x => x.ProductoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.MonedaOperacion).WithMany().HasForeignKey(x => x.MonedaOperacionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.EmpresaTransaccion).WithMany().HasForeignKey(x => x.EmpresaTransaccionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.SucursalTransaccion).WithMany().HasForeignKey(x => x.SucursalTransaccionId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosPspOperacionDeletion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
            });

            modelBuilder.Entity<SosSgrOperacion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
                b.HasOne(x => x.OperacionTipo).WithMany().HasForeignKey(x => x.OperacionTipoId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Cuenta).WithMany().HasForeignKey(x => x.CuentaId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Producto).WithMany().HasForeignKey(x => x.ProductoId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosSgrOperacionDeletion>(b =>
            {
                b.Property(x => x.Id).HasMaxLength(128);
            });

            #endregion

            #region Alerts & Cases

            modelBuilder.Entity<SosAlert>(b =>
            {
                b.HasOne(x => x.AlertConfiguration).WithMany().HasForeignKey(x => x.AlertConfigurationId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.CreatedByUser).WithMany().HasForeignKey(x => x.CreatedByUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.OficialCuentaUser).WithMany().HasForeignKey(x => x.OficialCuentaUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.TreatedByUser).WithMany().HasForeignKey(x => x.TreatedByUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasMany(x => x.SystemLogs).WithOne(x => x.Alert).HasForeignKey(x => x.AlertId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosAlertSystemLog>(b =>
            {
                b.HasOne(x => x.CreatorUser).WithMany().HasForeignKey(x => x.CreatorUserId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosAlertAttachment>(b =>
            {
                b.HasOne(x => x.BinaryObject).WithMany().HasForeignKey(x => x.BinaryObjectId).OnDelete(DeleteBehavior.Restrict);
            });

            // One row per alert, keyed by the alert's own Id.
            modelBuilder.Entity<SosAlertClobData>(b =>
            {
                b.HasKey(x => x.AlertId);
                b.Property(x => x.AlertId).ValueGeneratedNever();
            });

            modelBuilder.Entity<SosAlertOriginIdentifier>(b =>
            {
                b.HasOne(x => x.Alert).WithMany().HasForeignKey(x => x.AlertId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosAlertOriginOperation>(b =>
            {
                b.HasOne(x => x.Alert).WithMany().HasForeignKey(x => x.AlertId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SosCase>(b =>
            {
                b.HasOne(x => x.CreatedByUser).WithMany().HasForeignKey(x => x.CreatedByUserId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.ClosedByUser).WithMany().HasForeignKey(x => x.ClosedByUserId).OnDelete(DeleteBehavior.Restrict);
            });

            #endregion

            OnModelCreatingSosListViews(modelBuilder);
        }

        /// <summary>
        /// The list screens of the Sos application read their rows through Set&lt;...ListView&gt;().
        /// Those types live in the Sos application contracts (Application.Shared), which this layer
        /// does not reference, so they are looked up by name and mapped, when that assembly is
        /// present, as keyless queries over the tables above.
        /// </summary>
        private static void OnModelCreatingSosListViews(ModelBuilder modelBuilder)
        {
            const string assembly = "Peltafen.Compliance.SosModule.Application.Shared";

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
                var type = Type.GetType($"Peltafen.Compliance.SosModule.{business}.Sos{table}ListView, {assembly}", false);
                if (type == null)
                {
                    continue;
                }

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
                alertView.HasNoKey();
                // Read by name from the nvarchar(16) column, as on SosAlert.
                alertView.Property(typeof(SosAlertQualification), "Qualification")
                    .HasConversion<string>().HasColumnType("varchar(16)");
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
            IMutableEntityType entity = modelBuilder.Entity(entityType).Metadata;
            string schema = entity.GetSchema();
            return schema == null ? $"\"{entity.GetTableName()}\"" : $"\"{schema}\".\"{entity.GetTableName()}\"";
        }
    }
}
