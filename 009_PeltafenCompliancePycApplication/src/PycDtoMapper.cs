using System.Linq;
using AutoMapper;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Documents;
using Peltafen.Compliance.Documents.Dto;
using Peltafen.Compliance.Pyc.Application.Shared.Dto;
using Peltafen.Compliance.Pyc.Core;

namespace Peltafen.Compliance.Pyc.Application
{
    /// <summary>
    /// AutoMapper maps for this module, entity to output: the groups, their chapters and the users'
    /// reading records, and the document maps that a chapter's versions, type and users go through
    /// (built as the application's own document maps build them).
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

            // Documents
            configuration.CreateMap<DocumentDefinition, DocumentDefinitionDto>();
            // The editor, publisher and validator lists are filled by the service after mapping.
            configuration.CreateMap<DocumentType, DocumentTypeDto>()
                .ForMember(dto => dto.UsersEditors, options => options.Ignore())
                .ForMember(dto => dto.UsersPublishers, options => options.Ignore())
                .ForMember(dto => dto.UsersValidators, options => options.Ignore());
            configuration.CreateMap<User, DocumentUserDto>();
            configuration.CreateMap<UserDocumentType, UserDocumentTypeDto>()
                .ForMember(dto => dto.Name, c => c.MapFrom(source => source.User.Name))
                .ForMember(dto => dto.Surname, c => c.MapFrom(source => source.User.Surname))
                .ForMember(dto => dto.EmailAddress, c => c.MapFrom(source => source.User.EmailAddress))
                .ForMember(dto => dto.UserId, c => c.MapFrom(source => source.User.Id))
                .ForMember(dto => dto.UserName, c => c.MapFrom(source => source.User.UserName));
        }
    }
}
