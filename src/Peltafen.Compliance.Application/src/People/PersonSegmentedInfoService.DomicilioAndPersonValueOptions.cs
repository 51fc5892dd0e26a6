/*
 * Builds pick-list options for data set filter columns as pairs of a display name and a stored
 * value string. Each method tests the column name against fixed names in turn, and the first match
 * wins. A match gives either rows read without tracking from a repository, limited to the tenant
 * and to rows not deleted, or a fixed list of localized labels. Any other column gives an empty
 * array.
 */
using System;
using Abp;
using Abp.Dependency;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.InfoServices;

namespace Peltafen.Compliance.People;

public partial class PersonSegmentedInfoService : SegmentedInfoServiceBase, ITransientDependency
{
    public async Task<NameValue[]> GetPeopleDomicilioColumnValueOptionsAsync(int? tenantId, DataSetColumn dataSetColumn)
    {
        // Countries are sorted by name in the query, and each value is the Id written as a string.
        if ("PaisId".Equals(dataSetColumn.ColumnName))
            return await _paisRepository.GetAll()
                                        .AsNoTracking()
                                        .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                                        .OrderBy(x => x.Name)
                                        .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                                        .ToArrayAsync();

        // A province label carries its country's name, so both tables are loaded into memory and
        // joined in the loop below.
        if ("ProvinciaId".Equals(dataSetColumn.ColumnName))
        {
            var paises = await _paisRepository.GetAll()
                                              .AsNoTracking()
                                              .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                                              .ToArrayAsync();

            var provincias = await _provinciaRepository.GetAll()
                                                       .AsNoTracking()
                                                       .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                                                       .ToArrayAsync();

            var list = new System.Collections.Generic.List<NameValue>(provincias.Length);
            foreach (var provincia in provincias)
            {
                // This is a linear search for each province. If no country matches (deleted, or in
                // another tenant), pais is null and the label starts with " / ".
                var pais = paises.FirstOrDefault(x => x.Id == provincia.PaisId);
                // For example, country "A" and province "B" give the label "A / B" with the
                // province Id as the value.
                list.Add(new NameValue($"{pais?.Name} / {provincia.Name}", Convert.ToString(provincia.Id)));
            }

            // The sort runs after the labels are built, so provinces group by country name and
            // then by province name. Orphan labels that start with " / " sort ahead of them.
            return list.OrderBy(x => x.Name).ToArray();
        }


        // These flag columns store "False" or "True" as text, and No is listed first.
        if ("Principal".Equals(dataSetColumn.ColumnName) ||
            "TripleFrontera".Equals(dataSetColumn.ColumnName) ||
            "People.Domicilio.PaisId.ParaisoFiscal".Equals(dataSetColumn.ColumnName) ||
            "People.Domicilio.PaisId.PaisNoColaborativoGAFI".Equals(dataSetColumn.ColumnName))
            return new[]
            {
                new NameValue(LGlobal("Lbl.No"), "False"),
                new NameValue(LGlobal("Lbl.Yes"), "True")
            };

        // Tipo stores these text codes, and only the labels are localized.
        if ("Tipo".Equals(dataSetColumn.ColumnName))
            return new[]
            {
                new NameValue(L("DomicilioType.Laboral"), "Laboral"),
                new NameValue(L("DomicilioType.Legal"), "Legal"),
                new NameValue(L("DomicilioType.Personal"), "Personal")
            };

        // These risk columns store the levels 0 through 5 as numeric strings.
        if ("RiskLevel".Equals(dataSetColumn.ColumnName) ||
            "People.Domicilio.PaisId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
            "People.Domicilio.ProvinciaId.RiskLevel".Equals(dataSetColumn.ColumnName))
            return new[]
            {
                new NameValue(LGlobals("Lbl.RiskLevel.0"), "0"),
                new NameValue(LGlobals("Lbl.RiskLevel.1"), "1"),
                new NameValue(LGlobals("Lbl.RiskLevel.2"), "2"),
                new NameValue(LGlobals("Lbl.RiskLevel.3"), "3"),
                new NameValue(LGlobals("Lbl.RiskLevel.4"), "4"),
                new NameValue(LGlobals("Lbl.RiskLevel.5"), "5")
            };

        // An empty array rather than null lets callers enumerate the result without a check.
        return System.Array.Empty<NameValue>();
    }

    /// <summary>
    /// Pick-list values of the People.Person data set's columns; a column with no list gives an
    /// empty array.
    /// </summary>
    private async Task<NameValue[]> GetDSColValueOptions_PeoplePersonAsync(int? tenantId, DataSetColumn dataSetColumn)
    {
        if ("IdentificationTypeId".Equals(dataSetColumn.ColumnName))
            return await _identifierRepository.GetAll()
                                              .AsNoTracking()
                                              .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                                              .OrderBy(x => x.Name)
                                              .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                                              .ToArrayAsync();

        // Companies use the same query as identification types: tenant-scoped, sorted by name,
        // with the Id as the value.
        if ("EmpresaId".Equals(dataSetColumn.ColumnName))
            return await _empresaRepository.GetAll()
                                           .AsNoTracking()
                                           .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                                           .OrderBy(x => x.Name)
                                           .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                                           .ToArrayAsync();

        // PersonType stores the numeric codes 0, 1 and 2, with 0 shown as unknown.
        if ("PersonType".Equals(dataSetColumn.ColumnName))
            return new[]
            {
                new NameValue(LCompliance("Person_Unknown"), "0"),
                new NameValue(LCompliance("Person_PersonaFisica"), "1"),
                new NameValue(LCompliance("Person_PersonaJuridica"), "2")
            };

        if ("IsCustomer".Equals(dataSetColumn.ColumnName) ||
            "IsSupplier".Equals(dataSetColumn.ColumnName))
            return new[]
            {
                new NameValue(LGlobal("Lbl.No"), "False"),
                new NameValue(LGlobal("Lbl.Yes"), "True")
            };

        return System.Array.Empty<NameValue>();
    }
}
