/*
 * Builds the query definitions ("segments") for people data: customers, suppliers, persons that
 * are neither, and domicilios with their person, plus variants of three of them split by
 * PersonType 1 or 2. Each segment is a SelectStatement assembled from columns, joins and where
 * conditions by one factory method per base segment. Initialize calls those factories once and
 * caches all ten segments in _segments. GetSegmentAsync and GetSegmentsAsync both check the
 * tenant, trigger Initialize and then read from that cached list. The tenant's
 * "People.SharePeopleBetweenEmpresas" setting decides whether every person-based segment also
 * selects EmpresaId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.People
{
    public class PeopleSegmentProvider : SegmentProvider, ITransientDependency
    {
        /// <summary>
        /// Built lazily by the first Initialize call and reused for every later call on this
        /// instance, whatever tenantId that later call passes. The tenant setting read on the first
        /// call therefore fixes the column set for the life of the instance.
        /// </summary>
        private List<Segment> _segments;

        public PeopleSegmentProvider()
        {
            // Makes L() resolve keys such as the caption and segment display names against the
            // "People" localization source.
            LocalizationSourceName = "People";
        }

        public override string Caption => L("App.PeopleModule.Providers.PeopleSegmentProvider");

        /// <summary>
        /// Finds a segment by exact, case-sensitive Name. The names include the ".PF" and ".PJ"
        /// suffixes that Initialize gives the variants. An unknown name yields a completed task
        /// whose result is null.
        /// </summary>
        public override Task<Segment> GetSegmentAsync(int? tenantId, string name)
        {
            // The tenant check runs before tenantId.Value is read. Reading .Value on a null int?
            // would throw InvalidOperationException.
            tenantId.EnsureTenantId();

            Initialize(tenantId.Value);

            return Task.FromResult(_segments.FirstOrDefault(x => x.Name == name));
        }

        /// <summary>
        /// Returns all cached segments sorted by their localized DisplayName, so the order can
        /// change with the current culture.
        /// </summary>
        public override Task<IEnumerable<Segment>> GetSegmentsAsync(int? tenantId)
        {
            tenantId.EnsureTenantId();

            Initialize(tenantId.Value);

            return Task.FromResult(_segments.OrderBy(x => x.DisplayName).AsEnumerable());
        }

        /// <summary>
        /// Reads the tenant setting as a bool and falls back to true in two cases. A missing value
        /// (null) becomes "true", and any text that Boolean.TryParse rejects, such as "yes", also
        /// returns true.
        /// </summary>
        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            var svalue = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true";
            if (Boolean.TryParse(svalue, out bool value))
            {
                return value;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Only the first call does any work. It builds the four base segments and then six
        /// variants, each made by calling the base factory again. Every variant therefore has its
        /// own Statement, and adding a where condition to it leaves the base segment in the list
        /// untouched.
        /// </summary>
        private void Initialize(int tenantId)
        {
            if (_segments == null)
            {
                // Computed once and passed to every person-based factory, so all segments agree on
                // whether EmpresaId is selected.
                var spbe = GetSharePeopleBetweenEmpresas(tenantId);

                _segments = new List<Segment>(16)
                {
                    Initialize_AllCustomers(spbe),
                    Initialize_AllExternalPeople(spbe),
                    Initialize_AllSuppliers(spbe),
                    Initialize_DomiciliosWithPerson(),
                };

                // Relations[0] is the Person join added by Initialize_AllCustomers, so this
                // variant filters on Person.PersonType. The factory already added the IsDeleted
                // condition, so this one is chained with AND. Here PersonType 1 is kept; the next
                // variant keeps 2.
                var segment = Initialize_AllCustomers(spbe);
                // The suffixed Name keeps each variant distinct from its base segment for lookups
                // by name in GetSegmentAsync.
                segment.Name = "App.PeopleModule.Segments.AllCustomers.PF";
                segment.DisplayName = L("App.PeopleModule.Segments.AllCustomers.PF");
                segment.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.AND, new Predicate[]
                {
                    new ValuePredicate(new PredicateColumn("PersonType", DataType.Number, segment.Statement.Relations[0].DatabaseObject, null),
                        ComparisonOperator.Equal, 1),
                }));
                _segments.Add(segment);

                segment = Initialize_AllCustomers(spbe);
                segment.Name = "App.PeopleModule.Segments.AllCustomers.PJ";
                segment.DisplayName = L("App.PeopleModule.Segments.AllCustomers.PJ");
                segment.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.AND, new Predicate[]
                {
                    new ValuePredicate(new PredicateColumn("PersonType", DataType.Number, segment.Statement.Relations[0].DatabaseObject, null),
                        ComparisonOperator.Equal, 2),
                }));
                _segments.Add(segment);

                // Same pattern for suppliers. Relations[0] is the Person joined to Supplier, and
                // the condition is ANDed after the factory's IsDeleted filter.
                segment = Initialize_AllSuppliers(spbe);
                segment.Name = "App.PeopleModule.Segments.AllSuppliers.PF";
                segment.DisplayName = L("App.PeopleModule.Segments.AllSuppliers.PF");
                segment.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.AND, new Predicate[]
                {
                    new ValuePredicate(new PredicateColumn("PersonType", DataType.Number, segment.Statement.Relations[0].DatabaseObject, null),
                        ComparisonOperator.Equal, 1),
                }));
                _segments.Add(segment);

                segment = Initialize_AllSuppliers(spbe);
                segment.Name = "App.PeopleModule.Segments.AllSuppliers.PJ";
                segment.DisplayName = L("App.PeopleModule.Segments.AllSuppliers.PJ");
                segment.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.AND, new Predicate[]
                {
                    new ValuePredicate(new PredicateColumn("PersonType", DataType.Number, segment.Statement.Relations[0].DatabaseObject, null),
                        ComparisonOperator.Equal, 2),
                }));
                _segments.Add(segment);

                // The domicilio factory adds no where condition, so this one is built without a
                // relational operator, as the first condition of each factory is. The factory's
                // Person join is a left join, and this filter acts on the joined
                // Person.PersonType. A domicilio with no matching person has a null PersonType,
                // fails "= 1", and so is dropped from this variant.
                segment = Initialize_DomiciliosWithPerson();
                segment.Name = "App.PeopleModule.Segments.DomiciliosWithPerson.PF";
                segment.DisplayName = L("App.PeopleModule.Segments.DomiciliosWithPerson.PF");
                segment.Statement.WhereConditions.Add(new SearchCondition(new Predicate[]
                {
                    new ValuePredicate(new PredicateColumn("PersonType", DataType.Number, segment.Statement.Relations[0].DatabaseObject, null),
                        ComparisonOperator.Equal, 1),
                }));
                _segments.Add(segment);

                segment = Initialize_DomiciliosWithPerson();
                segment.Name = "App.PeopleModule.Segments.DomiciliosWithPerson.PJ";
                segment.DisplayName = L("App.PeopleModule.Segments.DomiciliosWithPerson.PJ");
                segment.Statement.WhereConditions.Add(new SearchCondition(new Predicate[]
                {
                    new ValuePredicate(new PredicateColumn("PersonType", DataType.Number, segment.Statement.Relations[0].DatabaseObject, null),
                        ComparisonOperator.Equal, 2),
                }));
                _segments.Add(segment);
            }
        }

        /// <summary>
        /// Selects rows of People.Customer joined to their People.Person. Columns given with
        /// personDO come from Person; the rest are given without a database object and use the
        /// statement's main object, Customer. The inner join drops any customer whose PersonId has
        /// no matching Person.
        /// </summary>
        private Segment Initialize_AllCustomers(bool spbe)
        {
            var customerDO = new DatabaseObject("People", "Customer");
            var personDO = new DatabaseObject("People", "Person");

            // Categories holds space-separated entity names, here the two tables this segment
            // reads.
            var segment = new Segment()
            {
                Name = "App.PeopleModule.Segments.AllCustomers",
                DisplayName = L("App.PeopleModule.Segments.AllCustomers"),
                Categories = "People.Person People.Customer",
                Statement = new SelectStatement(customerDO),
            };

            segment.Statement.Columns.Add(new Column("Id"));
            segment.Statement.Columns.Add(new Column("PersonId"));

            segment.Statement.Columns.Add(new Column("TenantId"));
            segment.Statement.Columns.Add(new Column(null, "Identification", personDO));
            segment.Statement.Columns.Add(new Column(null, "IdentificationTypeId", personDO));
            // EmpresaId is selected only when people are not shared between empresas (spbe false).
            if (!spbe)
                segment.Statement.Columns.Add(new Column(null, "EmpresaId", personDO));
            segment.Statement.Columns.Add(new Column(null, "Name", personDO));
            segment.Statement.Columns.Add(new Column(null, "PersonType", personDO));
            segment.Statement.Columns.Add(new Column(null, "IdTributaria", personDO));

            segment.Statement.Columns.Add(new Column("ApellidoMaterno"));
            segment.Statement.Columns.Add(new Column("ApellidoPaterno"));
            segment.Statement.Columns.Add(new Column("PrimerNombre"));
            segment.Statement.Columns.Add(new Column("SegundoNombre"));
            segment.Statement.Columns.Add(new Column("FechaNacimiento"));
            segment.Statement.Columns.Add(new Column("LugarNacimiento"));
            segment.Statement.Columns.Add(new Column("NacionalidadId"));
            segment.Statement.Columns.Add(new Column("SexoId"));
            segment.Statement.Columns.Add(new Column("EsPep"));

            segment.Statement.Columns.Add(new Column("FechaConstitucionSociedad"));
            segment.Statement.Columns.Add(new Column("FechaInscripcion"));
            segment.Statement.Columns.Add(new Column("NumeroInscripcion"));

            segment.Statement.Columns.Add(new Column(null, "EmpresaTransId", personDO));
            segment.Statement.Columns.Add(new Column(null, "SucursalTransId", personDO));

            segment.Statement.Columns.Add(new Column("Email1"));
            segment.Statement.Columns.Add(new Column("Email2"));
            segment.Statement.Columns.Add(new Column("Phone1"));
            segment.Statement.Columns.Add(new Column("Phone2"));

            segment.Statement.Columns.Add(new Column("EsSujetoObligado"));
            segment.Statement.Columns.Add(new Column("TipoSujetoObligadoId"));
            segment.Statement.Columns.Add(new Column("FechaIngreso"));
            segment.Statement.Columns.Add(new Column("RiskAssessmentId"));
            segment.Statement.Columns.Add(new Column("RiskAssessmentIgr"));
            segment.Statement.Columns.Add(new Column("RiskAssessmentPonderacionTotal"));

            segment.Statement.Columns.Add(new Column("CreationTime"));
            segment.Statement.Columns.Add(new Column("CreatorUserId"));
            segment.Statement.Columns.Add(new Column("SystemLastModificationTime"));
            segment.Statement.Columns.Add(new Column("LastModificationTime"));
            segment.Statement.Columns.Add(new Column("LastModifierUserId"));
            segment.Statement.Columns.Add(new Column("IsDeleted"));
            segment.Statement.Columns.Add(new Column("DeleterUserId"));
            segment.Statement.Columns.Add(new Column("DeletionTime"));

            // Joins Person on Person.Id = Customer.PersonId. Initialize relies on this being
            // Relations[0], because it reads the Person object from that index.
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, personDO,
                new ColumnPredicate(new Column(null, "Id", personDO), ComparisonOperator.Equal, new Column(null, "PersonId", customerDO))));
            // First where condition, so no relational operator. It keeps only rows whose IsDeleted
            // is false, on the unqualified IsDeleted column.
            segment.Statement.WhereConditions.Add(new SearchCondition(new Predicate[]
            {
                new ValuePredicate(new PredicateColumn("IsDeleted", DataType.Boolean), ComparisonOperator.Equal, false)
            }));

            return segment;
        }

        /// <summary>
        /// Selects people who are neither customers nor suppliers. It reads People.Person directly,
        /// with no join.
        /// </summary>
        private Segment Initialize_AllExternalPeople(bool spbe)
        {
            var segment = new Segment()
            {
                Name = "App.PeopleModule.Segments.AllExternalPeople",
                DisplayName = L("App.PeopleModule.Segments.AllExternalPeople"),
                Categories = "People.Person",
                Statement = new SelectStatement(new DatabaseObject("People", "Person", "Person")) { UseAlias = true }
            };

            // Exposes Person.Id under the name PersonId, the same name the customer and supplier
            // segments use for their person key.
            segment.Statement.Columns.Add(new Column("PersonId", "Id"));

            segment.Statement.Columns.Add(new Column("TenantId"));
            segment.Statement.Columns.Add(new Column("Identification"));
            segment.Statement.Columns.Add(new Column("IdentificationTypeId"));
            // Same rule as in the other factories: EmpresaId is added only when spbe is false.
            if (!spbe)
                segment.Statement.Columns.Add(new Column("EmpresaId"));
            segment.Statement.Columns.Add(new Column("Name"));
            segment.Statement.Columns.Add(new Column("PersonType"));
            segment.Statement.Columns.Add(new Column("IdTributaria"));

            segment.Statement.Columns.Add(new Column("EmpresaTransId"));
            segment.Statement.Columns.Add(new Column("SucursalTransId"));

            segment.Statement.Columns.Add(new Column("CreationTime"));
            segment.Statement.Columns.Add(new Column("CreatorUserId"));
            segment.Statement.Columns.Add(new Column("LastModificationTime"));
            segment.Statement.Columns.Add(new Column("LastModifierUserId"));
            segment.Statement.Columns.Add(new Column("IsDeleted"));
            segment.Statement.Columns.Add(new Column("DeleterUserId"));
            segment.Statement.Columns.Add(new Column("DeletionTime"));

            // Excludes any person whose Id appears as a PersonId in People.Customer for the same
            // tenant. The subquery has no IsDeleted filter, so a soft-deleted customer row still
            // excludes its person.
            segment.Statement.WhereConditions.Add(new SearchCondition(new Predicate[]
            {
                new SqlPredicate(new PredicateColumn("Id"), ComparisonOperator.NotIn, "(select [PersonId] from [People].[Customer] where [TenantId] = [Person].[TenantId])")
            }));
            // The same exclusion for People.Supplier, ANDed with the customer exclusion. A person
            // who is both customer and supplier is excluded by either condition.
            segment.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.AND, new Predicate[]
            {
                new SqlPredicate(new PredicateColumn("Id"), ComparisonOperator.NotIn, "(select [PersonId] from [People].[Supplier] where [TenantId] = [Person].[TenantId])")
            }));
            segment.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.AND, new Predicate[]
            {
                new ValuePredicate(new PredicateColumn("IsDeleted", DataType.Boolean), ComparisonOperator.Equal, false)
            })); // Exclusión de registros borrados en People.Person

            return segment;
        }

        /// <summary>
        /// Mirrors Initialize_AllCustomers, with People.Supplier as the main object and a
        /// supplier-specific column set (payment contact and PEP detail columns). Person columns
        /// are again given with personDO, and Supplier columns without a database object.
        /// </summary>
        private Segment Initialize_AllSuppliers(bool spbe)
        {
            var supplierDO = new DatabaseObject("People", "Supplier");
            var personDO = new DatabaseObject("People", "Person");

            var segment = new Segment()
            {
                Name = "App.PeopleModule.Segments.AllSuppliers",
                DisplayName = L("App.PeopleModule.Segments.AllSuppliers"),
                Categories = "People.Person People.Supplier",
                Statement = new SelectStatement(supplierDO)
            };

            segment.Statement.Columns.Add(new Column("Id"));
            segment.Statement.Columns.Add(new Column("PersonId"));

            segment.Statement.Columns.Add(new Column("TenantId"));
            segment.Statement.Columns.Add(new Column(null, "Name", personDO));
            segment.Statement.Columns.Add(new Column(null, "Identification", personDO));
            segment.Statement.Columns.Add(new Column(null, "IdentificationTypeId", personDO));
            // EmpresaId is selected only when spbe is false, as in the other person-based
            // segments.
            if (!spbe)
                segment.Statement.Columns.Add(new Column(null, "EmpresaId", personDO));
            segment.Statement.Columns.Add(new Column(null, "PersonType", personDO));
            segment.Statement.Columns.Add(new Column(null, "IdTributaria", personDO));

            segment.Statement.Columns.Add(new Column(null, "EmpresaTransId", personDO));
            segment.Statement.Columns.Add(new Column(null, "SucursalTransId", personDO));

            segment.Statement.Columns.Add(new Column("ApellidoMaterno"));
            segment.Statement.Columns.Add(new Column("ApellidoPaterno"));
            segment.Statement.Columns.Add(new Column("PrimerNombre"));
            segment.Statement.Columns.Add(new Column("SegundoNombre"));

            segment.Statement.Columns.Add(new Column("FechaConstitucionSociedad"));
            segment.Statement.Columns.Add(new Column("FechaInscripcion"));
            segment.Statement.Columns.Add(new Column("NumeroInscripcion"));

            segment.Statement.Columns.Add(new Column("FechaIngreso"));

            segment.Statement.Columns.Add(new Column("NombreContactoPagos"));
            segment.Statement.Columns.Add(new Column("TelefonoPagos"));
            segment.Statement.Columns.Add(new Column("MailPagos"));

            segment.Statement.Columns.Add(new Column("EsPep"));
            segment.Statement.Columns.Add(new Column("PepRelation"));
            segment.Statement.Columns.Add(new Column("PepTitularName"));
            segment.Statement.Columns.Add(new Column("PepPolitcalPosition"));
            segment.Statement.Columns.Add(new Column("PepOrganization"));
            segment.Statement.Columns.Add(new Column("PepStartPosition"));
            segment.Statement.Columns.Add(new Column("PepEndPosition"));

            segment.Statement.Columns.Add(new Column("EsSujetoObligado"));
            segment.Statement.Columns.Add(new Column("RiskAssessmentId"));
            segment.Statement.Columns.Add(new Column("RiskAssessmentIgr"));
            segment.Statement.Columns.Add(new Column("RiskAssessmentPonderacionTotal"));

            segment.Statement.Columns.Add(new Column("CreationTime"));
            segment.Statement.Columns.Add(new Column("CreatorUserId"));
            segment.Statement.Columns.Add(new Column("SystemLastModificationTime"));
            segment.Statement.Columns.Add(new Column("LastModificationTime"));
            segment.Statement.Columns.Add(new Column("LastModifierUserId"));
            segment.Statement.Columns.Add(new Column("IsDeleted"));
            segment.Statement.Columns.Add(new Column("DeleterUserId"));
            segment.Statement.Columns.Add(new Column("DeletionTime"));

            // Inner join on Person.Id = Supplier.PersonId. Initialize expects this relation at
            // index 0.
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, personDO,
                new ColumnPredicate(new Column(null, "Id", personDO), ComparisonOperator.Equal, new Column(null, "PersonId", supplierDO))));
            // Keeps only rows whose unqualified IsDeleted column is false. This is the condition
            // the PF/PJ variants chain onto with AND.
            segment.Statement.WhereConditions.Add(new SearchCondition(new Predicate[]
            {
                new ValuePredicate(new PredicateColumn("IsDeleted", DataType.Boolean), ComparisonOperator.Equal, false)
            }));

            return segment;
        }

        /// <summary>
        /// Selects every People.Domicilio row with some fields of its person. It takes no spbe flag
        /// and adds no IsDeleted or other where condition.
        /// </summary>
        private Segment Initialize_DomiciliosWithPerson()
        {
            var domicilioDO = new DatabaseObject("People", "Domicilio");
            var personDO = new DatabaseObject("People", "Person");

            var segment = new Segment()
            {
                Name = "App.PeopleModule.Segments.DomiciliosWithPerson",
                DisplayName = L("App.PeopleModule.Segments.DomiciliosWithPerson"),
                Categories = "People.Domicilio",
                Statement = new SelectStatement(domicilioDO)
            };

            segment.Statement.Columns.Add(new Column("Id"));
            segment.Statement.Columns.Add(new Column("TenantId"));
            segment.Statement.Columns.Add(new Column("PersonId"));
            segment.Statement.Columns.Add(new Column("RiskLevel"));
            segment.Statement.Columns.Add(new Column("TripleFrontera"));
            segment.Statement.Columns.Add(new Column("LastModificationTime"));
            // The Person columns get aliases of the form "Person.X" (for example "Person.Name"),
            // while the Domicilio columns keep their own names.
            segment.Statement.Columns.Add(new Column("Person.Name", "Name", personDO));
            segment.Statement.Columns.Add(new Column("Person.Identification", "Identification", personDO));
            segment.Statement.Columns.Add(new Column("Person.IdentificationTypeId", "IdentificationTypeId", personDO));
            segment.Statement.Columns.Add(new Column("Person.PersonType", "PersonType", personDO));
            segment.Statement.Columns.Add(new Column("Person.IdTributaria", "IdTributaria", personDO));

            // A left join, so a domicilio with no matching Person still appears, with null person
            // columns. Initialize reads this relation as Relations[0] for the PF/PJ filters.
            segment.Statement.Relations.Add(new Relation(RelationType.LeftJoin, personDO,
                new ColumnPredicate(new Column(null, "Id", personDO), ComparisonOperator.Equal, new Column(null, "PersonId", domicilioDO))));

            return segment;
        }
    }
}
