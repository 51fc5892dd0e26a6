/*
 * Supplies the option lists for the lookup columns of the repository named
 * "SosBankingOperacionCaptureOnly", and names SosBankingOperacionCaptureOnlyDataServices as the
 * type that serves its data. DoesServiceRepositoryAsync tells whether this class handles a given
 * repository name. GetColumnsOptionsAsync then builds one RepositoryColumnOptions per lookup
 * column, and each option pairs a display text with the entity id as a string. Every lookup is
 * limited to the caller's tenant and to rows not marked deleted, and is read without change
 * tracking. PersonEmpresaId is included only when the tenant setting for sharing people between
 * empresas resolves to true.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Banking
{
    public class SosBankingOperacionCaptureOnlyRepositoryServices : RepositoryServices, ITransientDependency
    {
        /// <summary>
        /// Descriptive rows hold several lookup kinds, told apart by PartitionKey. This one
        /// repository feeds the operation type, account type and product columns.
        /// </summary>
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Sucursal> _sucursalRepository;
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;
        private readonly IRepository<SosMoneda, long> _sosMonedaRepository;
        private readonly IRepository<User, long> _userRepository;

        public SosBankingOperacionCaptureOnlyRepositoryServices(
            IRepository<Descriptive, long> descriptiveRepository,
            IRepository<Empresa> empresaRepository,
            IRepository<Sucursal> sucursalRepository,
            IRepository<IdentificationType, long> identificationTypeRepository,
            IRepository<SosMoneda, long> sosMonedaRepository,
            IRepository<User, long> userRepository)
        {
            _descriptiveRepository = descriptiveRepository;
            _empresaRepository = empresaRepository;
            _sucursalRepository = sucursalRepository;
            _identificationTypeRepository = identificationTypeRepository;
            _sosMonedaRepository = sosMonedaRepository;
            _userRepository = userRepository;
        }

        /// <summary>
        /// string.Equals(string) compares ordinally and with case, so any other casing of the name
        /// is not served. The tenant plays no part in the answer.
        /// </summary>
        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            return Task.FromResult(
                "SosBankingOperacionCaptureOnly".Equals(repositoryName));
        }

        public async override Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            // tenantId.Value is read further down when the sharing setting is checked.
            ThrowHelper.EnsureTenantId(tenantId);

            // Columns appear in the returned sequence in the order they are added below.
            var result = new List<RepositoryColumnOptions>();

            var operacionTipoId = new RepositoryColumnOptions
            {
                ColumnName = "OperacionTipoId"
            };

            var operacionTipoItems = await _descriptiveRepository.GetAll().AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            foreach (var item in operacionTipoItems)
            {
                // The label is the description and the value is the id as text. For example, id 42
                // becomes "42".
                operacionTipoId.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }

            result.Add(operacionTipoId);

            var personIdentificationTypeId = new RepositoryColumnOptions
            {
                ColumnName = "PersonIdentificationTypeId"
            };

            var personIdentificationTypeIdItems = await _identificationTypeRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            foreach (var item in personIdentificationTypeIdItems)
            {
                personIdentificationTypeId.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
            }

            result.Add(personIdentificationTypeId);

            // Empresas are loaded once and reused for three columns: PersonEmpresaId,
            // CuentaEmpresaId and EmpresaTransaccionId.
            var empresas = await _empresaRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            // When sharing is off, PersonEmpresaId gets no entry in the result at all, not even an
            // empty one.
            if (GetSharePeopleBetweenEmpresas(tenantId.Value))
            {
                var personEmpresaId = new RepositoryColumnOptions
                {
                    ColumnName = "PersonEmpresaId"
                };

                foreach (var empresa in empresas)
                {
                    personEmpresaId.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
                }

                result.Add(personEmpresaId);
            }

            var cuentaTipoId = new RepositoryColumnOptions
            {
                ColumnName = "CuentaTipoId"
            };

            // Same pattern as the operation types, but reading the "Sos.TipoCuenta" partition.
            var cuentaTipoIdItems = await _descriptiveRepository.GetAll().AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.TipoCuenta" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            foreach (var item in cuentaTipoIdItems)
            {
                cuentaTipoId.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }

            result.Add(cuentaTipoId);

            var cuentaEmpresaId = new RepositoryColumnOptions
            {
                ColumnName = "CuentaEmpresaId"
            };

            foreach (var empresa in empresas)
            {
                cuentaEmpresaId.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
            }

            result.Add(cuentaEmpresaId);

            var productoId = new RepositoryColumnOptions
            {
                ColumnName = "ProductoId"
            };

            var productoIdItems = await _descriptiveRepository.GetAll().AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            foreach (var item in productoIdItems)
            {
                productoId.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }

            result.Add(productoId);

            var oficialCuentaUserId = new RepositoryColumnOptions
            {
                ColumnName = "OficialCuentaUserId"
            };

            // Users are sorted by Name and then by Surname. Each label joins the two with a single
            // space.
            var oficialCuentaUserIdItems = await _userRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ThenBy(x => x.Surname)
                .ToListAsync();

            foreach (var item in oficialCuentaUserIdItems)
            {
                oficialCuentaUserId.Options.Add(new RepositoryColumnOption($"{item.Name} {item.Surname}", Convert.ToString(item.Id)));
            }

            result.Add(oficialCuentaUserId);

            var monedaOperacionId = new RepositoryColumnOptions
            {
                ColumnName = "MonedaOperacionId"
            };

            var monedaOperacionIdItems = await _sosMonedaRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            foreach (var item in monedaOperacionIdItems)
            {
                monedaOperacionId.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
            }

            result.Add(monedaOperacionId);

            var empresaTransaccionId = new RepositoryColumnOptions
            {
                ColumnName = "EmpresaTransaccionId"
            };

            foreach (var empresa in empresas)
            {
                empresaTransaccionId.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
            }

            result.Add(empresaTransaccionId);

            var sucursalTransaccionId = new RepositoryColumnOptions
            {
                ColumnName = "SucursalTransaccionId"
            };

            // Empresa is included because each branch label reads "empresa name / branch name".
            // Sorting uses the branch name only, so branches of different empresas are mixed
            // together in the list.
            var sucursalTransaccionIdItems = await _sucursalRepository.GetAll().AsNoTracking()
                .Include(x => x.Empresa)
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            foreach (var item in sucursalTransaccionIdItems)
            {
                sucursalTransaccionId.Options.Add(new RepositoryColumnOption($"{item.Empresa.Name} / {item.Name}", Convert.ToString(item.Id)));
            }

            result.Add(sucursalTransaccionId);

            return result;
        }

        /// <summary>
        /// repositoryName is not checked here, so the same type comes back for any name.
        /// </summary>
        public override Type GetRepositoryDataServiceType(string repositoryName)
        {
            return typeof(SosBankingOperacionCaptureOnlyDataServices);
        }

        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            // A missing setting becomes "true", and a value that bool.TryParse rejects also gives
            // true. Sharing is therefore on unless the setting parses as false, for example
            // "false" or "False".
            if (bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out var boolResult)) { return boolResult; }
            return true;
        }

    }
}
