/*
 * Exposes endpoints for a document compliance workflow. Editors define documents and their tests
 * and send them through saving, validation and publication, reader users answer the assessments,
 * and administrators manage document types with their editor, publisher and validator users. Most
 * state changes go to the document manager. Queries run straight against repositories, scoped to
 * the session's tenant and often to its user, and become DTOs through three private helpers that
 * add user names, translated status names and reader counts. List endpoints count the filtered
 * query before sorting and paging it, while the Excel variants apply the same filters unpaged and
 * hand the rows to the exporter.
 */
using Peltafen.Compliance.Documents.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Dto;
using Abp.Application.Features;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization;
using Abp.Extensions;
using Abp.UI;
using Abp.Web.Models;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.Documents.Export;
using Abp.Linq.Extensions;
using Abp.Organizations;
using Peltafen.Compliance.Organizations.Dto;
using Abp.Collections.Extensions;
using Abp.Authorization.Users;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Documents
{	
		/// <summary>
		/// With ABP's defaults, any one of the listed features and any one of the listed
		/// permissions is enough to reach this service; endpoints with their own AbpAuthorize list
		/// narrow access further.
		/// </summary>
		[RequiresFeature("App.TFTModule", "App.PycModule")]
	    [AbpAuthorize("TFTModule", "PycModule")]
	    public class DocumentAppService : ComplianceAppServiceBase, IDocumentAppService
		{
			/// <summary>
			/// Document state changes such as create, edit, version, validate and publish go
			/// through this manager, while the repositories below are mostly used for reads and for
			/// document type and user link maintenance.
			/// </summary>
			private readonly IDocumentManager _documentManager;
			private readonly IRepository<DocumentTestQuestionDefinition, long> _testRepository;
			private readonly IRepository<DocumentTestAnswerDefinition, long> _testAnswersRepository;
			private readonly IRepository<DocumentDefinition, long> _documentDefinitionRepository;
			private readonly IRepository<DocumentType, long> _documentTypeRepository;
			private readonly IRepository<DocumentDistributionLevel, long> _documentDistributionLevelRepository;
			private readonly IRepository<DocumentDistributionOu, long> _documentDistributionOuRepository;
			private readonly IRepository<UserDocumentType, long> _userDocumentTypeRepository;
			/// <summary>
			/// Holds uploaded document contents; a DocumentDefinition refers to its current file
			/// through DocumentId.
			/// </summary>
			private readonly Storage.IBinaryObjectManager _binaryObjectManager;
			private readonly IRepository<OrganizationUnit, long> _organizationUnitRepository;
			/// <summary>
			/// Level entities listed by FindLevels.
			/// </summary>
			private readonly IRepository<OrganizationUnitEx.Level, long> _organizationUnitLevelRepository;
			private readonly IRepository<Document, long> _documentRepository;
			private readonly IRepository<UserTest, long> _userTestRepository;
			private readonly IRepository<UserTestAnswerSelected, long> _userTestAnswerSelectedRepository;
			/// <summary>
			/// Used only by SaveDocument, to open its own unit of work and switch the tenant
			/// filter.
			/// </summary>
			private readonly Abp.Domain.Uow.IUnitOfWorkManager _unitOfWorkManager;
			/// <summary>
			/// Turns mapped DTO lists into a downloadable file for the two Excel endpoints.
			/// </summary>
			private readonly IDocumentListExcelExporter _documentListExcelExporter;

	    /// <summary>
	    /// All collaborators arrive through dependency injection and are kept in readonly fields;
	    /// construction does no other work.
	    /// </summary>
	    public DocumentAppService(IDocumentManager documentManager,
							UserManager userManager,
							IDocumentListExcelExporter documentListExcelExporter,
	    					IRepository<DocumentTestQuestionDefinition, long> testRepository,
							IRepository<DocumentTestAnswerDefinition, long> testAnswersRepository,
							IRepository<DocumentDefinition, long> documentDefinitionRepository,
							IRepository<DocumentType, long> documentTypeRepository,
							IRepository<DocumentDistributionLevel, long> documentDistributionLevelRepository,
							IRepository<DocumentDistributionOu, long> documentDistributionOuRepository,
							IRepository<UserDocumentType, long> userDocumentTypeRepository,
							Storage.IBinaryObjectManager binaryObjectManager,
							IRepository<OrganizationUnit, long> organizationUnitRepository,
							IRepository<OrganizationUnitEx.Level, long> organizationUnitLevelRepository,
	    					IRepository<Document, long> documentRepository,
							IRepository<UserTest, long> userTestRepository,
							IRepository<UserTestAnswerSelected, long> userTestAnswerSelectedRepository,
							Abp.Domain.Uow.IUnitOfWorkManager unitOfWorkManager
	    					)
			{
				_documentManager = documentManager;
				_testRepository = testRepository;
				_testAnswersRepository = testAnswersRepository;
				_documentDefinitionRepository = documentDefinitionRepository;
				_documentTypeRepository = documentTypeRepository;
				_documentDistributionLevelRepository = documentDistributionLevelRepository;
				_documentDistributionOuRepository = documentDistributionOuRepository;
				_binaryObjectManager = binaryObjectManager;
				_userDocumentTypeRepository = userDocumentTypeRepository;
				_organizationUnitRepository = organizationUnitRepository;
				_organizationUnitLevelRepository = organizationUnitLevelRepository;
				_documentRepository = documentRepository;
				_userTestRepository = userTestRepository;
				_userTestAnswerSelectedRepository = userTestAnswerSelectedRepository;
				_unitOfWorkManager = unitOfWorkManager;
				_documentListExcelExporter = documentListExcelExporter;
	   	 	}
	   
			/// <summary>
			/// Maps the question DTOs to entities and leaves it to the manager to decide, for the
			/// given document id, what to insert or update.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator", "TFTModule.DocumentEditor", "PycModule.Administrator")]
			public async Task CreateOrUpdateDocumentTestDefinition(long documentId, List<DocumentTestQuestionDefinitionDto> input)
			{   
				await _documentManager.CreateOrUpdateDocumentTestDefinition(documentId,ObjectMapper.Map<List<DocumentTestQuestionDefinition>>(input));
			}

			/// <summary>
			/// Has no method-level AbpAuthorize, so only the class-level feature and permission
			/// checks apply.
			/// </summary>
			public ListResultDto<DocumentTestQuestionDefinitionDto> GetDocumentTestDefinition (long documentId)
			{
				// The lookup is started without await; reading Result on the next line waits for
				// it, so a missing definition throws before any questions are queried.
				var document =  _documentDefinitionRepository.FirstOrDefaultAsync(x => x.Id == documentId);
				if(document == null || document.Result == null)
				{
					throw new UserFriendlyException(L("DocumentNotFoundErrorMessage"));
				}
				
				// Answers are eager-loaded so each question DTO carries its answer options; a
				// document without questions yields an empty list, not an error.
				List<DocumentTestQuestionDefinition> documentsTestQuestiDef = _testRepository.GetAllIncluding(p => p.Answers).
				Where(p => p.DocumentId == documentId).ToList();
				return new ListResultDto<DocumentTestQuestionDefinitionDto>(ObjectMapper.Map<List<DocumentTestQuestionDefinitionDto>>(documentsTestQuestiDef));

			}

			/// <summary>
			/// An Id of 0 means create; any other value is treated as the id of an existing
			/// definition to update.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator", "TFTModule.DocumentEditor", "PycModule.Administrator")]
			public async Task<DocumentDefinitionDto> CreateOrUpdateDocument(CreateOrUpdateDocumentInput input)
			{
				if (input.Id == 0)
				{
					 // The new definition takes the session tenant and the current user as editor,
					 // and is marked as Edited origin. UserId.Value throws when the session has no
					 // user.
					 var result = await _documentManager.CreateDocumentDefinition(AbpSession.TenantId,
					 input.Name,
					 input.EffectiveDate,
					 input.TypeId,
					 AbpSession.UserId.Value,
					 input.Descripcion,
					 input.Lang,
					 DocumentDefinitionOrigin.Edited);
					 // The helper adds user names, translated status and reader count to the
					 // mapped DTO.
					 return DocumentDefinitionDtoMapHelper(result);
				}
				else
				{
					//Update existing input
					var documentDefinition = _documentDefinitionRepository.GetAllIncluding(p => p.DocumentType)
						.FirstOrDefault(p => p.Id == input.Id);
					// A non-zero Id that matches nothing is reported as not found instead of being
					// created.
					if (documentDefinition != null)
					{
						// Only effective date, editing user and description are passed on update;
						// Name, TypeId and Lang from the input are not used in this branch.
						var result = await _documentManager.UpdateDocumentDefinition(documentDefinition.Id,input.EffectiveDate,AbpSession.UserId.Value,input.Descripcion);
						return DocumentDefinitionDtoMapHelper(result);
					}
					else
					{
						throw new UserFriendlyException(L("DocumentNotFoundErrorMessage"));	
					}
					

				}
				
			}

			/// <summary>
			/// Narrower than creation: document editors cannot delete.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator", "PycModule.Administrator")]
			public async Task DeleteDocument(EntityDto<long> input)
			{

				// The definition is loaded first so a bad id gives a friendly not-found message
				// before the manager is called.
				var document = await _documentDefinitionRepository.FirstOrDefaultAsync(x=> x.Id ==  input.Id);
				if(document == null) { throw new UserFriendlyException(L("DocumentNotFoundErrorMessage")); }
				await _documentManager.DeleteDocumentDefinition(document);

			}

			/// <summary>
			/// Lists definitions for the document management screens, limited to TFT module types
			/// the current user is linked to.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator","TFTModule.DocumentEditor","TFTModule.DocumentPublisher","TFTModule.DocumentValidator","PycModule.Administrator")]
			public async Task<PagedResultDto<DocumentDefinitionDto>> FindDocumentDefinitions(GetDocumentDefinitionsInputDto input)
			{   
				// TypeId 0 and a null or 0 StatusId mean no filter. The start bound is inclusive
				// and the end bound exclusive, so a row dated exactly at VigenciaStart is kept and
				// one dated exactly at VigenciaEnd is dropped. The last Where keeps only types
				// with a UserDocumentType row for the current user, whatever that row's
				// permission.
				var query = _documentDefinitionRepository.GetAll()
				.Where(w => w.TenantId == AbpSession.TenantId)
				.Include(p => p.DocumentType) //We use this because we need module
				.WhereIf(input.TypeId != 0, t => t.DocumentType.Id == input.TypeId) //Type Filter
				.WhereIf(input.StatusId.HasValue && input.StatusId != 0, t => (int)t.Status == input.StatusId ) //Status Filter
				.WhereIf(!input.Filter.IsNullOrWhiteSpace(), t => t.Name.Contains(input.Filter)) //Name Filter
				.WhereIf(input.VigenciaStart != null, t => t.EffectiveDate >= input.VigenciaStart) //Vigencia Start Filter
				.WhereIf(input.VigenciaEnd != null, t => t.EffectiveDate < input.VigenciaEnd) //Vigencia End Filter
				.Where(x => x.DocumentType.Module == "App.TFTModule" && (_userDocumentTypeRepository.GetAll().Where(w => w.UserId == AbpSession.UserId).Any(a => a.DocumentTypeId == x.TypeId )) );//At the end, we only query the types with permission


				// Counted before paging, so the total reflects every matching row and not just the
				// current page.
				var documentCount = await query.CountAsync();

				// Sorting is a string parsed by System.Linq.Dynamic.Core; a property name the
				// entity lacks fails at runtime.
				var documents = await query
					.OrderBy(input.Sorting)
					.PageBy(input)
					.ToListAsync();


				return new PagedResultDto<DocumentDefinitionDto>(documentCount, documents.Select(u => DocumentDefinitionDtoMapHelper(u)).ToList());
			}


			/// <summary>
			/// Has no method-level AbpAuthorize, so only the class-level checks apply, unlike
			/// FindDocumentDefinitions.
			/// </summary>
			[HttpPost]
			public async Task<FileDto> FindDocumentDefinitionsToExcel(GetDocumentDefinitionsInputDto input)
			{   
				// Same filters as FindDocumentDefinitions, so the export matches what the list
				// shows.
				var query = _documentDefinitionRepository.GetAll()
				.Where(w => w.TenantId == AbpSession.TenantId)
				.Include(p => p.DocumentType) //We use this because we need module
				.WhereIf(input.TypeId != 0, t => t.DocumentType.Id == input.TypeId) //Type Filter
				.WhereIf(input.StatusId.HasValue && input.StatusId != 0, t => (int)t.Status == input.StatusId ) //Status Filter
				.WhereIf(!input.Filter.IsNullOrWhiteSpace(), t => t.Name.Contains(input.Filter)) //Name Filter
				.WhereIf(input.VigenciaStart != null, t => t.EffectiveDate >= input.VigenciaStart) //Vigencia Start Filter
				.WhereIf(input.VigenciaEnd != null, t => t.EffectiveDate < input.VigenciaEnd) //Vigencia End Filter
				.Where(x => x.DocumentType.Module == "App.TFTModule" && (_userDocumentTypeRepository.GetAll().Where(w => w.UserId == AbpSession.UserId).Any(a => a.DocumentTypeId == x.TypeId )) );//At the end, we only query the types with permission


				// No PageBy here: every matching definition is exported.
				var documents = await query
					.OrderBy(input.Sorting)
					.ToListAsync();
				
				// The helper already returns DTOs; the outer Map turns that sequence into the
				// List<DocumentDefinitionDto> the exporter takes.
				var documentsMapped = ObjectMapper.Map<List<DocumentDefinitionDto>>(documents.Select(u => DocumentDefinitionDtoMapHelper(u)).ToList());
				return _documentListExcelExporter.ExportDefinitionsToFile(documentsMapped);
				

			}


			/// <summary>
			/// Hands the definition and requested language to the manager, then returns the
			/// definition it gives back.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator", "TFTModule.DocumentEditor", "PycModule.Administrator")]
			public async Task<DocumentDefinitionDto> EditDocument(GetDocumentDefinitionDto input)
			{
				// Checked here so a bad id gives the friendly not-found message before the manager
				// runs.
				var documentDefinition = await _documentDefinitionRepository.FirstOrDefaultAsync(p => p.Id == input.Id);

				if (documentDefinition == null)
				{
					throw new UserFriendlyException(L("DocumentNotFoundErrorMessage"));
				}

				// The variable is replaced by the manager's result, so everything below works on
				// what the manager returns.
				documentDefinition = await _documentManager.EditDocument(documentDefinition, AbpSession.UserId.Value, input.Lang);

				// Loaded so DocumentDefinitionDtoMapHelper has a DocumentType to map into the
				// result.
				var documentType = await _documentTypeRepository.FirstOrDefaultAsync(p => p.Id == documentDefinition.TypeId);
				documentDefinition.DocumentType = documentType;//Manually asign the doctype because we use rep directly

				return DocumentDefinitionDtoMapHelper(documentDefinition);
			}

			/// <summary>
			/// Each workflow step below only forwards the id to the manager, which applies the
			/// state change; the endpoints differ only in which roles may call them.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator", "TFTModule.DocumentEditor", "PycModule.Administrator")]
			public async Task SendDocumentToPublish(long documentDefinitionId)
			{
				await _documentManager.SendDocumentToPublish(documentDefinitionId);
			}

			/// <summary>
			/// Only TFT administrators and publishers may publish; PycModule.Administrator is not
			/// listed here, unlike the neighbouring steps.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator", "TFTModule.DocumentPublisher")]
			public async Task PublishDocument(long documentDefinitionId)
			{
				await _documentManager.PublishDocument(documentDefinitionId);
			}

			[AbpAuthorize("TFTModule.Administrator", "TFTModule.DocumentValidator", "PycModule.Administrator")]
			public async Task ValidateDocument(long documentDefinitionId)
			{
				await _documentManager.ValidateDocument(documentDefinitionId);
			}

			[AbpAuthorize("TFTModule.Administrator", "TFTModule.DocumentValidator", "PycModule.Administrator")]
			public async Task RejectValidationDocument(long documentDefinitionId)
			{
				// The current user's full name is passed along with the rejection.
				var user = base.UserManager.GetUserById(AbpSession.UserId.Value);
				await _documentManager.RejectValidationDocument(documentDefinitionId,user.FullName);
			}

			/// <summary>
			/// mandatoryTest defaults to false and is passed through unchanged.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator", "TFTModule.DocumentEditor", "PycModule.Administrator")]
			public async Task SendDocumentToValidate(long documentDefinitionId, bool mandatoryTest = false)
			{
				await _documentManager.SendDocumentToValidate(documentDefinitionId, mandatoryTest);
			}

			/// <summary>
			/// The manager builds the new version from the given definition id, new effective date,
			/// current user and language.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator", "TFTModule.DocumentEditor", "PycModule.Administrator")]
			public async Task<DocumentDefinitionDto> NewDocumentVersion(NewDocumentVersionInputDto input)
			{

				var result = await _documentManager.NewDocumentVersion(input.DocumentDefinitionId, input.NewEffectiveDate, AbpSession.UserId.Value, input.Lang);
				return DocumentDefinitionDtoMapHelper(result);
			}


			/// <summary>
			/// DontWrapResult sends the plain string back instead of ABP's response wrapper.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator", "TFTModule.DocumentEditor", "PycModule.Administrator")]
			[DontWrapResult]
			[HttpPost]
			public async Task<string> SaveDocument([FromForm] IFormCollection content, [FromForm]string filename,[FromForm]string id)
			{
			    // Starts as the failure message and is replaced only after a matching definition
			    // has been updated.
			    string result = "Ocurrio un error al intentar guardar el Documento. Por favor intentelo nuevamente!";
				// A null id converts to 0 and matches no definition; a non-numeric id throws
				// FormatException.
				long idRequest = Convert.ToInt64(id);
			    // Only the first uploaded file is used, and the indexer throws when the form
			    // carries none.
			    var file = content.Files[0];
			    byte[] fileData;


			    // The whole upload is read into memory before anything is stored.
			    using (var binaryReader = new System.IO.BinaryReader(file.OpenReadStream()))
			    {
			        fileData = binaryReader.ReadBytes((int)file.Length);
			    }
			    
			    // Looked up before the new unit of work opens, so its TenantId can drive the
			    // tenant switch below.
			    DocumentDefinition document = await _documentDefinitionRepository.FirstOrDefaultAsync(x => x.Id == idRequest);

			    // RequiresNew gives the file storage and definition update their own transaction.
			    // SetTenantId makes data filters use the document's tenant, or null when no
			    // document was found.
			    using (var uow = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
			    using (_unitOfWorkManager.Current.SetTenantId(document?.TenantId))
			    {


			    	if (document != null)
			        {

						// The blob is stored under the document's tenant with the document's
						// description.
						var storedFile = new Peltafen.Compliance.Storage.BinaryObject(document.TenantId, fileData, document.Description,null);

			            // The new blob is saved before the old one is deleted, and both changes
			            // commit together at CompleteAsync.
			            await _binaryObjectManager.SaveAsync(storedFile);
						if (document.DocumentId.HasValue)
						{
							await _binaryObjectManager.DeleteAsync(document.DocumentId.Value);
						}

						document.DocumentId = storedFile.Id;
						// A successful upload always moves the definition to Saved, whatever its
						// previous status, and records local server time.
						document.Status = DocumentDefinitionStatus.Saved;
						document.LastDocumentSavedDate = DateTime.Now;

			            await _documentDefinitionRepository.UpdateAsync(document);
			            result= "El documento ha sido guardado con éxito!";
			            // Changes are flushed explicitly and then the inner unit of work is
			            // completed; without CompleteAsync the disposed unit of work would not
			            // commit.
			            await _unitOfWorkManager.Current.SaveChangesAsync();
			            await uow.CompleteAsync();

			        }
			    }

			    return result;
			    
			}

			/// <summary>
			/// Readers see only their own Document rows in the session tenant. The includes bring
			/// in each user test's question and answers for mapping.
			/// </summary>
			[AbpAuthorize("TFTModule.Reader", "PycModule.Reader")]
			public async Task<PagedResultDto<DocumentDto>> FindDocuments(GetDocumentsInputDto input)
			{
				var query = _documentRepository.GetAll()
					.Include(d => d.DocumentDefinition)
					.ThenInclude(t => t.DocumentType)
					.Include(i => i.UserTests)
					.ThenInclude(ii => ii.DocumentTestQuestionDefinition)
					.ThenInclude(iii => iii.Answers)
					.Where(w => w.UserId == AbpSession.UserId && w.TenantId == AbpSession.TenantId)
					.WhereIf(input.StatusId.HasValue && input.StatusId != 0, t => (int)t.Status == input.StatusId)
					.WhereIf(input.TypeId.HasValue && input.TypeId != 0, t => t.DocumentDefinition.DocumentType.Id == input.TypeId)
					.WhereIf(!input.Filter.IsNullOrWhiteSpace(), t => t.DocumentDefinition.Name.Contains(input.Filter));
				// Counted before paging so the total covers every match.
				var documentCount = await query.CountAsync();

				var documents = await query
					.OrderBy(input.Sorting)
					.PageBy(input)
					.ToListAsync();


				return new PagedResultDto<DocumentDto>(documentCount,
					documents.Select(u => DocumentDtoMapHelper(u)).ToList());
			}


			/// <summary>
			/// Same reader-scoped filters as FindDocuments, sorted but unpaged, so every matching
			/// row is exported; no method-level AbpAuthorize applies.
			/// </summary>
			[HttpPost]
			public async Task<FileDto> FindDocumentsToExcel(GetDocumentsInputDto input)
			{
				var documents = await _documentRepository.GetAll()
					.Include(d => d.DocumentDefinition)
					.ThenInclude(t => t.DocumentType)
					.Include(i => i.UserTests)
					.ThenInclude(ii => ii.DocumentTestQuestionDefinition)
					.ThenInclude(iii => iii.Answers)
					.Where(w => w.UserId == AbpSession.UserId && w.TenantId == AbpSession.TenantId)
					.WhereIf(input.StatusId.HasValue && input.StatusId != 0, t => (int)t.Status == input.StatusId)
					.WhereIf(input.TypeId.HasValue && input.TypeId != 0, t => t.DocumentDefinition.DocumentType.Id == input.TypeId)
					.WhereIf(!input.Filter.IsNullOrWhiteSpace(), t => t.DocumentDefinition.Name.Contains(input.Filter))
					.OrderBy(input.Sorting)
					.ToListAsync();

				// The helper output is mapped again into the list type the exporter accepts.
				var documentsDto = ObjectMapper.Map<List<DocumentDto>>(documents.Select(u => DocumentDtoMapHelper(u)).ToList());
				return _documentListExcelExporter.ExportToFile(documentsDto);
			}


			//Show a document in view mode, for administrator and editor users
			[AbpAuthorize("TFTModule.Administrator", "TFTModule.Reader", "TFTModule.DocumentEditor", "TFTModule.DocumentPublisher", "TFTModule.DocumentValidator", "PycModule.Administrator", "PycModule.Reader")]
			public async Task<DocumentDefinitionAndDocumentDto> ReadDocument(GetDocumentDefinitionDto input)
			{
				// Filled in two parts: the reader's Document, only when one is requested, and
				// always the definition.
				var document = new DocumentDefinitionAndDocumentDto();

				// An unknown definition id throws before any Document is looked up.
				var documentDefinition = await _documentDefinitionRepository.FirstOrDefaultAsync(p => p.Id == input.Id);

				if (documentDefinition == null) throw new UserFriendlyException(L("DocumentNotFoundErrorMessage"));

				if (input.documentId != null && input.documentId > 0)//If there is a documentId (is not a test) we need to return the document entity and not only documentDefinitions
				{
					//we include all the info to eval the user answers
					var trainningDocument = await _documentRepository.GetAll()
						.Include(i => i.UserTests)
						.ThenInclude(ii => ii.DocumentTestQuestionDefinition)
						.ThenInclude(iii => iii.Answers)
						.FirstOrDefaultAsync(x => x.Id == input.documentId);

					// A documentId that matches nothing throws too, so a bad id never yields a
					// partly filled result.
					if (trainningDocument == null) throw new UserFriendlyException(L("DocumentNotFoundErrorMessage"));

					document.Document = DocumentDtoMapHelper(trainningDocument);
				}

				// Whatever definition the manager returns for the language is what gets mapped.
				documentDefinition = await _documentManager.ReadDocument(documentDefinition, input.Lang);

				// Loaded so the mapped definition carries its type.
				var documentType = await _documentTypeRepository.FirstOrDefaultAsync(p => p.Id == documentDefinition.TypeId);
				documentDefinition.DocumentType = documentType;//Manually asign the doctype because we use rep directly

				document.DocumentDefinition = DocumentDefinitionDtoMapHelper(documentDefinition);

				return document;
			}

			
			/// <summary>
			/// Records a reader's test answers and marks the Document successful when every test
			/// question has a correct answer.
			/// </summary>
			[AbpAuthorize("TFTModule.Reader", "PycModule.Reader")]
			public async Task SaveAssessment(List<AnswerSelectedInputDto> input, long documentId)
			{
				// The Document must belong to the session user; anyone else's id gives the
				// not-found message.
				var document = _documentRepository.GetAllIncluding(x => x.UserTests).FirstOrDefault(x => x.Id == documentId && x.UserId == AbpSession.UserId);

				if (document == null) throw new UserFriendlyException(L("DocumentNotFoundErrorMessage"));

				// Once a test is both completed and successful, further submissions are ignored.
				if (document.Status == DocumentStatus.Successfull && document.CompleteTest) { return; }

				var listUserTests = document.UserTests;
				var listTestsAnswers = _testAnswersRepository.GetAll();

				// The join keeps only submissions whose UserTestId belongs to this Document and
				// whose answer id exists; others drop out silently. The query is deferred, so each
				// later use reruns the joins and builds fresh UserTestAnswerSelected objects.
				var listSelectedAnswers = 	from answerSel in input
											join userTest in listUserTests on answerSel.UserTestId equals userTest.Id
											join answer in listTestsAnswers on answerSel.AnswerSelectedId equals answer.Id
											select new UserTestAnswerSelected
											{
												UserTest = userTest,
												AnswerSelected = answer
											};

				// Answers are stored only on the first submission; later ones are still graded but
				// not saved.
				if (!document.CompleteTest) {

					foreach (var answer in listSelectedAnswers) {
						await _userTestAnswerSelectedRepository.InsertAsync(answer);
					}
				
					document.CompleteTest = true;

				}


				// Fails when any chosen answer is incorrect or any user test has no submitted
				// answer. Example: with three user tests and two correct answers for two of them,
				// the second clause is true and the status is left unchanged.
				var anyFalseResult = listSelectedAnswers.Any(x=> x.AnswerSelected.IsCorrect == false)
					|| document.UserTests.Any(ut => !listSelectedAnswers.Any(a => a.UserTest.Id == ut.Id));

				// Status is raised to Successfull only on success; a failing attempt leaves it as
				// it was.
				if (!anyFalseResult) {
					
					document.Status = DocumentStatus.Successfull;
				}

				// Saves CompleteTest and any status change.
				await _documentRepository.UpdateAsync(document);

				
			}


			/// <summary>
			/// Returns TFT module types in the tenant for which the current user has an Editor
			/// link, ordered by name so paging is stable.
			/// </summary>
			[HttpPost]
			public async Task<PagedResultDto<DocumentTypeDto>> GetDocumentTypesToUsers(PagedAndSortedInputDto input)
			{
				var query = _documentTypeRepository.GetAllIncluding(p => p.Users)
					 .Where(w => w.TenantId == AbpSession.TenantId && w.Module == "App.TFTModule")
					 .Join(_userDocumentTypeRepository.GetAll().Where(w => w.UserDocumentTypePermission == UserDocumentTypePermission.Editor && w.UserId == AbpSession.UserId),
						type => type.Id, user => user.DocumentTypeId, (type, user) => new { type })
					 .Select(f => f.type)
					 .OrderBy(a => a.Name);

				// Counted before paging.
				var docTypeCount = await query.CountAsync();

				var docTypes = await query
					.PageBy(input)
					.ToListAsync();

				return new PagedResultDto<DocumentTypeDto>(docTypeCount, docTypes.Select(u => DocumentTypeDtoMapHelper(u)).ToList());
			}


			/// <summary>
			/// Same as GetDocumentTypesToUsers but without the per-user editor filter.
			/// </summary>
			[HttpPost]
			public async Task<PagedResultDto<DocumentTypeDto>> GetDocumentTypes(PagedAndSortedInputDto input)
			{
				var query = _documentTypeRepository.GetAllIncluding(p => p.Users)
					 .Where(w => w.TenantId == AbpSession.TenantId && w.Module == "App.TFTModule")
					 .OrderBy(a => a.Name);

				var docTypeCount = await query.CountAsync();

				var docTypes = await query
					.PageBy(input)
					.ToListAsync();

				return new PagedResultDto<DocumentTypeDto>(docTypeCount, docTypes.Select(u => DocumentTypeDtoMapHelper(u)).ToList());
			}


			/// <summary>
			/// Users are included because DocumentTypeDtoMapHelper reads them to fill the three
			/// permission lists.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator" , "TFTModule.DocumentEditor", "TFTModule.DocumentPublisher", "TFTModule.DocumentValidator", "PycModule.Administrator")]
			public async Task<DocumentTypeDto> GetDocumentType (long Id)
			{	

				var docType = await _documentTypeRepository.GetAllIncluding(p => p.Users).FirstOrDefaultAsync(x=> x.Id == Id);
				if(docType != null) { return DocumentTypeDtoMapHelper(docType); }

				throw new UserFriendlyException(L("DocumentTypeNotFoundErrorMessage"));
			}


			/// <summary>
			/// Checks the user lists, then creates a type or reconciles an existing type's user
			/// links with the submitted lists.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator", "PycModule.Administrator")]
			public async Task CreateOrUpdateDocumentType(CreateOrUpdateDocumentTypeInput input)
			{

				//Validate users for each permission
				if (input.UsersEditors == null || input.UsersEditors.Count() == 0) { throw new UserFriendlyException(L("DocumentTypeMustHaveEditorUsersErrorMessage",input.Name)); }
				// Every type needs at least one editor and one publisher; validators are required
				// only when ValidationDouble is set.
				if (input.UsersPublishers == null || input.UsersPublishers.Count() == 0) { throw new UserFriendlyException(L("DocumentTypeMustHavePublisherUsersErrorMessage", input.Name)); }
				if (input.ValidationDouble)
				{
					if (input.UsersValidators == null || input.UsersValidators.Count() == 0) { throw new UserFriendlyException(L("DocumentTypeMustHaveValidatingUsersErrorMessage", input.Name)); }
				}


				// Id 0 means create; any other value updates that type.
				if (input.Id == 0) //Creation
				{
					//Not existing name
					var docType = _documentTypeRepository.FirstOrDefault(x=> x.Name == input.Name && x.TenantId == AbpSession.TenantId && x.Module == "App.TFTModule");
					// Names must be unique within the tenant's TFT module types.
					if(docType != null) { throw new UserFriendlyException(L("DocumentTypeAlreadyExistsErrorMessage",input.Name)); }

					//Insert DocType and Users
					var newDocumentTypeId = await _documentTypeRepository.InsertAndGetIdAsync(new DocumentType(AbpSession.TenantId, input.Name, input.ValidationDouble, "App.TFTModule", input.Description, input.UseAsDefaultInNewTenants));
					
					// Each listed user gets one link row per permission on the new type.
					foreach(var user in input.UsersEditors)
					{	
						await _userDocumentTypeRepository.InsertAsync(new UserDocumentType(user, newDocumentTypeId, UserDocumentTypePermission.Editor));
					}

					foreach (var user in input.UsersPublishers)
					{
						await _userDocumentTypeRepository.InsertAsync(new UserDocumentType(user, newDocumentTypeId, UserDocumentTypePermission.Publisher));
					}

					// Without double validation any submitted validators are ignored.
					if (input.ValidationDouble)
					{
						foreach (var user in input.UsersValidators)
						{
							await _userDocumentTypeRepository.InsertAsync(new UserDocumentType(user, newDocumentTypeId, UserDocumentTypePermission.Validator));
						}
					}

				}
				else //Update
				{
					// Users are included because the existing links are compared with the
					// submitted lists below.
					var original = _documentTypeRepository.GetAllIncluding(pa => pa.Users).Where(item => item.Id == input.Id).FirstOrDefault();
					if(original == null) { throw new UserFriendlyException(L("DocumentTypeNotFoundErrorMessage")); }
					//Not existing name if name is different from original
					if (original.Name != input.Name)
					{
						var docType = _documentTypeRepository.FirstOrDefault(x => x.Name == input.Name && x.TenantId == AbpSession.TenantId && x.Module == "App.TFTModule");
						if (docType != null) { throw new UserFriendlyException(L("DocumentTypeAlreadyExistsErrorMessage", input.Name)); }
					}

					//Update users list
					var eliminables = new List<long>();
					// List<T>.Remove returns true when the user is still selected; that link stays
					// and the user leaves the insert list. False marks the link for deletion.
					// Example: existing editors 1 and 2 with submitted 2 and 3 delete 1's link,
					// keep 2's and insert 3. The input lists are changed by this loop.
					foreach (var user in original.Users)
					{
						switch (user.UserDocumentTypePermission)
						{
							//It the user isn't on the array of selected it should be eliminated
							case UserDocumentTypePermission.Editor:
								if (!input.UsersEditors.Remove(user.UserId)) { eliminables.Add(user.Id); }
								break;
							case UserDocumentTypePermission.Publisher:
								if (!input.UsersPublishers.Remove(user.UserId)) { eliminables.Add(user.Id); }
								break;
							case UserDocumentTypePermission.Validator:
								// Switching to single validation deletes every validator link.
								if (!input.ValidationDouble) { eliminables.Add(user.Id); }//if validator user and single validation, eliminate
								else if (!input.UsersValidators.Remove(user.UserId)) { eliminables.Add(user.Id); }
								break;
						}
					}

					//Insert news
					foreach (var user in input.UsersEditors)
					{
						await _userDocumentTypeRepository.InsertAsync(new UserDocumentType(user, input.Id, UserDocumentTypePermission.Editor));
					}

					foreach (var user in input.UsersPublishers)
					{
						await _userDocumentTypeRepository.InsertAsync(new UserDocumentType(user, input.Id, UserDocumentTypePermission.Publisher));
					}

					if (input.ValidationDouble)
					{
						//Insert only if needed
						foreach (var user in input.UsersValidators)
						{
							await _userDocumentTypeRepository.InsertAsync(new UserDocumentType(user, input.Id, UserDocumentTypePermission.Validator));
						}
					}

					//Eliminate users if needed
					foreach (var id in eliminables)
					{
						// Deletion runs after the inserts and uses the link row id, not the user
						// id.
						await _userDocumentTypeRepository.DeleteAsync(id);
					}


					//Update fields on db
					original.Name = input.Name;
					// Name has passed the uniqueness check above when it changed.
					original.Description = input.Description;
					original.IsValidationDouble = input.ValidationDouble;
					original.UseAsDefaultInNewTenants = input.UseAsDefaultInNewTenants;
					await _documentTypeRepository.UpdateAsync(original);

				}

			}

			/// <summary>
			/// Lists tenant users holding the TFT permission that matches the requested role, to
			/// pick from when assigning users to a type.
			/// </summary>
			public async Task<PagedResultDto<UserDocumentTypeDto>> DocumentTypeUsersToSelect(UsersInputDto input)
			{

				string permission = "";

				// None or any other value leaves the permission empty.
				switch (input.userDocumentTypePermission) {
				
					case UserDocumentTypePermission.Editor:
						permission = "TFTModule.DocumentEditor";
						break;
					case UserDocumentTypePermission.Publisher:
						permission = "TFTModule.DocumentPublisher";
						break;
					case UserDocumentTypePermission.Validator:
						permission = "TFTModule.DocumentValidator";
						break;
				}
				
				// Every tenant user is loaded, and the permission is checked for each one in
				// memory.
				var listOfUsers = await UserManager.Users.Where(w => w.TenantId == AbpSession.TenantId).ToListAsync();
				var listToSelect = new List<UserDocumentType>();
				foreach (var user in listOfUsers)
				{
					if (UserManager.IsGranted(user.Id, permission))
					{	
						//we fabricate the userDocType to use the map method
						listToSelect.Add(new UserDocumentType(user,0,UserDocumentTypePermission.None));
					}
				}

				// Sorting and paging run in memory over the filtered list; AsQueryable lets the
				// dynamic sorting string and PageBy be used.
				var usersCount = listToSelect.Count();
				var usersMapped = listToSelect
					.AsQueryable()
					.OrderBy(input.Sorting)
					.PageBy(input)
					.ToList();


				return new PagedResultDto<UserDocumentTypeDto>(usersCount, ObjectMapper.Map<List<UserDocumentTypeDto>>(usersMapped));

			}

			/// <summary>
			/// The manager stores the organization unit and level for the document.
			/// </summary>
			[AbpAuthorize("TFTModule.Administrator", "TFTModule.DocumentEditor")]
			public async Task CreateOrUpdateDistribution(DistributionInputDto input)
			{	

				await _documentManager.CreateOrUpdateDistribution(input.DocumentId,input.OuId,input.LevelId);
				

			}

			/// <summary>
			/// Returns the level entities themselves rather than DTOs.
			/// </summary>
			public async Task<ListResultDto<DocumentDistributionLevel>> GetDistributionLevels(long documentId)
			{
				return new ListResultDto<DocumentDistributionLevel>(await _documentDistributionLevelRepository.GetAll().Where(p => p.DocumentId == documentId).ToListAsync());
			}

			/// <summary>
			/// A documentId of 0 or less skips the document filter and returns codes for every
			/// distribution row. Only units in the session tenant are joined, and each matching row
			/// yields its unit's Code, so repeats are possible.
			/// </summary>
			public async Task<ListResultDto<string>> GetDistributionOu(long documentId)
			{
			return new ListResultDto<string>(await _documentDistributionOuRepository.GetAll()
						.WhereIf(documentId > 0, p => p.DocumentId == documentId)
						.Join(_organizationUnitRepository.GetAll().Where(w => w.TenantId == AbpSession.TenantId), a => a.OuId, ous => ous.Id, (a, ous) => new { ous })
						.Select(f => f.ous.Code)
						.ToListAsync());
			}


			/// <summary>
			/// Member and role counts are set to 0 here, not computed.
			/// </summary>
			public async Task<ListResultDto<OrganizationUnitDto>> GetOrganizationUnits()
			{	
				return new ListResultDto<OrganizationUnitDto>((await _organizationUnitRepository.GetAllListAsync(x=>x.TenantId == AbpSession.TenantId)).Select(ou =>
				{
					var organizationUnitDto = ObjectMapper.Map<OrganizationUnitDto>(ou);
					organizationUnitDto.MemberCount = 0;
					organizationUnitDto.RoleCount = 0;

					return organizationUnitDto;
				}).ToList());
			}
			

			/// <summary>
			/// Levels are ordered by name before paging; a blank filter returns all levels of the
			/// tenant.
			/// </summary>
			public async Task<PagedResultDto<LevelDto>> FindLevels (PagedAndFilteredInputDto input)
			{
				var query = _organizationUnitLevelRepository.GetAll()
					.Where(x=>x.TenantId == AbpSession.TenantId)
					.WhereIf(!input.Filter.IsNullOrWhiteSpace(), u => u.Name.Contains(input.Filter));

				// Counted before paging.
				var levelCount = await query.CountAsync();

				var levels = await query
					.OrderBy(u => u.Name)
					.PageBy(input)
					.ToListAsync();


				return new PagedResultDto<LevelDto>(levelCount,
					levels.Select(u => ObjectMapper.Map<LevelDto>(u)).ToList()
					);
			}

			//Helpers
			private DocumentTypeDto DocumentTypeDtoMapHelper(DocumentType docType)
			{
					// Base mapping; the three permission lists are then rebuilt from the type's
					// Users with user details.
					var result = ObjectMapper.Map<DocumentTypeDto>(docType);

					//Map users using the 2 tables. We want to return the user name in order to make the editing of DT easier.
					var usersWithPermissionName = docType.Users.Join(  UserManager.Users, userDocType=> userDocType.UserId , user=> user.Id ,( userDocType , user ) => new UserDocumentType(user, docType.Id , userDocType.UserDocumentTypePermission) { Id = userDocType.Id} );
					// The joined sequence is deferred, so each of the three filters reruns the
					// join; links whose user is not found in UserManager.Users drop out.
					result.UsersEditors = usersWithPermissionName.Where(x => x.UserDocumentTypePermission == UserDocumentTypePermission.Editor).Select(s => ObjectMapper.Map<UserDocumentTypeDto>(s)).ToList();
					result.UsersPublishers = usersWithPermissionName.Where(x => x.UserDocumentTypePermission == UserDocumentTypePermission.Publisher).Select(s => ObjectMapper.Map<UserDocumentTypeDto>(s)).ToList();
					result.UsersValidators = usersWithPermissionName.Where(x => x.UserDocumentTypePermission == UserDocumentTypePermission.Validator).Select(s => ObjectMapper.Map<UserDocumentTypeDto>(s)).ToList();

					return result;
			}
			
			/// <summary>
			/// Adds to the mapped DTO what the mapper alone cannot supply: up to three user
			/// lookups, a localized status name and a reader count. Each call can issue several
			/// queries, and list endpoints call it once per row.
			/// </summary>
			private DocumentDefinitionDto DocumentDefinitionDtoMapHelper (DocumentDefinition documentDef)
			{
				
				var documentDto = ObjectMapper.Map<DocumentDefinitionDto>(documentDef);

				// A null or 0 id means no editor is recorded, and the lookup is skipped.
				if (documentDef.LastEditorUserId.HasValue && documentDef.LastEditorUserId != 0)
				{
					var lastEditorUser = UserManager.Users.FirstOrDefault(x => x.Id == documentDef.LastEditorUserId);

					var userDto = ObjectMapper.Map<DocumentUserDto>(lastEditorUser);

					documentDto.LastEditorUser = userDto;
				}

				if (documentDef.LastPublisherUserId != null && documentDef.LastPublisherUserId != 0)
				{
					var lastPublisherUser = UserManager.Users.FirstOrDefault(x => x.Id == documentDef.LastPublisherUserId);

					var userDto = ObjectMapper.Map<DocumentUserDto>(lastPublisherUser);

					documentDto.LastPublisherUser = userDto;
				}

				if (documentDef.LastValidatorUserId != null && documentDef.LastValidatorUserId != 0)
				{
					var lastValidatorUser = UserManager.Users.FirstOrDefault(x => x.Id == documentDef.LastValidatorUserId);

					var userDto = ObjectMapper.Map<DocumentUserDto>(lastValidatorUser);

					documentDto.LastValidationUser = userDto;
				}

				// Format "g" yields the enum member's name, which is used as the localization key.
				documentDto.StatusNameTranslated = L(documentDef.Status.ToString("g"));
				// Counts Documents for this definition whose status is Successfull.
				documentDto.UsersReaders = _documentRepository.Count(x => x.Status == DocumentStatus.Successfull && x.DocumentDefinition.Id == documentDef.Id);

				// Relies on DocumentType being loaded or assigned by the caller, which is why
				// callers include it or set it by hand.
				documentDto.DocumentType = ObjectMapper.Map<DocumentTypeDto>(documentDef.DocumentType);

				return documentDto;

			}

			/// <summary>
			/// Maps a reader's Document and nests its definition through the definition helper, so
			/// that helper's lookups and reader count run for each Document.
			/// </summary>
			private DocumentDto DocumentDtoMapHelper (Document document)
			{
				var documentDto = ObjectMapper.Map<DocumentDto>(document);
				documentDto.DocumentDefinition = DocumentDefinitionDtoMapHelper(document.DocumentDefinition);
				documentDto.StatusNameTranslated = L(document.Status.ToString("g"));
				return documentDto;
			}

	}
}
