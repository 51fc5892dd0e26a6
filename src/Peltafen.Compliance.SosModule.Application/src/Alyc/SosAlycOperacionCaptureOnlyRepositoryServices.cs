/*
 * Supplies the choice lists for the capture form of the repository named
 * "SosAlycOperacionCaptureOnly". A caller asks DoesServiceRepositoryAsync whether this class
 * handles a name. GetColumnsOptionsAsync then builds one option list per id column, and
 * GetRepositoryDataServiceType names the class that handles row data. Every lookup is limited to
 * the given tenant and to rows not soft-deleted, is read without change tracking, and is sorted by
 * its display text. Each option pairs a label with the entity id as a string, and a tenant setting
 * decides whether a person-empresa column is offered at all.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Alyc;

public class
    SosAlycOperacionCaptureOnlyRepositoryServices : RepositoryServices, ITransientDependency
{
    /// <summary>
    /// Holds several lookup lists at once, told apart by PartitionKey ("Sos.TipoOperacion",
    /// "Sos.TipoCuenta", "Sos.Producto", "Sos.OrigenFondos", "Sos.ModalidadPago"); each list is
    /// queried separately below.
    /// </summary>
    private readonly IRepository<Descriptive, long> _descriptiveRepository;

    private readonly IRepository<Empresa> _empresaRepository;
    private readonly IRepository<Pais, long> _paisRepository;
    private readonly IRepository<IdentificationType, long> _identificationTypeRepository;
    private readonly IRepository<SosMoneda, long> _sosMonedaRepository;
    private readonly IRepository<User, long> _userRepository;
    private readonly IRepository<Sucursal> _sucursalRepository;

    public SosAlycOperacionCaptureOnlyRepositoryServices(IRepository<Descriptive, long> descriptiveRepository,
        IRepository<Empresa> empresaRepository,
        IRepository<Sucursal> sucursalRepository,
        IRepository<Pais, long> paisRepository,
        IRepository<IdentificationType, long> identificationTypeRepository,
        IRepository<SosMoneda, long> sosMonedaRepository,
        IRepository<User, long> userRepository)
    {
        _descriptiveRepository = descriptiveRepository;
        _empresaRepository = empresaRepository;
        _sucursalRepository = sucursalRepository;
        _paisRepository = paisRepository;
        _identificationTypeRepository = identificationTypeRepository;
        _sosMonedaRepository = sosMonedaRepository;
        _userRepository = userRepository;
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, and tenantId plays no part, so every tenant gets
    /// the same answer; a null name yields false.
    /// </summary>
    public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
    {
        return Task.FromResult("SosAlycOperacionCaptureOnly".Equals(repositoryName));
    }

    public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId,
        string repositoryName)
    {
        // Checked before any query because the setting lookup further down reads tenantId.Value,
        // which cannot work on a null tenant.
        ThrowHelper.EnsureTenantId(tenantId);
        List<RepositoryColumnOptions> result = new List<RepositoryColumnOptions>();

        // Identification types and empresas are loaded once and reused. Identification types feed
        // both PersonIdentificationTypeId and BeneficiarioIdentificationTypeId, and empresas feed
        // PersonEmpresaId, CuentaEmpresaId and EmpresaTransaccionId, which saves repeat queries.
        List<IdentificationType> personIdentificationTypes = await _identificationTypeRepository.GetAll().AsNoTracking()
            .Where(x => x.TenantId == tenantId && !x.IsDeleted)
            .OrderBy(x => x.Name).ToListAsync();

        List<Empresa> empresas = await _empresaRepository.GetAll().AsNoTracking()
            .Where(x => x.TenantId == tenantId && !x.IsDeleted)
            .OrderBy(x => x.Name).ToListAsync();

        RepositoryColumnOptions operacionTipoId = new RepositoryColumnOptions { ColumnName = "OperacionTipoId" };
        foreach (Descriptive item in await _descriptiveRepository.GetAll().AsNoTracking()
                     .Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == tenantId && !x.IsDeleted)
                     .OrderBy(x => x.Description).ToListAsync())
        {
            // The label is the Description and the value is the Id as text; a Descriptive with Id
            // 12 becomes value "12".
            operacionTipoId.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
        }

        result.Add(operacionTipoId);

        RepositoryColumnOptions personIdentificationTypeId = new RepositoryColumnOptions
        { ColumnName = "PersonIdentificationTypeId" };
        foreach (IdentificationType item in personIdentificationTypes)
        {
            personIdentificationTypeId.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
        }

        result.Add(personIdentificationTypeId);

        // PersonEmpresaId is added only when people are shared between empresas. When the setting
        // parses as false, the column is left out entirely, so result holds one entry fewer rather
        // than an empty list.
        if (GetSharePeopleBetweenEmpresas(tenantId.Value))
        {
            RepositoryColumnOptions personEmpresaId =
                new RepositoryColumnOptions { ColumnName = "PersonEmpresaId" };
            foreach (Empresa item in empresas)
            {
                personEmpresaId.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
            }

            result.Add(personEmpresaId);
        }

        RepositoryColumnOptions cuentaTipoId = new RepositoryColumnOptions { ColumnName = "CuentaTipoId" };
        foreach (Descriptive item in await _descriptiveRepository.GetAll().AsNoTracking()
                     .Where(x => x.PartitionKey == "Sos.TipoCuenta" && x.TenantId == tenantId && !x.IsDeleted)
                     .OrderBy(x => x.Description).ToListAsync())
        {
            cuentaTipoId.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
        }

        result.Add(cuentaTipoId);

        RepositoryColumnOptions cuentaEmpresaId = new RepositoryColumnOptions { ColumnName = "CuentaEmpresaId" };
        foreach (Empresa item in empresas)
        {
            cuentaEmpresaId.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
        }

        result.Add(cuentaEmpresaId);

        RepositoryColumnOptions productoId = new RepositoryColumnOptions { ColumnName = "ProductoId" };
        foreach (Descriptive item in await _descriptiveRepository.GetAll().AsNoTracking()
                     .Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId && !x.IsDeleted)
                     .OrderBy(x => x.Description).ToListAsync())
        {
            productoId.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
        }

        result.Add(productoId);

        RepositoryColumnOptions origenFondosId = new RepositoryColumnOptions { ColumnName = "OrigenFondosId" };
        foreach (Descriptive item in await this._descriptiveRepository.GetAll().AsNoTracking()
                     .Where(x => x.PartitionKey == "Sos.OrigenFondos" && x.TenantId == tenantId && !x.IsDeleted)
                     .OrderBy(x => x.Description).ToListAsync())
        {
            origenFondosId.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
        }

        result.Add(origenFondosId);

        RepositoryColumnOptions modalidadPagoId = new RepositoryColumnOptions { ColumnName = "ModalidadPagoId" };
        foreach (Descriptive item in await _descriptiveRepository.GetAll().AsNoTracking()
                     .Where(x => x.PartitionKey == "Sos.ModalidadPago" && x.TenantId == tenantId && !x.IsDeleted)
                     .OrderBy(x => x.Description).ToListAsync())
        {
            modalidadPagoId.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
        }

        result.Add(modalidadPagoId);

        RepositoryColumnOptions oficialCuentaUserId = new RepositoryColumnOptions { ColumnName = "OficialCuentaUserId" };
        // Users are sorted by Name, then Surname, and labelled "Name Surname". A null Surname
        // leaves a trailing space, since interpolation renders null as empty.
        foreach (User item in await _userRepository.GetAll().AsNoTracking()
                     .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                     .OrderBy(x => x.Name)
                     .ThenBy(x => x.Surname).ToListAsync())
        {
            oficialCuentaUserId.Options.Add(new RepositoryColumnOption($"{item.Name} {item.Surname}",
                Convert.ToString(item.Id)));
        }

        result.Add(oficialCuentaUserId);

        RepositoryColumnOptions monedaOperacionId = new RepositoryColumnOptions { ColumnName = "MonedaOperacionId" };
        foreach (SosMoneda item in await this._sosMonedaRepository.GetAll().AsNoTracking()
                     .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                     .OrderBy(x => x.Name).ToListAsync())
        {
            monedaOperacionId.Options.Add(new RepositoryColumnOption(item.Name,
                Convert.ToString(item.Id)));
        }

        result.Add(monedaOperacionId);

        RepositoryColumnOptions empresaTransaccionId = new RepositoryColumnOptions { ColumnName = "EmpresaTransaccionId" };
        foreach (Empresa item in empresas)
        {
            empresaTransaccionId.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
        }

        result.Add(empresaTransaccionId);

        RepositoryColumnOptions sucursalTransaccionId = new RepositoryColumnOptions { ColumnName = "SucursalTransaccionId" };
        // Include loads each branch's Empresa so the label can read "Empresa / Sucursal". Sorting
        // is by branch name only, so branches of different empresas are mixed together.
        foreach (Sucursal item in await this._sucursalRepository.GetAll().AsNoTracking()
                     .Include(x => x.Empresa)
                     .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                     .OrderBy(x => x.Name).ToListAsync())
        {
            sucursalTransaccionId.Options.Add(new RepositoryColumnOption($"{item.Empresa.Name} / {item.Name}",
                Convert.ToString(item.Id)));
        }

        result.Add(sucursalTransaccionId);

        RepositoryColumnOptions paisTransaccionId = new RepositoryColumnOptions { ColumnName = "PaisTransaccionId" };
        foreach (Pais item in await this._paisRepository.GetAll().AsNoTracking()
                     .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                     .OrderBy(x => x.Name).ToListAsync())
        {
            paisTransaccionId.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
        }

        result.Add(paisTransaccionId);

        // Reuses the identification types loaded at the top, so the beneficiary choices match the
        // person choices exactly.
        RepositoryColumnOptions beneficiarioIdentificationTypeId = new RepositoryColumnOptions { ColumnName = "BeneficiarioIdentificationTypeId" };
        foreach (IdentificationType item in personIdentificationTypes)
        {
            beneficiarioIdentificationTypeId.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
        }

        result.Add(beneficiarioIdentificationTypeId);

        // Columns come back in the order they were added. A lookup with no rows still adds its
        // column, just with no options.
        return result;
    }

    /// <summary>
    /// repositoryName is not checked, so the same data-service type is returned for any name.
    /// </summary>
    public override Type GetRepositoryDataServiceType(string repositoryName)
    {
        return typeof(SosAlycOperacionCaptureOnlyDataServices);
    }

    /// <summary>
    /// Reads the tenant's People.SharePeopleBetweenEmpresas setting, and a missing value becomes
    /// "true". Text that bool.TryParse rejects, such as "yes", also falls back to true. Only a
    /// parseable false, for example "False" (case and surrounding spaces are ignored), turns
    /// sharing off.
    /// </summary>
    private bool GetSharePeopleBetweenEmpresas(int tenantId)
    {
        string settingSharedValue = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas",
            tenantId) ?? "true";
        if (bool.TryParse(settingSharedValue, out bool result))
        {
            return result;
        }

        return true; // Default is shared
    }
}
