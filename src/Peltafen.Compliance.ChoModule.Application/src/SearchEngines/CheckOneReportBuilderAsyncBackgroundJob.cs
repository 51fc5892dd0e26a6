/*
 * Builds a stored compliance report for one CheckOne record. It logs in to the external report
 * API, fetches the raw JSON report, and deserializes it through a converter into the existing
 * tracked entity. It may download a PDF, then replaces every child table's rows for that record
 * and tenant, and notifies the requesting user. ExecuteAsync owns the unit of work, tenant scope,
 * settings and client, and ExecuteTaskAsync does the fetch and rebuild without saving. All changes
 * are committed only when ExecuteAsync reaches CompleteAsync. Configuration, status-code and other
 * failures each map to their own notification sent to the one user in the job arguments.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.EFPlus;
using Abp.EntityFrameworkCore.Uow;
using Abp.Localization;
using Abp.Notifications;
using Abp.ObjectMapping;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.ChoModule.Batch;
using Peltafen.Compliance.ChoModule.Entities;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Notifications.Dto;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.ChoModule.SearchEngines;

/// <summary>
/// A background job that holds one repository per child table of a CheckOne report, so that
/// ExecuteTaskAsync can clear and refill each table in turn.
/// </summary>
public class CheckOneReportBuilderAsyncBackgroundJob : AgentAsyncBackgroundJobBase<CheckOneReportBuilderArgs>, ITransientDependency
{
    private readonly INotificationPublisher _notificationPublisher;
    private readonly IRepository<CheckOne, long> _checkOneRepo;
    private readonly IRepository<CheckOneBoletines, long> _checkOneBoletinesRepo;
    private readonly IRepository<CheckOneBancos, long> _checkOneBancosRepo;
    /// <summary>
    /// Repository for the Actividades child rows; it has no Repo suffix but plays the same role as
    /// the fields around it.
    /// </summary>
    private readonly IRepository<CheckOneActividades, long> _checkOneActividades;
    private readonly IRepository<CheckOneChqRechazados, long> _checkOneChqRechazadosRepo;
    private readonly IRepository<CheckOneDomicilios, long> _checkOneDomiciliosRepo;
    private readonly IRepository<CheckOneDomicilioFiscal, long> _checkOneDomicilioFiscalRepo;
    private readonly IRepository<CheckOneImpuestos, long> _checkOneImpuestosRepo;
    private readonly IRepository<CheckOneLegales, long> _checkOneLegalesRepo;
    private readonly IRepository<CheckOneMarcas, long> _checkOneMarcasRepo;
    private readonly IRepository<CheckOneNoticiasAdversas, long> _checkOneNoticiasAdversasRepo;
    private readonly IRepository<CheckOnePEP, long> _checkOnePEPRepo;
    private readonly IRepository<CheckOneQuiebras, long> _checkOneQuiebrasRepo;
    private readonly IRepository<CheckOneRelaciones, long> _checkOneRelacionesRepo;
    private readonly IRepository<CheckOneRelConocidos, long> _checkOneRelConocidosRepo;
    private readonly IRepository<CheckOneRelFamiliares, long> _checkOneRelFamiliaresRepo;
    private readonly IRepository<CheckOneRelSociedades, long> _checkOneRelSociedadesRepo;
    private readonly IRepository<CheckOneSancionado, long> _checkOneSancionadoRepo;
    private readonly IRepository<CheckOneSeguros, long> _checkOneSegurosRepo;
    private readonly IRepository<CheckOneSujetoObligado, long> _checkOneSujetoObligadoRepo;
    private readonly IRepository<CheckOneTelefonos, long> _checkOneTelefonosRepo;
    private readonly IRepository<CheckOneTerrorismo, long> _checkOneTerrorismoRepo;
    private readonly IRepository<CheckOneLicitaciones, long> _checkOneLicitacionesRepo;
    private readonly IObjectMapper _objectMapper;

    /// <summary>
    /// Dependencies are assigned to fields by name, so the parameter order does not have to match
    /// the field order.
    /// </summary>
    public CheckOneReportBuilderAsyncBackgroundJob(INotificationPublisher notificationPublisher,
        IRepository<CheckOne, long> checkOneRepo,
        IRepository<CheckOneBoletines, long> checkOneBoletinesRepo,
        IRepository<CheckOneBancos, long> checkOneBancosRepo,
        IRepository<CheckOneActividades, long> checkOneActividadesRepo,
        IRepository<CheckOneChqRechazados, long> checkOneChqRechazadosRepo,
        IRepository<CheckOneDomicilioFiscal, long> checkOneDomicilioFiscalRepo,
        IRepository<CheckOneDomicilios, long> checkOneDomiciliosRepo,
        IRepository<CheckOneImpuestos, long> checkOneImpuestosRepo,
        IRepository<CheckOneLegales, long> checkOneLegalesRepo,
        IRepository<CheckOneMarcas, long> checkOneMarcasRepo,
        IRepository<CheckOneNoticiasAdversas, long> checkOneNoticiasAdversasRepo,
        IRepository<CheckOnePEP, long> checkOnePEPRepo,
        IRepository<CheckOneQuiebras, long> checkOneQuiebrasRepo,
        IRepository<CheckOneRelaciones, long> checkOneRelacionesRepo,
        IRepository<CheckOneRelConocidos, long> checkOneRelConocidosRepo,
        IRepository<CheckOneRelFamiliares, long> checkOneRelFamiliaresRepo,
        IRepository<CheckOneRelSociedades, long> checkOneRelSociedadesRepo,
        IRepository<CheckOneSancionado, long> checkOneSancionadoRepo,
        IRepository<CheckOneSeguros, long> checkOneSegurosRepo,
        IRepository<CheckOneSujetoObligado, long> checkOneSujetoObligadoRepo,
        IRepository<CheckOneTelefonos, long> checkOneTelefonosRepo,
        IRepository<CheckOneTerrorismo, long> checkOneTerrorismoRepo,
        IRepository<CheckOneLicitaciones, long> checkOneLicitacionesRepo,
        IObjectMapper
            objectMapper)
    {
        _notificationPublisher = notificationPublisher;
        _checkOneRepo = checkOneRepo;
        _checkOneBancosRepo = checkOneBancosRepo;
        _checkOneBoletinesRepo = checkOneBoletinesRepo;
        _checkOneActividades = checkOneActividadesRepo;
        _checkOneChqRechazadosRepo = checkOneChqRechazadosRepo;
        _checkOneDomicilioFiscalRepo = checkOneDomicilioFiscalRepo;
        _checkOneDomiciliosRepo = checkOneDomiciliosRepo;
        _checkOneRelacionesRepo = checkOneRelacionesRepo;
        _checkOneImpuestosRepo = checkOneImpuestosRepo;
        _checkOneLegalesRepo = checkOneLegalesRepo;
        _checkOneMarcasRepo = checkOneMarcasRepo;
        _checkOneNoticiasAdversasRepo = checkOneNoticiasAdversasRepo;
        _checkOnePEPRepo = checkOnePEPRepo;
        _checkOneQuiebrasRepo = checkOneQuiebrasRepo;
        _checkOneRelConocidosRepo = checkOneRelConocidosRepo;
        _checkOneRelFamiliaresRepo = checkOneRelFamiliaresRepo;
        _checkOneRelSociedadesRepo = checkOneRelSociedadesRepo;
        _checkOneSancionadoRepo = checkOneSancionadoRepo;
        _checkOneSegurosRepo = checkOneSegurosRepo;
        _checkOneSujetoObligadoRepo = checkOneSujetoObligadoRepo;
        _checkOneTelefonosRepo = checkOneTelefonosRepo;
        _checkOneTerrorismoRepo = checkOneTerrorismoRepo;
        _checkOneLicitacionesRepo = checkOneLicitacionesRepo;
        _objectMapper = objectMapper;
        // Makes every L(...) call in this job resolve its keys from the "Cho" localization source,
        // including the notification texts and the not-found message.
        LocalizationSourceName = "Cho";
    }

    /// <summary>
    /// Gets the required CheckOne API configuration settings or fails.
    /// </summary>
    private async Task<ExternalServiceEndpoint> GetAndValidateCheckOneApiSettingsAsync()
    {
        // Reads the three endpoint values as application-level settings; the false argument asks
        // the setting manager not to fall back to a default value.
        var settings = new ExternalServiceEndpoint
        {
            BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.BaseUri", false),
            UserName = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.UserName", false),
            Password = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.Password", false)
        };

        // Whitespace-only counts as missing, and any one missing value is enough to fail before a
        // login is ever attempted.
        if (string.IsNullOrWhiteSpace(settings.BaseUri) ||
                 string.IsNullOrWhiteSpace(settings.UserName) ||
                 string.IsNullOrWhiteSpace(settings.Password))
        {
            // ExecuteAsync catches this type in its own handler, which logs it as fatal and sends
            // the "not configured" notification instead of the generic failure.
            throw new ConfigurationException(L("Cho.Notif.CheckOneApiNotConfigured"));
        }

        // The endpoint object returned here is used both to build the CheckOneClient and as an
        // argument to ExecuteTaskAsync.
        return settings;
    }

    /// <summary>
    /// Gets the associated CheckOne record from the database.
    /// </summary>
    private async Task<CheckOne> GetCheckOneEntitityAsync(long id, int tenantId)
    {
        // Matches on both id and tenant, so an id that belongs to another tenant yields null just
        // like a missing id; ExecuteTaskAsync turns that null into a 404.
        return await _checkOneRepo.GetAll()
                   .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
    }

    /// <summary>
    /// Gets the raw api result.
    /// </summary>
    private static async Task<string> GetReportDataAsync(CheckOneClient client, string identificador, string plan, bool nse, int? cantElementos, int tenantId, string tenantName)
    {
        // Each report request logs in again, and the token from this response authorizes only the
        // single report call that follows.
        var authResponse = await client.LoginAsync();
        // Plan, NSE flag, element count and tenant details are forwarded unchanged from the job
        // arguments; the subject is identified by the stored record's Identificador.
        var result = await client.GetReportAsRawJsonAsync(authResponse.Success.Token,
            identificador, plan: plan, nse: nse, cantElementos: cantElementos,
            tenantId: tenantId,
            tenantName: tenantName);

        // The JSON text is returned without any parsing; ExecuteTaskAsync stores it as-is and also
        // feeds it to the converter.
        return result;
    }

    public override async Task ExecuteAsync(CheckOneReportBuilderArgs args)
    {
        // Full type name plus method, used as the log prefix and as the Target and source of the
        // not-found error.
        var currentClassAndMethod = $"{GetType().FullName}.ExecuteAsync";
        try
        {
            // The unit of work is disposed when the try block ends; if an exception skips
            // CompleteAsync, none of the tracked changes are committed.
            using var uow = UnitOfWorkManager.Begin();

            // Scopes repository queries and filters to the job's tenant for the rest of the work,
            // including the lookup of the CheckOne record.
            using (UnitOfWorkManager.Current.SetTenantId(args.TenantId))
            {
                // The context of the current unit of work; its change tracker holds the entity
                // update and the child inserts that the repositories queue.
                using var _dbcontext = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

                // Settings are resolved before the client is built, so a missing configuration
                // never reaches the API.
                var settings = await GetAndValidateCheckOneApiSettingsAsync();
                var client = new CheckOneClient(Logger, LocalizationManager, settings);

                // Set only when saving fails, so that the success notification is skipped and only
                // the failure notice goes out.
                var errorDB = false;
                // Errors from fetching or rebuilding (not-found, API errors) are not caught by the
                // save handler below; they go to the outer catch blocks.
                var choEntity = await ExecuteTaskAsync(client, args, settings, currentClassAndMethod);
                try
                {
                    // Persists the entity update and the inserted child rows; the child deletes in
                    // ExecuteTaskAsync already ran as batch statements against the database.
                    await _dbcontext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    errorDB = true;
                    // Only a positive id triggers removal of the parent record; with 0 or a
                    // negative id the failure is just logged and reported.
                    if (args.CheckOneId > 0)
                    {
                        await _checkOneRepo.DeleteAsync(t => t.Id == args.CheckOneId);
                        await _dbcontext.SaveChangesAsync();
                    }

                    Logger.Error($"{currentClassAndMethod} failed!", ex);
                    // The failure notice carries the exception message and is addressed only to
                    // the user who started the job.
                    await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                    {
                        NotificationName = "Cho.Notif.CheckOneReportGenerationFailed",
                        Message = ex.Message,
                        TenantId = args.TenantId,
                        UserIds = new long[] { args.User.UserId },
                        Severity = NotificationSeverity.Error
                    });
                }

                if (!errorDB)
                {
                    // The localized text is filled with the report's Identificador and Nombre
                    // taken from the entity that ExecuteTaskAsync returned.
                    var notificationData = new MessageNotificationData(
                        string.Format(L("Cho.Notif.CheckOneReportGenerated"), choEntity.Identificador,
                            choEntity.Nombre));
                    // Attaches the record id to the notification data properties alongside the
                    // message.
                    notificationData.Properties["CheckOneId"] = args.CheckOneId;

                    // The notification name carries the record id, e.g. CheckOneId 42 gives
                    // "Cho.Notif.CheckOneReportGenerated:42", so each report gets a distinct name.
                    await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                    {
                        NotificationName = "Cho.Notif.CheckOneReportGenerated" + $":{args.CheckOneId}",
                        Message = notificationData.Message,
                        TenantId = args.TenantId,
                        UserIds = new long[] { args.User.UserId },
                        Severity = NotificationSeverity.Info
                    });
                }

                // Also reached after a failed save, which commits the deletion of the parent
                // record made in the catch block above.
                await uow.CompleteAsync();
            }
        }
        catch (ConfigurationException ex)
        {
            // Configuration problems are logged as fatal because no report can be built until the
            // settings exist; nothing was committed since CompleteAsync was not reached.
            Logger.Fatal(ex.Message);

            await DispatchNotificationAsync(_tenant, new WorkerNotificationData
            {
                NotificationName = "Cho.Notif.CheckOneApiNotConfigured",
                Message = ex.Message,
                TenantId = args.TenantId,
                UserIds = new long[] { args.User.UserId },
                Severity = NotificationSeverity.Error
            });
        }
        catch (StatusCodeException ex)
        {
            // Covers the 404 that ExecuteTaskAsync throws when the record is not found for the
            // tenant, and any other StatusCodeException raised during the job.
            Logger.Error($"{currentClassAndMethod} failed with StatusCodeException!", ex);

            await DispatchNotificationAsync(_tenant, new WorkerNotificationData
            {
                NotificationName = "Cho.Notif.CheckOneApiFailed",
                Message = ex.Message,
                TenantId = args.TenantId,
                UserIds = new long[] { args.User.UserId },
                Severity = NotificationSeverity.Error
            });
        }
        catch (Exception ex)
        {
            // Catch-all for anything else, including exceptions thrown inside the save-failure
            // handler; it sends the same generic failure notification.
            Logger.Error($"{currentClassAndMethod} failed!", ex);
            await DispatchNotificationAsync(_tenant, new WorkerNotificationData
            {
                NotificationName = "Cho.Notif.CheckOneReportGenerationFailed",
                Message = ex.Message,
                TenantId = args.TenantId,
                UserIds = new long[] { args.User.UserId },
                Severity = NotificationSeverity.Error
            });
        }
    }

    /// <summary>
    /// Fetches the report and rebuilds the record's child rows in the current unit of work, but
    /// never saves; the caller must save and complete. The controlID and record arguments link the
    /// entity to a batch control record and stay null when ExecuteAsync calls it.
    /// </summary>
    internal async Task<CheckOne> ExecuteTaskAsync(CheckOneClient client, CheckOneReportBuilderArgs args, ExternalServiceEndpoint settings,
        string src, long? controlID = null, CheckOneBatchControlRecord record = null)
    {
        // Looks the record up by the id and tenant from the arguments; the job requires the
        // CheckOne row to exist before it runs.
        var entity = await GetCheckOneEntitityAsync(args.CheckOneId, args.TenantId);

        if (entity is null)
        {
            // Code "NotFound" and the caller-supplied source name go into the error, so the log
            // and notification show where the lookup failed.
            var error = new Error
            {
                Code = "NotFound",
                Target = src,
                Message = string.Format(L("Cho.Msg.CheckOneNotFound", args.CheckOneId, args.TenantId), Array.Empty<object>())
            };

            // Raised as a 404 status so that ExecuteAsync routes it to its StatusCodeException
            // handler and sends the API-failure notification.
            throw new StatusCodeException(error, 404, src);
        }

        // The subject sent to the API is the stored record's Identificador, not a value from the
        // job arguments.
        var rawJsonResult = await GetReportDataAsync(client, entity.Identificador, args.Plan, args.InlcuirNSE,
            args.CantidadElementosInfo, args.TenantId, args.TenantName);

        // The converter is given the tracked entity, and the returned object is discarded. The
        // steps below read the report from the entity's navigation collections and from
        // converter.DocumentUrl, so they depend on the converter filling those during
        // deserialization.
        var converter = new CheckOneJsonConverter(_objectMapper, entity);

        _ = JsonConvert.DeserializeObject<CheckOne>(rawJsonResult, converter);

        // Control fields are overwritten on every run, so a run started by ExecuteAsync clears any
        // earlier batch link to null.
        entity.ControlId = controlID;
        entity.ControlRecord = record;
        // The full raw response is kept on the entity next to the parsed child rows.
        entity.Json = rawJsonResult;

        // A PDF is fetched only when the report supplied a document URL; otherwise Pdf keeps
        // whatever value it already had.
        if (!string.IsNullOrWhiteSpace(converter.DocumentUrl))
        {
            entity.Pdf = await client.DownloadDocumentAsync(converter.DocumentUrl);
        }

        // A null CreatedAt marks the record's first fill; later runs leave CreatedAt alone and set
        // UpdatedAt instead, both from the truncated clock value.
        if (entity.CreatedAt == null)
        {
            entity.CreatedAt = Clock.Now.Truncate();
        } else
        {
            entity.UpdatedAt = Clock.Now.Truncate();
        }

        // Marks the parent as modified; the write happens at the caller's SaveChangesAsync.
        await _checkOneRepo.UpdateAsync(entity);

        // Every child section follows the same steps: batch-delete this record's existing rows for
        // the tenant, then insert the freshly parsed ones. If a navigation is null, the old rows
        // are still deleted and nothing replaces them, so a section absent from the report ends up
        // empty.
        await _checkOneActividades.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.ActividadesNavigation is not null)
        {
            foreach (var item in entity.ActividadesNavigation)
            {
                // Parent id and tenant are stamped on each row here, overriding whatever the
                // converter set, so the inserted rows always point at this record and tenant.
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneActividades.InsertAsync(item);
            }
        }

        // Same replace step for Bancos rows; each block touches only its own table and the parent
        // id.
        await _checkOneBancosRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.BancosNavigation is not null)
        {
            foreach (var item in entity.BancosNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneBancosRepo.InsertAsync(item);
            }
        }

        // Boletines rows are cleared and refilled in the same way.
        await _checkOneBoletinesRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);

        if (entity.BoletinesNavigation is not null)
        {
            foreach (var item in entity.BoletinesNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneBoletinesRepo.InsertAsync(item);
            }
        }

        // Rejected-cheque rows (ChqRechazados) are replaced in the same way.
        await _checkOneChqRechazadosRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.ChqRechazadosNavigation is not null)
        {
            foreach (var item in entity.ChqRechazadosNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneChqRechazadosRepo.InsertAsync(item);
            }
        }

        // Domicilios is a separate table from DomicilioFiscal, which is replaced further down
        // through its own repository.
        await _checkOneDomiciliosRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.DomiciliosNavigation is not null)
        {
            foreach (var item in entity.DomiciliosNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneDomiciliosRepo.InsertAsync(item);
            }
        }

        // Impuestos rows are cleared and refilled in the same way.
        await _checkOneImpuestosRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.ImpuestosNavigation is not null)
        {
            foreach (var item in entity.ImpuestosNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneImpuestosRepo.InsertAsync(item);
            }
        }

        // Legales rows are replaced with the same delete-then-insert steps.
        await _checkOneLegalesRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.LegalesNavigation is not null)
        {
            foreach (var item in entity.LegalesNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneLegalesRepo.InsertAsync(item);
            }
        }

        // Marcas rows are replaced in the same way.
        await _checkOneMarcasRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.MarcasNavigation is not null)
        {
            foreach (var item in entity.MarcasNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneMarcasRepo.InsertAsync(item);
            }
        }

        // NoticiasAdversas rows are replaced with the same tenant-filtered delete.
        await _checkOneNoticiasAdversasRepo.BatchDeleteAsync(x=>x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.NoticiasAdversasNavigation is not null)
        {
            foreach (var item in entity.NoticiasAdversasNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneNoticiasAdversasRepo.InsertAsync(item);
            }
        }

        // PEP rows are replaced in the same way.
        await _checkOnePEPRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.PEPNavigation is not null)
        {
            foreach (var item in entity.PEPNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOnePEPRepo.InsertAsync(item);
            }
        }

        // Quiebras rows are replaced in the same way.
        await _checkOneQuiebrasRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.QuiebrasNavigation is not null)
        {
            foreach (var item in entity.QuiebrasNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneQuiebrasRepo.InsertAsync(item);
            }
        }

        // RelConocidos rows are cleared and refilled.
        await _checkOneRelConocidosRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.RelConocidosNavigation is not null)
        {
            foreach (var item in entity.RelConocidosNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneRelConocidosRepo.InsertAsync(item);
            }
        }

        // RelFamiliares rows are cleared and refilled.
        await _checkOneRelFamiliaresRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.RelFamiliaresNavigation is not null)
        {
            foreach (var item in entity.RelFamiliaresNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneRelFamiliaresRepo.InsertAsync(item);
            }
        }

        // RelSociedades rows are cleared and refilled.
        await _checkOneRelSociedadesRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.RelSociedadesNavigation is not null)
        {
            foreach (var item in entity.RelSociedadesNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneRelSociedadesRepo.InsertAsync(item);
            }
        }

        // Sancionado rows are replaced in the same way.
        await _checkOneSancionadoRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.SancionadoNavigation is not null)
        {
            foreach (var item in entity.SancionadoNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneSancionadoRepo.InsertAsync(item);
            }
        }

        // Licitaciones rows are replaced here, between Sancionado and Seguros; the blocks share no
        // data, so this order is not tied to any dependency between them.
        await _checkOneLicitacionesRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.LicitacionesNavigation is not null)
        {
            foreach (var item in entity.LicitacionesNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneLicitacionesRepo.InsertAsync(item);
            }
        }

        // Seguros rows are replaced in the same way.
        await _checkOneSegurosRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.SegurosNavigation is not null)
        {
            foreach (var item in entity.SegurosNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneSegurosRepo.InsertAsync(item);
            }
        }

        // SujetoObligado rows are deleted with the same record and tenant filter as the other
        // sections.
        await _checkOneSujetoObligadoRepo.BatchDeleteAsync(x =>
            x.CheckOneId == entity.Id && x.TenantId == args.TenantId);

        if (entity.SujetoObligadoNavigation is not null)
        {
            foreach (var item in entity.SujetoObligadoNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneSujetoObligadoRepo.InsertAsync(item);
            }
        }

        // Telefonos rows are replaced in the same way.
        await _checkOneTelefonosRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.TelefonosNavigation is not null)
        {
            foreach (var item in entity.TelefonosNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneTelefonosRepo.InsertAsync(item);
            }
        }

        // Terrorismo rows are replaced in the same way.
        await _checkOneTerrorismoRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.TerrorismoNavigation is not null)
        {
            foreach (var item in entity.TerrorismoNavigation)
            {
                item.CheckOneId = entity.Id;

                item.TenantId = args.TenantId;
                await _checkOneTerrorismoRepo.InsertAsync(item);
            }
        }

        // Fiscal-address rows (DomicilioFiscal) are replaced after the other sections.
        await _checkOneDomicilioFiscalRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.DomicilioFiscalNavigation is not null)
        {
            foreach (var item in entity.DomicilioFiscalNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneDomicilioFiscalRepo.InsertAsync(item);
            }
        }

        // Relaciones is the last section replaced, through its own repository.
        await _checkOneRelacionesRepo.BatchDeleteAsync(x => x.CheckOneId == entity.Id && x.TenantId == args.TenantId);
        if (entity.RelacionesNavigation is not null)
        {
            foreach (var item in entity.RelacionesNavigation)
            {
                item.CheckOneId = entity.Id;
                item.TenantId = args.TenantId;
                await _checkOneRelacionesRepo.InsertAsync(item);
            }
        }

        // Returns the same tracked entity that was loaded, so ExecuteAsync can read its
        // Identificador and Nombre for the success message after saving.
        return entity;
    }
}
