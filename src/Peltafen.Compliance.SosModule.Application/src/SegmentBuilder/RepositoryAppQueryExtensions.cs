using System.Collections.Generic;
using System.Linq;
using Abp;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// A row of a repository's table as its pick lists read it: the row id and its code (the
    /// CodId column; the id where the table has no code), both as text.
    /// </summary>
    public class RepositoryAppRow
    {
        public string Id { get; set; }

        public string CodId { get; set; }
    }

    public static class RepositoryAppQueryExtensions
    {
        /// <summary>
        /// Queries the repository's table in the current unit of work, as the app's own
        /// repositories do: the rows of the unit of work's tenant (where the table has a TenantId)
        /// that are not soft-deleted (where it has IsDeleted).
        /// </summary>
        public static IQueryable<RepositoryAppRow> CreateAppQuery(this Repository repository)
        {
            using var unitOfWorkManager = IocManager.Instance.ResolveAsDisposable<IUnitOfWorkManager>();
            var unitOfWork = unitOfWorkManager.Object.Current
                ?? throw new AbpException($"Repository '{repository.Name}' is queried outside a unit of work.");
            var dbContext = unitOfWork.GetDbContext<ComplianceDbContext>();

            var sql = "SELECT CAST(\"Id\" AS text) AS \"Id\", "
                + (repository["CodId"] != null ? "CAST(\"CodId\" AS text)" : "CAST(\"Id\" AS text)") + " AS \"CodId\""
                + $" FROM \"{repository.Schema}\".\"{repository.TableOrViewName}\"";
            var conditions = new List<string>();
            var parameters = new List<object>();
            if (repository["TenantId"] != null)
            {
                conditions.Add("\"TenantId\" = {0}");
                parameters.Add(unitOfWork.GetTenantId());
            }
            if (repository["IsDeleted"] != null)
            {
                conditions.Add("NOT \"IsDeleted\"");
            }
            if (conditions.Count != 0)
            {
                sql += " WHERE " + string.Join(" AND ", conditions);
            }

            return dbContext.Database.SqlQueryRaw<RepositoryAppRow>(sql, parameters.ToArray());
        }
    }
}
