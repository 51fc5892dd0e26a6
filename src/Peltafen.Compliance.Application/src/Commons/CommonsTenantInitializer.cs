/*
 * Copies one tenant's reference data into another tenant in three fixed steps: descriptive
 * entries, companies with their branches, then countries with their provinces. Each step reads the
 * source tenant's non-deleted rows without change tracking in one unit of work, disposes it, and
 * then writes in a fresh unit of work scoped to the destination tenant. A row is inserted only
 * when no destination row has the same natural key, so existing destination rows are never
 * modified and a rerun adds only what is missing. Each step commits on its own, so if a later step
 * fails the earlier steps' copies stay saved.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.Commons
{
  /// <summary>
  /// Child rows (branches, provinces) are copied only together with a newly created parent; a
  /// parent that already exists in the destination keeps its own children untouched.
  /// </summary>
  public class CommonsTenantInitializer : ITenantInitializer
  {
    private readonly ILogger _logger;

    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly TenantManager _tenantManager;

    private readonly IRepository<Descriptive, long> _descriptiveRepository;
    private readonly IRepository<Empresa> _empresaRepository;
    private readonly IRepository<Sucursal> _sucursalRepository;
    private readonly IRepository<Pais, long> _paisRepository;
    private readonly IRepository<Provincia, long> _provinciaRepository;

    public CommonsTenantInitializer(
      ILogger logger,

      IUnitOfWorkManager unitOfWorkManager,
      TenantManager tenantManager,

      IRepository<Descriptive, long> descriptiveRepository,
      IRepository<Empresa> empresaRepository,
      IRepository<Sucursal> sucursalRepository,
      IRepository<Pais, long> paisRepository,
      IRepository<Provincia, long> provinciaRepository)
    {
      // Fails at construction for these dependencies, rather than at the first copy.
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));

      _unitOfWorkManager = unitOfWorkManager ?? throw new ArgumentNullException(nameof(unitOfWorkManager));
      _tenantManager = tenantManager ?? throw new ArgumentNullException(nameof(tenantManager));

      _descriptiveRepository = descriptiveRepository ?? throw new ArgumentNullException(nameof(descriptiveRepository));
      _empresaRepository = empresaRepository ?? throw new ArgumentNullException(nameof(empresaRepository));
      _sucursalRepository = sucursalRepository ?? throw new ArgumentNullException(nameof(sucursalRepository));
      _paisRepository = paisRepository;
      _provinciaRepository = provinciaRepository;
    }

    public int Order => 100;

    private async Task Init_DescriptivesAsync(int fromTenantId, int toTenantId)
    {
      _logger.Info("Copiando tablas descriptivas ...");

      // Read phase: this unit of work only loads the source rows and is disposed before any
      // writing starts.
      var uow = _unitOfWorkManager.Begin();
      var list = default(System.Collections.Generic.IList<Descriptive>);
      try
      {
        // Switches the tenant data filter to the source tenant; the Where clause below also
        // filters on TenantId and IsDeleted explicitly.
        using (_unitOfWorkManager.Current.SetTenantId(fromTenantId))
        {
          // Loaded untracked because these entities only supply values for new destination
          // entities and are never saved themselves.
          list = await _descriptiveRepository
            .GetAll()
            .AsNoTracking()
            .Where(x => x.TenantId == fromTenantId && !x.IsDeleted)
            .ToListAsync();
          // Completes the read-only unit before the finally block disposes it.
          uow.Complete();
        }
      }
      finally { uow.Dispose(); }

      // RequiresNew gives the writes their own transaction, separate from any ambient one, so this
      // step commits or rolls back independently.
      uow = _unitOfWorkManager.Begin(TransactionScopeOption.RequiresNew);
      try
      {
        using (_unitOfWorkManager.Current.SetTenantId(toTenantId))
        {
          foreach (var src in list)
          {
            // Natural key is Description plus PartitionKey within the destination tenant; for
            // example, a source entry with description "Alta" in partition "X" is skipped when the
            // destination already has "Alta" in "X", even if its RiskLevel differs.
            var dst = await _descriptiveRepository.FirstOrDefaultAsync(x => x.TenantId == toTenantId && x.Description == src.Description && x.PartitionKey == src.PartitionKey);
            if (dst == null)
            {
              await _descriptiveRepository.InsertAsync(new Descriptive
              {
                TenantId = toTenantId,
                Description = src.Description,
                RiskLevel = src.RiskLevel,
                PartitionKey = src.PartitionKey
              });
            }
          }

          // Pushes the pending inserts to the database before the unit of work is completed.
          await _unitOfWorkManager.Current.SaveChangesAsync();

          await uow.CompleteAsync();

            _logger.Info("Tablas descriptivas copiadas.");
        }
      }
      finally { uow.Dispose(); }
    }

    private async Task Init_EmpresasYSucursalesAsync(int fromTenantId, int toTenantId)
    {
      _logger.Info("Copiando empresas y sucursales ...");

      var uow = _unitOfWorkManager.Begin();
      var list = default(System.Collections.Generic.IList<Empresa>);
      try
      {
        using (_unitOfWorkManager.Current.SetTenantId(fromTenantId))
        {
          list = await _empresaRepository
            .GetAll()
            .AsNoTracking()
            .Include(x => x.Sucursales)
            .Where(x => x.TenantId == fromTenantId && !x.IsDeleted)
            .ToListAsync();
          uow.Complete();
        }
      }
      finally { uow.Dispose(); }

      uow = _unitOfWorkManager.Begin(TransactionScopeOption.RequiresNew);
      try
      {
        using (_unitOfWorkManager.Current.SetTenantId(toTenantId))
        {
          // With no source companies, the destination gets a single company named after its own
          // RazonSocial instead of a copy.
          if (list.Any())
          {
            foreach (var empresa in list)
            {
              // Companies are matched by Name only; Code and Identification play no part in
              // detecting an existing one.
              var dst = await _empresaRepository.FirstOrDefaultAsync(x => x.TenantId == toTenantId && x.Name == empresa.Name);
              if (dst == null)
              {
                // The generated id is needed right away, because each copied branch must reference
                // the new company through EmpresaId.
                var empresaId = await _empresaRepository.InsertAndGetIdAsync(new Empresa
                {
                  TenantId = toTenantId,
                  Name = empresa.Name,
                  Code = empresa.Code,
                  Identification = empresa.Identification
                });

                foreach (var sucursal in empresa.Sucursales)
                {
                  // The included Sucursales collection is checked one by one, and branches marked
                  // deleted are left out of the copy.
                  if (!sucursal.IsDeleted)
                  {
                    await _sucursalRepository.InsertAsync(new Sucursal
                    {
                      TenantId = toTenantId,
                      EmpresaId = empresaId,
                      Name = sucursal.Name,
                      Headquarter = sucursal.Headquarter,
                      CountryId = sucursal.CountryId,
                      StateId = sucursal.StateId,
                      CityId = sucursal.CityId,
                      Street = sucursal.Street,
                      StreetNo = sucursal.StreetNo,
                      ZipCode = sucursal.ZipCode
                    });
                  }
                }
              }
            }
          }
          else
          {
            // Nothing is created when the tenant is missing or its RazonSocial is not present.
            var tenant = await _tenantManager.GetByIdAsync(toTenantId);
            if (tenant != null && tenant.RazonSocial.IsPresent())
            {
              // The same shortened value is used both for the lookup and for the insert, so a
              // rerun finds the company created earlier.
              var name = tenant.RazonSocial.Ellipse(128);
              var dst = await _empresaRepository.FirstOrDefaultAsync(x => x.TenantId == toTenantId && x.Name == name);
              if (dst == null)
              {
                await _empresaRepository.InsertAsync(new Empresa
                {
                  TenantId = toTenantId,
                  Name = name
                });
              }
            }
          }

          await _unitOfWorkManager.Current.SaveChangesAsync();

          await uow.CompleteAsync();

            _logger.Info("Empresas y sucursales copiadas.");
        }
      }
      finally { uow.Dispose(); }
    }

    private async Task Init_PaisesYProvinciasAsync(int fromTenantId, int toTenantId)
    {
      _logger.Info("Copiando paises y provincias ...");

      var uow = _unitOfWorkManager.Begin();
      var list = default(System.Collections.Generic.IList<Pais>);
      try
      {
        using (_unitOfWorkManager.Current.SetTenantId(fromTenantId))
        {
          list = await _paisRepository
            .GetAll()
            .AsNoTracking()
            .Include(x => x.Provincias)
            .Where(x => x.TenantId == fromTenantId && !x.IsDeleted)
            .ToListAsync();
          uow.Complete();
        }
      }
      finally { uow.Dispose(); }

      uow = _unitOfWorkManager.Begin(TransactionScopeOption.RequiresNew);
      try
      {
        using (_unitOfWorkManager.Current.SetTenantId(toTenantId))
        {
          // Unlike companies, an empty source list adds no countries; the save below then runs
          // with nothing pending.
          if (list.Any())
          {
            foreach (var pais in list)
            {
              var dst = await _paisRepository.FirstOrDefaultAsync(x => x.TenantId == toTenantId && x.Name == pais.Name);
              if (dst == null)
              {
                // The id returned here becomes PaisId for each province copied under this country.
                var paisId = await _paisRepository.InsertAndGetIdAsync(new Pais
                {
                  TenantId = toTenantId,
                  Name = pais.Name,
                  Swift = pais.Swift,
                  RiskLevel = pais.RiskLevel
                });

                foreach (var provincia in pais.Provincias)
                {
                  if (!provincia.IsDeleted)
                  {
                    await _provinciaRepository.InsertAsync(new Provincia
                    {
                      TenantId = toTenantId,
                      PaisId = paisId,
                      Name = provincia.Name,
                      RiskLevel = provincia.RiskLevel
                    });
                  }
                }
              }
            }
          }

          await _unitOfWorkManager.Current.SaveChangesAsync();

          await uow.CompleteAsync();

            _logger.Info("Países y provincias copiadas.");
        }
      }
      finally { uow.Dispose(); }
    }

    /// <summary>
    /// Runs the three steps strictly one after another; an exception in one step stops the later
    /// ones, while the steps already committed stay in place.
    /// </summary>
    public async Task InitializeTenantAsync(int fromTenantId, int toTenantId)
    {
      _logger.Info(GetType().FullName + ".InitializeTenantAsync");

      // 1. Copiar los descriptivos...
      await Init_DescriptivesAsync(fromTenantId, toTenantId);

      // 2. Copiar todas las empresas y sucursales del tenant original en el destino. De no existir ninguna, crear una con la información de la empresa actual.
      await Init_EmpresasYSucursalesAsync(fromTenantId, toTenantId);

      // 3. Copiar paises y provincias...
      await Init_PaisesYProvinciasAsync(fromTenantId, toTenantId);

      _logger.Info($"Finalizada la inicialización del suscriptor: {toTenantId} desde el suscriptor: {fromTenantId}.");
    }
  }
}
