/*
 * Declares the domain service that carries a document definition through its life. It covers
 * creation, updates, deletion and new versions, the test questions, and distribution to
 * organisation-unit and level ids. It also moves the definition through its status steps: sent to
 * validation, validated or rejected, sent to publishing, published.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Domain.Services;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// The life of a document definition: creation and versions, its file, its test, its
    /// distribution, and the way from saved through validation to published.
    /// </summary>
    public interface IDocumentManager : IDomainService
    {
        Task<DocumentDefinition> CreateDocumentDefinition(int? tenantId, string name, DateTime effectiveDate, long typeId, long userId, string description, string lang, int origin);

        /// <summary>
        /// The two overloads differ only in that this one takes no name.
        /// </summary>
        Task<DocumentDefinition> UpdateDocumentDefinition(long documentDefinitionId, DateTime effectiveDate, long userId, string description);

        Task<DocumentDefinition> UpdateDocumentDefinition(long documentDefinitionId, DateTime effectiveDate, long userId, string name, string description);

        Task DeleteDocumentDefinition(DocumentDefinition documentDefinition);

        /// <summary>
        /// Receives the whole question list for one document id at once, answers included through
        /// each question's Answers.
        /// </summary>
        Task CreateOrUpdateDocumentTestDefinition(long documentId, List<DocumentTestQuestionDefinition> questions);

        Task<DocumentDefinition> EditDocument(DocumentDefinition documentDefinition, long userId, string lang);

        Task<DocumentDefinition> ReadDocument(DocumentDefinition documentDefinition, string lang);

        /// <summary>
        /// Like the other status steps declared below, it takes only the definition id, not the
        /// entity.
        /// </summary>
        Task SendDocumentToValidate(long documentDefinitionId, bool mandatoryTest);

        Task ValidateDocument(long documentDefinitionId);

        Task RejectValidationDocument(long documentDefinitionId, string rejectedBy);

        Task SendDocumentToPublish(long documentDefinitionId);

        Task PublishDocument(long documentDefinitionId);

        /// <summary>
        /// Starts from an existing definition id and a new effective date, and returns a
        /// DocumentDefinition.
        /// </summary>
        Task<DocumentDefinition> NewDocumentVersion(long documentDefinitionId, DateTime newEffectiveDate, long userId, string lang);

        Task CreateOrUpdateDistribution(long documentId, List<long> ouIds, List<long> levelIds);

        /// <summary>
        /// Unlike the id-based steps, this takes the entity and the target status directly.
        /// </summary>
        Task UpdateDocDefinitionStatusAndRecordTransition(DocumentDefinition documentDefinition, DocumentDefinitionStatus status);
    }
}
