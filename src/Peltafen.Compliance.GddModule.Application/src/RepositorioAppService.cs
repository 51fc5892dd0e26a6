/*
 * Application service for four related kinds of record in the current tenant: description types,
 * their items, repositories and the columns of a repository. Every public method takes the tenant
 * from the session, uses tenant 1 when the session has none, and filters each lookup by it. Each
 * create-or-update method first runs a private validation overload, then checks that any
 * referenced parent exists and rejects duplicates by a natural key. It then maps the input onto a
 * new entity and saves the unit of work before mapping the result back to a DTO. Deleting a
 * description type or a repository first hard-deletes its child items or columns, all in one save,
 * and turns constraint failures into user-facing errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.GddModule.Dto;
using Peltafen.Compliance.GddModule.Entities;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.GddModule
{
  /// <summary>
  /// Holds no state beyond the four injected repositories. Each call works only through them and
  /// the current unit of work.
  /// </summary>
  public class RepositorioAppService : GddAppServiceBase, IRepositorioAppService
  {
    /// <summary>
    /// Each field is set once by the constructor and shared by the methods. The description-type
    /// repository serves both its own records and the parent check when items are saved.
    /// </summary>
    private readonly IRepository<Repositorio> _repositorioRepository;
    private readonly IRepository<RepositorioColumna> _repositorioColumnaRepository;
    private readonly IRepository<TipoDescripcion> _tipoDescriptionRepository;
    private readonly IRepository<ItemDescripcion> _itemDescripcionRepository;
    public RepositorioAppService(
      IRepository<Repositorio> repositorioRepository,
      IRepository<RepositorioColumna> repositorioColumnaRepository,
      IRepository<TipoDescripcion> tipoDescripcionRepository,
      IRepository<ItemDescripcion> itemDescripcionRepository
      )
    {
      
      _repositorioRepository = repositorioRepository;
      _repositorioColumnaRepository = repositorioColumnaRepository;
      _tipoDescriptionRepository = tipoDescripcionRepository;
      _itemDescripcionRepository = itemDescripcionRepository;
    }
    #region Item Descripcion
    /// <summary>
    /// Inserts when input.Id is null and updates otherwise. In both paths the session decides
    /// TenantId, and a second item with the same Leyenda under the same type is refused.
    /// </summary>
    public async Task<ItemDescripcionDto> CreateOrUpdateItemDescripcion(ItemDescripcionEditInput input)
    {
      #region Validaciones
      // Sessions without a tenant are treated as tenant 1, so such calls read and write that
      // tenant's rows.
      var tenantId = AbpSession.TenantId ?? 1;
      ValidateInputDto(input);
      #endregion
      // The parent type must exist in this tenant before either branch runs. A count of zero means
      // it is missing or belongs to another tenant.
      if (await _tipoDescriptionRepository.CountAsync(x => x.Id == input.TipoDescripcionId && x.TenantId == tenantId) == 0)
        throw new UserFriendlyException(L("TipoDescripcionNotFoundErrorMessage"));
      ItemDescripcion itemDescripcion;
      if (input.Id.HasValue)
      {
        #region Validaciones
        if (await _itemDescripcionRepository.CountAsync(x => x.Id == input.Id && x.TenantId == tenantId) == 0)
          throw new UserFriendlyException(L("ItemDescripcionNotFoundErrorMessage"));
        // Excluding the item's own Id lets an unchanged Leyenda be saved again. Only another item
        // of the same type with that Leyenda counts as a duplicate, e.g. renaming item 7 to a
        // legend that item 9 already uses is refused.
        var items = await _itemDescripcionRepository.FirstOrDefaultAsync(x => x.Leyenda == input.Leyenda && x.TipoDescripcionId == input.TipoDescripcionId && x.Id != input.Id && x.TenantId == tenantId);
        if (items != null)
          throw new UserFriendlyException(L("ItemDescripcionAlreadyExistsErrorMessage"));
        #endregion

        // The entity is built from the input rather than loaded, so UpdateAsync receives the DTO's
        // field values. TenantId is then set from the session, replacing whatever the mapping
        // produced.
        itemDescripcion = ObjectMapper.Map<ItemDescripcion>(input);
        itemDescripcion.TenantId = tenantId;
        itemDescripcion = await _itemDescripcionRepository.UpdateAsync(itemDescripcion);
      }
      else
      {
        #region Validaciones
        // On insert no Id exists yet, so any item of this type in the tenant with the same Leyenda
        // is a duplicate.
        var tipoDescripcion = await _itemDescripcionRepository.FirstOrDefaultAsync(x => x.Leyenda == input.Leyenda && x.TipoDescripcionId == input.TipoDescripcionId && x.TenantId == tenantId);
        if (tipoDescripcion != null)
          throw new UserFriendlyException(L("ItemDescripcionAlreadyExistsErrorMessage"));
        #endregion
        itemDescripcion = ObjectMapper.Map<ItemDescripcion>(input);
        itemDescripcion.TenantId = tenantId;
        itemDescripcion = await _itemDescripcionRepository.InsertAsync(itemDescripcion);
      }
      // Saving before mapping lets the returned DTO carry values the database assigns on insert,
      // such as a new Id.
      await CurrentUnitOfWork.SaveChangesAsync();
      return ObjectMapper.Map<ItemDescripcionDto>(itemDescripcion);
    }
    /// <summary>
    /// Permanently removes one item of the current tenant. An Id not found in this tenant raises
    /// the delete error message rather than the not-found one.
    /// </summary>
    public async Task DeleteItemDescripcion(EntityDto input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var itemDescripcionDelete = await _itemDescripcionRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (itemDescripcionDelete == null)
        throw new UserFriendlyException(L("ItemDescripcionDeleteErrorMessage"));
      // The save runs inside the try, so a DbUpdateException raised by the database on commit is
      // caught below.
      try
      {
        await _itemDescripcionRepository.HardDeleteAsync(itemDescripcionDelete);
        await CurrentUnitOfWork.SaveChangesAsync();
      }
      catch (DbUpdateException ex)
      {
        // Constraint violations become a user-facing message, and any other update failure is
        // passed to ReThrow.
        if (ex.IsConstraintException())
          throw new UserFriendlyException(L("ItemDescripcionDeleteConstraintErrorMessage"));
        ex.ReThrow();
      }
    }
    /// <summary>
    /// Returns one item of the tenant as a DTO. A missing Id and another tenant's Id both raise the
    /// not-found message.
    /// </summary>
    public async Task<ItemDescripcionDto> GetItemDescripcionForEdit(EntityDto input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var itemDescripcion = await _itemDescripcionRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (itemDescripcion == null)
        throw new UserFriendlyException(L("ItemDescripcionNotFoundErrorMessage"));
      return ObjectMapper.Map<ItemDescripcionDto>(itemDescripcion);
    }
    /// <summary>
    /// Exposed as POST. Returns one page of the items of a single description type, together with
    /// the total number of matching items.
    /// </summary>
    [HttpPost]
    public async Task<PagedResultDto<ItemDescripcionDto>> GetItemsDescripcion(ItemsDescripcionInput input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      // When the filter is not null or empty, it keeps items whose Leyenda or Abreviatura contains
      // it as a substring. An empty filter keeps every item of the type.
      var query = _itemDescripcionRepository.GetAll().Where(p => p.TenantId == tenantId && p.TipoDescripcionId == input.TipoDescripcionId).WhereIf(!input.Filter.IsNullOrEmpty(), p => p.Leyenda.Contains(input.Filter) || p.Abreviatura.Contains(input.Filter));
      // The count is taken before sorting and paging, so it covers all matches. With 45 matching
      // items and a page size of 10, count is 45 while the list holds 10.
      var count = await query.CountAsync();
      // input.Sorting is a string ordering applied through dynamic LINQ, e.g. "Leyenda asc".
      // PageBy then skips and takes according to the paging fields of input.
      var itemDescripcion = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();
      return new PagedResultDto<ItemDescripcionDto>(count, ObjectMapper.Map<List<ItemDescripcionDto>>(itemDescripcion));
    }
    #endregion
    #region Repositorio
    /// <summary>
    /// Follows the same insert-or-update flow as items, keyed by Descripcion within one EmpresaId.
    /// Two repositories of the same company and tenant may not share a description, but
    /// repositories of different companies may.
    /// </summary>
    public async Task<RepositorioDto> CreateOrUpdateRepositorio([FromBody] RepositorioEditInput input)
    {
      #region Validaciones
      var tenantId = AbpSession.TenantId ?? 1;
      ValidateInputDto(input);
      #endregion
      Repositorio repositorio;
      if (input.Id.HasValue)
      {
        #region
        // An update needs its target to exist in this tenant. Otherwise the not-found message is
        // raised before the duplicate check.
        if (await _repositorioRepository.CountAsync(x => x.Id == input.Id && x.TenantId == tenantId) == 0)
          throw new UserFriendlyException(L("RepositorioNotFoundErrorMessage"));
        var repositorioExistente = await _repositorioRepository.FirstOrDefaultAsync(x => x.Descripcion == input.Descripcion && x.EmpresaId == input.EmpresaId && x.Id != input.Id && x.TenantId == tenantId);
        if (repositorioExistente != null)
          throw new UserFriendlyException(L("RepositorioAlreadyExistsErrorMessage"));
        #endregion
        repositorio = ObjectMapper.Map<Repositorio>(input);
        repositorio.TenantId = tenantId;
        repositorio = await _repositorioRepository.UpdateAsync(repositorio);
      }
      else
      {
        #region
        var repositorioExistente = await _repositorioRepository.FirstOrDefaultAsync(x => x.Descripcion == input.Descripcion && x.EmpresaId == input.EmpresaId && x.TenantId == tenantId);
        if (repositorioExistente != null)
          throw new UserFriendlyException(L("RepositorioAlreadyExistsErrorMessage"));
        #endregion
        repositorio = ObjectMapper.Map<Repositorio>(input);
        repositorio.TenantId = tenantId;
        repositorio = await _repositorioRepository.InsertAsync(repositorio);
      }
      await CurrentUnitOfWork.SaveChangesAsync();
      return ObjectMapper.Map<RepositorioDto>(repositorio);
    }
    /// <summary>
    /// Deletes a repository together with every column whose RepositorioId points to it.
    /// </summary>
    public async Task DeleteRepositorio(EntityDto input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var repositorio = await _repositorioRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (repositorio == null)
        throw new UserFriendlyException(L("RepositorioDeleteErrorMessage"));
      var columnas = await _repositorioColumnaRepository.GetAllListAsync(x => x.RepositorioId == repositorio.Id);
      try
      {
        // Columns are removed before their repository, and the single SaveChangesAsync commits all
        // the deletes together. If the database rejects the commit, none of them is saved.
        foreach (var item in columnas)
        {
          await _repositorioColumnaRepository.HardDeleteAsync(item);
        }
        await _repositorioRepository.HardDeleteAsync(repositorio);
        await CurrentUnitOfWork.SaveChangesAsync();
      }
      catch (DbUpdateException ex)
      {
        if (ex.IsConstraintException())
          throw new UserFriendlyException(L("RepositorioDeleteConstraintErrorMessage"));
        ex.ReThrow();
      }
    }
    /// <summary>
    /// Plain read of one repository, without its columns; GetRepositorioForEdit also returns the
    /// columns.
    /// </summary>
    public async Task<RepositorioDto> GetRepositorio(EntityDto input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var repositorio = await _repositorioRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (repositorio == null)
        throw new UserFriendlyException(L("RepositorioNotFoundErrorMessage"));
      return ObjectMapper.Map<RepositorioDto>(repositorio);
    }
    /// <summary>
    /// Returns the repository mapped to its edit-input shape, plus the list of its columns.
    /// </summary>
    public async Task<RepositorioEditOutput> GetRepositorioForEdit(EntityDto input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var repositorio = await _repositorioRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (repositorio == null)
        throw new UserFriendlyException(L("RepositorioNotFoundErrorMessage"));
      // Columns are selected by RepositorioId alone. A repository without columns yields an empty
      // list.
      var columnas = await _repositorioColumnaRepository.GetAllListAsync(x => x.RepositorioId == repositorio.Id);
      return new RepositorioEditOutput
      {
        Repositorio = ObjectMapper.Map<RepositorioEditInput>(repositorio),
        Columnas = ObjectMapper.Map<List<RepositorioColumnaDto>>(columnas)
      };
    }
    /// <summary>
    /// Synchronous, unpaged list of one company's repositories in the tenant, sorted by
    /// Descripcion. A non-empty filter keeps only those whose Descripcion contains it.
    /// </summary>
    public ListResultDto<RepositorioDto> GetRepositorios(RepositoriosInput input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var repositorios = _repositorioRepository.GetAll().Where(p => p.EmpresaId == input.EmpresaId && p.TenantId == tenantId).WhereIf(!input.Filter.IsNullOrEmpty(), p => p.Descripcion.Contains(input.Filter)).OrderBy(p => p.Descripcion).ToList();
      return new ListResultDto<RepositorioDto>(ObjectMapper.Map<List<RepositorioDto>>(repositorios));
    }
    #endregion
    #region Repositorio Columnas
    /// <summary>
    /// Saves a column of a repository. The parent repository must exist in the tenant, and Titulo
    /// must be unique among the columns of that same repository.
    /// </summary>
    public async Task<RepositorioColumnaDto> CreateOrUpdateRepositorioColumna(RepositorioColumnaEditInput input)
    {
      #region Validaciones
      var tenantId = AbpSession.TenantId ?? 1;
      ValidateInputDto(input);
      #endregion
      if (await _repositorioRepository.CountAsync(x => x.Id == input.RepositorioId && x.TenantId == tenantId) == 0)
        throw new UserFriendlyException(L("RepositorioNotFoundErrorMessage"));
      RepositorioColumna columna;
      if (input.Id.HasValue)
      {
        if (await _repositorioColumnaRepository.CountAsync(x => x.Id == input.Id && x.TenantId == tenantId) == 0)
          throw new UserFriendlyException(L("RepositorioColumnaNotFoundErrorMessage"));
        // Excluding the column's own Id lets it keep its Titulo. Any other column of the same
        // repository with that Titulo is a duplicate.
        var repositorioColumna = await _repositorioColumnaRepository.FirstOrDefaultAsync(x => x.Titulo == input.Titulo && x.RepositorioId == input.RepositorioId && x.Id != input.Id && x.TenantId == tenantId);
        if (repositorioColumna != null)
          throw new UserFriendlyException(L("RepositorioColumnaAlreadyExistsErrorMessage"));

        columna = ObjectMapper.Map<RepositorioColumna>(input);
        columna.TenantId = tenantId;
        columna = await _repositorioColumnaRepository.UpdateAsync(columna);
      }
      else
      {
        // For a new column, any column of the repository with the same Titulo blocks the insert.
        var repositorioColumna = await _repositorioColumnaRepository.FirstOrDefaultAsync(x => x.Titulo == input.Titulo && x.RepositorioId == input.RepositorioId && x.TenantId == tenantId);
        if (repositorioColumna != null)
          throw new UserFriendlyException(L("RepositorioColumnaAlreadyExistsErrorMessage"));

        columna = ObjectMapper.Map<RepositorioColumna>(input);
        columna.TenantId = tenantId;
        columna = await _repositorioColumnaRepository.InsertAsync(columna);
      }
      await CurrentUnitOfWork.SaveChangesAsync();

      return ObjectMapper.Map<RepositorioColumnaDto>(columna);
    }
    /// <summary>
    /// Permanently deletes one column. Constraint failures on save are reported with the column's
    /// constraint message.
    /// </summary>
    public async Task DeleteRepositorioColumna(EntityDto input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var columna = await _repositorioColumnaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (columna == null)
        throw new UserFriendlyException(L("RepositorioColumnaDeleteErrorMessage"));
      try
      {
        await _repositorioColumnaRepository.HardDeleteAsync(columna);
        await CurrentUnitOfWork.SaveChangesAsync();
      }
      catch (DbUpdateException ex)
      {
        if (ex.IsConstraintException())
          throw new UserFriendlyException(L("RepositorioColumnaDeleteConstraintErrorMessage"));
        ex.ReThrow();
      }
    }
    /// <summary>
    /// Returns one column of the tenant as a DTO, or raises the not-found message.
    /// </summary>
    public async Task<RepositorioColumnaDto> GetRepositorioColumnaForEdit(EntityDto input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var repositorioColumna = await _repositorioColumnaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (repositorioColumna == null)
        throw new UserFriendlyException(L("RepositorioColumnaNotFoundErrorMessage"));
      return ObjectMapper.Map<RepositorioColumnaDto>(repositorioColumna);
    }
    #endregion
    #region Tipo Descripcion
    /// <summary>
    /// Insert-or-update for description types, with Titulo unique per EmpresaId inside the tenant.
    /// On update the duplicate query excludes the type's own Id.
    /// </summary>
    public async Task<TipoDescripcionDto> CreateOrUpdateTipoDescripcion(TipoDescripcionEditInput input)
    {
      #region Validaciones
      var tenantId = AbpSession.TenantId ?? 1;
      ValidateInputDto(input);
      #endregion
      TipoDescripcion tipoDescripcion;
      if (input.Id.HasValue)
      {
        #region
        if (await _tipoDescriptionRepository.CountAsync(x => x.Id == input.Id && x.TenantId == tenantId) == 0)
          throw new UserFriendlyException(L("TipoDescripcionNotFoundErrorMessage"));
        var tipoDescripcionExistente = await _tipoDescriptionRepository.FirstOrDefaultAsync(x => x.Titulo == input.Titulo && x.EmpresaId == input.EmpresaId && x.Id != input.Id && x.TenantId == tenantId);
        if (tipoDescripcionExistente != null)
          throw new UserFriendlyException(L("TipoDescripcionAlreadyExistsErrorMessage"));
        #endregion
        tipoDescripcion = ObjectMapper.Map<TipoDescripcion>(input);
        tipoDescripcion.TenantId = tenantId;
        tipoDescripcion = await _tipoDescriptionRepository.UpdateAsync(tipoDescripcion);
      }
      else
      {
        #region
        var tipoDescripcionExistente = await _tipoDescriptionRepository.FirstOrDefaultAsync(x => x.Titulo == input.Titulo && x.EmpresaId == input.EmpresaId && x.TenantId == tenantId);
        if (tipoDescripcionExistente != null)
          throw new UserFriendlyException(L("TipoDescripcionAlreadyExistsErrorMessage"));
        #endregion
        tipoDescripcion = ObjectMapper.Map<TipoDescripcion>(input);
        tipoDescripcion.TenantId = tenantId;
        tipoDescripcion = await _tipoDescriptionRepository.InsertAsync(tipoDescripcion);
      }
      await CurrentUnitOfWork.SaveChangesAsync();
      return ObjectMapper.Map<TipoDescripcionDto>(tipoDescripcion);
    }
    /// <summary>
    /// Deletes a description type and every item whose TipoDescripcionId refers to it. Items go
    /// first and everything is committed in one save, as in DeleteRepositorio.
    /// </summary>
    public async Task DeleteTipoDescripcion(EntityDto input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var tipoDescripcion = await _tipoDescriptionRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (tipoDescripcion == null)
        throw new UserFriendlyException(L("TipoDescripcionDeleteErrorMessage"));
      var items = await _itemDescripcionRepository.GetAllListAsync(x => x.TipoDescripcionId == tipoDescripcion.Id);
      try
      {
        foreach (var item in items)
        {
          await _itemDescripcionRepository.HardDeleteAsync(item);
        }
        await _tipoDescriptionRepository.HardDeleteAsync(tipoDescripcion);
        await CurrentUnitOfWork.SaveChangesAsync();
      }
      catch (DbUpdateException ex)
      {
        if (ex.IsConstraintException())
          throw new UserFriendlyException(L("TipoDescripcionDeleteConstraintErrorMessage"));
        ex.ReThrow();
      }
    }
    /// <summary>
    /// Only TipoDescripcion is set on the output, in edit-input shape. The items of the type are
    /// not loaded here.
    /// </summary>
    public async Task<TipoDescripcionEditOutput> GetTipoDescripcionForEdit(EntityDto input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var tipoDescripcion = await _tipoDescriptionRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (tipoDescripcion == null)
        throw new UserFriendlyException(L("TipoDescripcionNotFoundErrorMessage"));
      var result = new TipoDescripcionEditOutput
      {
        TipoDescripcion = ObjectMapper.Map<TipoDescripcionEditInput>(tipoDescripcion),
      };
      return result;
    }
    /// <summary>
    /// Exposed as POST. Pages through the tenant's description types of all companies, with an
    /// optional substring filter on Titulo, counting before paging as GetItemsDescripcion does.
    /// </summary>
    [HttpPost]
    public async Task<PagedResultDto<TipoDescripcionDto>> GetTiposDescripcion(TiposDescripcionInput input)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var query = _tipoDescriptionRepository.GetAll().Where(p => p.TenantId == tenantId).WhereIf(!input.Filter.IsNullOrEmpty(), p => p.Titulo.Contains(input.Filter));
      var count = await query.CountAsync();
      var tiposDescripcion = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();
      return new PagedResultDto<TipoDescripcionDto>(count, ObjectMapper.Map<List<TipoDescripcionDto>>(tiposDescripcion));
    }
    /// <summary>
    /// Unpaged list of one company's types, sorted by Titulo. Unlike GetTiposDescripcion, it takes
    /// no filter.
    /// </summary>
    public async Task<ListResultDto<TipoDescripcionDto>> GetTiposDescripcionPorEmpresa(long empresaId)
    {
      var tenantId = AbpSession.TenantId ?? 1;
      var tiposDescripcion = await _tipoDescriptionRepository.GetAll().Where(p => p.TenantId == tenantId && p.EmpresaId == empresaId).OrderBy(p => p.Titulo).ToListAsync();
      return new ListResultDto<TipoDescripcionDto>(ObjectMapper.Map<List<TipoDescripcionDto>>(tiposDescripcion));
    }
    #endregion
   
    #region Validaciones
    /// <summary>
    /// TipoDescripcionId must be positive and Leyenda non-empty. Each failure throws before any
    /// database access.
    /// </summary>
    private void ValidateInputDto(ItemDescripcionEditInput input)
    {
      if (input.TipoDescripcionId <= 0)
        throw new UserFriendlyException(L("ItemDescripcionTipoDescripcionIdRequiredMessage"));
      if (input.Leyenda.IsNullOrEmpty())
        throw new UserFriendlyException(L("ItemDescripcionLeyendaRequiredMessage"));
    }
    /// <summary>
    /// Requires a positive EmpresaId and a non-empty Descripcion, checked in that order.
    /// </summary>
    private void ValidateInputDto(RepositorioEditInput input)
    {
      if (input.EmpresaId <= 0)
        throw new UserFriendlyException(L("EmpresaRequiredErrorMessage"));
      if (input.Descripcion.IsNullOrEmpty())
        throw new UserFriendlyException(L("RepositorioDescripcionRequiredErrorMessage"));
    }
    /// <summary>
    /// Checks a column definition. After the common checks, the rules depend on whether the column
    /// is linked to a description type and on its TipoDato.
    /// </summary>
    private void ValidateInputDto(RepositorioColumnaEditInput input)
    {
      if (input.RepositorioId <= 0)
        throw new UserFriendlyException(L("RepositorioColumnaRepositorioIdRequiredMessage"));
      if (input.Titulo.IsNullOrEmpty())
        throw new UserFriendlyException(L("RepositorioColumnaTituloRequiredMessage"));
      // A column tied to a description type must have TipoDato Descripcion, and none of the
      // numeric or character checks apply to it.
      if (input.TipoDescripcionId != null)
      {
        if (input.TipoDato != DataType2.Descripcion)
          throw new UserFriendlyException(L("RepositorioColumnaTipoDatoInvalidMessage"));
      }
      else
      {
        // Numeric columns need a Precision and an Escala below it. Precision 10 with Escala 2
        // passes, while Escala 10 with Precision 10 fails, as does a missing Escala.
        if (input.TipoDato == DataType2.Numerico)
        {
          if (input.Precision == null)
            throw new UserFriendlyException(L("RepositorioColumnaPrecisionRequiredMessage"));
          if (input.Escala == null || input.Escala >= input.Precision)
            throw new UserFriendlyException(L("RepositorioColumnaEscalaInvalidMessage"));
        }
        else if (input.TipoDato == DataType2.Caracter)
        {
          // For Alfabetico data the length is required and must lie in 1..4000, so 0, 4001 or null
          // are refused.
          if (input.TipoInformacion == DataKind.Alfabetico)
          {
            if (input.LongitudCaracter == null || input.LongitudCaracter <= 0 || input.LongitudCaracter > 4000)
              throw new UserFriendlyException(L("RepositorioColumnaLongitudCaracterInvalidMessage"));
          }
          else
          {
            // Other kinds of character data may leave the length null, but a given length must
            // still lie in 1..4000, e.g. 5000 is refused.
            if (input.LongitudCaracter != null && (input.LongitudCaracter <= 0 || input.LongitudCaracter > 4000))
              throw new UserFriendlyException(L("RepositorioColumnaLongitudCaracterInvalidMessage"));
          }
        }
      }
    }
    /// <summary>
    /// Requires a positive EmpresaId and a non-empty Titulo, checked in that order.
    /// </summary>
    private void ValidateInputDto(TipoDescripcionEditInput input)
    {
      if (input.EmpresaId <= 0)
        throw new UserFriendlyException(L("EmpresaRequiredErrorMessage"));
      if (input.Titulo.IsNullOrEmpty())
        throw new UserFriendlyException(L("TipoDescripcionTituloRequiredErrorMessage"));
    }
    #endregion


  }
}
