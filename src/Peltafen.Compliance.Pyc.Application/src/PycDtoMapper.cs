using System.Linq;
using AutoMapper;
using Peltafen.Compliance.Documents;
using Peltafen.Compliance.Pyc.Application.Shared.Dto;
using Peltafen.Compliance.Pyc.Core;

namespace Peltafen.Compliance.Pyc.Application
{
    /// <summary>
    /// AutoMapper maps for this module, entity to output: the groups, their chapters and the users'
    /// reading records (the document maps are the application's own, in CustomDtoMapper).
    /// </summary>
    internal static class PycDtoMapper
    {
        public static void CreateMappings(IMapperConfigurationExpression configuration)
        {
            configuration.CreateMap<PycGroup, PycGroupDto>();
            configuration.CreateMap<PycGroup, PycGroupForReadDto>();

            // A reader counts once they finalized the published version; records of older versions
            // are left out.
            configuration.CreateMap<PycChapter, PycChapterDto>()
                .ForMember(dto => dto.UsersWhoConfirmedReading, options => options.MapFrom(chapter =>
                    chapter.PublishedDocumentDefinition == null || chapter.UserPublishedChapterRelationship == null
                        ? 0
                        : chapter.UserPublishedChapterRelationship.Count(x => x.DocumentDefinitionId == chapter.PublishedDocumentDefinition.Id
                            && x.DocumentStatus == DocumentStatus.finalized)));

            configuration.CreateMap<PycUserChapter, PycUserChapterDto>();
        }
    }
}
