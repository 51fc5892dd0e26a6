/*
 * Builds a localized table of one person's control records within one tenant, for display by an
 * information service. GetPersonInformationAsync validates its input and reads the records
 * together with their controls. It sets five column headers and adds one row per record, sorted by
 * control name, and each row links to the record's last evaluation. It returns null instead of an
 * empty result set when the person has no records in that tenant.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.Localization;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.LdiModule.Batch;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.LdiModule
{
    public class LdiEvaluationPersonInformationService : DomainService, IPersonInformationService
    {

        private readonly IRepository<PersonControlRecord, long> _personControlRecordRepository;

        public LdiEvaluationPersonInformationService(
            IRepository<PersonControlRecord, long> personControlRecordRepository)
        {

            LocalizationSourceName = "Ldi";

            _personControlRecordRepository = personControlRecordRepository;
        }

        /// <summary>
        /// Reads from the "Globals" localization source rather than this service's own "Ldi"
        /// source; used here only for the shared date format.
        /// </summary>
        private string LGlobals(string name) { return LocalizationManager.GetString("Globals", name); }

        [UnitOfWork]
        public async Task<InfoServiceResultSet> GetPersonInformationAsync(int tenantId, long personId)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            // Tenant validation is left to ThrowHelper, while zero and negative person ids are
            // rejected here.
            if (personId <= 0)
            {
                throw new ArgumentException($"Argument personId must be greater than 0", nameof(personId));
            }

            var resultSet = new InfoServiceResultSet { Header = L("LdiEvaluationPersonInformationService.DisplayName") };

            // Control is loaded in the same query because both the sort and the first column read
            // Control.Name; AsNoTracking fits because the records are only read.
            var records = await (from c in _personControlRecordRepository.GetAll().AsNoTracking().Include(p => p.Control)
                                 where c.PersonId == personId && c.TenantId == tenantId
                                 select c).ToListAsync();

            var table = new InfoServiceTableResult();
            table.ColumnHeaders.Add(L("LdiEvaluationPersonInformationService.Col.Control"));
            table.ColumnHeaders.Add(L("LdiEvaluationPersonInformationService.Col.State"));
            table.ColumnHeaders.Add(L("LdiEvaluationPersonInformationService.Col.CreatedOnUtc"));
            table.ColumnHeaders.Add(L("LdiEvaluationPersonInformationService.Col.LastCheckedOnUtc"));
            table.ColumnHeaders.Add(L("LdiEvaluationPersonInformationService.Col.CheckedOnFechaNovedad"));

            // Sorting happens in memory, after the filtered records have been fetched.
            foreach (var record in records.OrderBy(x => x.Control.Name))
            {
                // The state label key comes from the enum member name, so a State whose member is
                // named X is looked up as "Ldi.ControlState.X"; all three dates use the same
                // "Fmt.Date" pattern.
                var row = new InfoServiceTableRecord
                {
                    RelativeRoute = $"/app/ldi/evaluations/details/{record.LastEvaluationId}",
                    Columns = new Collection<string>
                            {
                                record.Control.Name,
                                L($"Ldi.ControlState.{Enum.GetName(typeof(ControlState), record.State)}"),
                                record.CreatedOnUtc.ToString(LGlobals("Fmt.Date")),
                                record.LastCheckedOnUtc.ToString(LGlobals("Fmt.Date")),
                                record.CheckedOnFechaNovedad.ToString(LGlobals("Fmt.Date"))
                            }
                };

                table.Records.Add(row);
            }

            // An empty table is never attached, so callers see either at least one row or no table
            // at all.
            if (table.Records.Count > 0)
            {
                resultSet.Tables.Add(table);
            }

            return resultSet.Tables.Count > 0 ? resultSet : null;
        }
    }
}
