/*
 * Runs a compliance module where administrators organise chapters into groups, assign per-user
 * permissions, publish chapter documents, and readers read the published chapters and take their
 * assessment tests. Each chapter holds two document-definition references: the working one, which
 * edits and new versions change, and the published one, which readers see. Publishing checks the
 * working definition, marks it published, creates a per-user record for each tenant user carrying
 * that definition's id and its test questions, and then points the chapter's published reference
 * at it. The admin counts, the reader views and SaveAssessment read only the per-user records
 * whose definition id matches the current published one. A chapter is created with
 * CreateOrUpdatePycChapter, published with PublishChapter or PublishGroup, and NewChapterVersion
 * starts the next working version without changing what readers see.
 */
using Abp;
using Abp.Application.Features;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Localization;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Documents;
using Peltafen.Compliance.Documents.Dto;
using Peltafen.Compliance.Pyc.Application.Shared;
using Peltafen.Compliance.Pyc.Application.Shared.Dto;
using Peltafen.Compliance.Pyc.Core;
using Peltafen.Compliance.Notifications;
using System.Linq;

namespace Peltafen.Compliance.Pyc.Application
{
    /// <summary>
    /// The class-level attributes require the "PycModule" permission and the "App.PycModule"
    /// feature for every method. Most methods also carry a Reader or Administrator permission,
    /// which is checked in addition to the class-level one. Shared helpers such as L,
    /// LocalizationManager, ObjectMapper, UserManager and AbpSession come from the base class and
    /// the ABP framework.
    /// </summary>
    [AbpAuthorize("PycModule")]
    [RequiresFeature("App.PycModule")]
    public class PycAppService : PycAppServiceBase, IPycAppService
    {
        /// <summary>
        /// The py c group repository
        /// </summary>
        private readonly IRepository<PycGroup, long> _pycGroupRepository;

        /// <summary>
        /// The py c chapter repository
        /// </summary>
        private readonly IRepository<PycChapter, long> _pycChapterRepository;

        /// <summary>
        /// The py c user chapter repository
        /// </summary>
        private readonly IRepository<PycUserChapter, long> _pycUserChapterRepository;

        /// <summary>
        /// The document manager
        /// </summary>
        private readonly IDocumentManager _documentManager;

        /// <summary>
        /// The document definition repository
        /// </summary>
        private readonly IRepository<DocumentDefinition, long> _documentDefinitionRepository;

        /// <summary>
        /// The document type repository
        /// </summary>
        private readonly IRepository<DocumentType, long> _documentTypeRepository;

        /// <summary>
        /// The user document type repository
        /// </summary>
        private readonly IRepository<UserDocumentType, long> _userDocumentTypeRepository;

        /// <summary>
        /// The test repository
        /// </summary>
        private readonly IRepository<DocumentTestQuestionDefinition, long> _testRepository;

        /// <summary>
        /// The user test repository
        /// </summary>
        private readonly IRepository<UserTest, long> _userTestRepository;

        /// <summary>
        /// The test answers repository
        /// </summary>
        private readonly IRepository<DocumentTestAnswerDefinition, long> _testAnswersRepository;

        /// <summary>
        /// The user test answer selected repository
        /// </summary>
        private readonly IRepository<UserTestAnswerSelected, long> _userTestAnswerSelectedRepository;

        /// <summary>
        /// The application notifier
        /// </summary>
        private readonly IAppNotifier _appNotifier;

        /// <summary>
        /// Initializes a new instance of the <see cref="PycAppService" /> class.
        /// </summary>
        /// <param name="pycGroupRepository">The py c group repository.</param>
        /// <param name="pycChapterRepository">The py c chapter repository.</param>
        /// <param name="pycUserChapterRepository">The py c user chapter repository.</param>
        /// <param name="documentManager">The document manager.</param>
        /// <param name="documentDefinitionRepository">The document definition repository.</param>
        /// <param name="documentTypeRepository">The document type repository.</param>
        /// <param name="userDocumentTypeRepository">The user document type repository.</param>
        /// <param name="testRepository">The test repository.</param>
        /// <param name="userTestRepository">The user test repository.</param>
        /// <param name="testAnswersRepository">The test answers repository.</param>
        /// <param name="userTestAnswerSelectedRepository">The user test answer selected repository.</param>
        /// <param name="appNotifier">The application notifier.</param>
        public PycAppService(
            IRepository<PycGroup, long> pycGroupRepository,
            IRepository<PycChapter, long> pycChapterRepository,
            IRepository<PycUserChapter, long> pycUserChapterRepository,
            IDocumentManager documentManager, 
            IRepository<DocumentDefinition, long> documentDefinitionRepository, 
            IRepository<DocumentType, long> documentTypeRepository, 
            IRepository<UserDocumentType, long> userDocumentTypeRepository, 
            IRepository<DocumentTestQuestionDefinition, long> testRepository, 
            IRepository<UserTest, long> userTestRepository, 
            IRepository<DocumentTestAnswerDefinition, long> testAnswersRepository, 
            IRepository<UserTestAnswerSelected, long> userTestAnswerSelectedRepository, 
            IAppNotifier appNotifier)
        {
            // All collaborators are injected by the dependency-injection container and stored
            // unchanged. None of them is checked for null here.
            _pycGroupRepository = pycGroupRepository;
            _pycChapterRepository = pycChapterRepository;
            _pycUserChapterRepository = pycUserChapterRepository;
            _documentManager = documentManager;
            _documentDefinitionRepository = documentDefinitionRepository;
            _documentTypeRepository = documentTypeRepository;
            _userDocumentTypeRepository = userDocumentTypeRepository;
            _testRepository = testRepository;
            _userTestRepository = userTestRepository;
            _testAnswersRepository = testAnswersRepository;
            _userTestAnswerSelectedRepository = userTestAnswerSelectedRepository;
            _appNotifier = appNotifier;
        }

        /// <summary>
        /// Gets the py c groups.
        /// </summary>
        /// <returns></returns>
        public async Task<ListResultDto<PycGroupDto>> GetPycGroups()
        {
            // Loads every group of the session tenant together with its chapters, both document
            // definitions and the per-user records. EF Core needs a separate Include for each
            // ThenInclude branch, so Chapters is named three times. The per-user records of every
            // user and every version are loaded, not only the current user's.
            var pycGroups = await _pycGroupRepository.GetAll()
                .Include(chap => chap.Chapters).ThenInclude(i => i.ActualDocumentDefinition)
                .Include(chap => chap.Chapters).ThenInclude(i => i.PublishedDocumentDefinition)
                .Include(chap => chap.Chapters).ThenInclude(i => i.UserPublishedChapterRelationship)
                .Where(w => w.TenantId == AbpSession.TenantId)
                .ToListAsync();

            // Mapped as is, with none of the per-group figures that GetPycGroupsForAdmin computes.
            return new ListResultDto<PycGroupDto>(ObjectMapper.Map<List<PycGroupDto>>(pycGroups));
        }

        /// <summary>
        /// Gets the py c groups for admin.
        /// </summary>
        /// <returns></returns>
        [AbpAuthorize("PycModule.Administrator")]
        public async Task<ListResultDto<PycGroupDto>> GetPycGroupsForAdmin()
        {
            // Counts all users of the tenant. PublishChapter creates a per-user record for each of
            // these users, so the count matches the number of users a publication reaches.
            var totalUserOfTenant = await UserManager.Users
                .Where(w => w.TenantId == AbpSession.TenantId)
                .CountAsync();

            // Same eager load as GetPycGroups. The figures below are computed in memory from the
            // mapped DTOs, so the mapping must carry chapters, definitions and per-user records
            // across.
            var pycGroups = await _pycGroupRepository.GetAll()
                .Include(chap => chap.Chapters).ThenInclude(i => i.ActualDocumentDefinition)
                .Include(chap => chap.Chapters).ThenInclude(i => i.PublishedDocumentDefinition)
                .Include(chap => chap.Chapters).ThenInclude(i => i.UserPublishedChapterRelationship)
                .Where(w => w.TenantId == AbpSession.TenantId)
                .ToListAsync();

            var items = new ListResultDto<PycGroupDto>(ObjectMapper.Map<List<PycGroupDto>>(pycGroups));

            // Each group DTO gets the tenant user count and four figures derived from its
            // chapters.
            foreach (var g in items.Items)
            {
                g.TotalTenantUsers = totalUserOfTenant;
                // Published chapters are those with a published definition. This query is deferred
                // and is re-counted for each user grouping below.
                var chaptersPublished = g.Chapters.Where(x => x.PublishedDocumentDefinition != null);

                // Records from all chapters of the group are flattened, filtered to finalized records
                // of the currently published version, and grouped per user.
                var usersWithChaptersCompleted = g.Chapters.SelectMany(x => x.UserPublishedChapterRelationship,
                    (x, userChapter) => new { x, userChapter }).Where(result => result.userChapter.DocumentStatus == DocumentStatus.finalized
                        && result.x.PublishedDocumentDefinition != null
                        && result.userChapter.DocumentDefinitionId == result.x.PublishedDocumentDefinition.Id)
                    .GroupBy(g => g.userChapter.UserId);
                
                // A user counts as having confirmed the group only when that user's number of
                // finalized records for current published versions equals the number of published
                // chapters. Example: a group has 3 chapters, 2 of them published. User A finalized
                // both, so 2 == 2 and A is counted. User B finalized one, so 1 != 2 and B is not
                // counted. A group with no published chapters has no qualifying records, so the
                // result is 0.
                g.UsersWhoConfirmedReading = usersWithChaptersCompleted
                    .Where(w => w.Count() == chaptersPublished.Count()).Count();
                // Counts chapters whose working definition still waits for validation, whether or
                // not an earlier version is published.
                g.ChaptersPendingToValidate = g.Chapters.Where(x => x.ActualDocumentDefinition.Status == DocumentDefinitionStatus.pendingValidation).Count();
                // These two statuses count as awaiting publication. They are the same statuses
                // that PublishGroup selects.
                g.ChaptersPendingToPublish = g.Chapters.Where(x => x.ActualDocumentDefinition.Status == DocumentDefinitionStatus.validated
                || x.ActualDocumentDefinition.Status == DocumentDefinitionStatus.pendingPublish).Count();
                // The group's last publication date is the latest one among its published
                // chapters.
                g.LastPublishedDate = chaptersPublished.Max(x => x.PublishedDocumentDefinition.LastPublishedDate);
            }
            return items;
        }

        /// <summary>
        /// Finds the py c chapters.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        [AbpAuthorize("PycModule.Reader")]
        public async Task<PagedResultDto<PycChapterDto>> FindPycChapters(FindChaptersInputDto input)
        {
            // The tenant user count is reported below as the number of users notified for each
            // published chapter.
            var totalUserOfTenant = await UserManager.Users
                .Where(w => w.TenantId == AbpSession.TenantId)
                .CountAsync();

            // Filters by group id and eagerly loads the working and published definitions and the
            // per-user records. It also loads the chapter's DocumentType with its permission rows,
            // which ChapterDtoMapHelper splits into editors, publishers and validators.
            var query = _pycChapterRepository.GetAll()
                .Include(i => i.ActualDocumentDefinition)
                .Include(ii => ii.DocumentType)
                .ThenInclude(iii => iii.Users)
                .Include(i => i.PublishedDocumentDefinition)
                .Include(i => i.UserPublishedChapterRelationship)
                .Where(w => w.PycGroupId == input.pycGroupId)
                ;

            // The total is counted before paging, so the client gets the full number of matching
            // chapters alongside a single page.
            var chaptersCount = await query.CountAsync();

            // Sorting is a string expression applied through System.Linq.Dynamic.Core. PageBy then
            // applies the skip count and maximum result count from the input.
            var chapters = await query
                .OrderBy(input.Sorting)
                .PageBy(input)
                .ToListAsync();
            // Each chapter goes through the helper, which also resolves user details on the
            // working definition and the permission lists.
            var items = new ListResultDto<PycChapterDto>(chapters.Select(u => ChapterDtoMapHelper(u)).ToList());

            foreach (var x in items.Items)
            {
                // Only chapters with a published definition get reader figures. The readers figure
                // copies UsersWhoConfirmedReading from the mapped DTO, and the notified figure is
                // the tenant user count.
                if (x.PublishedDocumentDefinition != null)
                {
                    x.PublishedDocumentDefinition.UsersReaders = x.UsersWhoConfirmedReading;
                    x.PublishedDocumentDefinition.UsersNotified = totalUserOfTenant;
                }
            }

            // Returns the page of chapters with the count taken before paging.
            return new PagedResultDto<PycChapterDto>(chaptersCount, items.Items);
        }

        /// <summary>
        /// Gets the py c groups for read.
        /// </summary>
        /// <returns></returns>
        [AbpAuthorize("PycModule.Reader")]
        public async Task<ListResultDto<PycGroupForReadDto>> GetPycGroupsForRead()
        {
            // Loads the tenant's groups with only the published definitions, because readers only
            // see published content.
            var pycGroups = await _pycGroupRepository.GetAll()
                .Include(chap => chap.Chapters).ThenInclude(i => i.PublishedDocumentDefinition)
                .Where(w => w.TenantId == AbpSession.TenantId)
                .ToListAsync();

            // Loads all of the current user's per-user records once, across all chapters and
            // versions. They are matched to chapters in memory below.
            var userChapters = await _pycUserChapterRepository.GetAllListAsync(x => x.UserId == AbpSession.UserId);

            var items = new ListResultDto<PycGroupForReadDto>(ObjectMapper.Map<List<PycGroupForReadDto>>(pycGroups));

            foreach (var g in items.Items)
            {
                // Drops unpublished chapters and orders the rest by their sequence number for
                // reading order.
                g.Chapters = g.Chapters.Where(x => x.PublishedDocumentDefinition != null).OrderBy(c => c.ChapterSequence).ToList();
                // The group's last publication date is the latest among its remaining chapters.
                g.LastPublishedDate = g.Chapters.Max(x => x.PublishedDocumentDefinition.LastPublishedDate);

                foreach (var chap in g.Chapters)
                {
                    // Only the user's record for the currently published version of the chapter
                    // is used.
                    var userChapter = userChapters.FirstOrDefault(x => x.PycChapterId == chap.Id && x.DocumentDefinitionId == chap.PublishedDocumentDefinition.Id);

                    // Status rule: a finalized record for the published version means finalized.
                    // Otherwise, if the published effective date has already passed, the chapter
                    // is inProgress, and if not, it is notStarted. Example: no finalized record
                    // and an effective date of yesterday gives inProgress. The same case with an
                    // effective date of tomorrow gives notStarted. The enum name, formatted with
                    // "g", is used as the localization key.
                    if (userChapter != null && userChapter.DocumentStatus == DocumentStatus.finalized)
                    {
                        chap.Status = userChapter.DocumentStatus;
                        chap.StatusNameTranslated = L(chap.Status.ToString("g"));
                    }
                    else if (chap.PublishedDocumentDefinition.EffectiveDate < DateTime.Now)
                    {
                        chap.Status = DocumentStatus.inProgress;
                        chap.StatusNameTranslated = L(chap.Status.ToString("g"));
                    }
                    else
                    {
                        chap.Status = DocumentStatus.notStarted;
                        chap.StatusNameTranslated = L(chap.Status.ToString("g"));
                    }
                }
            }

            // Groups left with no published chapters are removed from the reader list.
            items.Items = items.Items.Where(x => x.Chapters.Count() > 0).ToList();

            return items;
        }

        /// <summary>
        /// Gets the py c group for read.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        [AbpAuthorize("PycModule.Reader")]
        public async Task<PycGroupForReadDto> GetPycGroupForRead(EntityDto<long> input)
        {
            // Loads one group by id within the tenant. The filtered Include keeps only the current
            // user's per-user records, then loads their tests, each test's question and that
            // question's answers, so the reader gets the assessment in one query.
            var pycGroup = await _pycGroupRepository.GetAll().Where(w => w.TenantId == AbpSession.TenantId && w.Id == input.Id)
                .Include(chap => chap.Chapters).ThenInclude(i => i.PublishedDocumentDefinition)

                .Include(chap => chap.Chapters).ThenInclude(i => i.DocumentType).ThenInclude(docType => docType.Users)
                .Include(chap => chap.Chapters).ThenInclude(ii => ii.UserPublishedChapterRelationship.Where(w => w.UserId == AbpSession.UserId))
                .ThenInclude(iii => iii.UserTests).ThenInclude(iiii => iiii.DocumentTestQuestionDefinition).ThenInclude(iiiii => iiiii.Answers)
                .FirstOrDefaultAsync();

            // The whole group graph is mapped, including the current user's records and tests.
            var items = ObjectMapper.Map<PycGroupForReadDto>(pycGroup);

            // Same chapter filter and order as the reader list: only published chapters, in
            // sequence order.
            items.Chapters = items.Chapters.Where(x => x.PublishedDocumentDefinition != null).OrderBy(c => c.ChapterSequence).ToList();
            items.LastPublishedDate = items.Chapters.Max(x => x.PublishedDocumentDefinition.LastPublishedDate);

            foreach (var chap in items.Chapters)
            {
                // Records that belong to earlier versions are removed, so their tests never reach
                // the reader. Only the record for the current published definition stays.
                chap.UserPublishedChapterRelationship = chap.UserPublishedChapterRelationship
                    .Where(x => x.DocumentDefinitionId == chap.PublishedDocumentDefinition.Id).ToList();

                // The Include already restricted records to the current user, so this picks that
                // user's record for the published version, if any.
                var userChapter = chap.UserPublishedChapterRelationship.FirstOrDefault(w => w.UserId == AbpSession.UserId);
                
                // Same status rule as GetPycGroupsForRead: finalized wins, then a passed effective
                // date means inProgress, else notStarted.
                if (userChapter != null && userChapter.DocumentStatus == DocumentStatus.finalized)
                {
                    chap.Status = userChapter.DocumentStatus;
                    chap.StatusNameTranslated = L(chap.Status.ToString("g"));
                }
                else if (chap.PublishedDocumentDefinition.EffectiveDate < DateTime.Now)
                {
                    chap.Status = DocumentStatus.inProgress;
                    chap.StatusNameTranslated = L(chap.Status.ToString("g"));
                }
                else
                {
                    chap.Status = DocumentStatus.notStarted;
                    chap.StatusNameTranslated = L(chap.Status.ToString("g"));
                }
            }

            return items;
        }

        /// <summary>
        /// Creates the or update py c group.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        [AbpAuthorize("PycModule.Administrator")]
        public async Task<PycGroupDto> CreateOrUpdatePycGroup(CreateOrUpdatePycGroupInput input)
        {
            // An Id of 0 means create. Any other value means update the existing group.
            if (input.Id == 0)
            {

                // Group names must be unique within the tenant. A clash raises the "already
                // exists" message instead of inserting.
                if (
                    await _pycGroupRepository.FirstOrDefaultAsync(x => x.TenantId == AbpSession.TenantId && x.Name == input.Name) == null)
                {
                    // The new group takes the session tenant, name and description. The input
                    // property is spelled Descripcion.
                    var newPycGroup = await _pycGroupRepository.InsertAsync(new PycGroup(AbpSession.TenantId, input.Name, input.Descripcion));
                    return ObjectMapper.Map<PycGroupDto>(newPycGroup);
                }
                else
                {
                    throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycGroupAlreadyExistsErrorMessage"));
                }
            }
            else
            {
                // The group to update is looked up by id alone. A missing group raises the "not
                // found" message further down.
                var pycGroup = await _pycGroupRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
                if (pycGroup != null)
                {
                    //nombre
                    if (await _pycGroupRepository.FirstOrDefaultAsync(x => x.TenantId == AbpSession.TenantId && x.Name == input.Name && x.Id != input.Id) == null)
                    {
                        // The duplicate check above excludes this group's own id, so saving a
                        // group under its current name passes.
                        pycGroup.Description = input.Descripcion;
                        pycGroup.Name = input.Name;
                        // Both name and description are overwritten, and the updated entity is
                        // mapped back.
                        var updatedPycGroup = await _pycGroupRepository.UpdateAsync(pycGroup);
                        return ObjectMapper.Map<PycGroupDto>(updatedPycGroup);
                    }
                    else
                    {
                        throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycGroupAlreadyExistsErrorMessage"));
                    }

                }
                else
                {
                    throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycGroupNotFoundErrorMessage"));
                }
            }
        }

        /// <summary>
        /// Deletes the py c group.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        [AbpAuthorize("PycModule.Administrator")]
        public async Task DeletePycGroup(EntityDto<long> input)
        {
            // A missing id raises the localized "not found" message instead of a repository error.
            var pycGroup = await _pycGroupRepository.FirstOrDefaultAsync(x => x.Id == input.Id);

            if (pycGroup == null)
            {
                throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycGroupNotFoundErrorMessage"));
            }

            // Removal goes through the repository's DeleteAsync. Its chapters are not touched
            // here.
            await _pycGroupRepository.DeleteAsync(pycGroup);
        }

        /// <summary>
        /// Creates the or update py c chapter.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        [AbpAuthorize("PycModule.Administrator")]
        public async Task<PycChapterDto> CreateOrUpdatePycChapter(CreateOrUpdatePycChapterInput input)
        {
            // The group is loaded with its chapters. The group's existence is required for both
            // create and update, and its chapters are used for the sequence-uniqueness checks.
            var pycGroup = await _pycGroupRepository.GetAllIncluding(i => i.Chapters).FirstOrDefaultAsync(x => x.Id == input.PycGroupId);

            if (pycGroup == null)
            {
                throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycGroupNotFoundErrorMessage"));
            }

            // An Id of 0 creates a chapter. Otherwise the chapter with that id is updated.
            if (input.Id == 0)
            {
                //create
                if (input.ChapterSequence < 1)
                {
                    // Sequence numbers start at 1. Zero and negative values are rejected.
                    throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycChapterSequenceIncorrectErrorMessage"));
                }
                // A chapter's name is the name of its working document definition. It must be
                // unique within the group.
                if (await _pycChapterRepository.FirstOrDefaultAsync(x => x.PycGroupId == input.PycGroupId && x.ActualDocumentDefinition.Name == input.Name) != null)
                {
                    throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycChapterAlreadyExistsErrorMessage"));
                }
                // No two chapters of one group may share a sequence number.
                if (pycGroup.Chapters.Any(a => a.ChapterSequence == input.ChapterSequence))
                {
                    throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycChapterSequenceAlreadyUsedErrorMessage"));
                }

                //create document type
                var newDocumentType = new DocumentType(AbpSession.TenantId, Guid.NewGuid().ToString("N"), true, "App.PycModule");
                // Every chapter gets its own DocumentType, named with a new GUID in "N" format (32
                // hex digits, no hyphens), which holds the chapter's user permissions.
                // InsertAndGetIdAsync saves it so its id can be used for the permission rows and
                // the definition.
                var documentTypeId = await _documentTypeRepository.InsertAndGetIdAsync(newDocumentType);

                foreach (var i in input.ChapterPermissions)
                {
                    // One permission row is inserted for each entry in ChapterPermissions.
                    // Duplicate entries in the input are not merged.
                    await _userDocumentTypeRepository.InsertAsync(new UserDocumentType(i.UserId, documentTypeId, i.UserDocumentTypePermission));
                }

                //create document definition
                var documentDefinition = await _documentManager.CreateDocumentDefinition(
                    AbpSession.TenantId, 
                    input.Name,
                    input.EffectiveDate,
                    documentTypeId, 
                    AbpSession.UserId.Value, 
                    input.Descripcion,
                    input.Lang,
                    1);

                //create pyc chapter
                var newPycChapter = new PycChapter(pycGroup.Id, input.ChapterSequence, newDocumentType, documentDefinition);
                // The chapter is stored with the new document type and the new definition. It is
                // the working version until PublishChapter runs.
                await _pycChapterRepository.InsertAndGetIdAsync(newPycChapter);

                // The created chapter is mapped back to a DTO for the caller.
                return ObjectMapper.Map<PycChapterDto>(newPycChapter);
            }
            else
            {
                //update
                var pycChapter = await _pycChapterRepository.GetAll().Include(x => x.ActualDocumentDefinition).Include(x => x.DocumentType).FirstOrDefaultAsync(x => x.Id == input.Id);

                // When no chapter has this id, control falls through to the "not found" exception
                // at the end of the method.
                if (pycChapter != null)
                {
                    // The sequence is checked only when it changes, so keeping the chapter's own
                    // number never collides with itself.
                    if (input.ChapterSequence != pycChapter.ChapterSequence)
                    {
                        if (pycGroup.Chapters.Any(a => a.ChapterSequence == input.ChapterSequence))
                        {
                            throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycChapterSequenceAlreadyUsedErrorMessage"));
                        }
                        pycChapter.ChapterSequence = input.ChapterSequence;
                    }

                    // On a rename the new name must be free within the group, excluding this
                    // chapter. The overload that takes a name is called. Otherwise the overload
                    // without a name updates only the date and description.
                    if (input.Name != pycChapter.ActualDocumentDefinition.Name)
                    {
                        if (await _pycChapterRepository.FirstOrDefaultAsync(x => x.PycGroupId == input.PycGroupId && x.ActualDocumentDefinition.Name == input.Name && x.Id != input.Id) != null)
                        {
                            throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycChapterAlreadyExistsErrorMessage"));
                        }

                        await _documentManager.UpdateDocumentDefinition(pycChapter.ActualDocumentDefinition.Id, input.EffectiveDate, AbpSession.UserId.Value, input.Name, input.Descripcion);
                    }
                    else 
                    {
                        await _documentManager.UpdateDocumentDefinition(pycChapter.ActualDocumentDefinition.Id, input.EffectiveDate, AbpSession.UserId.Value, input.Descripcion);
                    }

                    // Permissions are replaced wholesale: every row for this chapter's document
                    // type is deleted, then the input list is inserted. An empty
                    // ChapterPermissions list leaves the chapter with no permissions.
                    await _userDocumentTypeRepository.DeleteAsync(x => x.DocumentTypeId == pycChapter.DocumentType.Id);
                    //crear de nuevo
                    foreach (var i in input.ChapterPermissions)
                    {
                        await _userDocumentTypeRepository.InsertAsync(new UserDocumentType(i.UserId, pycChapter.DocumentType.Id, i.UserDocumentTypePermission));
                    }

                    // Saves the changed sequence number. Definition and permission changes were
                    // already written through their own calls.
                    var updatedPycChapter = await _pycChapterRepository.UpdateAsync(pycChapter);
                    return ObjectMapper.Map<PycChapterDto>(updatedPycChapter);
                }
            }

            // Reached only when the update target does not exist, because the create branch always
            // returns or throws earlier.
            throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycChapterNotFoundErrorMessage"));

        }

        /// <summary>
        /// Deletes the py c chapter.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        [AbpAuthorize("PycModule.Administrator")]
        public async Task DeletePycChapter(EntityDto<long> input)
        {
            // Looks up the chapter by id, and a missing chapter raises the localized "not found"
            // message.
            var pycChapter = await _pycChapterRepository.FirstOrDefaultAsync(x => x.Id == input.Id);

            if (pycChapter == null)
            {
                throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycChapterNotFoundErrorMessage"));
            }

            // Deletes only the chapter row. Its document type, definitions and per-user records
            // are not touched here.
            await _pycChapterRepository.DeleteAsync(pycChapter);
        }

        /// <summary>
        /// Finds the users.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        [AbpAuthorize("PycModule.Administrator")]
        public async Task<PagedResultDto<UserDocumentTypeDto>> FindUsers(FindChapterPermissionsInput input)
        {
            // The free-text filter applies only when it is not blank. It matches name, surname,
            // user name or email. The result is always limited to the session tenant.
            var query = UserManager.Users.WhereIf(
                    !input.Filter.IsNullOrWhiteSpace(),
                    u =>
                        u.Name.Contains(input.Filter) ||
                        u.Surname.Contains(input.Filter) ||
                        u.UserName.Contains(input.Filter) ||
                        u.EmailAddress.Contains(input.Filter)
                ).Where(u => u.TenantId == AbpSession.TenantId);

            // The total is counted before paging, so the client can page through all matches.
            var userCount = await query.CountAsync();

            // Ordering by name and then surname keeps paging stable.
            var users = await query
                .OrderBy(u => u.Name)
                .ThenBy(u => u.Surname)
                .PageBy(input)
                .ToListAsync();

            // Every user is returned with the permission given in the input, not one stored for
            // that user. The list offers candidates to assign that permission to.
            return new PagedResultDto<UserDocumentTypeDto>(userCount, users.Select(u => new UserDocumentTypeDto()
            {
                EmailAddress = u.EmailAddress,
                Name = u.Name,
                Surname = u.Surname,
                UserId = u.Id,
                UserName = u.UserName,
                UserDocumentTypePermission = input.PermissionRequired
            }).ToList());
        }

        /// <summary>
        /// Saves the assessment.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="pycUserChapterId">The py user chapter identifier.</param>
        /// <returns></returns>
        [AbpAuthorize("PycModule.Reader")]
        public async Task SaveAssessment(List<AnswerSelectedInputDto> input, long pycUserChapterId)
        {
            // The record must match both the given id and the current user, so another user's
            // record id gives the "not found" error.
            var pycUserChapter = _pycUserChapterRepository.GetAllIncluding(x => x.UserTests).FirstOrDefault(x => x.Id == pycUserChapterId && x.UserId == AbpSession.UserId);

            if (pycUserChapter == null)
            {
                throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycChapterNotFoundErrorMessage"));
            }

            // A record whose test is already completed and which is finalized needs no further
            // work, so the call returns without saving.
            if (pycUserChapter.DocumentStatus == DocumentStatus.finalized
                && pycUserChapter.CompleteTest)
            {
                return;
            }

            // Each entry in input is matched to its UserTest of this record and to its answer
            // definition by id. Entries whose ids match nothing are dropped without an error. The
            // query is deferred, so it runs again on every enumeration: once in the insert loop and
            // again in the checks below.
            var listSelectedAnswers = input.Join(
                pycUserChapter.UserTests,
                answerSel => answerSel.UserTestId,
                userTest => userTest.Id,
                (answerSel, userTest) => new { answerSel, userTest }
            ).Join(
                _testAnswersRepository.GetAll(),
                a => a.answerSel.AnswerSelectedId,
                answer => answer.Id,
                (a, answer) => new UserTestAnswerSelected()
                {
                    UserTest = a.userTest,
                    AnswerSelected = answer
                }
            );

            // Answers are stored only on the first call, and CompleteTest marks that they were
            // stored. On a later call nothing is inserted, but the finalization check below still
            // evaluates that call's input.
            if (!pycUserChapter.CompleteTest)
            {
                foreach (var ans in listSelectedAnswers)
                {
                    await _userTestAnswerSelectedRepository.InsertAsync(ans);
                }
                pycUserChapter.CompleteTest = true;
            }
            
            //if every test is answered and there's not a failed answers then finish
            if (listSelectedAnswers.Select(x => x.UserTest.Id).Distinct().Count() == pycUserChapter.UserTests.Count()
                && !listSelectedAnswers.Any(x => x.AnswerSelected.IsCorrect == false))
            {
                // The record is finalized when the distinct matched tests equal all tests on the
                // record and no matched answer is incorrect. Example: with 3 tests, three correct
                // answers finalize it. Answers to only 2 tests give 2 != 3, and one wrong answer
                // also blocks it. Two answers to the same test count as one test.
                pycUserChapter.DocumentStatus = DocumentStatus.finalized;
            }

            // Saves both CompleteTest and any status change on the record.
            await _pycUserChapterRepository.UpdateAsync(pycUserChapter);

        }

        /// <summary>
        /// Publishes the chapter.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        [AbpAuthorize("PycModule.Administrator")]
        public async Task PublishChapter(EntityDto<long> input)
        {
            // Loads the chapter with its working definition, that definition's document type and
            // the permission rows. These rows decide who may publish.
            var pycChapter = await _pycChapterRepository.GetAll()
                .Include(x => x.ActualDocumentDefinition).ThenInclude(ii => ii.DocumentType)
                .ThenInclude(iii => iii.Users)
                .Where(x => x.Id == input.Id)
                .FirstOrDefaultAsync();

            if (pycChapter == null)
            {
                throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycChapterNotFoundErrorMessage"));
            }

            // The definition is read again within the session tenant. A definition of another
            // tenant counts as not found.
            var documentDefinition = await _documentDefinitionRepository.FirstOrDefaultAsync(x => x.Id == pycChapter.ActualDocumentDefinition.Id && x.TenantId == AbpSession.TenantId);

            if (documentDefinition == null)
            {
                throw new UserFriendlyException(L("DocumentNotFoundErrorMessage"));
            }
            // A definition still pending validation cannot be published.
            if (documentDefinition.Status == DocumentDefinitionStatus.pendingValidation)
            {
                throw new UserFriendlyException(L("DocumentPendingValidationErrorMessage"));
            }

            // Publishing the same definition twice is refused.
            if (documentDefinition.Status == DocumentDefinitionStatus.published)
            {
                throw new UserFriendlyException(L("DocumentAlreadyPublishedErrorMessage"));
            }

            // The effective date must be strictly in the future. Example: an effective date of
            // 09:00 today is rejected if the call runs at 09:05.
            if (documentDefinition.EffectiveDate <= DateTime.Now)
            {
                throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycEffectiveDateErrorMessage"));
            }

            // The caller must hold the Publisher permission on the working definition's document
            // type. When nobody holds it, FirstOrDefault returns null and the call is rejected.
            var userEditor = pycChapter.ActualDocumentDefinition.DocumentType.Users.Where(x => x.UserDocumentTypePermission == UserDocumentTypePermission.Publisher);
            if (userEditor != null && userEditor.FirstOrDefault(x => x.UserId == AbpSession.UserId) == null)
            {
                throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycRejectUsersPermission"));
            }

            // Every user of the tenant receives the chapter. A tenant with no users cannot
            // publish.
            var userToPublish = await UserManager.Users.Where(w => w.TenantId == AbpSession.TenantId).ToListAsync();
            if (userToPublish.Count() <= 0)
            {
                throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycNoUserToPublishErrorMessage"));
            }

            // The status change goes through the document manager, which also records the
            // transition. It happens before the per-user records are created.
            await _documentManager.UpdateDocDefinitionStatusAndRecordTransition(documentDefinition, DocumentDefinitionStatus.published);

            List<UserIdentifier> userIdentifiers = new List<UserIdentifier>();
            // The test questions of the working definition are loaded once and passed to each
            // user's record.
            var questions = await _testRepository.GetAllListAsync(x => x.DocumentId == pycChapter.ActualDocumentDefinition.Id);

            foreach (var user in userToPublish)
            {
                // Each user gets a notStarted record tied to this definition's id. The reader
                // views and admin counts later match records on that id.
                var newPycUserChapter = new PycUserChapter(pycChapter.Id, documentDefinition.Id, user.Id, DocumentStatus.notStarted, questions);
                await _pycUserChapterRepository.InsertAsync(newPycUserChapter);
                userIdentifiers.Add(new UserIdentifier(AbpSession.TenantId, user.Id));
            }

            // From here the working definition becomes the published one, which readers see and
            // the counts are based on.
            pycChapter.PublishedDocumentDefinition = pycChapter.ActualDocumentDefinition;
            await _pycChapterRepository.UpdateAsync(pycChapter);
            // All recipients are notified in a single call with their identifiers.
            await _appNotifier.NewDocumentPublishedAsync(documentDefinition, userIdentifiers.ToArray());
        }

        /// <summary>
        /// News the chapter version.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        [AbpAuthorize("PycModule.Administrator")]
        public async Task<PycChapterDto> NewChapterVersion(NewChapterVersionInputDto input)
        {
            // Loads the chapter with its working definition and document type. A missing chapter
            // raises the error at the end.
            var pycChapter = await _pycChapterRepository.GetAll()
             .Include(x => x.ActualDocumentDefinition)
             .Include(x => x.DocumentType)
             .Where(x => x.Id == input.PycChapterId)
             .FirstOrDefaultAsync();

            if (pycChapter != null)
            {
                // Builds a new version from the definition id given in the input and makes it the
                // working definition. The published reference is not changed, so readers keep the
                // previous version until it is published.
                DocumentDefinition newDocDef = await _documentManager.NewDocumentVersion(input.DocumentDefinitionId, input.NewEffectiveDate, AbpSession.UserId.Value, input.Lang);
                pycChapter.ActualDocumentDefinition = newDocDef;
                await _pycChapterRepository.UpdateAsync(pycChapter);
                return ObjectMapper.Map<PycChapterDto>(pycChapter);
            }

            // No chapter matched the given id.
            throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycChapterNotFoundErrorMessage"));
        }

        /// <summary>
        /// Publishes the group chapters
        /// </summary>
        /// <param name="pycGroupId">py c group identifier</param>
        /// <returns></returns>
        /// <exception cref="Abp.UI.UserFriendlyException"></exception>
        [AbpAuthorize("PycModule.Administrator")]
        public async Task PublishGroup(long pycGroupId)
        {
            //get the chapters to publish
            var chaptersToPublish = await _pycChapterRepository.GetAll()
                .Include(x => x.ActualDocumentDefinition)
                .Where(x => x.PycGroupId == pycGroupId 
                    && (x.ActualDocumentDefinition.Status == DocumentDefinitionStatus.validated 
                    || x.ActualDocumentDefinition.Status == DocumentDefinitionStatus.pendingPublish))
                .ToListAsync();

            // Only chapters whose working definition is validated or pending publication are
            // published. If there are none, the call fails with its own message.
            if (chaptersToPublish == null || chaptersToPublish.Count() == 0)
            {
                throw new UserFriendlyException(LocalizationManager.GetString("Pyc", "PycPublishGroupThereArentChapters"));
            }

            // Each chapter goes through PublishChapter with all its checks. A failure is counted
            // and the loop moves on, so one bad chapter does not stop the others from being
            // attempted.
            int errorsCount = 0;
            foreach (PycChapter chapter in chaptersToPublish)
            {
                EntityDto<long> chapId = new EntityDto<long>(chapter.Id);
                try
                {
                    await PublishChapter(chapId);
                }
                catch (Exception)
                {
                    errorsCount++;
                }
            }

            // After the loop, any failures are reported in one message that ends with their count
            // in parentheses, for example "(2)".
            if (errorsCount > 0)
            {
                throw new UserFriendlyException($"{LocalizationManager.GetString("Pyc", "PycExceptionsHandler")} ({errorsCount})");
            }
        }

        /// <summary>
        /// Reads the document.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        [Abp.Authorization.AbpAuthorize("PycModule.Reader")]
        public async Task<DocumentDefinitionAndDocumentDto> ReadDocument(GetDocumentDefinitionDto input)
        {
            // Only the DocumentDefinition part of the result is filled in here.
            DocumentDefinitionAndDocumentDto result = new DocumentDefinitionAndDocumentDto();

            // The definition is looked up by id alone, and a missing one raises the localized "not
            // found" message.
            var documentDefinition = await _documentDefinitionRepository.FirstOrDefaultAsync(p => p.Id == input.Id);
            if (documentDefinition == null)
            {
                throw new UserFriendlyException(LocalizationManager.GetString("Compliance", "DocumentNotFoundErrorMessage"));
            }

            // The document manager returns the definition in the requested language. Its result
            // replaces the loaded entity.
            documentDefinition = await _documentManager.ReadDocument(documentDefinition, input.Lang);
            // The document type is loaded separately and attached, so the mapping can include it.
            var documentType = await _documentTypeRepository.FirstOrDefaultAsync(p => p.Id == documentDefinition.TypeId);

            documentDefinition.DocumentType = documentType;
            // The mapping helper adds user details and the translated status.
            result.DocumentDefinition = DocumentDefinitionDtoMapHelper(documentDefinition);

            return result;
        }
        /// <summary>
        /// Documents the type dto map helper.
        /// </summary>
        /// <param name="documentDef">The document definition.</param>
        /// <returns></returns>
        private DocumentDefinitionDto DocumentDefinitionDtoMapHelper(DocumentDefinition documentDef)
        {
            // The definition is mapped first. The editor, publisher and validator ids are then
            // turned into user DTOs by one query each.
            var documentDto = ObjectMapper.Map<DocumentDefinitionDto>(documentDef);

            // A null or zero id means no such user, and the DTO field is left as mapped.
            if (documentDef.LastEditorUserId != null && documentDef.LastEditorUserId != 0)
            {
                var lastEditor = UserManager.Users.FirstOrDefault(x => x.Id == documentDef.LastEditorUserId);
                var LastEditorUserDto = ObjectMapper.Map<DocumentUserDto>(lastEditor);
                documentDto.LastEditorUser = LastEditorUserDto;
            }

            if (documentDef.LastPublisherUserId != null && documentDef.LastPublisherUserId != 0)
            {
                var lastPublisher = UserManager.Users.FirstOrDefault(x => x.Id == documentDef.LastPublisherUserId);
                var LastPublisherUserDto = ObjectMapper.Map<DocumentUserDto>(lastPublisher);
                documentDto.LastPublisherUser = LastPublisherUserDto;
            }

            if (documentDef.LastValidatorUserId != null && documentDef.LastValidatorUserId != 0)
            {
                var lastValidator = UserManager.Users.FirstOrDefault(x => x.Id == documentDef.LastValidatorUserId);
                var LastValidatorUserDto = ObjectMapper.Map<DocumentUserDto>(lastValidator);
                documentDto.LastValidationUser = LastValidatorUserDto;
            }

            // The status name is localized using the enum name as the key.
            documentDto.StatusNameTranslated = L(documentDef.Status.ToString("g"));

            return documentDto;
        }

        /// <summary>
        /// Py the chapter dto map helper.
        /// </summary>
        /// <param name="chapter">The py chapter.</param>
        /// <returns></returns>
        private PycChapterDto ChapterDtoMapHelper(PycChapter chapter)
        {
            // After the mapper runs, the working definition is replaced with the helper's result
            // so it carries user details and the translated status.
            var chapterDto = ObjectMapper.Map<PycChapterDto>(chapter);
            // The published definition keeps only what the mapper produced.
            chapterDto.ActualDocumentDefinition = DocumentDefinitionDtoMapHelper(chapter.ActualDocumentDefinition);

            // Without a loaded DocumentType the permission lists are left as mapped.
            if (chapter.DocumentType != null)
            {
                // Each permission row is joined to its user to build a UserDocumentType carrying
                // the user's details, keeping the row's own id. Rows whose user is not found are
                // dropped. The join is deferred and runs again for each of the three lists below.
                var data = chapter.DocumentType.Users
                .Join(UserManager.Users, userDocType => userDocType.UserId, user => user.Id,
                    (userDocType, user) => new UserDocumentType(user, chapter.DocumentType.Id, userDocType.UserDocumentTypePermission) { Id = userDocType.Id });

                // The joined rows are split by permission into editors, publishers and validators.
                chapterDto.DocumentType.UsersEditors = data
                    .Where(x => x.UserDocumentTypePermission == UserDocumentTypePermission.Editor)
                    .Select(s => ObjectMapper.Map<UserDocumentTypeDto>(s)).ToList();

                chapterDto.DocumentType.UsersPublishers = data
                    .Where(x => x.UserDocumentTypePermission == UserDocumentTypePermission.Publisher)
                    .Select(s => ObjectMapper.Map<UserDocumentTypeDto>(s)).ToList();

                chapterDto.DocumentType.UsersValidators = data
                    .Where(x => x.UserDocumentTypePermission == UserDocumentTypePermission.Validator)
                    .Select(s => ObjectMapper.Map<UserDocumentTypeDto>(s)).ToList();
            }
            // Returns the chapter DTO with its working definition and permission lists filled in.
            return chapterDto;
        }
    }
}
