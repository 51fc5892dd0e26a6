using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Documents;
using Peltafen.Compliance.Grids;
using Peltafen.Compliance.Parameterization.Geo;
using Peltafen.Compliance.People;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The main domain tables: people (schema "People"), companies, branches, countries and
    /// descriptive values (schema "Commons"), the geography (schema "Geo"), workflow definitions
    /// and stored files.
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<Person> People { get; set; }

        public virtual DbSet<IdentificationType> IdentificationTypes { get; set; }

        public virtual DbSet<Domicilio> Domicilios { get; set; }

        public virtual DbSet<PersonActividad> PersonActividad { get; set; }

        public virtual DbSet<Empresa> Empresas { get; set; }

        public virtual DbSet<Sucursal> Sucursales { get; set; }

        public virtual DbSet<Pais> Paises { get; set; }

        public virtual DbSet<Provincia> Provincias { get; set; }

        public virtual DbSet<Descriptive> Descriptives { get; set; }

        public virtual DbSet<Country> Countries { get; set; }

        public virtual DbSet<State> States { get; set; }

        public virtual DbSet<City> Cities { get; set; }

        public virtual DbSet<WorkflowDefinition> WorkflowDefinitions { get; set; }

        public virtual DbSet<BinaryObject> BinaryObjects { get; set; }

        public virtual DbSet<DocumentType> DocumentTypes { get; set; }

        public virtual DbSet<UserDocumentType> UserDocumentTypes { get; set; }

        public virtual DbSet<DocumentDefinition> DocumentDefinitions { get; set; }

        public virtual DbSet<DocumentTestQuestionDefinition> DocumentTestQuestionDefinitions { get; set; }

        public virtual DbSet<DocumentTestAnswerDefinition> DocumentTestAnswerDefinitions { get; set; }

        public virtual DbSet<DocumentDistributionOu> DocumentDistributionOus { get; set; }

        public virtual DbSet<DocumentDistributionLevel> DocumentDistributionLevels { get; set; }

        public virtual DbSet<Document> Documents { get; set; }

        public virtual DbSet<UserTest> UserTests { get; set; }

        public virtual DbSet<UserTestAnswerSelected> UserTestAnswersSelected { get; set; }

        public virtual DbSet<GridConfig> GridConfigs { get; set; }

        partial void OnModelCreatingCore(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Person>(b =>
            {
                b.HasOne(x => x.IdentificationType).WithMany().HasForeignKey(x => x.IdentificationTypeId);
                b.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId);
                b.HasOne(x => x.EmpresaTrans).WithMany().HasForeignKey(x => x.EmpresaTransId);
                b.HasOne(x => x.SucursalTrans).WithMany().HasForeignKey(x => x.SucursalTransId);
            });

            modelBuilder.Entity<Domicilio>(b =>
            {
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId);
                b.HasOne(x => x.Pais).WithMany().HasForeignKey(x => x.PaisId);
                b.HasOne(x => x.Provincia).WithMany().HasForeignKey(x => x.ProvinciaId);
                b.Property(x => x.Tipo).HasConversion<string>().HasMaxLength(32);
            });

            modelBuilder.Entity<PersonActividad>(b =>
            {
                b.HasOne(x => x.Person).WithMany().HasForeignKey(x => x.PersonId);
                b.HasOne(x => x.Actividad).WithMany().HasForeignKey(x => x.ActividadId);
            });

            modelBuilder.Entity<Sucursal>(b =>
            {
                b.HasOne(x => x.Empresa).WithMany(x => x.Sucursales).HasForeignKey(x => x.EmpresaId);
                b.HasOne(x => x.Country).WithMany().HasForeignKey(x => x.CountryId);
                b.HasOne(x => x.State).WithMany().HasForeignKey(x => x.StateId);
                b.HasOne(x => x.City).WithMany().HasForeignKey(x => x.CityId);
            });

            modelBuilder.Entity<Provincia>(b =>
            {
                b.HasOne(x => x.Pais).WithMany(x => x.Provincias).HasForeignKey(x => x.PaisId);
            });

            modelBuilder.Entity<State>(b =>
            {
                b.HasOne(x => x.Country).WithMany().HasForeignKey(x => x.CountryId);
            });

            modelBuilder.Entity<City>(b =>
            {
                b.HasOne(x => x.State).WithMany().HasForeignKey(x => x.StateId);
            });

            modelBuilder.Entity<DocumentType>(b =>
            {
                b.HasMany(x => x.Users).WithOne().HasForeignKey(x => x.DocumentTypeId);
            });

            modelBuilder.Entity<UserDocumentType>(b =>
            {
                b.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId);
            });

            modelBuilder.Entity<DocumentTestQuestionDefinition>(b =>
            {
                b.HasMany(x => x.Answers).WithOne().HasForeignKey(x => x.QuestionId);
            });

            // A user's test belongs to the user's reading of a document (or of a Pyc chapter).
            modelBuilder.Entity<Document>(b =>
            {
                b.HasOne(x => x.DocumentDefinition).WithMany().HasForeignKey(x => x.DocumentDefinitionId);
                b.HasMany(x => x.UserTests).WithOne().HasForeignKey("DocumentId").IsRequired(false);
            });

            modelBuilder.Entity<UserTest>(b =>
            {
                b.HasOne(x => x.DocumentTestQuestionDefinition).WithMany().HasForeignKey(x => x.DocumentTestQuestionDefinitionId);
                b.HasMany(x => x.AnwsersSelected).WithOne(x => x.UserTest).HasForeignKey(x => x.UserTestId);
            });

            modelBuilder.Entity<UserTestAnswerSelected>(b =>
            {
                b.HasOne(x => x.AnswerSelected).WithMany().HasForeignKey(x => x.AnswerSelectedId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<GridConfig>(b =>
            {
                b.HasOne(x => x.CreatedBy).WithMany().HasForeignKey(x => x.CreatedById);
            });

            MapSqlServerTextColumns(modelBuilder);
        }

        /// <summary>
        /// The entities name SQL Server text types in their [Column(TypeName = "nvarchar(n)")]
        /// attributes, and keep enums in such columns by name. Here the database is PostgreSQL:
        /// these columns become varchar(n) (text for nvarchar(max)), and enum properties in them
        /// are stored as their member names.
        /// </summary>
        private static void MapSqlServerTextColumns(ModelBuilder modelBuilder)
        {
            var pattern = new Regex(@"^nvarchar\((\d+|max)\)$", RegexOptions.IgnoreCase);
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
            {
                foreach (var property in entityType.GetProperties().ToList())
                {
                    var columnType = property.GetColumnType();
                    if (columnType == null)
                    {
                        continue;
                    }

                    var match = pattern.Match(columnType);
                    if (!match.Success)
                    {
                        continue;
                    }

                    var size = match.Groups[1].Value;
                    property.SetColumnType(size.Equals("max", StringComparison.OrdinalIgnoreCase) ? "text" : $"varchar({size})");

                    var enumType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                    if (enumType.IsEnum && property.GetValueConverter() == null)
                    {
                        property.SetValueConverter((ValueConverter)Activator.CreateInstance(
                            typeof(EnumToStringConverter<>).MakeGenericType(enumType), new object[] { null }));
                    }
                }
            }
        }
    }
}
