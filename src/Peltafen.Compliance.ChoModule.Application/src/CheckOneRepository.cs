/*
 * Runs hand-built SQL against the CheckOne tables for one tenant: a paged grid list, a
 * column-selectable export, a count of people still to check, and two dashboard chart series. The
 * grid list and the export both join each CheckOne row to at most one fiscal address row and one
 * address row. Both append the WHERE fragment from PrepareDynamicSQLFilter after the tenant
 * condition, and both map client sort entries through GetSortExpressionFromAbrev and
 * SortDirection. Short column abbreviations sent by the grid are turned into SQL expressions,
 * header names and group names by three parallel switch methods, which must stay in step with one
 * another and with the grid query's select list. Every query binds the tenant as the @tid
 * parameter, and localized texts come from the "Cho" source through L.
 */
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore;
using Abp.Extensions;
using Abp.Localization;
using Abp.UI;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.ChoModule.Batch;
using Peltafen.Compliance.ChoModule.Entities;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore.Repositories;
using Peltafen.Compliance.Grids;

namespace Peltafen.Compliance.ChoModule
{
    /// <summary>
    /// Repository for CheckOne entities with long keys. It reads through SQL command text rather
    /// than LINQ, and consults the batch control grid configuration to decide which control rows a
    /// list or export includes.
    /// </summary>
    public class CheckOneRepository : ComplianceRepositoryBase<CheckOne, long>
    {
        /// <summary>
        /// Resolves localized strings for L, which feeds the chart labels, the chart date format
        /// and the segment error message.
        /// </summary>
        private ILocalizationManager _localizationManager;
        /// <summary>
        /// Queried only by PrepareDynamicSQLFilter, to read the manual-search flags stored for a
        /// grid configuration.
        /// </summary>
        private IRepository<CheckOneBatchControlConfigGrid> _checkOneBatchControlConfigGrid;

        /// <summary>
        /// The context provider is handed to the base class; the other two services are kept for
        /// building the SQL filter and for localization.
        /// </summary>
        public CheckOneRepository(
            IDbContextProvider<ComplianceDbContext> dbContextProvider,
            IRepository<CheckOneBatchControlConfigGrid> checkOneBatchControlConfigGrid,
            ILocalizationManager localizationManager)
            : base(dbContextProvider)
        {
            _localizationManager = localizationManager;
            _checkOneBatchControlConfigGrid = checkOneBatchControlConfigGrid;

        }

        /// <summary>
        /// Looks a key up in the "Cho" localization source, for example "Cho.Panels.PEP" for a
        /// chart label.
        /// </summary>
        private string L(string name)
        {
            return _localizationManager.GetString("Cho", name);
        }

        /// <summary>
        /// Reduces any client sort text to exactly "asc" or "desc", because the result is written
        /// straight into ORDER BY. A trimmed, case-insensitive "desc" (such as " DESC ") gives
        /// "desc"; anything else, including null or empty, gives "asc".
        /// </summary>
        private static string SortDirection(string sort)
        {
            return string.Equals(sort?.Trim(), "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
        }

        /// <summary>
        /// Maps an abbreviation to its SQL expression without any trailing alias, for use in sort
        /// clauses.
        /// </summary>
        private string GetSortExpressionFromAbrev(string abrev)
        {
            // The full select expression is taken first; for "id" that is "ch.[Id] as ChId".
            var expr = GetColumnNameFromAbrev(abrev);
            // LastIndexOf finds the last " as " case-insensitively, so "ch.[Id] as ChId" becomes
            // "ch.[Id]" and the EsManual CASE expression loses only its alias. Plain names such as
            // "Nombre" contain no " as " and come back unchanged. An ORDER BY item cannot carry an
            // AS alias, hence the strip.
            int i = expr.LastIndexOf(" as ", StringComparison.OrdinalIgnoreCase);
            return i >= 0 ? expr.Substring(0, i) : expr;
        }

        /// <summary>
        /// Builds an export DataTable holding only the visible columns, in the order given,
        /// filtered like the grid list but without paging, and sorted by the columns that carry a
        /// sortIndex. Besides returning rows, it writes ColName, HeaderName and RealColName back
        /// into each visible column DTO, so callers can read them afterwards.
        /// </summary>
        public async Task<DataTable> GetCheckOneExportList(int tenantId, List<GridConfigColumnDto> columns, CheckOneDtoFilter filter)
        {
            await EnsureConnectionOpenAsync();
            // The select list grows by one "expression," per visible column in the loop below; the
            // trailing comma is cut afterwards.
            string commandText = "select ";

            DataTable ret = new DataTable();

            // Table columns and select items are added in the same pass and the same order, so
            // column i of the table always matches select item i. Rows are later filled by
            // position, not by name.
            foreach (var x in columns)
            {
                // Hidden columns are left out of both the table and the select, and their DTOs are
                // not filled in.
                if (!x.hide)
                {
                    // These lookups fill in the column DTO itself. RealColName holds the SQL
                    // expression.
                    x.ColName = GetColumnHeaderNameFromAbrev(x.colId);
                    x.HeaderName = GetGroupColumnNameFromAbrev(x.colId);
                    x.RealColName = GetColumnNameFromAbrev(x.colId);
                    // The table column is named after the header, which can differ from the SQL
                    // name: "sm" gives header CompromisoMensual but selects
                    // CompromisoMensualDifer, and "fr" gives RowCreatedAt but selects CreatedAt.
                    // Two visible columns with the same colId would produce duplicate names, and
                    // DataColumnCollection rejects those with an exception.
                    ret.Columns.Add(new DataColumn(x.ColName));
                    // The full expression, alias included, is used here, so "id" selects ch.[Id]
                    // as ChId.
                    commandText += string.Format("{0},", GetColumnNameFromAbrev(x.colId));
                }
            }
            // A negative sortIndex means the column is not sorted. The query is lazy, so it is
            // only evaluated below.
            var order = columns.Where(t => t.sortIndex >= 0).OrderBy(t => t.sortIndex);
            // Removes the last comma of the select list; for example "select Nombre,Genero,"
            // becomes "select Nombre,Genero".
            commandText = commandText.Substring(0, commandText.Length - 1);

            // Each CheckOne row is joined to its fiscal address row and its address row with the
            // smallest Id, so it appears at most once; with no such row the df and domi columns
            // are NULL. The WHERE ends with the tenant test, so the filter fragment, which starts
            // with " and", can be appended directly.
            commandText += " from [Cho].[CheckOne] ch\r\n" +
                        "                        LEFT JOIN Cho.CheckOneDomicilioFiscal df \r\n" +
                        "\t\t                        on ch.Id = df.CheckOneId\r\n" +
                        "\t\t                        and df.Id = (select min(id) from Cho.CheckOneDomicilioFiscal df2\r\n" +
                        "\t\t                        where ch.Id = df2.CheckOneId)  \r\n" +
                        "                        LEFT JOIN Cho.CheckOneDomicilios domi \r\n" +
                        "\t\t                        on ch.Id = domi.CheckOneId\r\n" +
                        "\t\t                        and domi.Id = (select min(id) from Cho.CheckOneDomicilios domi2\r\n" +
                        "\t\t                        where ch.Id = domi2.CheckOneId) where ch.[TenantId] = @tid ";

            // Adds the control and manual-search conditions. An empty string leaves only the
            // tenant test.
            var s = await PrepareDynamicSQLFilter(filter);
            commandText += s;


            // Sorting uses every column whose sortIndex is zero or more, hidden or not, in
            // ascending sortIndex order. With none, no ORDER BY is written and the row order is
            // left to the server. The lazy order query is enumerated here and again in the loop.
            if (order.Count() > 0)
            {
                commandText += " order by ";
                foreach (var by in order)
                {
                    // Each entry adds "expression direction,", such as "domi.Provincia desc,".
                    commandText += string.Format("{0} {1},", GetSortExpressionFromAbrev(by.colId), SortDirection(by.sort));
                }
                // Drops the comma left by the last sort item.
                commandText = commandText.Substring(0, commandText.Length - 1);
            }

            // The tenant id is the only bound parameter, matching @tid in the WHERE clause.
            SqlParameter[] spars = new SqlParameter[] { new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId } };
            using (var command = CreateCommand(commandText, System.Data.CommandType.Text, spars))
            {

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // GetValues copies the row's values, in select order, into an array sized
                        // to the field count. Rows.Add then places them by position into the
                        // matching table columns.
                        object[] objectArray = new object[reader.FieldCount];
                        reader.GetValues(objectArray);
                        ret.Rows.Add(objectArray);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Counts the tenant's customers or suppliers, depending on the segment name, whose person
        /// row and role row are both not deleted. With onlyNews it counts only those whose
        /// Identification matches no CheckOne Identificador of the tenant.
        /// </summary>
        public async Task<Int32> CountToProcess(int tenantId, string segmentName, bool onlyNews)
        {
            var commandText = "select count(*) ";
            // The segment name is compared ordinally, case included, and only these two values are
            // accepted.
            if (segmentName == "App.PeopleModule.Segments.AllCustomers")
            {
                commandText += " from People.Person per\r\n" +
                            "\t                    inner join People.Customer cust on cust.PersonId = per.Id\r\n" +
                            "                    where per.TenantId = @tid and per.IsDeleted = 0 and cust.IsDeleted =0";
            }
            else if (segmentName == "App.PeopleModule.Segments.AllSuppliers")
            {
                commandText += " from People.Person per\r\n" +
                            "\t                inner join People.Supplier sup on sup.PersonId = per.Id\r\n" +
                            "                where per.TenantId = @tid and per.IsDeleted = 0 and sup.IsDeleted =0";
            }
            else
            {
                // Any other segment name, null included, stops here with a localized message
                // formatted with that name.
                throw new UserFriendlyException(string.Format(L("Cho.BatchControlConfig.SegmentNotFound"), segmentName));
            }

            // Both base queries end inside a WHERE clause and alias the person as per, so this
            // condition can be appended with " and" and can refer to per.Identification. CheckOne
            // rows whose CreatedAt is NULL do not count as already checked.
            if (onlyNews)
            {
                commandText +=
                    " and not exists  (select top 1 cho.Identificador \r\n" +
                    "\t\tfrom Cho.CheckOne cho where not CreatedAt is null and cho.TenantId = @tid \r\n" +
                    "                and (cho.Identificador = per.Identification))";
            }

            await EnsureConnectionOpenAsync();
            // @tid appears both in the base query and in the not-exists subquery, and is bound
            // once for both.
            SqlParameter[] spars = new SqlParameter[] { new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId } };
            using (var command = CreateCommand(commandText, System.Data.CommandType.Text, spars))
            {

                // count(*) comes back as a boxed int; the as int? cast unboxes it, and a null
                // result would give 0.
                return ((await command.ExecuteScalarAsync()) as int?).GetValueOrDefault();

            }

        }

        /// <summary>
        /// Returns the export group name for a column abbreviation. Several abbreviations share a
        /// group, and an unknown one gives an empty string.
        /// </summary>
        private string GetGroupColumnNameFromAbrev(string abrev)
        {
            switch (abrev)
            {
                case "id":
                case "ic":
                case "n":
                    return "Identificacion";

                case "ec":
                case "na":
                case "fn":
                case "cl":
                case "d":
                case "e":
                case "g":
                    return "DatosPersonales";

                case "pi":
                case "lo":
                case "dm":
                case "d_":
                case "cp":
                case "lu":
                case "p":
                    return "Geo";

                case "tl":
                    return "DatosContacto";

                case "sn":
                case "pe":
                case "s":
                case "t":
                    return "Regulatorio";

                case "fi":
                case "im":
                case "a_":
                case "ip":
                case "ef":
                case "df":
                case "pf":
                case "ex":
                case "fj":
                case "ts":
                case "ip_":
                case "dmf":
                case "lof":
                case "pif":
                case "cpf":
                case "a":
                case "f":
                    return "Fiscal";

                case "se":
                case "je":
                case "cq":
                case "l":
                case "q":
                    return "Legal";

                case "cd":
                case "xn":
                case "pn":
                case "ti":
                case "sm":
                case "tp":
                case "xx":
                case "ps":
                case "cr":
                case "hr":
                case "ct":
                case "sv":
                case "sb":
                case "mb":
                case "x":
                    return "Financiero";

                case "li":
                case "cm":
                case "pr":
                case "m":
                    return "Comercial";

                case "nd":
                    return "Rep";

                case "rf":
                case "rs":
                case "rt":
                case "r":
                    return "Vinc";

                case "b":
                    return "BoletinesCant";

                case "c":
                    return "CendeuCant";

                case "em":
                case "fr":
                    return "Miscelaneos";

                // Unknown abbreviations, null included, end here.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the export header for an abbreviation. A new abbreviation needs a case here, in
        /// GetColumnNameFromAbrev and in GetGroupColumnNameFromAbrev. Several headers differ from
        /// the selected column: "cq" gives Quiebras for CantConcQuiebras, "hr" gives
        /// ChequesRechazadosCant2 for CantChequesRechazados, and "em" gives IsManualSearch for the
        /// EsManual expression.
        /// </summary>
        private string GetColumnHeaderNameFromAbrev(string abrev)
        {
            switch (abrev)
            {
                case "id":
                    return "ChId";
                case "ic":
                    return "Identificador";
                case "n":
                    return "Nombre";
                case "fn":
                    return "FechaNacimiento";
                case "e":
                    return "EdadPersona";
                case "dm":
                    return "Domicilio";
                case "d_":
                    return "DomiciliosCant";
                case "p":
                    return "Provincia";
                case "lo":
                    return "Localidad";
                case "pi":
                    return "Pais";
                case "cp":
                    return "CodigoPostal";
                case "lu":
                    return "LugarNacimiento";
                case "na":
                    return "Nacionalidad";
                case "a":
                    return "Actividad";
                case "a_":
                    return "ActividadCant";
                case "ip":
                    return "Impuestos";
                case "ip_":
                    return "ImpuestosCant";
                case "c":
                    return "CendeuCant";
                case "cd":
                    return "CreditoPromedio";
                case "cr":
                    return "ChequesRechazadosCant";
                case "f":
                    return "FacturasApocrifasCant";
                case "li":
                    return "LicitacionesCant";
                case "cm":
                    return "TieneCompras";
                case "ef":
                    return "EstadoFiscal";
                case "m":
                    return "MarcasCant";
                case "g":
                    return "Genero";
                case "im":
                    return "MontoImportaciones";
                case "ex":
                    return "MontoExportaciones";
                case "se":
                    return "SegurosCant";
                case "l":
                    return "LegalesCant";
                case "d":
                    return "DefuncionReportada";
                case "pr":
                    return "Profesion";
                case "ec":
                    return "EstadoCivil";
                case "cl":
                    return "ClasePersona";
                case "tl":
                    return "TelefonosCant";
                case "rs":
                    return "RelSociedadesCant";
                case "r":
                    return "RelConocidosCant";
                case "rf":
                    return "RelFamiliaresCant";
                case "q":
                    return "QuiebrasCant";
                case "b":
                    return "BoletinesCant";
                case "pe":
                    return "PEPCant";
                case "t":
                    return "TerrorismoCant";
                case "s":
                    return "SujetoObligadoCant";
                case "sn":
                    return "SancionadoCant";
                case "nd":
                    return "NoticiasAdversasCant";
                case "x":
                    return "NSEClase";
                case "xx":
                    return "NSEMaximo";
                case "xn":
                    return "NSEMinimo";
                case "sm":
                    return "CompromisoMensual";
                case "cq":
                    return "Quiebras";
                case "hr":
                    return "ChequesRechazadosCant2";
                case "je":
                    return "JuiciosEjCant";
                case "ct":
                    return "ConsultasCant";
                case "df":
                    return "DomicilioFiscCant";
                case "fi":
                    return "FechaAFIP";
                case "tp":
                    return "TpPoblacion";
                case "pn":
                    return "PrIngresos";
                case "ps":
                    return "PSitBCRA";
                case "sv":
                    return "ScoreVeraz";
                case "sb":
                    return "SituacionBCRA";
                case "mb":
                    return "SumaMontosBCRA";
                case "ti":
                    return "TpIngreso";
                case "fr":
                    return "RowCreatedAt";
                case "em":
                    return "IsManualSearch";
                case "rt":
                    return "RelacionesCant";
                case "dmf":
                    return "DomicilioF";
                case "pf":
                    return "ProvinciaF";
                case "lof":
                    return "LocalidadF";
                case "pif":
                    return "PaisF";
                case "cpf":
                    return "CodigoPostalF";
                case "fj":
                    return "FiscalTipo";
                case "ts":
                    return "TpSocietario";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the select expression for an abbreviation. It is one of three kinds: a bare
        /// CheckOne column; an address column prefixed with domi or df, because both joined address
        /// tables carry Domicilio, Provincia, Localidad, Pais and CodigoPostal; or an expression
        /// with an alias matching the grid query's select list. The abbreviation "df" maps to
        /// DomicilioFiscalCant and is unrelated to the df join alias.
        /// </summary>
        private string GetColumnNameFromAbrev(string abrev)
        {
            switch (abrev)
            {
                case "id":
                    // The alias keeps the exported Id column named ChId, as in GetCheckOneList;
                    // GetSortExpressionFromAbrev removes it for sorting.
                    return "ch.[Id] as ChId";
                case "ic":
                    return "Identificador";
                case "n":
                    return "Nombre";
                case "fn":
                    return "FechaNacimiento";
                case "e":
                    return "EdadPersona";
                case "dm":
                    return "domi.Domicilio";
                case "d_":
                    return "DomiciliosCant";
                case "p":
                    return "domi.Provincia";
                case "lo":
                    return "domi.Localidad";
                case "pi":
                    return "domi.Pais";
                case "cp":
                    return "domi.CodigoPostal";
                case "lu":
                    return "LugarNacimiento";
                case "na":
                    return "Nacionalidad";
                case "a":
                    return "Actividad";
                case "a_":
                    return "ActividadCant";
                case "ip":
                    return "Impuestos";
                case "ip_":
                    return "ImpuestosCant";
                case "c":
                    return "CendeuCant";
                case "cd":
                    return "CreditoPromedio";
                case "cr":
                    return "ChequesRechazadosCant";
                case "f":
                    return "FacturasApocrifasCant";
                case "li":
                    return "LicitacionesCant";
                case "cm":
                    return "TieneCompras";
                case "ef":
                    return "EstadoFiscal";
                case "m":
                    return "MarcasCant";
                case "g":
                    return "Genero";
                case "im":
                    return "MontoImportaciones";
                case "ex":
                    return "MontoExportaciones";
                case "se":
                    return "SegurosCant";
                case "l":
                    return "LegalesCant";
                case "d":
                    return "DefuncionReportada";
                case "pr":
                    return "Profesion";
                case "ec":
                    return "EstadoCivil";
                case "cl":
                    return "ClasePersona";
                case "tl":
                    return "TelefonosCant";
                case "rs":
                    return "RelSociedadesCant";
                case "r":
                    return "RelConocidosCant";
                case "rf":
                    return "RelFamiliaresCant";
                case "q":
                    return "QuiebrasCant";
                case "b":
                    return "BoletinesCant";
                case "pe":
                    return "PEPCant";
                case "t":
                    return "TerrorismoCant";
                case "s":
                    return "SujetoObligadoCant";
                case "sn":
                    return "SancionadoCant";
                case "nd":
                    return "NoticiasAdversasCant";
                case "x":
                    return "NSEClase";
                case "xx":
                    return "NSEMaximo";
                case "xn":
                    return "NSEMinimo";
                case "sm":
                    return "CompromisoMensualDifer";
                case "cq":
                    return "CantConcQuiebras";
                case "hr":
                    return "CantChequesRechazados";
                case "je":
                    return "CantJuiciosEjecutivos";
                case "ct":
                    return "CantidadConsTotales";
                case "df":
                    return "DomicilioFiscalCant";
                case "fi":
                    return "FechaInicioActAFIP";
                case "tp":
                    return "TipoPoblacion";
                case "pn":
                    return "PredictorIngr";
                case "ps":
                    return "PeorSitBCRA";
                case "sv":
                    return "ScoreVeraz";
                case "sb":
                    return "SituacionBCRA";
                case "mb":
                    return "SumaMontosBCRA";
                case "ti":
                    return "TipoIngreso";
                case "fr":
                    return "CreatedAt";
                case "em":
                    // Yields 1 when ControlRecordId is NULL and 0 otherwise, so rows with no
                    // control record show as manual. The alias is stripped when this expression is
                    // used for sorting.
                    return "CASE WHEN [ControlRecordId] IS NULL THEN 1 ELSE 0 END as EsManual";
                case "rt":
                    return "RelacionesCant";
                case "dmf":
                    return "df.Domicilio";
                case "pf":
                    return "df.Provincia";
                case "lof":
                    return "df.Localidad";
                case "pif":
                    return "df.Pais";
                case "cpf":
                    return "df.CodigoPostal";
                case "fj":
                    return "Tipo";
                case "ts":
                    return "TipoSocietario";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns one page of grid rows for the tenant, with the full fixed column set, the filter
        /// fragment, the requested sort or Id order, and optional OFFSET/FETCH paging. After
        /// reading, it overwrites filter.EndRow with the number of rows returned minus one.
        /// </summary>
        public async Task<CheckOneGridDto[]> GetCheckOneList(CheckOneDtoFilter filter, int tenantId)
        {
            await EnsureConnectionOpenAsync();

            // The filter fragment is built first so it can be concatenated right after the tenant
            // condition.
            var s = await PrepareDynamicSQLFilter(filter);

            // The select order fixes the reader ordinals used below: ChId is 0, the domi address
            // columns are 5 to 9, EsManual is 63, the df address columns are 65 to 69 and
            // TipoSocietario is 71, for 72 columns in all. Adding or moving a select item means
            // shifting every later ordinal in the mapping.
            string commandText = "select ch.[Id] as ChId\r\n" +
                        "                        ,[Identificador]\r\n" +
                        "                        ,[Nombre]\r\n" +
                        "                        ,[FechaNacimiento]\r\n" +
                        "                        ,[EdadPersona]\r\n" +
                        "                        ,domi.[Domicilio]\r\n" +
                        "                        ,domi.[Provincia]\r\n" +
                        "                        ,domi.[Localidad]\r\n" +
                        "                        ,domi.[Pais]\r\n" +
                        "                        ,domi.[CodigoPostal]\r\n" +
                        "                        ,[LugarNacimiento]\r\n" +
                        "                        ,[Nacionalidad]\r\n" +
                        "                        ,[Actividad]\r\n" +
                        "                        ,[Impuestos]\r\n" +
                        "                        ,[CendeuCant]\r\n" +
                        "                        ,[CreditoPromedio]\r\n" +
                        "                        ,[ChequesRechazadosCant]\r\n" +
                        "                        ,[FacturasApocrifasCant]\r\n" +
                        "                        ,[LicitacionesCant]\r\n" +
                        "                        ,[TieneCompras]\r\n" +
                        "                        ,[EstadoFiscal]\r\n" +
                        "                        ,[MarcasCant]\r\n" +
                        "                        ,[Genero]\r\n" +
                        "                        ,[MontoImportaciones]\r\n" +
                        "                        ,[MontoExportaciones]\r\n" +
                        "                        ,[SegurosCant]\r\n" +
                        "                        ,[LegalesCant]\r\n" +
                        "                        ,[DefuncionReportada]\r\n" +
                        "                        ,[Profesion]\r\n" +
                        "                        ,[EstadoCivil]\r\n" +
                        "                        ,[ClasePersona]\r\n" +
                        "                        ,[TelefonosCant]\r\n" +
                        "                        ,[RelSociedadesCant]\r\n" +
                        "                        ,[RelConocidosCant]\r\n" +
                        "                        ,[RelFamiliaresCant]\r\n" +
                        "                        ,[QuiebrasCant]\r\n" +
                        "                        ,[BoletinesCant]\r\n" +
                        "                        ,[PEPCant]\r\n" +
                        "                        ,[TerrorismoCant]\r\n" +
                        "                        ,[SujetoObligadoCant]\r\n" +
                        "                        ,[SancionadoCant]\r\n" +
                        "                        ,[NoticiasAdversasCant]\r\n" +
                        "                        ,[DomiciliosCant]\r\n" +
                        "                        ,[ActividadCant]\r\n" +
                        "                        ,[ImpuestosCant]\r\n" +
                        "                        ,[NSEClase]\r\n" +
                        "                        ,[NSEMaximo]\r\n" +
                        "                        ,[NSEMinimo]\r\n" +
                        "                        ,[CompromisoMensualDifer]\r\n" +
                        "                        ,[CantConcQuiebras]\r\n" +
                        "                        ,[CantChequesRechazados]\r\n" +
                        "                        ,[CantJuiciosEjecutivos]\r\n" +
                        "                        ,[CantidadConsTotales]\r\n" +
                        "                        ,[DomicilioFiscalCant]\r\n" +
                        "                        ,[FechaInicioActAFIP]\r\n" +
                        "                        ,[TipoPoblacion]\r\n" +
                        "                        ,[PredictorIngr]\r\n" +
                        "                        ,[PeorSitBCRA]\r\n" +
                        "                        ,[ScoreVeraz]\r\n" +
                        "                        ,[SituacionBCRA]\r\n" +
                        "                        ,[SumaMontosBCRA]\r\n" +
                        "                        ,[TipoIngreso]\r\n" +
                        "                        ,[CreatedAt]\r\n" +
                        "                        ,CASE WHEN [ControlRecordId] IS NULL THEN 1 ELSE 0 END as EsManual\r\n" +
                        "                        ,[RelacionesCant]\r\n" +
                        "                        ,df.[Domicilio]\r\n" +
                        "                        ,df.[Provincia]\r\n" +
                        "                        ,df.[Localidad]\r\n" +
                        "                        ,df.[Pais]\r\n" +
                        "                        ,df.[CodigoPostal]\r\n" +
                        "                        ,[Tipo]\r\n" +
                        "                        ,[TipoSocietario]\r\n" +
                        "                        from [Cho].[CheckOne] ch\r\n" +
                        "                        LEFT JOIN Cho.CheckOneDomicilioFiscal df \r\n" +
                        "\t\t                        on ch.Id = df.CheckOneId\r\n" +
                        "\t\t                        and df.Id = (select min(id) from Cho.CheckOneDomicilioFiscal df2\r\n" +
                        "\t\t                        where ch.Id = df2.CheckOneId)  \r\n" +
                        "                        LEFT JOIN Cho.CheckOneDomicilios domi \r\n" +
                        "\t\t                        on ch.Id = domi.CheckOneId\r\n" +
                        "\t\t                        and domi.Id = (select min(id) from Cho.CheckOneDomicilios domi2\r\n" +
                        "\t\t                        where ch.Id = domi2.CheckOneId) \r\n" +
                        "                                 where ch.[TenantId] = @tid" + s;

            // ORDER BY is always written, because SQL Server accepts OFFSET/FETCH only after an
            // ORDER BY, and paging needs a fixed row order.
            commandText += " order by ";

            if (filter.SortModel.Count() > 0)
            {
                foreach (var by in filter.SortModel)
                {
                    // Each sort entry's colId is mapped to its SQL expression without alias.
                    // For example, "n" with "desc" gives "Nombre desc".
                    commandText += string.Format("{0} {1},", GetSortExpressionFromAbrev(by.colId), SortDirection(by.sort));
                }
            }
            else
            {
                // With no sort entries, rows are ordered by the unique CheckOne Id ascending,
                // which keeps page boundaries the same between requests.
                commandText += "ch.[id] asc,";
            }

            // Drops the comma left by the last sort item; for example "order by Nombre desc,Genero
            // asc," becomes "order by Nombre desc,Genero asc".
            commandText = commandText.Substring(0, commandText.Length - 1);

            // Paging applies only when both StartRow and EndRow are set, and EndRow is exclusive.
            // For StartRow 100 and EndRow 150 the text is " OFFSET 100 ROWS FETCH NEXT 50 ROWS
            // ONLY", giving rows 100 to 149. With either value missing, every matching row is
            // returned.
            if (filter.StartRow.HasValue)
            {
                if (filter.EndRow.HasValue)
                {
                    commandText += " OFFSET " + filter.StartRow.Value.ToString() + " ROWS FETCH NEXT " +
                                   (filter.EndRow.Value - filter.StartRow.Value).ToString() + " ROWS ONLY";
                }
            }

            SqlParameter[] spars = new SqlParameter[] { new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId } };
            var result = new List<CheckOneGridDto>();
            try
            {
                using (var command = CreateCommand(commandText, System.Data.CommandType.Text, spars))
                {
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (reader.Read())
                        {
                            // Each reader ordinal is read as the type of its DTO field. d_, hr and
                            // em are read as non-nullable ints, while the other counts use Int32?.
                            result.Add(new CheckOneGridDto()
                            {
                                Id = reader.GetValueOrDefault<long>(0),
                                ic = reader.GetValueOrDefault<string>(1),
                                n = reader.GetValueOrDefault<String>(2),
                                fn = reader.GetValueOrDefault<DateTime?>(3),
                                e = reader.GetValueOrDefault<Int32?>(4),
                                dm = reader.GetValueOrDefault<String>(5),
                                p = reader.GetValueOrDefault<String>(6),
                                lo = reader.GetValueOrDefault<String>(7),
                                pi = reader.GetValueOrDefault<String>(8),
                                cp = reader.GetValueOrDefault<String>(9),
                                lu = reader.GetValueOrDefault<String>(10),
                                na = reader.GetValueOrDefault<String>(11),
                                a = reader.GetValueOrDefault<String>(12),
                                ip = reader.GetValueOrDefault<String>(13),
                                c = reader.GetValueOrDefault<Int32?>(14),

                                cd = reader.GetValueOrDefault<decimal?>(15),
                                cr = reader.GetValueOrDefault<Int32?>(16),
                                f = reader.GetValueOrDefault<Int32?>(17),
                                li = reader.GetValueOrDefault<Int32?>(18),
                                cm = reader.GetValueOrDefault<bool?>(19),
                                ef = reader.GetValueOrDefault<String>(20),

                                m = reader.GetValueOrDefault<Int32?>(21),
                                g = reader.GetValueOrDefault<String>(22),
                                im = reader.GetValueOrDefault<Decimal?>(23),
                                ex = reader.GetValueOrDefault<Decimal?>(24),
                                se = reader.GetValueOrDefault<Int32?>(25),

                                l = reader.GetValueOrDefault<Int32?>(26),
                                d = reader.GetValueOrDefault<Int32?>(27),
                                pr = reader.GetValueOrDefault<String>(28),
                                ec = reader.GetValueOrDefault<String>(29),
                                cl = reader.GetValueOrDefault<Int32?>(30),
                                tl = reader.GetValueOrDefault<Int32?>(31),
                                rs = reader.GetValueOrDefault<Int32?>(32),
                                r = reader.GetValueOrDefault<Int32?>(33),
                                rf = reader.GetValueOrDefault<Int32?>(34),
                                q = reader.GetValueOrDefault<Int32?>(35),
                                b = reader.GetValueOrDefault<Int32?>(36),
                                pe = reader.GetValueOrDefault<Int32?>(37),
                                t = reader.GetValueOrDefault<Int32?>(38),
                                s = reader.GetValueOrDefault<Int32?>(39),
                                sn = reader.GetValueOrDefault<Int32?>(40),
                                nd = reader.GetValueOrDefault<Int32?>(41),

                                d_ = reader.GetValueOrDefault<Int32>(42),
                                a_ = reader.GetValueOrDefault<Int32?>(43),
                                ip_ = reader.GetValueOrDefault<Int32?>(44),

                                x = reader.GetValueOrDefault<String>(45),
                                xx = reader.GetValueOrDefault<Decimal?>(46),
                                xn = reader.GetValueOrDefault<Decimal?>(47),
                                sm = reader.GetValueOrDefault<Decimal?>(48),

                                cq = reader.GetValueOrDefault<Int32?>(49),

                                hr = reader.GetValueOrDefault<Int32>(50),

                                je = reader.GetValueOrDefault<Int32?>(51),
                                ct = reader.GetValueOrDefault<Int32?>(52),
                                df = reader.GetValueOrDefault<Int32?>(53),
                                fi = reader.GetValueOrDefault<DateTime?>(54),
                                tp = reader.GetValueOrDefault<String>(55),
                                pn = reader.GetValueOrDefault<String>(56),
                                ps = reader.GetValueOrDefault<Int32?>(57),
                                sv = reader.GetValueOrDefault<Int32?>(58),
                                sb = reader.GetValueOrDefault<Int32?>(59),
                                mb = reader.GetValueOrDefault<Decimal?>(60),
                                ti = reader.GetValueOrDefault<String>(61),

                                fr = reader.GetValueOrDefault<DateTime?>(62),
                                em = reader.GetValueOrDefault<int>(63),

                                rt = reader.GetValueOrDefault<Int32?>(64),
                                dmf = reader.GetValueOrDefault<String>(65),
                                pf = reader.GetValueOrDefault<String>(66),
                                lof = reader.GetValueOrDefault<String>(67),
                                pif = reader.GetValueOrDefault<String>(68),
                                cpf = reader.GetValueOrDefault<String>(69),
                                fj = reader.GetValueOrDefault<String>(70),
                                ts = reader.GetValueOrDefault<String>(71),

                            });
                        }
                    }
                }
                // After a successful read, EndRow is replaced by the returned row count minus one:
                // 50 rows give 49 and no rows give -1. Callers that reuse the filter see this
                // value, not the one they sent.
                filter.EndRow = result.Count - 1;
            }
            catch (Exception ex)
            {
                // Any failure while creating, running or reading the command is rethrown as a
                // general exception with the message "Problemas", with the original kept as
                // InnerException.
                throw new Exception("Problemas", ex);
            }

            return result.ToArray();

        }

        /// <summary>
        /// Builds the extra WHERE text for the grid list and export from the control filters and
        /// the grid configuration's manual-search flags; the result is empty or starts with " and".
        /// Traced cases: with SoloBusquedasManuales set it gives "  and [ControlId] is null"
        /// whatever the control filters. With ControlId 5, ControlRecordId 9 and
        /// IncluirBusquedasManuales it gives " and  ( ( [ControlId] = 5 and [ControlRecordId] = 9)
        /// OR [ControlId] IS NULL)". With neither control filter it gives an empty string.
        /// </summary>
        private async Task<String> PrepareDynamicSQLFilter(CheckOneDtoFilter filter)
        {
            // Both flags stay false when there is no GridConfigId, no matching configuration, or a
            // null flag.
            bool soloManuales = false;
            bool incluirManuales = false;

            if (filter.GridConfigId.HasValue)
            {
                // Only the first configuration row found for the grid is used.
                var gconfb = (await _checkOneBatchControlConfigGrid.GetAllListAsync(t => t.GridConfigId == filter.GridConfigId)).FirstOrDefault();

                if (gconfb != null)
                {
                    soloManuales = gconfb.SoloBusquedasManuales.GetValueOrDefault();
                    incluirManuales = gconfb.IncluirBusquedasManuales.GetValueOrDefault();
                }
            }

            var sqlf = "";
            // Manual-only mode ignores ControlId and ControlRecordId entirely.
            if (soloManuales)
            {
                sqlf += "  and [ControlId] is null";
            }
            else
            {
                // isfirst is true when at least one control filter is set. With neither set,
                // nothing is added and incluirManuales has no effect.
                bool isfirst = filter.ControlRecordId.HasValue || filter.ControlId.HasValue;
                if (isfirst)
                {
                    sqlf += " and ";
                }

                // The outer parenthesis is opened only when manual rows are added with OR, and the
                // OR text below closes it. Without it, AND binding tighter than OR would let the
                // OR branch match rows outside the tenant condition.
                if (isfirst & incluirManuales)
                {
                    sqlf += " ( ";
                }

                if (isfirst)
                {
                    sqlf += "(";
                    if (filter.ControlId.HasValue)
                    {
                        sqlf += " [ControlId] = " + filter.ControlId.ToString();
                    }
                    if (filter.ControlRecordId.HasValue)
                    {
                        // The joining " and " is written only when both filters are present;
                        // ControlRecordId 9 alone gives "([ControlRecordId] = 9)".
                        if (filter.ControlId.HasValue)
                        {
                            sqlf += " and ";
                        }
                    }
                    if (filter.ControlRecordId.HasValue)
                    {
                        sqlf += "[ControlRecordId] = " + filter.ControlRecordId.ToString();
                    }

                    sqlf += ")";
                }

                if (isfirst && incluirManuales)
                {
                    // Closes the outer parenthesis opened above, so manual rows join the control
                    // match inside the tenant condition.
                    sqlf += " OR [ControlId] IS NULL)";
                }
            }

            return sqlf;
        }

        /// <summary>
        /// Returns one chart point per month that has CheckOne rows for the tenant created between
        /// f and t. Each point is named by its month's first day in the localized format and valued
        /// by the row count.
        /// </summary>
        internal async Task<ChartData[]> GetEvaluationsChartData(int tenantId, DateTime f, DateTime t)
        {
            var result = new List<ChartData>();
            // Converting with style 106 turns CreatedAt into day-month-year text and back into a
            // midnight datetime, dropping the time. BETWEEN @f and @t therefore compares whole
            // days, and includes every row from t's day when t is at midnight. Rows are grouped by
            // year and month text, and each group's date is rebuilt as that month's first day, so
            // rows from any day of a month count toward one point. Months without rows produce no
            // point.
            string commandText =
            @"
				SELECT count(*) as 'count', convert(smalldatetime,
	            CONVERT(VARCHAR(4), 
	                YEAR(convert(datetime,convert(varchar(20), CreatedAt,106)))) 
                        + '-'+ CONVERT(VARCHAR(2), MONTH(convert(datetime,convert(varchar(20), CreatedAt,106)))) 
                        + '-01') as 'Date'
				from Cho.CheckOne 
			where convert(datetime, convert(varchar(20), CreatedAt,106)) between @f and @t
			AND TenantId = @tid
			GROUP BY CONVERT(VARCHAR(4), YEAR(convert(datetime,convert(varchar(20), CreatedAt,106)))) + '-'
				+ CONVERT(VARCHAR(2), MONTH(convert(datetime,convert(varchar(20), CreatedAt,106))))";

            SqlParameter[] spars = new SqlParameter[]
                {   new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId },
                    new SqlParameter("@f", SqlDbType.DateTime) { Value = f },
                    new SqlParameter("@t", SqlDbType.DateTime) { Value = t } };

            // The format string comes from localization; ToString applies it with the current
            // culture, and the label is then upper-cased with invariant rules.
            string format = L("Cho.Dashboard.Ui.Fmt.DateTimeMMMYYYY");
            using (var command = CreateCommand(commandText, CommandType.Text, spars))
            {
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (reader.Read())
                    {
                        // Column 1 is the month date and column 0 the count. count(*) is an int,
                        // so GetInt32 reads it before the conversion to double.
                        result.Add(new ChartData() { Name = reader.GetDateTime(1).ToString(format).ToUpperInvariant(), Value = Convert.ToDouble(reader.GetInt32(0)) });
                    }
                    reader.Close();
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Returns four chart points for the tenant's CheckOne rows created between f and t. They
        /// count the rows whose PEPCant, SujetoObligadoCant, TerrorismoCant or SancionadoCant is
        /// greater than zero, each labelled with its localized panel title.
        /// </summary>
        internal async Task<ChartData[]> GetEvaluationsByRegulationsChartData(int tenantId, DateTime f, DateTime t)
        {
            var result = new List<ChartData>();
            // Each SUM of CASE counts rows, not amounts: rows with PepCant 2, 0 and 1 give
            // PepCount 2. An aggregate without GROUP BY always returns one row, and ISNULL turns
            // the NULL sum of an empty range into 0. The date test drops the time of CreatedAt, as
            // in GetEvaluationsChartData.
            string commandText =
            @"
				select isnull(SUM(CASE WHEN PepCant > 0 THEN 1 ELSE 0 END),0) PepCount,
		        isnull(SUM(CASE WHEN SujetoObligadoCant > 0 THEN 1 ELSE 0 END),0) SujetoObligadoCount,
		        isnull(SUM(CASE WHEN TerrorismoCant > 0 THEN 1 ELSE 0 END),0) TerrorismoCount,
		        isnull(SUM(CASE WHEN SancionadoCant > 0 THEN 1 ELSE 0 END),0) SancionadoCount
		        from Cho.CheckOne  
			    where convert(datetime, convert(varchar(20), CreatedAt,106)) between @f and @t
			    AND TenantId = @tid";

            SqlParameter[] spars = new SqlParameter[]
                {   new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId },
                    new SqlParameter("@f", SqlDbType.DateTime) { Value = f },
                    new SqlParameter("@t", SqlDbType.DateTime) { Value = t } };

            // The titles are resolved once, before the query runs, and reused for the labels.
            string tit1 = L("Cho.Panels.PEP");
            string tit2 = L("Cho.Panels.SujetoObligado");
            string tit3 = L("Cho.Panels.Terrorismo");
            string tit4 = L("Cho.Panels.Sancionado");

            using (var command = CreateCommand(commandText, CommandType.Text, spars))
            {
                using (var reader = await command.ExecuteReaderAsync())
                {
                    // The loop body runs once for the single aggregate row. It adds the four
                    // points in the fixed order PEP, SujetoObligado, Terrorismo, Sancionado,
                    // matching select columns 0 to 3.
                    while (reader.Read())
                    {
                        result.Add(new ChartData() { Name = tit1, Value = Convert.ToDouble(reader.GetInt32(0)) });
                        result.Add(new ChartData() { Name = tit2, Value = Convert.ToDouble(reader.GetInt32(1)) });
                        result.Add(new ChartData() { Name = tit3, Value = Convert.ToDouble(reader.GetInt32(2)) });
                        result.Add(new ChartData() { Name = tit4, Value = Convert.ToDouble(reader.GetInt32(3)) });
                    }
                }
            }
            return result.ToArray();
        }


    }
}
