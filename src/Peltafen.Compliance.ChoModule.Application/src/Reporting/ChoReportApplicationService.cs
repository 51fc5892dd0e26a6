/*
 * Serves CheckOne reports from one CheckOne repository, on both the tenant side and the host side.
 * A tenant user can queue a report build. That stores or reuses a CheckOne row and enqueues a
 * delayed background job carrying the row id. A user can also file an on-line request for other
 * countries, which stores a row marked "Pendiente" and sends an email. Tenant history and
 * downloads look only at rows of the current tenant that hold a PDF, and downloads pass the bytes
 * to the temp file cache under the FileDto's token. Host endpoints, gated by a permission, list
 * and download rows with no tenant condition in their queries. They also mark a request
 * "Completo", emailing and notifying its owner when a PDF is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Abp.Authorization;
using Abp.UI;
using Abp.Runtime.Session;
using Abp.Collections.Extensions;
using Abp.Extensions;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Linq.Extensions;
using Abp.IO.Extensions;
using Abp.MultiTenancy;
using Abp.Configuration;
using Abp.Timing;
using Abp.Timing.Timezone;
using Abp.Dependency;
using Abp.Reflection;
using Abp.Reflection.Extensions;
using Abp.Json;
using Abp.Domain.Uow;
using Abp.AutoMapper;
using Abp.Net.MimeTypes;

using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.SettingsModels;
using Peltafen.Compliance.Editions;
using Peltafen.Compliance.ChoModule.Entities;
using Peltafen.Compliance.ChoModule.SearchEngines;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.ChoModule.Batch;
using Abp.BackgroundJobs;
using Abp.Domain.Repositories;

namespace Peltafen.Compliance.ChoModule.Reporting
{
    /// <summary>
    /// AbpAuthorize with no permission requires an authenticated caller for every method, and the
    /// three host methods add the named permission on top.
    /// </summary>
    [AbpAuthorize, MultiTenancySide(MultiTenancySides.Tenant)]
    public class ChoReportApplicationService : ChoAppServiceBase, IChoReportApplicationService
    {
        private readonly IBinaryObjectManager _binaryObjectManager;
        private readonly TenantManager _tenantManager;
        private readonly IBackgroundJobManager _backgroundJobManager;
        private readonly ITempFileCacheManager _tempFileCacheManager;
        /// <summary>
        /// Single store for both built reports and "Pendiente" on-line requests; the Solicitud and
        /// Pdf columns tell the two apart in the queries below.
        /// </summary>
        private readonly IRepository<CheckOne, long> _checkOneRepo;
        private readonly CheckOneSuscriptionManager _checkOneSuscriptionManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IUserEmailer _userEmailer;
        private readonly Abp.Notifications.INotificationPublisher _notificationPublisher;
        private readonly TaskStatusService _taskStatusService;

        public ChoReportApplicationService(
            TenantManager tenantManager,
            IUserEmailer userEmailer,
            EditionManager editionManager,
            IBackgroundJobManager backgroundJobManager,
            ITempFileCacheManager tempFileCacheManager,
            IRepository<CheckOne, long> checkOneRepo,
            CheckOneSuscriptionManager checkOneSuscriptionManager,
            IUnitOfWorkManager unitOfWorkManager,
            Abp.Notifications.INotificationPublisher notificationPublisher,
            IBinaryObjectManager binaryObjectManager,
            TaskStatusService taskStatusService
        )
        {
            _notificationPublisher = notificationPublisher;
            _userEmailer = userEmailer;
            _tenantManager = tenantManager;
            _backgroundJobManager = backgroundJobManager;
            _tempFileCacheManager = tempFileCacheManager;
            _checkOneRepo = checkOneRepo;
            _checkOneSuscriptionManager = checkOneSuscriptionManager;
            _binaryObjectManager = binaryObjectManager;
            // Only this dependency is null-checked here; CheckOneHistoryHostComplete dereferences
            // its Current unit of work.
            _unitOfWorkManager = unitOfWorkManager ?? throw new ArgumentNullException(nameof(unitOfWorkManager));
            _taskStatusService = taskStatusService;
        }

        #region CHO Module: CheckOne Report

        [HttpPost]
        public async Task<CheckOneReportBuildOutput> BuildCheckOneReport(CheckOneReportBuildInput input)
        {
            // Throws when a non-null input has neither a non-blank Identificador nor an Id;
            // supplying an Id means reusing an existing record, so no identifier is needed then.
            if (string.IsNullOrWhiteSpace(input?.Identificador)
                && input != null && input.Id == null)
            {
                throw new UserFriendlyException(L("Cho.Reporting.Identificador.Required"));
            }

            var user = AbpSession.ToUserIdentifier();

            var tenantId = GetCurrentTenantIdOrCrash();
            var tenancyName = _tenantManager.GetById(tenantId)?.Name;

            // Tenant feature values are matched by exact name, and "Cho" must hold the exact
            // string "true" to count as enabled.
            var feature = _tenantManager.GetFeatureValues(tenantId).Where(t => t.Name == "Cho" && t.Value == "true").FirstOrDefault();
            var featureValues = _tenantManager.GetFeatureValues(tenantId);
            var plan = featureValues.Where(t => t.Name == "Cho.PlanSelected").FirstOrDefault();
            var nse = _tenantManager.GetFeatureValues(tenantId).Where(t => t.Name == "Cho.NSEEnabled").FirstOrDefault();
            var inlcuirNSE = false;

            if (feature == null) { throw new UserFriendlyException(L("Cho.Reporting.FeatureNotAvailable")); }
            if (plan == null) { throw new UserFriendlyException(L("Cho.Reporting.PlanNotSelected")); }
            // NSEEnabled must exist and parse as a boolean, case-insensitively, so "True" gives
            // true, while a missing value or "yes" raises NSENotSetted.
            if (!bool.TryParse(nse?.Value, out inlcuirNSE)) { throw new UserFriendlyException(L("Cho.Reporting.NSENotSetted")); }

            var batchEvaluation = await _checkOneSuscriptionManager.GetAlertBatchEvaluationSuscription(tenantId);
            // The subscription check runs before any record is written, so a stopped batch leaves
            // no orphan CheckOne row.
            if (batchEvaluation.StopProcess) { throw new UserFriendlyException(L("Cho.BatchControlConfig.MMQCOverflowed")); }

            // Every exception inside, including the not-found UserFriendlyException below, is
            // logged and replaced by the generic BuildReportFailed message.
            try
            {
                long savedId;

                // Solo si el id es vacio creamos el nuevo registro
                if (input?.Id != null)
                {
                    // The tenant condition keeps a caller from rebuilding another tenant's record
                    // by guessing its id.
                    var savedCheckOne = await _checkOneRepo.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                    if (savedCheckOne == null) { throw new UserFriendlyException(string.Format(L("Cho.Msg.CheckOneNotFound"), input.Id, tenantId)); }
                    savedId = savedCheckOne.Id;
                    input.Identificador = savedCheckOne.Identificador;
                }
                else
                {
                    // The new row has no Nombre or Pdf yet; GetCheckOneHistory skips it until its
                    // Pdf is set.
                    savedId = await _checkOneRepo.InsertAndGetIdAsync(new CheckOne
                    {
                        TenantId = tenantId,
                        UserId = user.UserId,
                        Identificador = input.Identificador,
                        CreatedAt = Abp.Timing.Clock.Now.Truncate()
                    });
                }

                // Llamado en segundo plano backJob
                var tiempoEspera = System.TimeSpan.FromSeconds(5);
                // The job gets only ids, user, tenant and plan data, not the identifier, so it
                // works from the stored row; the call returns as soon as the job is queued.
                await _backgroundJobManager.EnqueueAsync<CheckOneReportBuilderAsyncBackgroundJob, CheckOneReportBuilderArgs>(
                    new CheckOneReportBuilderArgs()
                    {
                        CheckOneId = savedId,
                        User = user,
                        TenantId = tenantId,
                        TenantName = tenancyName,
                        Plan = plan.Value,
                        CantidadElementosInfo = 50,
                        InlcuirNSE = inlcuirNSE,
                    },
                    BackgroundJobPriority.Normal,
                    tiempoEspera //5 Seconds delay.
                );

                // The caller gets the record id at once and uses it later with
                // DownloadCheckOneReport.
                return new CheckOneReportBuildOutput() { Id = savedId };
            }
            catch (Exception ex)
            {
                Logger.Error(this.GetType().FullName + ".BuildCheckOneReport failed!", ex);
                throw new UserFriendlyException(L("Cho.Reporting.BuildReportFailed"));
            }
        }

        [HttpGet]
        public async Task<FileDto> DownloadCheckOneReport(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var checkOne = await _checkOneRepo.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            // A row whose report has not been produced yet (null or zero-length Pdf) gets the same
            // not-found message as a missing row.
            if (checkOne == null || checkOne.Pdf == null || checkOne.Pdf.Length == 0)
            {
                throw new UserFriendlyException(string.Format(L("Cho.Msg.CheckOneNotFound"), input.Id, tenantId));
            }

            // Name is "Nombre - Identificador.pdf", falling back to "CheckOne Report" when the
            // identifier is empty; for example Nombre "Acme" with no identifier gives "Acme -
            // CheckOne Report.pdf".
            var report = new FileDto(
                $"{checkOne.Nombre} - {(string.IsNullOrEmpty(checkOne.Identificador) ? "CheckOne Report" : checkOne.Identificador)}.pdf",
                MimeTypeNames.ApplicationPdf);

            // The bytes go into the temp file cache under the FileDto's token, and the client
            // fetches the file from there with that token.
            _tempFileCacheManager.SetFile(report.FileToken, checkOne.Pdf);
            return report;
        }

        #endregion

        #region CHO Module: Riesgo On Line requests
        /// <summary>
        /// Reads the three settings at application level, not per tenant or user, so all tenants
        /// share one endpoint configuration.
        /// </summary>
        private async Task<ExternalServiceEndpoint> GetAndValidateRiesgoOnLineApiSettingsAsync()
        {
            var externalServiceSetings = new ExternalServiceEndpoint
            {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Cho.ROL.BaseUri", false),
                UserName = await SettingManager.GetSettingValueForApplicationAsync("Cho.ROL.UserName", false),
                Password = await SettingManager.GetSettingValueForApplicationAsync("Cho.ROL.Password", false),
            };

            // Checks
            if (string.IsNullOrWhiteSpace(externalServiceSetings.BaseUri)
                || string.IsNullOrWhiteSpace(externalServiceSetings.UserName)
                || string.IsNullOrWhiteSpace(externalServiceSetings.Password))
            {
                throw new UserFriendlyException(L("Cho.ROLSVC.NotConfigured"));
            }

            return externalServiceSetings;
        }

        [HttpPost]
        public async Task<PagedResultDto<CheckOneDto>> GetCheckOneHistory(CheckOneHistoryListInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var user = AbpSession.ToUserIdentifier();

            // Only the current user's rows in the current tenant that already hold a PDF are
            // listed.
            var query = _checkOneRepo.GetAll().Where(x => x.UserId == user.UserId && x.CreatedAt != null
                            && x.Pdf != null
                            && x.TenantId == tenantId
                            ).WhereIf(
                        input.From != null && input.To != null,
                        p => (p.CreatedAt >= input.From && p.CreatedAt <= input.To) || (p.UpdatedAt >= input.From && p.UpdatedAt <= input.To)
                    )
            .WhereIf(
                !input.Filter.IsNullOrEmpty(),
                p => p.Nombre.Contains(input.Filter) ||
                p.Identificador.Contains(input.Filter)
            )
                        ;

            // Counted before paging, so the total reflects every match rather than the page size.
            var resultCount = await query.CountAsync();
            // Sorting is a dynamic LINQ string such as "CreatedAt DESC", parsed at run time
            // against CheckOne properties.
            var results = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();

            return new PagedResultDto<CheckOneDto>(resultCount, ObjectMapper.Map<List<CheckOneDto>>(results));
        }

        [HttpPost]
        public async Task<List<ROLPersona>> SearchRiesgoOnLine(SearchRiesgoOnLineInput input)
        {
            var sConfig = await GetAndValidateRiesgoOnLineApiSettingsAsync();

            // A new service object is built per call from the validated endpoint settings.
            var process = new RiesgoOnLineProcessService(Logger, LocalizationManager, sConfig);
            try
            {
                return await process.GetPeopleListAsync(input.Nombre, input.Identificador);
            }
            catch (Exception ex)
            {
                Logger.Error(this.GetType().FullName + ".SearchRiesgoOnLine failed!", ex);
                // The original exception message is surfaced to the user rather than a localized
                // one.
                throw new UserFriendlyException(ex.Message);
            }
        }

        [HttpPost]
        public async Task<List<ROLPersona>> RequestOnLine(RequestOnLineInput input)
        {
            // Valid required search term
            if (string.IsNullOrWhiteSpace(input.Nombre)
                && string.IsNullOrWhiteSpace(input.Identificador))
            {
                throw new UserFriendlyException(L("Cho.ROLPSVC.RequestOnLine.EmptySearchTerms"));
            }
            // Valid required PaisOtros 
            if (string.IsNullOrWhiteSpace(input.PaisOtros))
            {
                throw new UserFriendlyException(L("Cho.ROLPSVC.RequestOnLine.EmptySearchTerms"));
            }

            var user = AbpSession.ToUserIdentifier();
            var tenantId = GetCurrentTenantIdOrCrash();

            try
            {
                // Add myself
                await _checkOneRepo.InsertAndGetIdAsync(new CheckOne
                {
                    TenantId = tenantId,
                    UserId = user.UserId,
                    Identificador = input.Identificador,
                    Nombre = input.Nombre,
                    PaisOtros = input.PaisOtros,
                    Tipo = input.TipoPersona,
                    Genero = input.Genero,
                    DomiciliosOtros = input.DomiciliosOtros,
                    ObservacionesOtros = input.ObservacionesOtros,
                    Solicitud = "Pendiente",
                    CreatedAt = Abp.Timing.Clock.Now.Truncate(),
                    UpdatedAt = Abp.Timing.Clock.Now.Truncate()
                });

                // Get tenantName
                var tenancyName = _tenantManager.GetById(tenantId)?.RazonSocial ?? _tenantManager.GetById(tenantId)?.TenancyName;

                await _userEmailer.SendReportRequestedEmail(tenancyName);

                // Returns the caller's full pending list, which now includes the row just
                // inserted.
                return await GetCheckOneOtrosPaises();

            }
            catch (Exception ex)
            {
                Logger.Error(this.GetType().FullName + ".RequestOnLine failed!", ex);
                throw new UserFriendlyException(ex.Message);
            }
        }
        [HttpPost]
        public Task<List<ROLPersona>> GetCheckOneOtrosPaises()
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var user = AbpSession.ToUserIdentifier();

            var checkOneOtros = new List<ROLPersona>();

            // Pending rows of the current user and tenant; the query runs synchronously and the
            // method wraps the list in a completed task.
            var query = _checkOneRepo.GetAll().Where(x => x.UserId == user.UserId && x.CreatedAt != null && x.Solicitud == "Pendiente"
                            && x.TenantId == tenantId);

            // Newest first through a dynamic LINQ ordering string.
            var checkOneOtrosResultList = query
                            .OrderBy("CreatedAt DESC")
                            .ToList();


            // Only name, document, country and request state are copied to each result entry.
            foreach (var item in checkOneOtrosResultList)
            {
                var glanceOtros = new ROLPersona();

                glanceOtros.Nombre = item.Nombre;
                glanceOtros.Documento = item.Identificador;
                glanceOtros.Pais = item.PaisOtros;
                glanceOtros.Solicitud = item.Solicitud;

                checkOneOtros.Add(glanceOtros);
            }
            return Task.FromResult(checkOneOtros);
        }
        #endregion

        [HttpPost]
        [AbpAuthorize("Cho.Host.Rpt_Other_Countries")]
        public async Task<PagedResultDto<CheckOneDto>> GetCheckOneHistoryHost(CheckOneHistoryListInput input)
        {

            // Covers both open and finished requests, and has no tenant or user condition, unlike
            // the tenant-side history.
            var query = _checkOneRepo.GetAll().Where(x => x.CreatedAt != null
                            && (x.Solicitud == "Pendiente" || x.Solicitud == "Completo")
                            ).WhereIf(
                        input.From != null && input.To != null,
                        p => (p.CreatedAt >= input.From && p.CreatedAt <= input.To) || (p.UpdatedAt >= input.From && p.UpdatedAt <= input.To)
                    )
            .WhereIf(
                !input.Filter.IsNullOrEmpty(),
                p => p.Nombre.Contains(input.Filter) ||
                p.Identificador.Contains(input.Filter)
            )
                        ;

            var resultCount = await query.CountAsync();
            var results = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();


            // Mapping happens after paging, so tenant lookups run only for the rows on the
            // returned page.
            var mappedResult = ObjectMapper.Map<List<CheckOneDto>>(results);
            foreach (var item in mappedResult)
            {
                // Each row's tenant is looked up by id, showing RazonSocial or else TenancyName.
                item.TenantDisplay = _tenantManager.GetById(item.TenantId)?.RazonSocial ?? _tenantManager.GetById(item.TenantId)?.TenancyName;
            }

            return new PagedResultDto<CheckOneDto>(resultCount, mappedResult);
        }

        /// <summary>
        /// Descargar histórico
        /// </summary>        
        [HttpGet]
        [AbpAuthorize("Cho.Host.Rpt_Other_Countries")]
        public async Task<FileDto> DownloadCheckOneReportHost(EntityDto input)
        {
            // Looked up by id alone, with no tenant condition, so any tenant's PDF can be fetched
            // here.
            var checkOne = await _checkOneRepo.FirstOrDefaultAsync(x => x.Id == input.Id);
            if (checkOne == null || checkOne.Pdf == null || checkOne.Pdf.Length == 0)
            {
                throw new UserFriendlyException(string.Format(L("Cho.Msg.CheckOneNotFound"), input.Id));
            }
            // File name uses only the record id, for example id 42 gives "CheckOne 42.pdf".
            var report = new FileDto($"CheckOne {checkOne.Id}.pdf", MimeTypeNames.ApplicationPdf);
            _tempFileCacheManager.SetFile(report.FileToken, checkOne.Pdf);
            return report;
        }

        [HttpPost]
        [AbpAuthorize("Cho.Host.Rpt_Other_Countries")]
        public async Task CheckOneHistoryHostComplete(int id, int tenantid)
        {

            // Both id and tenant must match, so the caller must pass the record's own tenant id.
            var estado = await _checkOneRepo.FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantid);

            if (estado == null)
            {
                throw new UserFriendlyException(L("ChoSolicitud.Msg.NotFound"));
            }
            // Email and notification go out only when a PDF is present, but the request is marked
            // complete below either way.
            if(estado.Pdf != null)
            {
                var notificationHelper = new NotificationHelper(_notificationPublisher);
                // Switching the unit of work to the record's tenant lets the user lookup find a
                // user of that tenant; the previous tenant is restored when the block ends.
                using (_unitOfWorkManager.Current.SetTenantId(tenantid))
                {
                    var user = await UserManager.GetUserByIdAsync(estado.UserId);
                    await _userEmailer.SendReportReadyEmail(user, estado.Nombre);
                    var reportReady = string.Format(L("Cho.ReportApplicationService.ReportReady"), estado.Nombre);
                    // Notification names are cut to 96 characters, so a 120-character message
                    // keeps its first 96, while the full text goes in the localizable body.
                    await notificationHelper.SendNotificationAsync(reportReady.Length > 96 ? reportReady.Substring(0, 96) : reportReady, //96 Symbols MAX 
                                                                    user.ToUserIdentifier(),
                                                                    new Abp.Localization.LocalizableString(reportReady, "Cho"),
                                                                    null,
                                                                    Abp.Notifications.NotificationSeverity.Success);

                }
            }
            // The state change is saved after the notification block, so a failure while emailing
            // or notifying leaves the status unchanged.
            estado.Solicitud = "Completo";
            await _checkOneRepo.UpdateAsync(estado);
        }
    }
}
