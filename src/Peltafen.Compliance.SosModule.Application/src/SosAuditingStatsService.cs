/*
 * Builds the Sos module's current-year dashboard statistics for one tenant, inside a unit of work
 * and on the tenant side only. When the "Sos" feature is off, it returns stats carrying just the
 * service name. Otherwise it adds one listing. The listing always holds the tenant's alert count
 * for the year. It also holds an operation count for each enabled business feature, Alyc and
 * Banking. Every count is formatted as a whole number with the localized group separator.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Timing;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Configuration;
using Peltafen.Compliance.Editions;
using Peltafen.Compliance.Features;
using Peltafen.Compliance.People;
using Peltafen.Compliance.Sessions;

using Peltafen.Compliance.Auditing;
using Peltafen.Compliance.Sessions.Dto;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Alyc;
using Peltafen.Compliance.SosModule.Banking;
using Peltafen.Compliance.SosModule.Concesionarios;
using Peltafen.Compliance.SosModule.Cva;
using Peltafen.Compliance.SosModule.Psp;
using Peltafen.Compliance.SosModule.Sgr;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule
{
    [UnitOfWork]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosAuditingStatsService : AuditingStatsService, ITransientDependency
    {
        public SosAuditingStatsService()
        {
            LocalizationSourceName = "Sos";
        }

        public override int Order => 100;

        /// <summary>
        /// The class name, which is copied into the returned stats so they can be identified.
        /// </summary>
        public override string ServiceName => typeof(SosAuditingStatsService).Name;

        public override async Task<AuditingStats> GetStatsAsync(int? tenantId)
        {
            // The later tenantId.Value reads rely on this guard having run first.
            ThrowHelper.EnsureTenantId(tenantId);

            var stats = new AuditingStats
            {
                ServiceName = ServiceName
            };

            var enabled = await FeatureChecker.IsEnabledAsync(tenantId.Value, "Sos");
            if (!enabled)
            {
                // In this case Stats stays empty and no database query is made.
                return stats;
            }

            var dbcntx = await DbContextProvider.GetDbContextAsync();
            // The range covers Clock.Now's year inclusively, from January 1 at midnight to
            // December 31 at 23:59:59. The same bounds apply to every count below.
            var initDate = new DateTime(Clock.Now.Year, 1, 1);
            var endedDate = new DateTime(initDate.Year, 12, 31, 23, 59, 59);
            // With "N" and zero decimal digits the decimal separator never appears. For example,
            // 12345 becomes "12.345" when the localized group separator is ".".
            var nfi = new NumberFormatInfo
            {
                NumberDecimalDigits = 0,
                NumberGroupSeparator = L("Globals", "Fmt.NumberGroupSeparator"),                
                NumberDecimalSeparator = L("Globals", "Fmt.NumberDecimalSeparator")
            };
            var operational = new Listing
            {
                Caption = L("SosAuditingStatsService.Operational"),
                Legend = L("SosAuditingStatsService.Operational.L"),
                Icon = "flaticon2-bell-1",
                Route = "/app/sos/auditing"
            };

            // EF translates CountAsync into a database-side count, filtered by tenant and by
            // creation time within the year.
            var alertsByThisYear = await dbcntx.SosAlert.CountAsync(x =>
                x.TenantId == tenantId
                && (x.CreatedOnUtc >= initDate && x.CreatedOnUtc <= endedDate)
            );
            operational.Items.Add(new ListItem
            {
                Caption = L("SosAuditingStatsService.Operational.CurrentYearAlertCount"),
                Legend = L("SosAuditingStatsService.Operational.CurrentYearAlertCount.L"),
                Icon = "flaticon-bell",
                Value = alertsByThisYear.ToString("N", nfi)
            });
            

            // An Alyc item appears only when both "Sos" and this sub-feature are enabled. It
            // counts by FechaOperacion rather than by creation time.
            var enabledAlyc = await FeatureChecker.IsEnabledAsync(tenantId.Value, "Sos.Businesses.Alyc");
            if (enabledAlyc)
            {
                var alycByThisYear = await dbcntx.SosAlycOperacion.CountAsync(x =>
                    x.TenantId == tenantId
                    && (x.FechaOperacion >= initDate && x.FechaOperacion <= endedDate)
                );
                operational.Items.Add(new ListItem
                {
                    Caption = L("SosAuditingStatsService.Operational.CurrentYearAlycOpsCount"),
                    Legend = L("SosAuditingStatsService.Operational.CurrentYearAlycOpsCount.L"),
                    Icon = "fas fa-money-bill",
                    Value = alycByThisYear.ToString("N", nfi)
                });
            }

            // Banking follows the same pattern as Alyc, with its own feature flag and operations
            // table.
            var enabledBanking = await FeatureChecker.IsEnabledAsync(tenantId.Value, "Sos.Businesses.Banking");
            if (enabledBanking)
            {
                var bankingByThisYear = await dbcntx.SosBankingOperacion.CountAsync(x =>
                    x.TenantId == tenantId
                    && (x.FechaOperacion >= initDate && x.FechaOperacion <= endedDate)
                );
                operational.Items.Add(new ListItem
                {
                    Caption = L("SosAuditingStatsService.Operational.CurrentYearBankingOpsCount"),
                    Legend = L("SosAuditingStatsService.Operational.CurrentYearBankingOpsCount.L"),
                    Icon = "la la-bank",
                    Value = bankingByThisYear.ToString("N", nfi)
                });
            }

            // The listing is added even when it holds only the alert item.
            stats.Stats.Add(operational);


            return stats;
        }
    }
}
