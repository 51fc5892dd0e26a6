/*
 * Registers AutoMapper maps between the module's entities and their DTOs and edit inputs, then
 * adds dashboard maps to the same configuration. Each map is one-directional. Entity-to-Dto maps
 * serve reads, and EditInput-to-entity maps apply submitted edits.
 */
using AutoMapper;
using Peltafen.Compliance.GddModule.Entities;

namespace Peltafen.Compliance.GddModule
{
    internal static partial class GddDtoMapper
    {
        public static void CreateMappings(IMapperConfigurationExpression configuration)
        {
            // TIPODESC
            configuration.CreateMap<TipoDescripcion, TipoDescripcionDto>();
            configuration.CreateMap<TipoDescripcion, TipoDescripcionEditOutput>();
            // TipoDescripcion maps both ways with its edit input: input to entity for saving,
            // entity to input for filling an edit form.
            configuration.CreateMap<TipoDescripcionEditInput, TipoDescripcion>();
            configuration.CreateMap<TipoDescripcion, TipoDescripcionEditInput>();


            // ITEMDESC
            configuration.CreateMap<ItemDescripcion, ItemDescripcionDto>();
            // ItemDescripcion has no entity-to-EditInput or EditOutput map.
            configuration.CreateMap<ItemDescripcionEditInput, ItemDescripcion>();


            // REPO
            configuration.CreateMap<Repositorio, RepositorioDto>();
            configuration.CreateMap<Repositorio, RepositorioEditOutput>();
            // Like TipoDescripcion, Repositorio maps back to its edit input and to an edit output.
            configuration.CreateMap<Repositorio, RepositorioEditInput>();
            configuration.CreateMap<RepositorioEditInput, Repositorio>();


            // REPOCOL
            configuration.CreateMap<RepositorioColumna, RepositorioColumnaDto>();
            configuration.CreateMap<RepositorioColumnaEditInput, RepositorioColumna>();


            // FORMS
            configuration.CreateMap<Formulario, FormularioDto>();
            configuration.CreateMap<FormularioEditInput, Formulario>();


            // WORKFLOW
            configuration.CreateMap<Workflow, WorkflowDto>();
            configuration.CreateMap<WorkflowEditInput, Workflow>();


            // WORKFLOWPASOS
            configuration.CreateMap<WorkflowPaso, WorkflowPasoDto>();
            configuration.CreateMap<WorkflowPasoEditInput, WorkflowPaso>();


            // API
            configuration.CreateMap<Api, ApiDto>();
            configuration.CreateMap<ApiEditInput, Api>();

            // Runs after the entity maps and adds dashboard maps to the same configuration.
            CreateDashboardMappings(configuration);
        }
    }
}
