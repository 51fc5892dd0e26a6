/*
 * Domain service that creates, edits, validates, publishes and versions document definitions over
 * repositories of definitions, types, test questions and answers, distribution rows, reader
 * copies, unit memberships and unit details. Most public methods load the definition through
 * GetDefinitionAsync, check the status the step needs and move it with
 * UpdateDocDefinitionStatusAndRecordTransition, which stamps the validator or publisher and the
 * time. Tests and distributions are replaced as a whole, by deleting their rows and inserting them
 * again. Publishing resolves readers through GetDistributionUsersAsync, inserts their copies and
 * then notifies them, while the editor URLs are recomputed in memory on create, edit, read and new
 * version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Runtime.Session;
using Abp.Timing;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Notifications;
using Peltafen.Compliance.OrganizationUnitEx;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// Keeps a document definition on its way: saved (edited) -> pending validation (when its type
    /// asks for a double validation) -> validated -> pending publish -> published. Publishing
    /// hands one Document to every user the definition is distributed to (the users of its
    /// organization units and of the units of its levels) and notifies them. The file itself is a binary object
    /// (DocumentId) written by the document editor through DocumentAppService.SaveDocument.
    /// </summary>
    public class DocumentManager : DomainService, IDocumentManager
    {
        private readonly IRepository<DocumentDefinition, long> _documentDefinitionRepository;
        private readonly IRepository<DocumentType, long> _documentTypeRepository;
        /// <summary>
        /// Question rows of a definition's test, linked by DocumentId; answer rows link to their
        /// question by QuestionId.
        /// </summary>
        private readonly IRepository<DocumentTestQuestionDefinition, long> _testRepository;
        private readonly IRepository<DocumentTestAnswerDefinition, long> _testAnswerRepository;
        private readonly IRepository<DocumentDistributionOu, long> _distributionOuRepository;
        private readonly IRepository<DocumentDistributionLevel, long> _distributionLevelRepository;
        private readonly IRepository<Document, long> _documentRepository;
        /// <summary>
        /// User-to-unit memberships, used to turn distributed units into reader user ids.
        /// </summary>
        private readonly IRepository<UserOrganizationUnit, long> _userOrganizationUnitRepository;
        private readonly IRepository<User, long> _userRepository;
        /// <summary>
        /// Unit details carrying an optional LevelId; they map a distributed level to the units
        /// that hold it.
        /// </summary>
        private readonly IRepository<OrganizationUnitDetails, long> _organizationUnitDetailsRepository;
        private readonly IBinaryObjectManager _binaryObjectManager;
        /// <summary>
        /// The session user is stamped as validator or publisher and identifies the reader's own
        /// copy in ReadDocument.
        /// </summary>
        private readonly IAbpSession _abpSession;
        private readonly IAppNotifier _appNotifier;

        public DocumentManager(
            IRepository<DocumentDefinition, long> documentDefinitionRepository,
            IRepository<DocumentType, long> documentTypeRepository,
            IRepository<DocumentTestQuestionDefinition, long> testRepository,
            IRepository<DocumentTestAnswerDefinition, long> testAnswerRepository,
            IRepository<DocumentDistributionOu, long> distributionOuRepository,
            IRepository<DocumentDistributionLevel, long> distributionLevelRepository,
            IRepository<Document, long> documentRepository,
            IRepository<UserOrganizationUnit, long> userOrganizationUnitRepository,
            IRepository<User, long> userRepository,
            IRepository<OrganizationUnitDetails, long> organizationUnitDetailsRepository,
            IBinaryObjectManager binaryObjectManager,
            IAbpSession abpSession,
            IAppNotifier appNotifier)
        {
            _documentDefinitionRepository = documentDefinitionRepository;
            _documentTypeRepository = documentTypeRepository;
            _testRepository = testRepository;
            _testAnswerRepository = testAnswerRepository;
            _distributionOuRepository = distributionOuRepository;
            _distributionLevelRepository = distributionLevelRepository;
            _documentRepository = documentRepository;
            _userOrganizationUnitRepository = userOrganizationUnitRepository;
            _userRepository = userRepository;
            _organizationUnitDetailsRepository = organizationUnitDetailsRepository;
            _binaryObjectManager = binaryObjectManager;
            _abpSession = abpSession;
            _appNotifier = appNotifier;
            // Makes L() resolve the error message keys used below from the program's localization
            // source.
            LocalizationSourceName = ComplianceConsts.LocalizationSourceName;
        }

        /// <summary>
        /// Fails with a user-facing error when the type id is unknown. A new definition starts at
        /// Version 1 in Saved, with the caller as last editor. With any origin other than Edited,
        /// DocumentId stays null, and the URLs then carry an empty file value.
        /// </summary>
        public async Task<DocumentDefinition> CreateDocumentDefinition(int? tenantId, string name, DateTime effectiveDate, long typeId, long userId, string description, string lang, int origin)
        {
            if (await _documentTypeRepository.FirstOrDefaultAsync(x => x.Id == typeId) == null)
            {
                throw new UserFriendlyException(L("DocumentTypeNotFoundErrorMessage"));
            }

            var definition = new DocumentDefinition(tenantId, name, effectiveDate, typeId, description)
            {
                Version = 1,
                Status = DocumentDefinitionStatus.Saved,
                LastEditorUserId = userId
            };

            if (origin == DocumentDefinitionOrigin.Edited)
            {
                // The editor starts from an empty file.
                var file = new BinaryObject(tenantId, Array.Empty<byte>(), description);
                // The empty file is saved before the definition is inserted, so its id can be
                // stored in DocumentId within the same insert.
                await _binaryObjectManager.SaveAsync(file);
                definition.DocumentId = file.Id;
            }

            // The generated id is written back because SetUrlsAsync puts it into the id parameter
            // of both URLs.
            definition.Id = await _documentDefinitionRepository.InsertAndGetIdAsync(definition);
            await SetUrlsAsync(definition, lang);
            return definition;
        }

        public Task<DocumentDefinition> UpdateDocumentDefinition(long documentDefinitionId, DateTime effectiveDate, long userId, string description)
        {
            // A null name tells the main overload to keep the current name.
            return UpdateDocumentDefinition(documentDefinitionId, effectiveDate, userId, null, description);
        }

        /// <summary>
        /// Published definitions are refused. Any other status is left as it is, so editing a
        /// definition that is pending validation does not send it back to Saved.
        /// </summary>
        public async Task<DocumentDefinition> UpdateDocumentDefinition(long documentDefinitionId, DateTime effectiveDate, long userId, string name, string description)
        {
            var definition = await GetDefinitionAsync(documentDefinitionId);
            EnsureNotPublished(definition);

            if (name != null)
            {
                definition.Name = name;
            }

            definition.EffectiveDate = effectiveDate;
            definition.Description = description;
            definition.LastEditorUserId = userId;
            await _documentDefinitionRepository.UpdateAsync(definition);
            // The type is loaded only when the navigation is still empty, so the caller always
            // receives the definition with its DocumentType.
            definition.DocumentType ??= await _documentTypeRepository.FirstOrDefaultAsync(x => x.Id == definition.TypeId);
            return definition;
        }

        public async Task DeleteDocumentDefinition(DocumentDefinition documentDefinition)
        {
            // Once any reader copy exists, which happens on publishing, the definition can no
            // longer be deleted.
            if (await _documentRepository.GetAll().AnyAsync(x => x.DocumentDefinitionId == documentDefinition.Id))
            {
                throw new UserFriendlyException(L("DocumentWithReadersCannotBeDeletedErrorMessage"));
            }

            // Distribution rows and the test are removed before the definition row, and the file
            // is removed last, only when the definition has one.
            await _distributionOuRepository.DeleteAsync(x => x.DocumentId == documentDefinition.Id);
            await _distributionLevelRepository.DeleteAsync(x => x.DocumentId == documentDefinition.Id);
            await DeleteTestAsync(documentDefinition.Id);
            await _documentDefinitionRepository.DeleteAsync(documentDefinition);

            if (documentDefinition.DocumentId.HasValue)
            {
                await _binaryObjectManager.DeleteAsync(documentDefinition.DocumentId.Value);
            }
        }

        /// <summary>
        /// The definition must exist and not be published. A null list simply clears the test. For
        /// example, with 3 stored questions and 2 passed in, the 3 are deleted with their answers
        /// and 2 are inserted with new ids, because InsertQuestionAsync copies only the text and
        /// answers.
        /// </summary>
        public async Task CreateOrUpdateDocumentTestDefinition(long documentId, List<DocumentTestQuestionDefinition> questions)
        {
            var definition = await GetDefinitionAsync(documentId);
            EnsureNotPublished(definition);

            // The test is replaced as a whole.
            await DeleteTestAsync(documentId);
            foreach (var question in questions ?? new List<DocumentTestQuestionDefinition>())
            {
                await InsertQuestionAsync(documentId, question);
            }
        }

        /// <summary>
        /// Takes an already loaded definition and only stamps the editor and rebuilds the URLs; the
        /// file content itself changes through the editor's save callback.
        /// </summary>
        public async Task<DocumentDefinition> EditDocument(DocumentDefinition documentDefinition, long userId, string lang)
        {
            EnsureNotPublished(documentDefinition);

            documentDefinition.LastEditorUserId = userId;
            await _documentDefinitionRepository.UpdateAsync(documentDefinition);
            await SetUrlsAsync(documentDefinition, lang);
            return documentDefinition;
        }

        /// <summary>
        /// Always fills the URLs. The reader's copy changes only when a user is logged in, the
        /// definition is published, it has no question rows, and that user's copy is still
        /// Published. Copies in any other status, and anonymous calls, are left untouched.
        /// </summary>
        public async Task<DocumentDefinition> ReadDocument(DocumentDefinition documentDefinition, string lang)
        {
            await SetUrlsAsync(documentDefinition, lang);

            // A reader's published copy of a document without a test counts as read once opened;
            // with a test, SaveAssessment decides.
            if (_abpSession.UserId.HasValue
                && documentDefinition.Status == DocumentDefinitionStatus.published
                && !await _testRepository.GetAll().AnyAsync(x => x.DocumentId == documentDefinition.Id))
            {
                var own = await _documentRepository.FirstOrDefaultAsync(x => x.DocumentDefinitionId == documentDefinition.Id
                    && x.UserId == _abpSession.UserId.Value && x.Status == DocumentStatus.Published);
                if (own != null)
                {
                    own.Status = DocumentStatus.Successfull;
                    own.CompleteTest = true;
                    await _documentRepository.UpdateAsync(own);
                }
            }

            return documentDefinition;
        }

        /// <summary>
        /// Allowed only from Saved. With mandatoryTest, at least one question row must exist.
        /// GetAsync fails when the type row is missing. For example, a type with IsValidationDouble
        /// false moves the definition from Saved straight to pendingPublish.
        /// </summary>
        public async Task SendDocumentToValidate(long documentDefinitionId, bool mandatoryTest)
        {
            var definition = await GetDefinitionAsync(documentDefinitionId);
            if (definition.Status != DocumentDefinitionStatus.Saved)
            {
                throw new UserFriendlyException(L("DocumentNotInSavedStatusErrorMessage"));
            }

            if (mandatoryTest && !await _testRepository.GetAll().AnyAsync(x => x.DocumentId == definition.Id))
            {
                throw new UserFriendlyException(L("DocumentMustHaveTestErrorMessage"));
            }

            var type = await _documentTypeRepository.GetAsync(definition.TypeId);

            // A single validation is the publisher's: the document goes straight to publishing.
            await UpdateDocDefinitionStatusAndRecordTransition(definition, type.IsValidationDouble
                ? DocumentDefinitionStatus.pendingValidation
                : DocumentDefinitionStatus.pendingPublish);
        }

        /// <summary>
        /// Only pendingValidation can move to validated, and that transition records the current
        /// user and time as the last validation.
        /// </summary>
        public async Task ValidateDocument(long documentDefinitionId)
        {
            var definition = await GetDefinitionAsync(documentDefinitionId);
            if (definition.Status != DocumentDefinitionStatus.pendingValidation)
            {
                throw new UserFriendlyException(L("DocumentNotPendingValidationErrorMessage"));
            }

            await UpdateDocDefinitionStatusAndRecordTransition(definition, DocumentDefinitionStatus.validated);
        }

        /// <summary>
        /// A definition can be sent back to Saved from pendingValidation, validated or
        /// pendingPublish. The rejectedBy text only goes to the log, and the last validator and
        /// publisher fields keep their earlier values because the Saved transition stamps nothing.
        /// </summary>
        public async Task RejectValidationDocument(long documentDefinitionId, string rejectedBy)
        {
            var definition = await GetDefinitionAsync(documentDefinitionId);
            if (definition.Status != DocumentDefinitionStatus.pendingValidation
                && definition.Status != DocumentDefinitionStatus.validated
                && definition.Status != DocumentDefinitionStatus.pendingPublish)
            {
                throw new UserFriendlyException(L("DocumentNotPendingValidationErrorMessage"));
            }

            Logger.Info($"Document definition {definition.Id} ({definition.Name}) rejected by {rejectedBy}.");
            await UpdateDocDefinitionStatusAndRecordTransition(definition, DocumentDefinitionStatus.Saved);
        }

        public async Task SendDocumentToPublish(long documentDefinitionId)
        {
            var definition = await GetDefinitionAsync(documentDefinitionId);
            var type = await _documentTypeRepository.GetAsync(definition.TypeId);
            // A definition is ready when it is validated, or when it is still Saved and its type
            // needs a single validation. A definition already in pendingPublish is not accepted,
            // so a second call fails.
            var ready = definition.Status == DocumentDefinitionStatus.validated
                || (!type.IsValidationDouble && definition.Status == DocumentDefinitionStatus.Saved);
            if (!ready)
            {
                throw new UserFriendlyException(L("DocumentMustBeValidatedErrorMessage"));
            }

            await UpdateDocDefinitionStatusAndRecordTransition(definition, DocumentDefinitionStatus.pendingPublish);
        }

        /// <summary>
        /// Accepts validated or pendingPublish, so a published definition cannot be published
        /// twice.
        /// </summary>
        public async Task PublishDocument(long documentDefinitionId)
        {
            var definition = await GetDefinitionAsync(documentDefinitionId);
            if (definition.Status != DocumentDefinitionStatus.validated && definition.Status != DocumentDefinitionStatus.pendingPublish)
            {
                throw new UserFriendlyException(L("DocumentMustBeValidatedErrorMessage"));
            }

            var readers = await GetDistributionUsersAsync(definition);
            // When nobody is reached, the status stays as it was and nothing is written.
            if (readers.Count == 0)
            {
                throw new UserFriendlyException(L("DocumentNoUsersToPublishErrorMessage"));
            }

            // The reader count is set before the status update, so both are saved by the same
            // UpdateAsync.
            definition.UsersNotified = readers.Count;
            await UpdateDocDefinitionStatusAndRecordTransition(definition, DocumentDefinitionStatus.published);

            // For example, 5 active readers and 3 questions produce 5 reader copies, each with 3
            // UserTest rows that hold only the question id, followed by one notification addressed
            // to all 5 users.
            var questions = await _testRepository.GetAllListAsync(x => x.DocumentId == definition.Id);
            foreach (var userId in readers)
            {
                await _documentRepository.InsertAsync(new Document
                {
                    TenantId = definition.TenantId,
                    DocumentDefinitionId = definition.Id,
                    UserId = userId,
                    Status = DocumentStatus.Published,
                    UserTests = questions.Select(q => new UserTest { DocumentTestQuestionDefinitionId = q.Id }).ToList()
                });
            }

            await _appNotifier.NewDocumentPublishedAsync(definition, readers.Select(x => new UserIdentifier(definition.TenantId, x)).ToArray());
        }

        public async Task<DocumentDefinition> NewDocumentVersion(long documentDefinitionId, DateTime newEffectiveDate, long userId, string lang)
        {
            // Only a published definition can be versioned. The current version stays published,
            // and its reader copies are not carried over to the new one.
            var current = await GetDefinitionAsync(documentDefinitionId);
            if (current.Status != DocumentDefinitionStatus.published)
            {
                throw new UserFriendlyException(L("DocumentMustBePublishedForNewVersionErrorMessage"));
            }

            // Name, type and description are copied, and the version number is incremented; for
            // example, version 3 yields version 4 in Saved with the new effective date.
            var next = new DocumentDefinition(current.TenantId, current.Name, newEffectiveDate, current.TypeId, current.Description)
            {
                Version = current.Version + 1,
                Status = DocumentDefinitionStatus.Saved,
                LastEditorUserId = userId
            };

            // The new version starts from a copy of the published file.
            if (current.DocumentId.HasValue)
            {
                var file = await _binaryObjectManager.GetOrNullAsync(current.DocumentId.Value);
                // When the stored file is gone, the new version is created with no DocumentId.
                if (file != null)
                {
                    var copy = new BinaryObject(current.TenantId, file.Bytes, file.Description);
                    await _binaryObjectManager.SaveAsync(copy);
                    next.DocumentId = copy.Id;
                }
            }

            next.Id = await _documentDefinitionRepository.InsertAndGetIdAsync(next);

            // Questions are loaded with their answers so that each copied question carries its
            // answer texts and correctness flags to InsertQuestionAsync.
            var questions = await _testRepository.GetAllIncluding(x => x.Answers).Where(x => x.DocumentId == current.Id).ToListAsync();
            foreach (var question in questions)
            {
                await InsertQuestionAsync(next.Id, new DocumentTestQuestionDefinition
                {
                    Question = question.Question,
                    Answers = question.Answers?.Select(a => new DocumentTestAnswerDefinition { Answer = a.Answer, IsCorrect = a.IsCorrect }).ToList()
                });
            }

            // Unit and level distributions are copied row by row, so the new version reaches the
            // same readers when it is published.
            var ous = await _distributionOuRepository.GetAllListAsync(x => x.DocumentId == current.Id);
            foreach (var ou in ous)
            {
                await _distributionOuRepository.InsertAsync(new DocumentDistributionOu(next.Id, ou.OuId));
            }

            var levels = await _distributionLevelRepository.GetAllListAsync(x => x.DocumentId == current.Id);
            foreach (var level in levels)
            {
                await _distributionLevelRepository.InsertAsync(new DocumentDistributionLevel(next.Id, level.LevelId));
            }

            next.DocumentType = await _documentTypeRepository.FirstOrDefaultAsync(x => x.Id == next.TypeId);
            await SetUrlsAsync(next, lang);
            return next;
        }

        public async Task CreateOrUpdateDistribution(long documentId, List<long> ouIds, List<long> levelIds)
        {
            // Only checks that the definition exists; distributions can be replaced at any status,
            // including published.
            await GetDefinitionAsync(documentId);

            // The distribution is replaced as a whole.
            await _distributionOuRepository.DeleteAsync(x => x.DocumentId == documentId);
            await _distributionLevelRepository.DeleteAsync(x => x.DocumentId == documentId);

            // Distinct drops repeated ids, so [4, 4, 7] yields two rows. A null list clears that
            // kind of distribution.
            foreach (var ouId in (ouIds ?? new List<long>()).Distinct())
            {
                await _distributionOuRepository.InsertAsync(new DocumentDistributionOu(documentId, ouId));
            }

            foreach (var levelId in (levelIds ?? new List<long>()).Distinct())
            {
                await _distributionLevelRepository.InsertAsync(new DocumentDistributionLevel(documentId, levelId));
            }
        }

        /// <summary>
        /// Public, so callers can also move a status directly without the checks made by the step
        /// methods.
        /// </summary>
        public async Task UpdateDocDefinitionStatusAndRecordTransition(DocumentDefinition documentDefinition, DocumentDefinitionStatus status)
        {
            var now = Clock.Now;
            documentDefinition.Status = status;

            // Only validated and published record who made the move and when; the session user id
            // may be null when no user is logged in. Every other status changes only Status.
            switch (status)
            {
                case DocumentDefinitionStatus.validated:
                    documentDefinition.LastValidatorUserId = _abpSession.UserId;
                    documentDefinition.LastValidationDate = now;
                    break;
                case DocumentDefinitionStatus.published:
                    documentDefinition.LastPublisherUserId = _abpSession.UserId;
                    documentDefinition.LastPublishedDate = now;
                    break;
            }

            await _documentDefinitionRepository.UpdateAsync(documentDefinition);
        }

        /// <summary>
        /// The addresses the client opens the file at in the document editor (the application
        /// setting "ZohoEditor.ZohoEditorBaseUrl", else the relative EditorPath): the editor reads the
        /// file (the binary object DocumentId) and, when editing, posts it back to
        /// DocumentAppService.SaveDocument with the definition's id.
        /// </summary>
        private async Task SetUrlsAsync(DocumentDefinition definition, string lang)
        {
            // Read at application level, so the editor address is the same for every tenant.
            var editorBaseUrl = await SettingManager.GetSettingValueForApplicationAsync(EditorBaseUrlSetting);
            var editor = string.IsNullOrWhiteSpace(editorBaseUrl) ? EditorPath : editorBaseUrl.Trim();
            // A null lang becomes "es". For example, id 42 with file g and lang "en" opens at
            // "/documents/editor?mode=view&id=42&file=g&lang=en".
            var query = $"id={definition.Id}&file={definition.DocumentId}&lang={Uri.EscapeDataString(lang ?? "es")}";
            definition.UrlOpen = $"{editor}?mode=view&{query}";
            // Only the edit URL carries the save callback, escaped so its slashes become %2F
            // inside the query.
            definition.UrlEdit = $"{editor}?mode=edit&{query}&callback={Uri.EscapeDataString(SaveCallbackPath)}";
        }

        /// <summary>
        /// Name of the application setting read by SetUrlsAsync; an empty or whitespace value falls
        /// back to EditorPath.
        /// </summary>
        private const string EditorBaseUrlSetting = "ZohoEditor.ZohoEditorBaseUrl";

        private const string EditorPath = "/documents/editor";

        private const string SaveCallbackPath = "/api/services/app/Document/SaveDocument";

        /// <summary>
        /// Turns a missing definition into a localized user-facing error for every caller that
        /// looks one up by id.
        /// </summary>
        private async Task<DocumentDefinition> GetDefinitionAsync(long documentDefinitionId)
        {
            var definition = await _documentDefinitionRepository.FirstOrDefaultAsync(x => x.Id == documentDefinitionId);
            if (definition == null)
            {
                throw new UserFriendlyException(L("DocumentNotFoundErrorMessage"));
            }

            return definition;
        }

        /// <summary>
        /// A published definition is frozen; changes go through NewDocumentVersion, which starts a
        /// new Saved version.
        /// </summary>
        private void EnsureNotPublished(DocumentDefinition definition)
        {
            if (definition.Status == DocumentDefinitionStatus.published)
            {
                throw new UserFriendlyException(L("DocumentPublishedCannotBeEditedErrorMessage"));
            }
        }

        private async Task DeleteTestAsync(long documentId)
        {
            // Question ids are read first because answers are linked only by QuestionId. An empty
            // list matches no answers.
            var questionIds = await _testRepository.GetAll().Where(x => x.DocumentId == documentId).Select(x => x.Id).ToListAsync();
            await _testAnswerRepository.DeleteAsync(x => questionIds.Contains(x.QuestionId));
            await _testRepository.DeleteAsync(x => x.DocumentId == documentId);
        }

        private async Task InsertQuestionAsync(long documentId, DocumentTestQuestionDefinition question)
        {
            var answers = question.Answers?.ToList() ?? new List<DocumentTestAnswerDefinition>();
            // A fresh entity is inserted, so any Id or DocumentId on the incoming question is
            // ignored. Its answers are inserted afterwards, once the new question id is known.
            var questionId = await _testRepository.InsertAndGetIdAsync(new DocumentTestQuestionDefinition
            {
                Question = question.Question,
                DocumentId = documentId
            });

            foreach (var answer in answers)
            {
                await _testAnswerRepository.InsertAsync(new DocumentTestAnswerDefinition
                {
                    Answer = answer.Answer,
                    IsCorrect = answer.IsCorrect,
                    QuestionId = questionId
                });
            }
        }

        /// <summary>
        /// The active users of the definition's tenant in its distributed organization units and
        /// in the units of its distributed levels.
        /// </summary>
        private async Task<List<long>> GetDistributionUsersAsync(DocumentDefinition definition)
        {
            // Unit ids named directly on the definition.
            var ouIds = await _distributionOuRepository.GetAll()
                .Where(x => x.DocumentId == definition.Id)
                .Select(x => x.OuId)
                .ToListAsync();

            // A level reaches the units that have it.
            var levelIds = _distributionLevelRepository.GetAll().Where(x => x.DocumentId == definition.Id).Select(x => x.LevelId);
            // A unit can be listed both directly and through a level, for example [10, 10, 11].
            // The repeats are harmless in the Contains filter below.
            ouIds.AddRange(await _organizationUnitDetailsRepository.GetAll()
                .Where(x => x.LevelId.HasValue && levelIds.Contains(x.LevelId.Value))
                .Select(x => x.OrganizationUnitId)
                .ToListAsync());

            // Memberships are limited to the definition's tenant, and Distinct counts a user in
            // several units once.
            var userIds = await _userOrganizationUnitRepository.GetAll()
                .Where(x => ouIds.Contains(x.OrganizationUnitId) && x.TenantId == definition.TenantId)
                .Select(x => x.UserId)
                .Distinct()
                .ToListAsync();

            // Inactive users are dropped, so the result's Count is the number of reader copies and
            // notifications that PublishDocument makes.
            return await _userRepository.GetAll()
                .Where(x => userIds.Contains(x.Id) && x.IsActive)
                .Select(x => x.Id)
                .ToListAsync();
        }
    }
}
