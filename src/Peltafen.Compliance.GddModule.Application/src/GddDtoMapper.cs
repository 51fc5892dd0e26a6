/*
 * Declares dashboard widget mappings for the partial GddDtoMapper, covering entity-to-DTO and
 * DTO-to-entity conversion.
 */
using AutoMapper;
using Peltafen.Compliance.GddModule.Dto;
using Peltafen.Compliance.GddModule.GddApp.Dtos;
using Peltafen.Compliance.GddCore.GddDomain.Entities.App;

namespace Peltafen.Compliance.GddModule
{
    internal static partial class GddDtoMapper
    {
        /// <summary>
        /// Private, so only other members of this partial class can invoke it.
        /// </summary>
        private static void CreateDashboardMappings(IMapperConfigurationExpression configuration)
        {
            configuration.CreateMap<DashboardWidget, DashboardWidgetDto>().ReverseMap();
        }
    }
}
