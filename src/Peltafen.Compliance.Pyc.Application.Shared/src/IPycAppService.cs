/*
 * Declares the contract of the Pyc application service. Callers use it to administer groups and
 * chapters, search users for chapter permissions, publish chapters and whole groups, create new
 * chapter versions, give readers their published view and documents, and store test answers. Every
 * member is asynchronous and returns ABP DTOs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Documents;
using Peltafen.Compliance.Documents.Dto;
using Peltafen.Compliance.Pyc.Application.Shared.Dto;

namespace Peltafen.Compliance.Pyc.Application.Shared
{
    /// <summary>
    /// Pyc: groups of chapters, each chapter a document that is published to every user of the
    /// tenant, read and tested.
    /// </summary>
    public interface IPycAppService : IApplicationService
    {
        Task<ListResultDto<PycGroupDto>> GetPycGroups();

        Task<ListResultDto<PycGroupDto>> GetPycGroupsForAdmin();

        /// <summary>
        /// The result is paged and sorted through FindChaptersInputDto. Its Normalize falls back to
        /// ChapterSequence when Sorting is blank.
        /// </summary>
        Task<PagedResultDto<PycChapterDto>> FindPycChapters(FindChaptersInputDto input);

        Task<ListResultDto<PycGroupForReadDto>> GetPycGroupsForRead();

        Task<PycGroupForReadDto> GetPycGroupForRead(EntityDto<long> input);

        Task<PycGroupDto> CreateOrUpdatePycGroup(CreateOrUpdatePycGroupInput input);

        Task DeletePycGroup(EntityDto<long> input);

        Task<PycChapterDto> CreateOrUpdatePycChapter(CreateOrUpdatePycChapterInput input);

        Task DeletePycChapter(EntityDto<long> input);

        /// <summary>
        /// Returns UserDocumentTypeDto rows, the same type that
        /// CreateOrUpdatePycChapterInput.ChapterPermissions carries.
        /// </summary>
        Task<PagedResultDto<UserDocumentTypeDto>> FindUsers(FindChapterPermissionsInput input);

        /// <summary>
        /// The answers and the id of the reading record (a PycUserChapter) are passed as two
        /// separate arguments.
        /// </summary>
        Task SaveAssessment(List<AnswerSelectedInputDto> input, long pycUserChapterId);

        Task PublishChapter(EntityDto<long> input);

        Task<PycChapterDto> NewChapterVersion(NewChapterVersionInputDto input);

        /// <summary>
        /// Takes the group id as a bare long, unlike PublishChapter, which takes an EntityDto.
        /// </summary>
        Task PublishGroup(long pycGroupId);

        Task<DocumentDefinitionAndDocumentDto> ReadDocument(GetDocumentDefinitionDto input);
    }
}
