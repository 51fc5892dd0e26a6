using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Esta clase se encarga de gestionar la composición societaria de las personas.
    /// </summary>
    [MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    public class CorporateStructureApplicationService : ComplianceAppServiceBase, ICorporateStructureApplicationService
    {
        /// <summary>
        /// Repositorio para procesar datos de la entidad <see cref="IdentificationType"/>.
        /// </summary>
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;

        /// <summary>
        /// Repositorio para procesar datos de la entidad <see cref="Descriptive"/>.
        /// </summary>
        private readonly IRepository<Descriptive, long> _descriptiveRepository;

        /// <summary>
        /// Repositorio para procesar datos de la entidad <see cref="Empresa"/>.
        /// </summary>
        private readonly IRepository<Empresa> _empresaRepository;

        /// <summary>
        /// Repositorio para procesar datos de la entidad <see cref="Person"/>.
        /// </summary>
        private readonly IRepository<Person, long> _personRepository;

        /// <summary>
        /// Repositorio para procesar datos de la entidad <see cref="Customers.Customer"/>.
        /// </summary>
        private readonly IRepository<Customers.Customer, long> _customerRepository;

        /// <summary>
        /// Repositorio para procesar datos de la entidad <see cref="Suppliers.Supplier"/>.
        /// </summary>
        private readonly IRepository<Suppliers.Supplier, long> _supplierRepository;

        /// <summary>
        /// Repositorio para procesar datos de la entidad <see cref="Structures.CorporateStructure"/>.
        /// </summary>
        private readonly IRepository<Structures.CorporateStructure, long> _corporateStructureRepository;

        /// <summary>
        /// Constructor que inicializa una nueva instancia de la clase <see cref="CorporateStructureApplicationService"/>.
        /// </summary>
        /// <param name="identificationTypeRepository">Repositorio para procesar datos de la entidad <see cref="IdentificationType"/>.</param>
        /// <param name="descriptiveRepository">Repositorio para procesar datos de la entidad <see cref="Descriptive"/>.</param>
        /// <param name="empresaRepository">Repositorio para procesar datos de la entidad <see cref="Empresa"/>.</param>
        /// <param name="personRepository">Repositorio para procesar datos de la entidad <see cref="Person"/>.</param>
        /// <param name="customerRepository">Repositorio para procesar datos de la entidad <see cref="Customers.Customer"/>.</param>
        /// <param name="supplierRepository">Repositorio para procesar datos de la entidad <see cref="Suppliers.Supplier"/>.</param>
        /// <param name="corporateStructureRepository">Repositorio para procesar datos de la entidad <see cref="Structures.CorporateStructure"/>.</param>
        public CorporateStructureApplicationService(
            IRepository<IdentificationType, long> identificationTypeRepository,
            IRepository<Descriptive, long> descriptiveRepository,
            IRepository<Empresa> empresaRepository,
            IRepository<Person, long> personRepository,
            IRepository<Customers.Customer, long> customerRepository,
            IRepository<Suppliers.Supplier, long> supplierRepository,
            IRepository<Structures.CorporateStructure, long> corporateStructureRepository)
        {
            LocalizationSourceName = "People";
            _identificationTypeRepository = identificationTypeRepository;
            _descriptiveRepository = descriptiveRepository;
            _empresaRepository = empresaRepository;
            _personRepository = personRepository;
            _customerRepository = customerRepository;
            _supplierRepository = supplierRepository;
            _corporateStructureRepository = corporateStructureRepository;
        }

        /// <summary>
        /// Crea o actualiza datos relativos a la composición societaria.
        /// </summary>
        /// <param name="input">Datos de composición societaria.</param>
        /// <returns>Proceso asincrónico en ejecución.</returns>
        [AbpAuthorize("People.Permissions.CorporateStrucure.Edit", "People.Permissions.Suppliers.External")]
        public async Task CreateOrUpdateCorporateStructure(Structures.CorporateStructureEditInput input)
        {
            // ***********************************
            // *** Validaciones de persona jurídica
            // ***********************************
            int tenantId = GetCurrentTenantIdOrCrash();
            var personaJuridica = await _personRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.PersonaJuridicaId);
            if (personaJuridica == null || personaJuridica.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("CorporateStructure.Val.PersonaJuridicaNotFound"));
            }

            // *****************
            // *** Actualización
            // *****************
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                if (input.Id != null)
                    // *** Actualización de los datos de una estructura societaria existente
                {
                    Structures.CorporateStructure cs = await _corporateStructureRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
                    if (cs == null || cs.TenantId != tenantId)
                    {
                        throw new UserFriendlyException(L("CorporateStructure.Val.NotFound"));
                    }

                    // *** Determina la posibilidad de editar a una personas
                    bool isEditable = !await _customerRepository.GetAll().AnyAsync(x => x.PersonId == cs.RelatedPersonId);
                    if (isEditable)
                    {
                        isEditable = !await _supplierRepository.GetAll().AnyAsync(x => x.PersonId == cs.RelatedPersonId);
                    }

                    // *** Si es editable actualiza los datos de la persona relacionada
                    if (isEditable)
                    {
                        Person relatedPerson = await _personRepository.FirstOrDefaultAsync(x => x.Id == cs.RelatedPersonId);
                        relatedPerson.Name = input.RelatedPersonName;
                        relatedPerson.PersonType = input.RelatedPersonType;
                        relatedPerson.IdTributaria = input.RelatedPersonIdTributaria;

                        await _personRepository.UpdateAsync(relatedPerson);
                    }
                    else
                    {
                        await TrySetSystemLastModificationTypeOfRelatedEntitiesAsync(cs.RelatedPersonId);
                    }

                    // *** Actualiza los datos de la relación societaria
                    cs.TipoNominaId = input.TipoNominaId;
                    cs.CantidadCuotas = input.CantidadCuotas;
                    cs.CantidadAcciones = input.CantidadAcciones;
                    cs.PorcentajeAcciones = input.PorcentajeAcciones;
                    cs.PorcentajeCapital = input.PorcentajeCapital;
                    cs.PorcentajeVotos = input.PorcentajeVotos;
                    cs.CotizaEnBolsa = input.CotizaEnBolsa;
                    cs.TipoPersonaControlanteId = input.TipoPersonaControlanteId;
                    cs.TipoSociedadId = input.TipoSociedadId;
                    cs.TipoSocioId = input.TipoSocioId;
                    cs.TipoRelacionId = input.TipoRelacionId;
                    cs.LugarEstablecimiento = input.LugarEstablecimiento;
                    cs.DeclaracionFacta = input.DeclaracionFacta;
                    cs.DeclaracionSsoo = input.DeclaracionSsoo;
                    cs.DeclaracionCrs = input.DeclaracionCrs;
                    cs.DeclaracionPep = input.DeclaracionPep;
                    cs.ResidenciaDistintasJurisdicciones = input.ResidenciaDistintasJurisdicciones;
                    cs.Comentarios = input.Comentarios;

                    await _corporateStructureRepository.UpdateAsync(cs);
                }
                else
                if (input.RelatedPersonId <= 0)
                    // *** Inserción de una nueva estructura y una nueva persona relacionada
                {
                    long personId = await _personRepository.InsertAndGetIdAsync(new Person
                    {
                        TenantId = tenantId,
                        Identification = input.RelatedPersonIdentification,
                        IdentificationTypeId = input.RelatedPersonIdentificationTypeId,
                        EmpresaId = input.RelatedPersonEmpresaId,
                        Name = input.RelatedPersonName,
                        PersonType = input.RelatedPersonType,
                        IdTributaria = input.RelatedPersonIdTributaria,
                    });

                    await _corporateStructureRepository.InsertAsync(new Structures.CorporateStructure
                    {
                        TenantId = tenantId,
                        PersonaJuridicaId = input.PersonaJuridicaId,
                        RelatedPersonId = personId,
                        ParentId = input.ParentId,
                        TipoNominaId = input.TipoNominaId,
                        CantidadCuotas = input.CantidadCuotas,
                        CantidadAcciones = input.CantidadAcciones,
                        PorcentajeAcciones = input.PorcentajeAcciones,
                        PorcentajeCapital = input.PorcentajeCapital,
                        PorcentajeVotos = input.PorcentajeVotos,
                        CotizaEnBolsa = input.CotizaEnBolsa,
                        TipoPersonaControlanteId = input.TipoPersonaControlanteId,
                        TipoSociedadId = input.TipoSociedadId,
                        TipoSocioId = input.TipoSocioId,
                        TipoRelacionId = input.TipoRelacionId,
                        LugarEstablecimiento = input.LugarEstablecimiento,
                        DeclaracionFacta = input.DeclaracionFacta,
                        DeclaracionSsoo = input.DeclaracionSsoo,
                        DeclaracionCrs = input.DeclaracionCrs,
                        DeclaracionPep = input.DeclaracionPep,
                        ResidenciaDistintasJurisdicciones = input.ResidenciaDistintasJurisdicciones,
                        Comentarios = input.Comentarios,
                    });
                }
                else
                    // *** Inserción de una nueva estructura con una persona existente
                {
                    if (input.PersonaJuridicaId == input.RelatedPersonId)
                    {
                        throw new UserFriendlyException(L("CorporateStructure.Val.SamePerson"));
                    }

                    // Verifica si el registro ya existe pero fue eliminado con anterioridad
                    Structures.CorporateStructure cs = await _corporateStructureRepository.FirstOrDefaultAsync(x =>
                        x.PersonaJuridicaId == input.PersonaJuridicaId
                        && x.RelatedPersonId == input.RelatedPersonId
                        && x.ParentId == input.ParentId
                        && x.TenantId == tenantId);

                    if (cs != null)
                    {
                        if (cs.IsDeleted)
                        {
                            // *** Si existe y fue eliminado, lo restaura y actualiza
                            cs.IsDeleted = false;
                            cs.DeletionTime = null;
                            cs.DeleterUserId = null;

                            cs.TipoNominaId = input.TipoNominaId;
                            cs.CantidadCuotas = input.CantidadCuotas;
                            cs.CantidadAcciones = input.CantidadAcciones;
                            cs.PorcentajeAcciones = input.PorcentajeAcciones;
                            cs.PorcentajeCapital = input.PorcentajeCapital;
                            cs.PorcentajeVotos = input.PorcentajeVotos;
                            cs.CotizaEnBolsa = input.CotizaEnBolsa;
                            cs.TipoPersonaControlanteId = input.TipoPersonaControlanteId;
                            cs.TipoSociedadId = input.TipoSociedadId;
                            cs.TipoSocioId = input.TipoSocioId;
                            cs.TipoRelacionId = input.TipoRelacionId;
                            cs.LugarEstablecimiento = input.LugarEstablecimiento;
                            cs.DeclaracionFacta = input.DeclaracionFacta;
                            cs.DeclaracionSsoo = input.DeclaracionSsoo;
                            cs.DeclaracionCrs = input.DeclaracionCrs;
                            cs.DeclaracionPep = input.DeclaracionPep;
                            cs.ResidenciaDistintasJurisdicciones = input.ResidenciaDistintasJurisdicciones;
                            cs.Comentarios = input.Comentarios;

                            await _corporateStructureRepository.UpdateAsync(cs);
                        }
                        else
                        {
                            // *** En caso contrario, muestra un mensaje de error
                            throw new UserFriendlyException(L("CorporateStructure.Val.Duplicated"));
                        }
                    }
                    else
                    {
                        
                        // *** Inserta la estructura en el contenido
                        await _corporateStructureRepository.InsertAsync(new Structures.CorporateStructure
                        {
                            TenantId = tenantId,
                            PersonaJuridicaId = input.PersonaJuridicaId,
                            RelatedPersonId = input.RelatedPersonId,
                            ParentId = input.ParentId,
                            TipoNominaId = input.TipoNominaId,
                            CantidadCuotas = input.CantidadCuotas,
                            CantidadAcciones = input.CantidadAcciones,
                            PorcentajeAcciones = input.PorcentajeAcciones,
                            PorcentajeCapital = input.PorcentajeCapital,
                            PorcentajeVotos = input.PorcentajeVotos,
                            CotizaEnBolsa = input.CotizaEnBolsa,
                            TipoPersonaControlanteId = input.TipoPersonaControlanteId,
                            TipoSociedadId = input.TipoSociedadId,
                            TipoSocioId = input.TipoSocioId,
                            TipoRelacionId = input.TipoRelacionId,
                            LugarEstablecimiento = input.LugarEstablecimiento,
                            DeclaracionFacta = input.DeclaracionFacta,
                            DeclaracionSsoo = input.DeclaracionSsoo,
                            DeclaracionCrs = input.DeclaracionCrs,
                            DeclaracionPep = input.DeclaracionPep,
                            ResidenciaDistintasJurisdicciones = input.ResidenciaDistintasJurisdicciones,
                            Comentarios = input.Comentarios,
                        });
                    }

                    bool isEditable = !await _customerRepository.GetAll().AnyAsync(x => x.PersonId == input.RelatedPersonId);
                    if (isEditable)
                    {
                        isEditable = !await _supplierRepository.GetAll().AnyAsync(x => x.PersonId == input.RelatedPersonId);
                    }

                    if (!isEditable)
                    {
                        await TrySetSystemLastModificationTypeOfRelatedEntitiesAsync(input.RelatedPersonId);
                    }
                    else
                    {
                        Person relatedPerson = await _personRepository.FirstOrDefaultAsync(x => x.Id == input.RelatedPersonId);
                        relatedPerson.Name = input.RelatedPersonName;
                        relatedPerson.PersonType = input.RelatedPersonType;
                        relatedPerson.IdTributaria = input.RelatedPersonIdTributaria;

                        await _personRepository.UpdateAsync(relatedPerson);
                    }
                }
            }
            await TrySetSystemLastModificationTypeOfRelatedEntitiesAsync(personaJuridica.Id);

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Elimina datos relativos a la composición societaria.
        /// </summary>
        /// <param name="input">Datos de la estructura societaria a eliminar.</param>
        /// <returns>Proceso asincrónico en ejecución.</returns>
        [HttpPost]
        [AbpAuthorize("People.Permissions.CorporateStrucure.Edit", "People.Permissions.Suppliers.External")]
        public async Task DeleteCorporateStructure(EntityDto<long> input)
        {
            // ***********************************
            // *** Inicializa el contexto
            // ***********************************
            int tenantId = GetCurrentTenantIdOrCrash();
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {

                // ********************
                // *** Ejecuta el borrado
                // ********************
                Structures.CorporateStructure cs = await _corporateStructureRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
                if (cs == null || cs.TenantId != tenantId)
                {
                    throw new UserFriendlyException(L("CorporateStructure.Val.NotFound"));
                }

                await DeleteCorporateStructureChildrenAsync(cs);

                try
                {
                    // *** Intenta eliminar de manera física, si genera un error de constraint
                    // *** entonces el registro es eliminado de forma lógica, en caso contrario a la excepción.
                    await _corporateStructureRepository.HardDeleteAsync(cs);
                    await CurrentUnitOfWork.SaveChangesAsync();
                }
                catch (DbUpdateException ex)
                {
                    if (ex.IsConstraintException())
                    {
                        await _corporateStructureRepository.DeleteAsync(cs);
                    }
                    else
                    {
                        throw;
                    }
                }

                await TrySetSystemLastModificationTypeOfRelatedEntitiesAsync(cs.PersonaJuridicaId);
                await TrySetSystemLastModificationTypeOfRelatedEntitiesAsync(cs.RelatedPersonId);
            }
        }

        /// <summary>
        /// Elimina de forma recursiva las estructuras hereditarias asociadas a un organigrama.
        /// </summary>
        /// <param name="cs">Estructura a eliminar.</param>
        /// <returns>Proceso asincrónico en ejecución.</returns>
        private async Task DeleteCorporateStructureChildrenAsync(Structures.CorporateStructure cs)
        {
            List<Structures.CorporateStructure> children = await _corporateStructureRepository.GetAll()
                .Where(x => x.ParentId == cs.Id)
                .ToListAsync();

            foreach (Structures.CorporateStructure child in children)
            {
                // *** Elimina primero los hijos del item
                await DeleteCorporateStructureChildrenAsync(child);

                // *** Elimina el item
                try
                {
                    // *** Intenta eliminar de manera física, si genera un error de constraint
                    // *** entonces el registro es eliminado de forma lógica, en caso contrario a la excepción.
                    await _corporateStructureRepository.HardDeleteAsync(child);
                    await CurrentUnitOfWork.SaveChangesAsync();
                }
                catch (DbUpdateException ex)
                {
                    if (ex.IsConstraintException())
                    {
                        await _corporateStructureRepository.DeleteAsync(child);
                    }
                    else
                    {
                        throw;
                    }
                }

                await TrySetSystemLastModificationTypeOfRelatedEntitiesAsync(child.PersonaJuridicaId);
                await TrySetSystemLastModificationTypeOfRelatedEntitiesAsync(child.RelatedPersonId);
            }
        }

        /// <summary>
        /// Busca una persona a partir de un nro. de identificación.
        /// </summary>
        /// <param name="input">Datos de identificación.</param>
        /// <returns>Resultado de la operación.</returns>
        [HttpPost]
        [AbpAuthorize("People.Permissions.CorporateStrucure.Edit", "People.Permissions.Suppliers.External")]
        public async Task<Structures.CorporateSructureEditorFindPersonResult> FindPersonByIdentification(FindPersonInput input)
        {
            // ***********************************
            // *** Inicializa el contexto
            // ***********************************
            int tenantId = GetCurrentTenantIdOrCrash();
            var spbeS = await SettingManager.GetSettingValueForTenantAsync("People.SharePeopleBetweenEmpresas", tenantId);
            bool.TryParse(spbeS ?? "", out bool spbe);

            Person person = null;
            if (spbe)
            {
                person = await _personRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x =>
                    x.Identification == input.Identification
                    && x.IdentificationTypeId == input.IdentificationTypeId
                    && x.EmpresaId == null
                    && x.TenantId == tenantId);
            }
            else
            {
                person = await _personRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x =>
                    x.Identification == input.Identification
                    && x.IdentificationTypeId == input.IdentificationTypeId
                    && x.EmpresaId == input.EmpresaId
                    && x.TenantId == tenantId);
            }

            var response = new Structures.CorporateSructureEditorFindPersonResult
            {
                Person = person != null ? ObjectMapper.Map<PersonDto2>(person) : null,
            };

            if (person != null)
            {
                bool isEditable = !await _customerRepository.GetAll().AnyAsync(x => x.PersonId == person.Id);
                if (isEditable)
                {
                    isEditable = !await _supplierRepository.GetAll().AnyAsync(x => x.PersonId == person.Id);
                }
                response.IsPersonDataEditable = isEditable;
            }

            return response;
        }

        /// <summary>
        /// Obtiene el DTO de edición de una composición societaria.
        /// </summary>
        /// <param name="input">Identificador de la estructura seleccionada.</param>
        /// <returns>Dto de edición de una estructura.</returns>
        [HttpGet]
        [AbpAuthorize("People.Permissions.CorporateStrucure.Edit", "People.Permissions.Suppliers.External")]
        public async Task<Structures.CorporateStructureEditDto> GetCorporateStructureForEdit(EntityDto<long> input)
        {
            // ***********************************
            // *** Inicializa el contexto
            // ***********************************
            bool isPersonDataEditable = true;
            Structures.CorporateStructureEditInput dto = null;
            int tenantId = GetCurrentTenantIdOrCrash();

            // ***********************************
            // *** Recupera los datos indicados
            // ***********************************
            if (input.Id > 0)
            {
                // *** Recupera los datos de la entidad
                // =============================================================
                Structures.CorporateStructure cs = await _corporateStructureRepository
                    .GetAll()
                    .AsNoTracking()
                    .Include(p => p.RelatedPerson)
                    .FirstOrDefaultAsync(x => x.Id == input.Id);

                // *** Valida los datos recuperados
                // =============================================================
                if (cs == null || cs.TenantId != tenantId)
                {
                    throw new UserFriendlyException(L("CorporateStructure.Val.NotFound"));
                }

                // *** Formatea el retorno
                dto = ObjectMapper.Map<Structures.CorporateStructureEditInput>(cs);
                dto.RelatedPersonIdentification = cs.RelatedPerson.Identification;
                dto.RelatedPersonIdentificationTypeId = cs.RelatedPerson.IdentificationTypeId;
                dto.RelatedPersonEmpresaId = cs.RelatedPerson.EmpresaId;
                dto.RelatedPersonName = cs.RelatedPerson.Name;
                dto.RelatedPersonType = cs.RelatedPerson.PersonType;
                dto.RelatedPersonIdTributaria = cs.RelatedPerson.IdTributaria;

                // *** Determina la posibilidad de editar a una personas
                isPersonDataEditable = !await _customerRepository.GetAll().AnyAsync(x => x.PersonId == cs.RelatedPersonId);
                if (isPersonDataEditable)
                {
                    isPersonDataEditable = !await _supplierRepository.GetAll().AnyAsync(x => x.PersonId == cs.RelatedPersonId);
                }
            }

            var spbeS = await SettingManager.GetSettingValueForTenantAsync("People.SharePeopleBetweenEmpresas", tenantId);
            bool.TryParse(spbeS ?? "", out bool spbe);

            var identificationTypes = await _identificationTypeRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .ToArrayAsync();

            Empresa[] empresas = null;
            if (!spbe)
            {
                empresas = await _empresaRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Name)
                    .ToArrayAsync();
            }

            var tiposNomina = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoNomina" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            var tiposPersonaControlante = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoPersonaControlante" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            var tiposSociedad = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoSociedad" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            var tiposSocio = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoSocio" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            var tiposRelacion = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoRelacion" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            // ***********************************
            // *** Procesa el resultado
            // ***********************************
            return new Structures.CorporateStructureEditDto
            {
                Item = dto,
                IsPersonDataEditable = isPersonDataEditable,
                SharedPeopleBetweenEmpresas = spbe,
                IdentificationTypes = ObjectMapper.Map<IdentificationTypeDto[]>(identificationTypes),
                Empresas = empresas != null ? ObjectMapper.Map<EmpresaDto[]>(empresas) : Array.Empty<EmpresaDto>(),
                TiposNomina = ObjectMapper.Map<DescriptiveDto[]>(tiposNomina),
                TiposPersonaControlante = ObjectMapper.Map<DescriptiveDto[]>(tiposPersonaControlante),
                TiposSociedad = ObjectMapper.Map<DescriptiveDto[]>(tiposSociedad),
                TiposSocio = ObjectMapper.Map<DescriptiveDto[]>(tiposSocio),
                TiposRelacion = ObjectMapper.Map<DescriptiveDto[]>(tiposRelacion)
            };
        }

        /// <summary>
        /// Obtiene un listado con las estructuras organizacionales de una empresa.
        /// </summary>
        /// <param name="personaJuridicaId">Identificador de la organización cuyo organigrama se desea encontrar.</param>
        /// <returns>Listado de las estructuras organizacionales.</returns>
        [HttpGet]
        [AbpAuthorize("People.Permissions.CorporateStrucure.Edit", "People.Permissions.Suppliers.External")]
        public async Task<Structures.CorporateStructureDto[]> GetCorporateStructureForList(long personaJuridicaId)
        {
            // ***********************************
            // *** Inicializa el contexto
            // ***********************************
            int tenantId = GetCurrentTenantIdOrCrash();

            // *** Obtiene los datos de la persona jurídica
            // ===================================================
            Person personaJuridica = await _personRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == personaJuridicaId);

            // *** Verifica si coincide la organización con entidad de referencia
            // ===================================================
            if (personaJuridica == null || personaJuridica.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("CorporateStructure.Val.NotFound"));
            }

            // *** Verifica si es una persona juridica
            // ===================================================
            if (personaJuridica.PersonType != PersonType.Juridica)
            {
                throw new UserFriendlyException(L("CorporateStructure.Val.InvalidPersonType"));
            }

            // *** Recupera la lista de estructuras con los datos de la persona relacionada
            // ===================================================
            Structures.CorporateStructure[] corporateStructure = await _corporateStructureRepository
                .GetAll()
                .AsNoTracking()
                .Include(p => p.RelatedPerson)
                .ThenInclude(p => p.IdentificationType)
                .Include(p => p.TipoNomina)
                .Where(x => x.PersonaJuridicaId == personaJuridica.Id)
                .ToArrayAsync();

            return ObjectMapper.Map<Structures.CorporateStructureDto[]>(corporateStructure.OrderBy(x => x.RelatedPerson.Name));
        }

        /// <summary>
        /// Obtiene información relativa a las organizaciones donde se es parte de una estructura societaria.
        /// </summary>
        /// <param name="relatedPersonId">Identificador de la persona cuya membresía se desea verificar.</param>
        /// <returns>Datos de membresía de ina persona.</returns>
        [HttpGet]
        [AbpAuthorize("People.Permissions.CorporateStrucure.Edit", "People.Permissions.Suppliers.External")]
        public async Task<Structures.CorporateStructureMembershipDto> GetRelatedPersonMembership(long relatedPersonId)
        {
            // ***********************************
            // *** Inicializa el contexto
            // ***********************************
            int tenantId = GetCurrentTenantIdOrCrash();

            // *** Obtiene los datos de la persona relacionada
            // ===================================================
            Person relatedPerson = await _personRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == relatedPersonId);

            // *** Verifica si coincide la organización con entidad de referencia
            // ===================================================
            if (relatedPerson == null || relatedPerson.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("Person.Msg.NotFound"));
            }

            // *** Recupera la lista de estructuras con los datos de la persona jurídica
            // ===================================================
            Structures.CorporateStructure[] personMemberships = await _corporateStructureRepository
                .GetAll()
                .AsNoTracking()
                .Include(p => p.PersonaJuridica)
                .Include(p => p.TipoNomina)
                .Where(x => x.RelatedPersonId == relatedPerson.Id)
                .ToArrayAsync();

            return new Structures.CorporateStructureMembershipDto
            {
                RelatedPerson = ObjectMapper.Map<PersonDto2>(relatedPerson),
                PersonMemberships = ObjectMapper.Map<Structures.CorporateStructureDto[]>(personMemberships.OrderBy(x => x.PersonaJuridica.Name))
            };
        }

        /// <summary>
        /// Intenta modificar los datos de seguimiento de una persona. Deberá determinar si la persona no pertenece a ninguna entidad y conforme a ello,
        /// actualizar la fecha de modificación del sistema. 
        /// </summary>
        /// <remarks>
        /// Esta implementación revisa únicamente 2 entidades de manera acotada: 
        /// - Cliente (<see cref="Customers.Customer"/>).<br/>
        /// - Proveedor (<see cref="Suppliers.Supplier"/>).
        /// </remarks>
        /// <param name="personId">Identificador de la persona que fue modificada.</param>
        /// <returns>Proceso asincrónico en ejecución.</returns>
        private async Task TrySetSystemLastModificationTypeOfRelatedEntitiesAsync(long personId)
        {
            Customers.Customer customer = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == personId);
            if (customer != null)
            {
                customer.SystemLastModificationTime = Abp.Timing.Clock.Now.Truncate();
                await _customerRepository.UpdateAsync(customer);
            }

            Suppliers.Supplier supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.PersonId == personId);
            if (supplier != null)
            {
                supplier.SystemLastModificationTime = Abp.Timing.Clock.Now.Truncate();
                await _supplierRepository.UpdateAsync(supplier);
            }
        }
    }
}
