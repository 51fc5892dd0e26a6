/*
 * Serves the editing of tenant-scoped accumulator and alert configurations. Every public method
 * first resolves the current tenant and adds it to each lookup, so a record owned by another
 * tenant gets the same not-found error as a missing one. GetAcumuladorForEdit builds the
 * accumulator editor model from the tenant's enabled business features, and RecoverAcumulador
 * restores a soft-deleted accumulator. Alert configurations move through a fixed cycle:
 * CreateOrUpdateAlertConfig always saves them disabled and unapproved, ApproveAlertConfig enables
 * them, and DisableAlertConfig returns them to the unapproved state. Most mutating methods flush
 * their changes with SaveChangesAsync before returning.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.SosModule.Alyc;
using Peltafen.Compliance.SosModule.Banking;
using Peltafen.Compliance.SosModule.Concesionarios;
using Peltafen.Compliance.SosModule.Cva;
using Peltafen.Compliance.SosModule.Psp;

namespace Peltafen.Compliance.SosModule;

public partial class SosParametrizationApplicationService : SosApplicationServiceBase, ISosParametrizationApplicationService
{
    /// <summary>
    /// Builds the accumulator editor model: the business lines and columns the tenant may pick
    /// from, the operation types, and, for a non-zero Id, the existing configuration. An Id of 0
    /// means a new accumulator.
    /// </summary>
    [HttpGet]
    public async Task<SosAcumulatorConfigurationEditDto> GetAcumuladorForEdit(EntityDto<long> input)
    {
        // Stays null when input.Id is 0, so a new accumulator reaches the client with a null
        // Acumulador.
        SosAcumulatorConfigurationEditInput acumulador = null;

        var tenantId = GetCurrentTenantOrCrash();

        // Each business line is checked separately against the tenant's feature settings. Only
        // enabled lines contribute options, so a tenant with no enabled lines gets empty
        // Businesses and Columns arrays.
        var bizz0 = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Assurance");
        var bizz1 = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Banking");
        var bizz2 = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Concesionarios");
        var bizz3 = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Alyc");
        var bizz4 = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Psp");
        var bizz5 = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Sgr");
        var bizz6 = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Cva");

        // Each business is a localized label plus a numeric code held as a string. Each column
        // repeats that code as its first argument, which is what ties the column to its business.
        var businesses = new List<NameValue>();
        var columns = new List<SosAcumulatorColumn>();

        if (bizz0)
        {
            // Assurance (code "0") adds a business option but no columns.
            businesses.Add(new NameValue(L("SosBusinesses.Assurance"), "0"));
        }

        if (bizz1)
        {
            businesses.Add(new NameValue(L("SosBusinesses.Banking"), "1"));

            // Banking columns carry code "1". Account, product and currency are Int16, and company
            // and branch ids are String.
            columns.Add(new SosAcumulatorColumn("1", DataType.Int16, nameof(SosBankingOperacion.CuentaId), L("SosBankingOperacion.CuentaId.Caption")));
            columns.Add(new SosAcumulatorColumn("1", DataType.Int16, nameof(SosBankingOperacion.ProductoId), L("SosBankingOperacion.ProductoId.Caption")));
            columns.Add(new SosAcumulatorColumn("1", DataType.Int16, nameof(SosBankingOperacion.MonedaOperacionId), L("SosBankingOperacion.MonedaOperacionId.Caption")));
            columns.Add(new SosAcumulatorColumn("1", DataType.String, nameof(SosBankingOperacion.EmpresaTransaccionId), L("SosBankingOperacion.EmpresaTransaccionId.Caption")));
            columns.Add(new SosAcumulatorColumn("1", DataType.String, nameof(SosBankingOperacion.SucursalTransaccionId), L("SosBankingOperacion.SucursalTransaccionId.Caption")));
        }

        if (bizz2)
        {
            businesses.Add(new NameValue(L("SosBusinesses.Concesionarios"), "2"));

            // Dominio is the one column typed as Text rather than Int16 or String.
            columns.Add(new SosAcumulatorColumn("2", DataType.Text, nameof(SosConcesionariosOperacion.Dominio), L("SosConcesionariosOperacion.Dominio.Caption")));
            columns.Add(new SosAcumulatorColumn("2", DataType.Int16, nameof(SosConcesionariosOperacion.CuentaId), L("SosConcesionariosOperacion.CuentaId.Caption")));
            columns.Add(new SosAcumulatorColumn("2", DataType.Int16, nameof(SosConcesionariosOperacion.ProductoId), L("SosConcesionariosOperacion.ProductoId.Caption")));
            columns.Add(new SosAcumulatorColumn("2", DataType.Int16, nameof(SosConcesionariosOperacion.MonedaOperacionId), L("SosConcesionariosOperacion.MonedaOperacionId.Caption")));
            columns.Add(new SosAcumulatorColumn("2", DataType.String, nameof(SosConcesionariosOperacion.EmpresaTransaccionId), L("SosConcesionariosOperacion.EmpresaTransaccionId.Caption")));
            columns.Add(new SosAcumulatorColumn("2", DataType.String, nameof(SosConcesionariosOperacion.SucursalTransaccionId), L("SosConcesionariosOperacion.SucursalTransaccionId.Caption")));
        }

        if (bizz3)
        {
            businesses.Add(new NameValue(L("SosBusinesses.Alyc"), "3"));

            // Alyc columns carry code "3" and add ticket, fund origin, payment mode and
            // transaction country to the common account, product and currency fields.
            columns.Add(new SosAcumulatorColumn("3", DataType.Int16, nameof(SosAlycOperacion.BoletoId), L("SosAlycOperacion.BoletoId.Caption")));
            columns.Add(new SosAcumulatorColumn("3", DataType.Int16, nameof(SosAlycOperacion.CuentaId), L("SosAlycOperacion.CuentaId.Caption")));
            columns.Add(new SosAcumulatorColumn("3", DataType.Int16, nameof(SosAlycOperacion.ProductoId), L("SosAlycOperacion.ProductoId.Caption")));
            columns.Add(new SosAcumulatorColumn("3", DataType.Int16, nameof(SosAlycOperacion.OrigenFondosId), L("SosAlycOperacion.OrigenFondosId.Caption")));
            columns.Add(new SosAcumulatorColumn("3", DataType.Int16, nameof(SosAlycOperacion.ModalidadPagoId), L("SosAlycOperacion.ModalidadPagoId.Caption")));
            columns.Add(new SosAcumulatorColumn("3", DataType.Int16, nameof(SosAlycOperacion.MonedaOperacionId), L("SosAlycOperacion.MonedaOperacionId.Caption")));
            columns.Add(new SosAcumulatorColumn("3", DataType.String, nameof(SosAlycOperacion.EmpresaTransaccionId), L("SosAlycOperacion.EmpresaTransaccionId.Caption")));
            columns.Add(new SosAcumulatorColumn("3", DataType.String, nameof(SosAlycOperacion.SucursalTransaccionId), L("SosAlycOperacion.SucursalTransaccionId.Caption")));
            columns.Add(new SosAcumulatorColumn("3", DataType.Int16, nameof(SosAlycOperacion.PaisTransaccionId), L("SosAlycOperacion.PaisTransaccionId.Caption")));
        }

        if (bizz4)
        {
            businesses.Add(new NameValue(L("SosBusinesses.Psp"), "4"));

            // Psp columns carry code "4" and include both an origin and a destination country.
            columns.Add(new SosAcumulatorColumn("4", DataType.Int16, nameof(SosPspOperacion.CuentaId), L("SosPspOperacion.CuentaId.Caption")));
            columns.Add(new SosAcumulatorColumn("4", DataType.Int16, nameof(SosPspOperacion.ProductoId), L("SosPspOperacion.ProductoId.Caption")));
            columns.Add(new SosAcumulatorColumn("4", DataType.Int16, nameof(SosPspOperacion.ModalidadPagoId), L("SosPspOperacion.ModalidadPagoId.Caption")));
            columns.Add(new SosAcumulatorColumn("4", DataType.Int16, nameof(SosPspOperacion.CanalOperacionId), L("SosPspOperacion.CanalOperacionId.Caption")));
            columns.Add(new SosAcumulatorColumn("4", DataType.Int16, nameof(SosPspOperacion.ActividadPersonaId), L("SosPspOperacion.ActividadPersonaId.Caption")));
            columns.Add(new SosAcumulatorColumn("4", DataType.Int16, nameof(SosPspOperacion.MonedaOperacionId), L("SosPspOperacion.MonedaOperacionId.Caption")));
            columns.Add(new SosAcumulatorColumn("4", DataType.String, nameof(SosPspOperacion.EmpresaTransaccionId), L("SosPspOperacion.EmpresaTransaccionId.Caption")));
            columns.Add(new SosAcumulatorColumn("4", DataType.String, nameof(SosPspOperacion.SucursalTransaccionId), L("SosPspOperacion.SucursalTransaccionId.Caption")));
            columns.Add(new SosAcumulatorColumn("4", DataType.Int16, nameof(SosPspOperacion.PaisOrigenId), L("SosPspOperacion.PaisOrigenId.Caption")));
            columns.Add(new SosAcumulatorColumn("4", DataType.Int16, nameof(SosPspOperacion.PaisDestinoId), L("SosPspOperacion.PaisDestinoId.Caption")));
        }

        if (bizz5)
        {
            businesses.Add(new NameValue(L("SosBusinesses.Sgr"), "5"));

            // Sgr (code "5") reuses the Banking operation property names and caption keys. Its
            // five columns therefore show the same labels as Banking's but are tagged "5".
            columns.Add(new SosAcumulatorColumn("5", DataType.Int16, nameof(SosBankingOperacion.CuentaId), L("SosBankingOperacion.CuentaId.Caption")));
            columns.Add(new SosAcumulatorColumn("5", DataType.Int16, nameof(SosBankingOperacion.ProductoId), L("SosBankingOperacion.ProductoId.Caption")));
            columns.Add(new SosAcumulatorColumn("5", DataType.Int16, nameof(SosBankingOperacion.MonedaOperacionId), L("SosBankingOperacion.MonedaOperacionId.Caption")));
            columns.Add(new SosAcumulatorColumn("5", DataType.String, nameof(SosBankingOperacion.EmpresaTransaccionId), L("SosBankingOperacion.EmpresaTransaccionId.Caption")));
            columns.Add(new SosAcumulatorColumn("5", DataType.String, nameof(SosBankingOperacion.SucursalTransaccionId), L("SosBankingOperacion.SucursalTransaccionId.Caption")));
        }

        if (bizz6)
        {
            businesses.Add(new NameValue(L("SosBusinesses.Cva"), "6"));

            // Cva columns carry code "6". With eleven entries this is the largest set, including
            // dealer identification, dealer province and vehicle type.
            columns.Add(new SosAcumulatorColumn("6", DataType.Int16, nameof(SosCvaOperacion.CuentaId), L("SosCvaOperacion.CuentaId.Caption")));
            columns.Add(new SosAcumulatorColumn("6", DataType.Int16, nameof(SosCvaOperacion.ProductoId), L("SosCvaOperacion.ProductoId.Caption")));
            columns.Add(new SosAcumulatorColumn("6", DataType.Int16, nameof(SosCvaOperacion.OrigenFondosId), L("SosCvaOperacion.OrigenFondosId.Caption")));
            columns.Add(new SosAcumulatorColumn("6", DataType.Int16, nameof(SosCvaOperacion.ModalidadPagoId), L("SosCvaOperacion.ModalidadPagoId.Caption")));
            columns.Add(new SosAcumulatorColumn("6", DataType.Int16, nameof(SosCvaOperacion.CanalOperacionId), L("SosCvaOperacion.CanalOperacionId.Caption")));
            columns.Add(new SosAcumulatorColumn("6", DataType.Int16, nameof(SosCvaOperacion.MonedaOperacionId), L("SosCvaOperacion.MonedaOperacionId.Caption")));
            columns.Add(new SosAcumulatorColumn("6", DataType.String, nameof(SosCvaOperacion.EmpresaTransaccionId), L("SosCvaOperacion.EmpresaTransaccionId.Caption")));
            columns.Add(new SosAcumulatorColumn("6", DataType.String, nameof(SosCvaOperacion.SucursalTransaccionId), L("SosCvaOperacion.SucursalTransaccionId.Caption")));
            columns.Add(new SosAcumulatorColumn("6", DataType.Int16, nameof(SosCvaOperacion.IdentificacionConcesionarioId), L("SosCvaOperacion.IdentificacionConcesionarioId.Caption")));
            columns.Add(new SosAcumulatorColumn("6", DataType.Int16, nameof(SosCvaOperacion.ProvinciaConcesionarioId), L("SosCvaOperacion.ProvinciaConcesionarioId.Caption")));
            columns.Add(new SosAcumulatorColumn("6", DataType.Int16, nameof(SosCvaOperacion.VehiculoTipoId), L("SosCvaOperacion.VehiculoTipoId.Caption")));
        }

        // Only exactly 0 skips the lookup, so any other value, including a negative one, must
        // match an existing record or the method throws.
        if (input.Id != 0)
        {
            // Filtering by TenantId makes another tenant's accumulator throw NotFound, just like a
            // missing Id.
            var acum = await _sosAcumulatorConfigurationRepository.GetAll().FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (acum is null)
            {
                throw new UserFriendlyException(L("SosAcumulatorConfiguration.Msg.NotFound"));
            }

            // When the configuration is marked as started but no accumulator rows reference it,
            // the start mark is cleared. This read path therefore writes. There is no
            // SaveChangesAsync here, so the update is persisted when the surrounding unit of work
            // completes.
            if (acum.StartedOnUtc != null && await _sosAcumulatorRepository.GetAll().AnyAsync(x => x.AcumulatorId == acum.Id)== false)
            {
                acum.StartedOnUtc = null;
                await _sosAcumulatorConfigurationRepository.UpdateAsync(acum);
            }

            // Mapping happens after the reset, so the returned model already shows StartedOnUtc as
            // null in that case.
            acumulador = ObjectMapper.Map<SosAcumulatorConfigurationEditInput>(acum);
        }

        // Operation types come from the shared descriptive table under the "Sos.TipoOperacion"
        // partition. IsDeleted is filtered explicitly, results are sorted by description, and the
        // query is not tracked because nothing here is modified.
        var tiposOperacion = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == tenantId && x.IsDeleted == false).OrderBy(x => x.Description).ToArrayAsync();

        // Businesses and columns are sorted by their localized text. The order the user sees
        // therefore follows the current language, not the numeric codes.
        return new SosAcumulatorConfigurationEditDto
        {
            Acumulador = acumulador,
            Businesses = businesses.OrderBy(x => x.Name).ToArray(),
            Columns = columns.OrderBy(x => x.DisplayName).ToArray(),
            TiposOperacion = ObjectMapper.Map<DescriptiveDto[]>(tiposOperacion)

        };
    }

    /// <summary>
    /// Restores a soft-deleted accumulator configuration by clearing its deletion flag, deletion
    /// time and deleter. Calling it on a record that is not deleted just rewrites those same
    /// values.
    /// </summary>
    [HttpPost]
    public async Task RecoverAcumulador(EntityDto<long> input)
    {
        var tenantId = GetCurrentTenantOrCrash();

        // With the soft-delete filter active, the lookup below would skip deleted rows, and
        // recovery would always end in NotFound.
        using(CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
        {
            var acum = await _sosAcumulatorConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (acum is null)
            {
                throw new UserFriendlyException(L("SosAcumulatorConfiguration.Msg.NotFound"));
            }

            acum.IsDeleted = false;
            acum.DeletionTime = null;
            acum.DeleterUserId = null;
            await _sosAcumulatorConfigurationRepository.UpdateAsync(acum);

            // Saving inside the using block keeps the filter disabled until the change is flushed.
            await CurrentUnitOfWork.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Requires the alert approval permission. Enables the alert and stamps who approved it and
    /// when. Approving an alert that is already approved overwrites the earlier stamp.
    /// </summary>
    [AbpAuthorize("Sos.Tenant.Management.AlertApproval")]
    [HttpPost]
    public async Task ApproveAlertConfig(EntityDto<long> input)
    {
        var tenantId = GetCurrentTenantOrCrash();

        var alert = await _sosAlertConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
        if (alert is null)
        {
            throw new UserFriendlyException(L("SosAlertConfig.Msg.NotFound"));
        }

        alert.IsEnabled = true;
        alert.ApprovedOnUtc = Abp.Timing.Clock.Now.Truncate();
        // UserId is nullable on the session, so the stored approver can be null when there is no
        // user.
        alert.ApprovedByUserId = AbpSession.UserId;
        await _sosAlertConfigurationRepository.UpdateAsync(alert);

        await CurrentUnitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Inserts when Id is 0 or less and updates when it is greater than 0. Either path stores the
    /// alert disabled with its approval cleared. Any edit, even an unchanged one, therefore takes
    /// the alert out of service until ApproveAlertConfig runs again.
    /// </summary>
    [HttpPost]
    public async Task CreateOrUpdateAlertConfig(SosAlertConfigurationEditInput input)
    {
        var tenantId = GetCurrentTenantOrCrash();

        // With the soft-delete filter off, the duplicate-name check and the update lookup also see
        // rows the filter would normally hide.
        using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
        {
            // Validation runs before any entity is touched, so a duplicate name leaves the stored
            // data unchanged.
            await ValidateUniqueKeyAndRequiredOptions(tenantId, input);

            if (input.Id > 0)
            {
                var alert = await _sosAlertConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (alert is null)
                {
                    throw new UserFriendlyException(L("SosAlertConfig.Msg.NotFound"));
                }

                alert.Name = input.Name;
                alert.WorkflowId = input.WorkflowId;
                alert.WorkflowMappingMode = input.WorkflowMappingMode;
                alert.PersonSkipOption = input.PersonSkipOption;
                alert.GroupPersonInCases = input.GroupPersonInCases;
                alert.DaysToExpiration = input.DaysToExpiration;
                alert.RiskLevel = input.RiskLevel;
                alert.Documentation = input.Documentation;
                // The rule set and the compliance audit settings are stored as JSON strings rather
                // than as structured columns.
                alert.SerializedRuleSet = input.RuleSet.SerializeToJson();
                alert.SerializedAuditoriaIncumplimiento = input.AuditoriaIncumplimiento.SerializeToJson();
                // Clearing the approval fields with the flag keeps the alert from looking approved
                // while it is disabled.
                alert.IsEnabled = false;
                alert.ApprovedOnUtc = null;
                alert.ApprovedByUserId = null;
                await _sosAlertConfigurationRepository.UpdateAsync(alert);
            }
            else
            {
                // A new alert starts in the same disabled, unapproved state that an update leaves
                // behind.
                await _sosAlertConfigurationRepository.InsertAsync(new SosAlertConfiguration
                {
                    TenantId = tenantId,
                    Name = input.Name,
                    WorkflowId = input.WorkflowId,
                    WorkflowMappingMode = input.WorkflowMappingMode,
                    PersonSkipOption = input.PersonSkipOption,
                    GroupPersonInCases = input.GroupPersonInCases,
                    DaysToExpiration = input.DaysToExpiration,
                    RiskLevel = input.RiskLevel,
                    Documentation = input.Documentation,
                    SerializedRuleSet = input.RuleSet.SerializeToJson(),
                    SerializedAuditoriaIncumplimiento = input.AuditoriaIncumplimiento.SerializeToJson(),
                    IsEnabled = false,
                    ApprovedOnUtc = null,
                    ApprovedByUserId = null,
                });
            }

            await CurrentUnitOfWork.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Enforces a per-tenant unique name, so a clash throws Duplicate. On update the alert's own Id
    /// is excluded: if alert 7 is named "X", saving 7 again as "X" passes, while a new alert named
    /// "X" fails.
    /// </summary>
    private async Task ValidateUniqueKeyAndRequiredOptions(int tenantId, SosAlertConfigurationEditInput input)
    {
        if (input.Id > 0)
        {
            // The Id != input.Id condition is what lets an alert keep its current name when it is
            // updated.
            var duplicated = await _sosAlertConfigurationRepository.GetAll().AnyAsync(x => x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId);
            if (duplicated)
            {
                throw new UserFriendlyException(L("SosAlertConfig.Msg.Duplicate"));
            }
        }
        else
        {
            // The insert path has no Id to exclude, so any alert of this tenant already using the
            // name blocks the insert.
            var duplicated = await _sosAlertConfigurationRepository.GetAll().AnyAsync(x => x.Name == input.Name && x.TenantId == tenantId);
            if (duplicated)
            {
                throw new UserFriendlyException(L("SosAlertConfig.Msg.Duplicate"));
            }
        }
    }

    /// <summary>
    /// Looks up the alert within the tenant and removes it through the repository. An unknown Id,
    /// or one owned by another tenant, throws NotFound.
    /// </summary>
    [HttpPost]
    public async Task DeleteAlertConfig(EntityDto<long> input)
    {
        var tenantId = GetCurrentTenantOrCrash();

        var alert = await _sosAlertConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
        if (alert is null)
        {
            throw new UserFriendlyException(L("SosAlertConfig.Msg.NotFound"));
        }

        // Unlike the create/update path, this lookup leaves the soft-delete filter in place.
        await _sosAlertConfigurationRepository.DeleteAsync(alert);

        await CurrentUnitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Puts the alert back into the same state an edit leaves: disabled with no approver. It stays
    /// out of service until ApproveAlertConfig is called again.
    /// </summary>
    [HttpPost]
    public async Task DisableAlertConfig(EntityDto<long> input)
    {
        var tenantId = GetCurrentTenantOrCrash();

        var alert = await _sosAlertConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
        if (alert is null)
        {
            throw new UserFriendlyException(L("SosAlertConfig.Msg.NotFound"));
        }

        alert.IsEnabled = false;
        alert.ApprovedOnUtc = null;
        alert.ApprovedByUserId = null;
        await _sosAlertConfigurationRepository.UpdateAsync(alert);

        await CurrentUnitOfWork.SaveChangesAsync();
    }

}
