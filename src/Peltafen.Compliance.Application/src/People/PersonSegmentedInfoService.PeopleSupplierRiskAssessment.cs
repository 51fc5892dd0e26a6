/*
 * Builds an unexecuted query description (a Segment) that reads one supplier for risk assessment,
 * together with its person data, three risk-scored descriptive lookups plus a subject-type lookup,
 * and any dynamic form fields set up for suppliers in the tenant. The method first loads the
 * tenant's dynamic form configuration, then declares every table object, adds the fixed columns,
 * appends the form controls as columns, adds the joins, and finally filters by supplier Id and
 * tenant. The table objects are shared between the column list and the joins, so a column and the
 * join it depends on refer to the same instance.
 */
using Abp;
using Abp.Dependency;
using Abp.Extensions;

using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.People.Suppliers;

namespace Peltafen.Compliance.People;

public partial class PersonSegmentedInfoService : SegmentedInfoServiceBase, ITransientDependency
{
    #region Private methods

    #region RiskAssessment

    /// <summary>
    /// The tenantId must have a value: its Value property is read for the form lookup, and that
    /// throws when the id is null. The entityId is passed unchanged as the value of the supplier Id
    /// filter.
    /// </summary>
    private Segment BuildForRiskAssessment_PeopleSupplier(int? tenantId, object entityId)
    {
        // This configuration is used only at the end of the column list, to add one column per
        // form control.
        var dynamicFormConfig = GetDynamicFormConfig(tenantId: tenantId.Value, entityName: "People.Supplier");

        var tablaSupplier = new DatabaseObject("People", "Supplier");
        var tablaPerson = new DatabaseObject("People", "Person");
        var tablaEmpresa = new DatabaseObject("Commons", "Empresa");
        var tablaSucursal = new DatabaseObject("Commons", "Sucursal");
        // All four lookups read the same Commons.Descriptive table, so each gets its own alias,
        // letting it be joined separately on a different supplier foreign key.
        var tablaActividad = new DatabaseObject(schema: "Commons", name: "Descriptive", alias: "Actividad");
        var tablaFormaJuridica = new DatabaseObject(schema: "Commons", name: "Descriptive", alias: "FormaJuridca");
        var tablaCondicionFiscal = new DatabaseObject(schema: "Commons", name: "Descriptive", alias: "CondicionFiscal");
        var tablaTipoSujetoObligado = new DatabaseObject(schema: "Commons", name: "Descriptive", alias: "TipoSujetoObligado");

        // The supplier table is the statement's base table, and every other table is reached from
        // it through a relation.
        var segment = new Segment
        {
            Name = "GetSegmentedData_PeopleSupplier",
            Statement = new SelectStatement(tablaSupplier)
        };

        // Columns given only a name pass no table object, unlike the joined columns below, which
        // pass the table instance they are read from.
        segment.Statement.Columns.Add(new Column("Id"));

        // The two TransId columns are also the join keys for the Empresa and Sucursal tables.
        segment.Statement.Columns.Add(new Column("Person.Name", "Name", tablaPerson));
        segment.Statement.Columns.Add(new Column("Person.Identification", "Identification", tablaPerson));
        segment.Statement.Columns.Add(new Column("Person.EmpresaTransId", "EmpresaTransId", tablaPerson));
        segment.Statement.Columns.Add(new Column("Person.SucursalTransId", "SucursalTransId", tablaPerson));

        segment.Statement.Columns.Add(new Column("ApellidoMaterno"));
        segment.Statement.Columns.Add(new Column("ApellidoPaterno"));
        segment.Statement.Columns.Add(new Column("PrimerNombre"));
        segment.Statement.Columns.Add(new Column("SegundoNombre"));
        segment.Statement.Columns.Add(new Column("FechaConstitucionSociedad"));
        segment.Statement.Columns.Add(new Column("FechaInscripcion"));
        segment.Statement.Columns.Add(new Column("NumeroInscripcion"));

        segment.Statement.Columns.Add(new Column("FormaJuridicaId"));
        // Each lookup follows the same three-column pattern: a Description column, a RiskLevel
        // column, and an Info column that reads the same Description column again under a second
        // key. The pattern repeats for Actividad, CondicionFiscal and TipoSujetoObligado.
        segment.Statement.Columns.Add(new Column(
            "Supplier.FormaJuridicaId.Description",
            "Description",
            tablaFormaJuridica));

        segment.Statement.Columns.Add(new Column(
            "DS.People.Supplier.FormaJuridicaId.RiskLevel",
            "RiskLevel",
            tablaFormaJuridica));

        segment.Statement.Columns.Add(new Column(
            "DS.People.Supplier.FormaJuridicaId.RiskLevel.Info",
            "Description",
            tablaFormaJuridica));

        segment.Statement.Columns.Add(new Column("FechaIngreso"));

        segment.Statement.Columns.Add(new Column("ActividadId"));
        segment.Statement.Columns.Add(new Column(
            "Supplier.ActividadId.Description",
            "Description",
            tablaActividad));

        segment.Statement.Columns.Add(new Column(
            "DS.People.Supplier.ActividadId.RiskLevel",
            "RiskLevel",
            tablaActividad));

        segment.Statement.Columns.Add(new Column(
            "DS.People.Supplier.ActividadId.RiskLevel.Info",
            "Description",
            tablaActividad));

        segment.Statement.Columns.Add(new Column("CondicionFiscalId"));
        segment.Statement.Columns.Add(new Column(
            "Supplier.CondicionFiscalId.Description",
            "Description",
            tablaCondicionFiscal));

        segment.Statement.Columns.Add(new Column(
            "DS.People.Supplier.CondicionFiscalId.RiskLevel",
            "RiskLevel",
            tablaCondicionFiscal));

        segment.Statement.Columns.Add(new Column(
            "DS.People.Supplier.CondicionFiscalId.RiskLevel.Info",
            "Description",
            tablaCondicionFiscal));

        segment.Statement.Columns.Add(new Column("EsPep"));
        segment.Statement.Columns.Add(new Column("EsSujetoObligado"));

        segment.Statement.Columns.Add(new Column("TipoSujetoObligadoId"));
        segment.Statement.Columns.Add(new Column(
            "Supplier.TipoSujetoObligadoId.Description",
            "Description",
            tablaTipoSujetoObligado));

        segment.Statement.Columns.Add(new Column(
            "DS.People.Supplier.TipoSujetoObligadoId.RiskLevel",
            "RiskLevel",
            tablaTipoSujetoObligado));

        segment.Statement.Columns.Add(new Column(
            "DS.People.Supplier.TipoSujetoObligadoId.RiskLevel.Info",
            "Description",
            tablaTipoSujetoObligado));

        // These two columns are read directly from the supplier row, next to the lookup risk
        // levels above.
        segment.Statement.Columns.Add(new Column("RiskAssessmentIgr"));
        segment.Statement.Columns.Add(new Column("RiskAssessmentPonderacionTotal"));

        // Form controls are appended after every fixed column and are read from the supplier's
        // SerializedDynFormData column.
        DynamicFormHelpers.AddControlsAsColumns(dynamicFormConfig, tablaSupplier, segment, "SerializedDynFormData");

        // The Person join is added before the Empresa and Sucursal joins, whose conditions read
        // Person columns.
        segment.Statement.Relations.Add(new Relation(RelationType.Default, tablaPerson, new ColumnPredicate(new Column(null, "Id", tablaPerson), ComparisonOperator.EqualTo, new Column(null, "PersonId", tablaSupplier))));

        segment.Statement.Relations.Add(new Relation(RelationType.Default, tablaFormaJuridica, new ColumnPredicate(new Column(null, "Id", tablaFormaJuridica), ComparisonOperator.EqualTo, new Column(null, "FormaJuridicaId", tablaSupplier))));
        // Empresa and Sucursal are keyed on the person's TransId columns, not on supplier columns.
        segment.Statement.Relations.Add(new Relation(RelationType.Default, tablaEmpresa, new ColumnPredicate(new Column(null, "Id", tablaEmpresa), ComparisonOperator.EqualTo, new Column(null, "EmpresaTransId", tablaPerson))));
        segment.Statement.Relations.Add(new Relation(RelationType.Default, tablaSucursal, new ColumnPredicate(new Column(null, "Id", tablaSucursal), ComparisonOperator.EqualTo, new Column(null, "SucursalTransId", tablaPerson))));
        segment.Statement.Relations.Add(new Relation(RelationType.Default, tablaActividad, new ColumnPredicate(new Column(null, "Id", tablaActividad), ComparisonOperator.EqualTo, new Column(null, "ActividadId", tablaSupplier))));
        segment.Statement.Relations.Add(new Relation(RelationType.Default, tablaCondicionFiscal, new ColumnPredicate(new Column(null, "Id", tablaCondicionFiscal), ComparisonOperator.EqualTo, new Column(null, "CondicionFiscalId", tablaSupplier))));
        segment.Statement.Relations.Add(new Relation(RelationType.Default, tablaTipoSujetoObligado, new ColumnPredicate(new Column(null, "Id", tablaTipoSujetoObligado), ComparisonOperator.EqualTo, new Column(null, "TipoSujetoObligadoId", tablaSupplier))));

        // The first condition has no relational operator. The second is combined with And, so
        // entityId 42 and tenant 7 restrict the rows to Supplier.Id = 42 and Supplier.TenantId =
        // 7, under the parameter names Supplier_Id and Supplier_TenantId.
        segment.Statement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id", DataType.Integer, tablaSupplier, "Supplier_Id"), ComparisonOperator.EqualTo, entityId)));
        segment.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.And, new ValuePredicate(new PredicateColumn("TenantId", DataType.Id, tablaSupplier, "Supplier_TenantId"), ComparisonOperator.EqualTo, tenantId)));

        // The segment is returned without running it, so the caller is the one that executes it.
        return segment;
    }

    #endregion RiskAssessment

    #endregion
}
