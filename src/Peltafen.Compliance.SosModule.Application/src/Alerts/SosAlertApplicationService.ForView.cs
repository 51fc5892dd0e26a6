/*
 * Builds the read-only detail view of one SOS alert for the current tenant. GetForViewAsync loads
 * the alert with its configuration, users and person from the unit of work's DbContext and maps it
 * to SosAlertDto. It then fills in the long-text fields and snapshot from a separate clob table,
 * origin information from two GetAlertOriginInformationAsync overloads, and system logs from a
 * repository. Every query runs without tracking, so nothing loaded here is changed or saved.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.AutoMapper;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.ObjectMapping;
using Abp.UI;
using Hangfire;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Notifications;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Alyc;
using Peltafen.Compliance.SosModule.Banking;
using Peltafen.Compliance.SosModule.Concesionarios;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Psp;
using Peltafen.Compliance.SosModule.Sgr;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.SosModule.Cva;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using System.Xml.Serialization;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.MultiTenancy.Dto;
using System.Transactions;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Authorization.Roles;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore.Query;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore.Uow;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public partial class SosAlertApplicationService : SosApplicationServiceBase, ISosAlertApplicationService
    {
        #region Public
        public async Task<SosAlertDto> GetForViewAsync(EntityDto<long> input)
        {
            // Uses the DbContext of the ambient unit of work, so a unit of work must be active
            // when this method runs.
            var dbctx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            // The tenant id is used both for the ownership check and for the origin lookups below.
            var tenantId = GetCurrentTenantOrCrash();

            var alert = await dbctx.SosAlert
                .AsNoTracking()
                .Include(p => p.AlertConfiguration)
                .Include(p => p.CreatedByUser)
                .Include(p => p.TreatedByUser)
                .Include(p => p.Person)
                .ThenInclude(p => p.IdentificationType)
                .FirstOrDefaultAsync(x => x.Id == input.Id);

            // A missing alert and an alert owned by another tenant raise the same message, so the
            // caller cannot tell the two cases apart.
            if (alert == null || alert.TenantId != tenantId)
                throw new UserFriendlyException(L("SosAlert.Msg.NotFound"));

            var dto = ObjectMapper.Map<SosAlertDto>(alert);

            // Opinion, forced-closure reason and the serialized snapshot are stored in a separate
            // row keyed by AlertId. When that row is absent, all three dto fields stay null.
            var clobData = await dbctx.SosAlertClobData
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.AlertId == alert.Id);

            dto.Opinion = clobData?.Opinion;
            dto.ForcedClosureReason = clobData?.ForcedClosureReason;

            dto.OriginInformation = await GetAlertOriginInformationAsync(dbctx, tenantId, alert.Id);
            // Rules are taken from the other overload and replace whatever Rules the first call
            // set. The rest of the first result is kept.
            dto.OriginInformation.Rules = (await GetAlertOriginInformationAsync(alert.Id, tenantId, dbctx)).Rules;
            dto.Snapshot = clobData?.SerializedSnapshot.DeserializeFromJson(new SosAlertSnapshot());

            // Logs are returned newest first, by descending Id, with each creator user loaded for
            // the mapping.
            dto.SystemLogs = ObjectMapper.Map<ICollection<SosAlertSystemLogDto>>(await _sosAlertSystemLogRepository
                .GetAll()
                .AsNoTracking()
                .Include(p => p.CreatorUser)
                .Where(x => x.AlertId == dto.Id)
                .OrderByDescending(x => x.Id)
                .ToListAsync());

            return dto;
        }
        #endregion
    }
}
