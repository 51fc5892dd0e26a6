/*
 * Builds the lists of selectable values for columns of two people data sets: corporate structure
 * and customer activity. Each method compares the column name exactly with a few known names and
 * returns either tenant-scoped catalog entries read from the descriptive repository or a fixed
 * list of localized labels. Every option pairs a display text with a string value. Columns the
 * methods do not know get an empty array.
 */
using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Timing;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using iText.Kernel.Pdf;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.DynamicForms;
using System.Data;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Data.Query;
using iText.Kernel.Geom;
using iText.Layout;
using Abp.Threading.BackgroundWorkers;
using Hangfire;
using Hangfire.Storage;
using Microsoft.Extensions.Configuration;
using Peltafen.Compliance.Notifications;
using Abp.Domain.Uow;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService : SegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Handles the corporate structure data set: payroll-type entries for TipoNominaId, a fixed
        /// risk scale for its risk-level column, and nothing for any other column.
        /// </summary>
        private async Task<NameValue[]> GetDSColValueOptions_PeopleCorporateStructureAsync(int? tenantId, DataSetColumn dataSetColumn)
        {

            if ("TipoNominaId".Equals(dataSetColumn.ColumnName))
            {
                // Reads only non-deleted rows of the given tenant in the "People.TipoNomina"
                // partition, without change tracking since the rows are only projected. Options
                // are ordered by description, and each value is the entry Id as text, so Id 17
                // becomes "17".
                return await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "People.TipoNomina" &&
                                                   x.TenantId == tenantId &&
                                                   !x.IsDeleted)
                                                   .OrderBy(x => x.Description)
                                                   .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                                                   .ToArrayAsync();
            }
            if ("CorporateStructure.DS.TipoNominaId.RiskLevel".Equals(dataSetColumn.ColumnName))
            {
                // The risk scale has six levels, 0 through 5. The value is the level digit and the
                // label comes from the matching localized key.
                return new[] {
                    new NameValue(LGlobals("Lbl.RiskLevel.0"), "0"),
                    new NameValue(LGlobals("Lbl.RiskLevel.1"), "1"),
                    new NameValue(LGlobals("Lbl.RiskLevel.2"), "2"),
                    new NameValue(LGlobals("Lbl.RiskLevel.3"), "3"),
                    new NameValue(LGlobals("Lbl.RiskLevel.4"), "4"),
                    new NameValue(LGlobals("Lbl.RiskLevel.5"), "5")
                };
            }
            // Unknown columns yield an empty array rather than null.
            return Array.Empty<NameValue>();
        }

        /// <summary>
        /// Same pattern for the customer activity data set, with one extra boolean column.
        /// </summary>
        private async Task<NameValue[]> GetDSColValueOptions_PeopleCustomerActividadAsync(int? tenantId, DataSetColumn dataSetColumn)
        {

            if ("ActividadId".Equals(dataSetColumn.ColumnName))
            {
                // Same query as the payroll types, but for the "People.Actividad" partition.
                return await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "People.Actividad" &&
                                                   x.TenantId == tenantId &&
                                                   !x.IsDeleted)
                                                   .OrderBy(x => x.Description)
                                                   .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                                                   .ToArrayAsync();
            }
            if ("Principal".Equals(dataSetColumn.ColumnName))
            {
                // The values "False" and "True" match the text that bool.ToString produces, so
                // stored booleans line up with these options.
                return new[] {
                    new NameValue(LGlobal("Lbl.No"), "False"),
                    new NameValue(LGlobal("Lbl.Yes"), "True")
                };
            }
            if ("ActividadId.RiskLevel".Equals(dataSetColumn.ColumnName))
            {
                // Same six-level scale as the corporate structure risk column.
                return new[] {
                    new NameValue(LGlobals("Lbl.RiskLevel.0"), "0"),
                    new NameValue(LGlobals("Lbl.RiskLevel.1"), "1"),
                    new NameValue(LGlobals("Lbl.RiskLevel.2"), "2"),
                    new NameValue(LGlobals("Lbl.RiskLevel.3"), "3"),
                    new NameValue(LGlobals("Lbl.RiskLevel.4"), "4"),
                    new NameValue(LGlobals("Lbl.RiskLevel.5"), "5")
                };
            }
            // Columns not matched above get no options.
            return Array.Empty<NameValue>();
        }
    }
}
