/*
 * Builds the dropdown choices for the columns of the repository named
 * "SosConcesionariosOperacionCaptureOnly" and names the data service type that repository uses.
 * GetColumnsOptionsAsync reads the current tenant's non-deleted lookup rows from the five injected
 * repositories. It turns each row into a label and id-string pair and returns one options entry
 * per column. The company list is loaded once and reused for up to three columns, and
 * identification types are reused for two. The person-company column appears only when the
 * tenant's people-sharing setting resolves to true.
 */
namespace Peltafen.Compliance.SosModule.Concesionarios
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Abp.Configuration;
    using Abp.Dependency;
    using Abp.Domain.Repositories;
    using Commons;
    using Data;
    using Microsoft.EntityFrameworkCore;
    using People;
    using Parametrization;

    /// <summary>
    /// Representa los servicios del repositorio <see cref="SosConcesionariosOperacionCaptureOnlyRepositoryServices"/>.
    /// </summary>
    public class SosConcesionariosOperacionCaptureOnlyRepositoryServices : RepositoryServices, ITransientDependency
    {
        /// <summary>
        /// One catalog repository serves three column lists (operation type, account type,
        /// product), told apart only by PartitionKey.
        /// </summary>
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Sucursal> _sucursalRepository;
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;
        private readonly IRepository<SosMoneda, long> _sosMonedaRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="SosConcesionariosOperacionCaptureOnlyRepositoryServices"/> class.
        /// </summary>
        /// <param name="descriptiveRepository">Repositorio de clase <see cref="Descriptive"/>.</param>
        /// <param name="empresaRepository">Repositorio de clase <see cref="Empresa"/>.</param>
        /// <param name="sucursalRepository">Repositorio de clase <see cref="Sucursal"/>.</param>
        /// <param name="identificationTypeRepository">Repositorio de clase <see cref="IdentificationType"/>.</param>
        /// <param name="sosMonedaRepository">Repositorio de la clase <see cref="SosMoneda"/>.</param>
        public SosConcesionariosOperacionCaptureOnlyRepositoryServices(
            IRepository<Descriptive, long> descriptiveRepository,
            IRepository<Empresa> empresaRepository,
            IRepository<Sucursal> sucursalRepository,
            IRepository<IdentificationType, long> identificationTypeRepository,
            IRepository<SosMoneda, long> sosMonedaRepository)
        {
            _descriptiveRepository = descriptiveRepository;
            _empresaRepository = empresaRepository;
            _sucursalRepository = sucursalRepository;
            _identificationTypeRepository = identificationTypeRepository;
            _sosMonedaRepository = sosMonedaRepository;
        }

        /// <summary>
        /// Se usa para saber si el servicio esta relacionado a este repositorio.
        /// </summary>
        /// <param name="tenantId">Id del tenant.</param>
        /// <param name="repositoryName">Nombre del repositorio.</param>
        /// <returns>Un valor que indica si se trata del servicio del repositorio.</returns>
        public override Task<bool> DoesServiceRepositoryAsync(
            int? tenantId,
            string repositoryName)
        {
            // The comparison is exact and case-sensitive, and tenantId plays no part; a null
            // repositoryName gives false instead of throwing.
            return Task.FromResult("SosConcesionariosOperacionCaptureOnly".Equals(repositoryName));
        }

        /// <summary>
        /// Se llama cuando el repositorio es creado para obtener los valores de las columnas en la vista.
        /// </summary>
        /// <param name="tenantId">Id del tenant.</param>
        /// <param name="repositoryName">Nombre del repositorio.</param>
        /// <returns>
        ///   <para>Retorna un Task resuelto con la lista de las opciones de cada columna.</para>
        ///   <para>Retorne Task null para ignorar.</para>
        /// </returns>
        public override async Task<IEnumerable<RepositoryColumnOptions>?> GetColumnsOptionsAsync(
            int? tenantId,
            string repositoryName)
        {
            // Runs before any query; the sharing check later reads tenantId.Value, so a tenant id
            // must be present by then.
            ThrowHelper.EnsureTenantId(tenantId);

            // Columns are appended in a fixed order: operation type, person id type, person
            // company when sharing is on, account type, account company, product, currency,
            // transaction company, transaction branch and intervening-person id type.
            var result = new List<RepositoryColumnOptions>();

            var operacionTipoId = new RepositoryColumnOptions { ColumnName = nameof(SosConcesionariosOperacion.OperacionTipoId) };

            // Rows are only read to build labels, so change tracking is turned off; tenant and
            // soft-delete filters are written out explicitly in every query.
            var tipoOperacionDescriptive = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            foreach (var descriptive in tipoOperacionDescriptive)
            {
                // The label is the description and the value is the id as text, so a row with Id
                // 42 becomes value "42".
                operacionTipoId.Options.Add(new RepositoryColumnOption(descriptive.Description, Convert.ToString(descriptive.Id)));
            }

            result.Add(operacionTipoId);

            // Loaded once and used for both the person and the intervening-person identification
            // type columns, so those two lists always match.
            var personIdentificationTypes = await _identificationTypeRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            var personIdentificationTypeId = new RepositoryColumnOptions { ColumnName = "PersonIdentificationTypeId" };

            foreach (var identificationType in personIdentificationTypes)
            {
                personIdentificationTypeId.Options.Add(new RepositoryColumnOption(identificationType.Name, Convert.ToString(identificationType.Id)));
            }

            result.Add(personIdentificationTypeId);

            // Loaded before the sharing check because the same list feeds PersonEmpresaId,
            // CuentaEmpresaId and EmpresaTransaccionId, giving all three the same choices in name
            // order.
            var empresas = await _empresaRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            // When sharing resolves to false, no PersonEmpresaId entry is added at all; the result
            // does not hold an empty list for that column.
            if (GetSharePeopleBetweenEmpresas(tenantId.Value))
            {
                var personEmpresaIdOptions = new RepositoryColumnOptions { ColumnName = "PersonEmpresaId" };

                foreach (var empresa in empresas)
                {
                    personEmpresaIdOptions.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
                }

                result.Add(personEmpresaIdOptions);
            }

            // Same query shape as the operation-type catalog, but with the account-type partition
            // key.
            var tipoCuentaDescriptive = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.TipoCuenta" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            var cuentaTipoId = new RepositoryColumnOptions { ColumnName = "CuentaTipoId" };

            foreach (var descriptive in tipoCuentaDescriptive)
            {
                cuentaTipoId.Options.Add(new RepositoryColumnOption(descriptive.Description, Convert.ToString(descriptive.Id)));
            }

            result.Add(cuentaTipoId);

            // Reuses the company list, so no second company query is made.
            var cuentaEmpresaId = new RepositoryColumnOptions { ColumnName = "CuentaEmpresaId" };

            foreach (var empresa in empresas)
            {
                cuentaEmpresaId.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
            }

            result.Add(cuentaEmpresaId);

            // Product choices come from the shared catalog under their own partition key, sorted
            // by description.
            var productoDescriptive = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            var productoId = new RepositoryColumnOptions { ColumnName = nameof(SosConcesionariosOperacion.ProductoId) };

            foreach (var descriptive in productoDescriptive)
            {
                productoId.Options.Add(new RepositoryColumnOption(descriptive.Description, Convert.ToString(descriptive.Id)));
            }

            result.Add(productoId);

            // Currencies have their own repository and are labeled by Name rather than
            // Description.
            var sosMonedaDescriptive = await _sosMonedaRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            var monedaOperacionId = new RepositoryColumnOptions { ColumnName = nameof(SosConcesionariosOperacion.MonedaOperacionId) };

            foreach (var sosMoneda in sosMonedaDescriptive)
            {
                monedaOperacionId.Options.Add(new RepositoryColumnOption(sosMoneda.Name, Convert.ToString(sosMoneda.Id)));
            }

            result.Add(monedaOperacionId);

            // A third use of the same company list.
            var empresaTransaccionId = new RepositoryColumnOptions { ColumnName = nameof(SosConcesionariosOperacion.EmpresaTransaccionId) };

            foreach (var empresa in empresas)
            {
                empresaTransaccionId.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
            }

            result.Add(empresaTransaccionId);

            // The branch label reads each branch's company name, so the company navigation is
            // loaded with the branch. Sorting is by branch name only, so branches of different
            // companies can interleave.
            var sucursales = await _sucursalRepository.GetAll()
                .AsNoTracking()
                .Include(x => x.Empresa)
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            var sucursalTransaccionId = new RepositoryColumnOptions { ColumnName = nameof(SosConcesionariosOperacion.SucursalTransaccionId) };

            foreach (var sucursal in sucursales)
            {
                // A branch "Centro" with Id 7 under company "Norte" becomes label "Norte / Centro"
                // and value "7".
                sucursalTransaccionId.Options.Add(new RepositoryColumnOption(sucursal.Empresa.Name + " / " + sucursal.Name, Convert.ToString(sucursal.Id)));
            }

            result.Add(sucursalTransaccionId);

            // Reuses the identification types already loaded for the person column.
            var personIntervinienteIdentificationTypeId = new RepositoryColumnOptions { ColumnName = "PersonIntervIdentificationTypeId" };

            foreach (var identificationType in personIdentificationTypes)
            {
                personIntervinienteIdentificationTypeId.Options.Add(new RepositoryColumnOption(identificationType.Name, Convert.ToString(identificationType.Id)));
            }

            result.Add(personIntervinienteIdentificationTypeId);

            // The list is returned even when every catalog is empty; each column then carries an
            // empty option list, and null is never returned here.
            return result;
        }

        /// <summary>
        ///   <para>Se llama cuando el repositorio es creado para obtener el tipo del servicio de datos al repositorio.</para>
        ///   <para>Puede retornar null para usar <see cref="RepositoryDataServices"/>.</para>
        /// </summary>
        /// <param name="repositoryName">Nombre del repositorio.</param>
        /// <returns>El tipo del servicio de datos.</returns>
        public override Type? GetRepositoryDataServiceType(string repositoryName)
        {
            // The same data service type is returned for any repositoryName.
            return typeof(SosConcesionariosOperacionCaptureOnlyDataServices);
        }

        /// <summary>
        /// Reads the tenant's people-sharing setting and falls back to true whenever no usable
        /// boolean is found.
        /// </summary>
        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            // A missing setting becomes "true" and yields true; "False" parses to false because
            // bool.TryParse ignores case; a value like "yes" fails to parse and falls through to
            // true.
            if (bool.TryParse(SettingManager.GetSettingValueForTenant(
                "People.SharePeopleBetweenEmpresas",
                tenantId) ?? "true", out var result))
            {
                return result;
            }

            return true;
        }
    }
}
