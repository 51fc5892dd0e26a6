/*
 * Declares document operations: document definitions and their test questions, document types and
 * their users, and a publish, validate and reject flow keyed by definition id. It also covers
 * creating new versions and saving assessment answers.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Compliance.Documents.Dto;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Documents
{
    public interface IDocumentAppService : IApplicationService, ITransientDependency
    {
        /// <summary>
        /// The only synchronous member. It returns the questions wrapped in a ListResultDto.
        /// </summary>
        ListResultDto<DocumentTestQuestionDefinitionDto> GetDocumentTestDefinition(long DocumentId);
        Task CreateOrUpdateDocumentTestDefinition(long documentId, List<DocumentTestQuestionDefinitionDto> input);
        Task<DocumentDefinitionAndDocumentDto> ReadDocument(GetDocumentDefinitionDto input);
        Task<DocumentDefinitionDto> EditDocument(GetDocumentDefinitionDto input);
        Task DeleteDocument(EntityDto<long> documents);
        Task<DocumentDefinitionDto> CreateOrUpdateDocument(CreateOrUpdateDocumentInput input);
        Task<PagedResultDto<DocumentTypeDto>> GetDocumentTypes(PagedAndSortedInputDto input);
        Task<DocumentTypeDto> GetDocumentType(long Id);
        Task CreateOrUpdateDocumentType(CreateOrUpdateDocumentTypeInput input);
        Task<PagedResultDto<UserDocumentTypeDto>> DocumentTypeUsersToSelect(UsersInputDto input);
        Task PublishDocument(long documentDefinitionId);
        Task ValidateDocument(long documentDefinitionId);
        Task RejectValidationDocument(long documentDefinitionId);
        /// <summary>
        /// mandatoryTest defaults to false when callers omit it.
        /// </summary>
        Task SendDocumentToValidate(long documentDefinitionId, bool mandatoryTest = false);
        Task<DocumentDefinitionDto> NewDocumentVersion(NewDocumentVersionInputDto input);
        /// <summary>
        /// Takes the selected answers and, separately, the id of the document they belong to.
        /// </summary>
        Task SaveAssessment(List<AnswerSelectedInputDto> input, long documentId);
    }
}
