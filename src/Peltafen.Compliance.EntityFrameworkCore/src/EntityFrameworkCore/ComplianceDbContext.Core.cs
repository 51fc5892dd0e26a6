/*
 * Registers the main domain's tables. OnModelCreatingCore declares three relationships by their
 * keys, then rewrites SQL Server text column types for PostgreSQL. The rewrite walks only the
 * entity types already in the model when it runs, so it must come after the mappings it should
 * cover; entity types added later keep their nvarchar types.
 */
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

        /// <summary>
        /// WorkflowDefinition has its own Table attribute, so its table is WorkflowDefinition in
        /// schema Workflows whatever this property is called.
        /// </summary>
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
            // The relationship is declared without navigations, only through the
            // PersonActividad.PersonId key.
            modelBuilder.Entity<PersonActividad>().HasOne<Person>().WithMany().HasForeignKey(x => x.PersonId);

            // Each answer definition belongs to its question through QuestionId, with no
            // navigation back to the question.
            modelBuilder.Entity<DocumentTestQuestionDefinition>().HasMany(x => x.Answers).WithOne().HasForeignKey(x => x.QuestionId);

            // Deleting an answer definition that some user test selected fails in the database
            // instead of cascading to the selection.
            modelBuilder.Entity<UserTestAnswerSelected>().HasOne(x => x.AnswerSelected).WithMany().OnDelete(DeleteBehavior.Restrict);

            MapSqlServerTextColumns(modelBuilder);
        }

        /// <summary>
        /// Deleting a row that a row of the schema points to fails, instead of cascading.
        /// </summary>
        private static void RestrictDeletes(ModelBuilder modelBuilder, string schema)
        {
            foreach (var foreignKey in modelBuilder.Model.GetEntityTypes().Where(x => x.GetSchema() == schema).SelectMany(x => x.GetForeignKeys()))
            {
                foreignKey.DeleteBehavior = DeleteBehavior.Restrict;
            }
        }

        /// <summary>
        /// The entities name SQL Server text types in their [Column(TypeName = "nvarchar(n)")]
        /// attributes, and keep enums in such columns by name. Here the database is PostgreSQL:
        /// these columns become varchar(n) (text for nvarchar(max)), and enum properties in them
        /// are stored as their member names.
        /// </summary>
        private static void MapSqlServerTextColumns(ModelBuilder modelBuilder)
        {
            // Matches the whole type name, ignoring case. NVARCHAR(200) and nvarchar(max) match.
            // varchar(50), or nvarchar(max) followed by a space, does not match and is left
            // unchanged.
            var pattern = new Regex(@"^nvarchar\((\d+|max)\)$", RegexOptions.IgnoreCase);
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
            {
                foreach (var property in entityType.GetProperties().ToList())
                {
                    // Properties with no explicit column type keep the provider's default mapping.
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

                    // For example, nvarchar(200) yields group 200 and becomes varchar(200), while
                    // nvarchar(MAX) yields MAX and becomes text.
                    var size = match.Groups[1].Value;
                    property.SetColumnType(size.Equals("max", StringComparison.OrdinalIgnoreCase) ? "text" : $"varchar({size})");

                    // Unwraps Nullable so that a nullable enum property is handled like its enum.
                    var enumType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                    // A converter already set, such as the string conversion of TaskStatus.State,
                    // is kept. Enums outside nvarchar columns never reach this point and keep EF's
                    // default mapping.
                    if (enumType.IsEnum && property.GetValueConverter() == null)
                    {
                        // The converter is built by reflection because the enum type is known only
                        // at run time; the single null fills its optional mapping-hints parameter,
                        // which Activator does not fill by itself.
                        property.SetValueConverter((ValueConverter)Activator.CreateInstance(
                            typeof(EnumToStringConverter<>).MakeGenericType(enumType), new object[] { null }));
                    }
                }
            }
        }
    }
}
