/*
 * Registers the People tables and, in OnModelCreatingPeople, configures the corporate structure
 * links, form data kept as one JSON column, and the customer and supplier links to their form data
 * and last assessment. Three list views are mapped to raw PostgreSQL queries. Those queries name
 * quoted, case-sensitive columns and tables, so they break if a mapped property or table is
 * renamed without updating them.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.People;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.DueDilligence;
using Peltafen.Compliance.People.Externals;
using Peltafen.Compliance.People.Structures;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.RiskMatrix.Operational;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The People area (schema "People"): customers and their documents and KYCs, suppliers with
    /// their documents, bank accounts and due dilligence processes, corporate structures, and the
    /// list views of customers, suppliers and external people.
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<Customer> Customers { get; set; }

        public virtual DbSet<CustomerDocument> CustomerDocuments { get; set; }

        public virtual DbSet<CustomerKyc> CustomerKyc { get; set; }

        public virtual DbSet<Supplier> Suppliers { get; set; }

        public virtual DbSet<SupplierDocument> SupplierDocuments { get; set; }

        /// <summary>
        /// Without a Table attribute, EF uses these property names as table names, so renaming one
        /// of these properties can rename its table.
        /// </summary>
        public virtual DbSet<SupplierBankAccount> SupplerBankAccounts { get; set; }

        public virtual DbSet<SupplierDueDilligenceProcess> SupplierDueDilligenceProcesses { get; set; }

        public virtual DbSet<CorporateStructure> CorporateStructure { get; set; }

        public virtual DbSet<DueDilligenceProcess> DueDillegenceProcesses { get; set; }

        public virtual DbSet<DueDilligenceProcessStep> DueDilligenceProcessSteps { get; set; }

        public virtual DbSet<UserRequestHistory> UserRequestHistory { get; set; }

        public virtual DbSet<DynFormData> DynFormData { get; set; }

        partial void OnModelCreatingPeople(ModelBuilder modelBuilder)
        {
            // These are three separate relationships out of CorporateStructure, each on its own
            // key, and each delete behaviour follows EF's default for that key's nullability.
            modelBuilder.Entity<CorporateStructure>().HasOne(x => x.PersonaJuridica).WithMany().HasForeignKey(x => x.PersonaJuridicaId);
            modelBuilder.Entity<CorporateStructure>().HasOne(x => x.RelatedPerson).WithMany().HasForeignKey(x => x.RelatedPersonId);
            modelBuilder.Entity<CorporateStructure>().HasOne(x => x.Parent).WithMany().HasForeignKey(x => x.ParentId);

            // The attached form data of customers and suppliers: its values are kept as one JSON
            // column (DynValues is the same list as Controls).
            modelBuilder.Entity<DynFormData>().Ignore(x => x.DynValues);
            // Controls is stored as a JSON array using the serializer's default options, so the
            // JSON keys are the property names as written. The comparer makes change tracking
            // compare by serialized JSON, so editing an element inside the list is detected on
            // save; the snapshot is a deep copy made by a JSON round trip.
            modelBuilder.Entity<DynFormData>().Property(x => x.Controls).HasColumnName("DynValues").HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions)null),
                v => JsonSerializer.Deserialize<List<DynFormDataControl>>(v, (JsonSerializerOptions)null),
                new ValueComparer<List<DynFormDataControl>>(
                    (a, b) => JsonSerializer.Serialize(a, (JsonSerializerOptions)null) == JsonSerializer.Serialize(b, (JsonSerializerOptions)null),
                    v => JsonSerializer.Serialize(v, (JsonSerializerOptions)null).GetHashCode(),
                    v => JsonSerializer.Deserialize<List<DynFormDataControl>>(JsonSerializer.Serialize(v, (JsonSerializerOptions)null), (JsonSerializerOptions)null)));
            // Each form data row belongs to one dynamic form configuration through DynFormId.
            modelBuilder.Entity<DynFormData>().HasOne(x => x.DynForm).WithMany().HasForeignKey(x => x.DynFormId);
            // A form data is read with its form (UpdateCustomer/UpdateSupplier set the form's version).
            modelBuilder.Entity<DynFormData>().Navigation(x => x.DynForm).AutoInclude();
            // Customer and supplier point to their personal form data by key only, with no
            // navigation.
            modelBuilder.Entity<Customer>().HasOne<DynFormData>().WithMany().HasForeignKey(x => x.PersonalDFormDataId);
            modelBuilder.Entity<Supplier>().HasOne<DynFormData>().WithMany().HasForeignKey(x => x.PersonalDFormDataId);

            // The steps of a process link back to it through DueDilligenceProcessId.
            modelBuilder.Entity<DueDilligenceProcess>().HasMany(x => x.Steps).WithOne().HasForeignKey(x => x.DueDilligenceProcessId);

            // The last risk assessment of a customer or supplier (RiskAssessmentId, written by the
            // assessment jobs).
            modelBuilder.Entity<Customer>().HasOne(x => x.RiskAssessment).WithMany().HasForeignKey(x => x.RiskAssessmentId);
            // These links do not restrict delete, so EF's default for the RiskAssessmentId key's
            // nullability applies to the referenced assessment.
            modelBuilder.Entity<Supplier>().HasOne(x => x.RiskAssessment).WithMany().HasForeignKey(x => x.RiskAssessmentId);

            // The index is not unique, so the database does not stop two customer rows of one
            // tenant from sharing a person; the same holds for suppliers.
            modelBuilder.Entity<Customer>().HasIndex(x => new { x.TenantId, x.PersonId });
            modelBuilder.Entity<Supplier>().HasIndex(x => new { x.TenantId, x.PersonId });

            // The list views: read-only rows of a query over the tables (PostgreSQL).
            modelBuilder.Entity<CustomerListView>().ToSqlQuery(@"
                SELECT c.""Id"", c.""TenantId"", c.""PersonId"", p.""Name"", p.""Identification"",
                       it.""Name"" AS ""IdentificationTypeName"", e.""Name"" AS ""EmpresaName"",
                       p.""PersonType"", c.""RiskAssessmentIgr"", c.""RiskAssessmentPonderacionTotal"",
                       c.""CreationTime"", c.""IsDeleted""
                FROM ""People"".""Customer"" c
                JOIN ""People"".""Person"" p ON p.""Id"" = c.""PersonId""
                LEFT JOIN ""People"".""IdentificationType"" it ON it.""Id"" = p.""IdentificationTypeId""
                LEFT JOIN ""Commons"".""Empresa"" e ON e.""Id"" = p.""EmpresaId""");

            // Works like the customer view, plus DueDilligenceProcessResult. The inner join drops
            // suppliers whose person row is missing, and IsDeleted and CreationTime come from the
            // supplier row, not the person.
            modelBuilder.Entity<SupplierListView>().ToSqlQuery(@"
                SELECT s.""Id"", s.""TenantId"", s.""PersonId"", p.""Name"", p.""Identification"",
                       it.""Name"" AS ""IdentificationTypeName"", e.""Name"" AS ""EmpresaName"",
                       p.""PersonType"", s.""RiskAssessmentIgr"", s.""RiskAssessmentPonderacionTotal"",
                       s.""DueDilligenceProcessResult"", s.""CreationTime"", s.""IsDeleted""
                FROM ""People"".""Supplier"" s
                JOIN ""People"".""Person"" p ON p.""Id"" = s.""PersonId""
                LEFT JOIN ""People"".""IdentificationType"" it ON it.""Id"" = p.""IdentificationTypeId""
                LEFT JOIN ""Commons"".""Empresa"" e ON e.""Id"" = p.""EmpresaId""");

            // Lists persons with no customer and no supplier row. The NOT EXISTS checks ignore
            // IsDeleted, so a person whose only customer row is soft-deleted is still left out.
            modelBuilder.Entity<ExternalPersonListView>().ToSqlQuery(@"
                SELECT p.""Id"", p.""TenantId"", p.""Name"", p.""Identification"",
                       it.""Name"" AS ""IdentificationTypeName"", e.""Name"" AS ""EmpresaName"",
                       p.""PersonType"", p.""CreationTime"", p.""IsDeleted""
                FROM ""People"".""Person"" p
                LEFT JOIN ""People"".""IdentificationType"" it ON it.""Id"" = p.""IdentificationTypeId""
                LEFT JOIN ""Commons"".""Empresa"" e ON e.""Id"" = p.""EmpresaId""
                WHERE NOT EXISTS (SELECT 1 FROM ""People"".""Customer"" c WHERE c.""PersonId"" = p.""Id"")
                  AND NOT EXISTS (SELECT 1 FROM ""People"".""Supplier"" s WHERE s.""PersonId"" = p.""Id"")");
        }
    }
}
