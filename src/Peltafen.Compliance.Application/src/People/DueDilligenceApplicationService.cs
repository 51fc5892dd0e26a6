/*
 * Runs the supplier due diligence workflow for the current tenant. It moves a due diligence
 * process between states, records a step for each move, and serves read views of a process and of
 * a supplier's form data. ForwardSupplierDueDilligenceProcess is the main path. It checks the
 * caller and the requested transition, may create an external user and email an information
 * request, then creates or updates the process. When the state is final, it builds a PDF record
 * and versioned supplier history; otherwise the process stays linked to the supplier as its
 * current one. Choosing internal analysis with a risk matrix also queues a background risk
 * assessment.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.IO.Extensions;
using Abp.Runtime.Session;
using Abp.Timing;
using Abp.UI;
using Microsoft.Extensions.Configuration;
using Abp.Reflection.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Abp.Domain.Entities;
using Abp.MultiTenancy;
using Abp.Net.Mail;
using Uri = System.Uri;
using Abp.Authorization.Roles;
using Abp.Notifications;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Notifications;
using Peltafen.Compliance.Organizations;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.RiskMatrix;
using Peltafen.Compliance.RiskMatrix.Parametrization;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Timing;
using Peltafen.Compliance.Url;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Configuration;
using Peltafen.Compliance.People.DueDilligence;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.People.Structures;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// The service runs on the tenant side; every public method also calls
    /// GetCurrentTenantIdOrCrash before touching data.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class DueDilligenceApplicationService: ComplianceAppServiceBase, IDueDilligenceApplicaionService
    {
        private readonly IWebHostEnvironment _environment;
        /// <summary>
        /// Built from the hosting environment in the constructor rather than injected; it is read
        /// only for App:ClientRootAddress when building mail links.
        /// </summary>
        private readonly IConfigurationRoot _configuration;
        private readonly IAppNotifier _appNotifier;
        private readonly IEmailSender _emailSender;
        private readonly IUserEmailer _userEmailer;
        private readonly IUserPolicy _userPolicy;
        private readonly IPasswordHasher<User> _passwordHasher;
        private readonly ITimeZoneService _timeZoneService;
        private readonly IBinaryObjectManager _binaryObjectManager;
        /// <summary>
        /// Used only when a transition targets InternalAnalysis and a risk matrix id is supplied.
        /// </summary>
        private readonly RiskAssessmentJobLauncher _riskAssessmentJobLauncher;
        /// <summary>
        /// Turns the supplier's serialized dynamic form data into the view embedded in the
        /// generated PDF model.
        /// </summary>
        private readonly DynamicFormHelpers _dynamicFormHelpers;
        /// <summary>
        /// Resolves the permission name granted to a newly created external user.
        /// </summary>
        private readonly PermissionManager _permissionManager;

        private readonly IRepository<User, long> _userRepository;
        private readonly IRepository<MatrixConfiguration, long> _matrixConfigurationRepository;
        /// <summary>
        /// Stores the process itself; its CurrentState is what the transition table in
        /// ForwardSupplierDueDilligenceProcess checks.
        /// </summary>
        private readonly IRepository<DueDilligenceProcess, long> _ddpRepository;
        /// <summary>
        /// Holds the append-only step log; steps are read back ordered by Id, so Id order is the
        /// chronological order of transitions.
        /// </summary>
        private readonly IRepository<DueDilligenceProcessStep, long> _ddpStepRepository;
        private readonly IRepository<Person, long> _personRepository;
        private readonly IRepository<Domicilio, long> _domicilioRepository;
        private readonly IRepository<CorporateStructure, long> _corporateStructureRepository;
        private readonly IRepository<Supplier, long> _supplierRepository;
        private readonly IRepository<SupplierBankAccount, long> _supplierBankAccountRepository;
        private readonly IRepository<SupplierDocument, long> _supplierDocumentRepository;
        /// <summary>
        /// Holds one history record per finished process of a supplier, numbered by an increasing
        /// Version.
        /// </summary>
        private readonly IRepository<SupplierDueDilligenceProcess, long> _supplierDueDilligenceProcessRepository;

        public DueDilligenceApplicationService(
            IWebHostEnvironment environment, 
            IAppNotifier appNotifier,
            IEmailSender emailSender,
            IUserEmailer userEmailer,
            IUserPolicy userPolicy,
            IPasswordHasher<User> passwordHasher,
            ITimeZoneService timeZoneService,
            IBinaryObjectManager binaryObjectManager,
            RiskAssessmentJobLauncher riskAssessmentJobLauncher,
            DynamicFormHelpers dynamicFormHelpers,
            PermissionManager permissionManager,
            IRepository<User, long> userRepository,
            IRepository<MatrixConfiguration, long> matrixConfigurationRepository,
            IRepository<DueDilligenceProcess, long> ddpRepository,
            IRepository<DueDilligenceProcessStep, long> ddpStepReposiory,
            IRepository<Person, long> personRepository,
            IRepository<Domicilio, long> domicilioRepository,
            IRepository<CorporateStructure, long> corporateStructureRepository,
            IRepository<Supplier, long> supplierRepository,
            IRepository<SupplierBankAccount, long> supplierBankAccountRepository,
            IRepository<SupplierDocument, long> supplierDocumentRepository,
            IRepository<SupplierDueDilligenceProcess, long> supplierDueDilligenceProcessRepository) : base()
        {
            // Every L(...) key in this class resolves against the "People" localization source.
            LocalizationSourceName = "People";

            _environment = environment;
            _configuration = environment.GetAppConfiguration();
            _appNotifier = appNotifier;
            _emailSender = emailSender;
            _userEmailer = userEmailer;
            _userPolicy = userPolicy;
            _passwordHasher = passwordHasher;
            _timeZoneService = timeZoneService;
            _binaryObjectManager = binaryObjectManager;
            _riskAssessmentJobLauncher = riskAssessmentJobLauncher;
            _dynamicFormHelpers = dynamicFormHelpers;
            _permissionManager = permissionManager;

            _userRepository = userRepository;
            _matrixConfigurationRepository = matrixConfigurationRepository;
            _ddpRepository = ddpRepository;
            _ddpStepRepository = ddpStepReposiory;
            _personRepository = personRepository;
            _domicilioRepository = domicilioRepository;
            _corporateStructureRepository = corporateStructureRepository;
            _supplierRepository = supplierRepository;
            _supplierBankAccountRepository = supplierBankAccountRepository;
            _supplierDocumentRepository = supplierDocumentRepository;
            _supplierDueDilligenceProcessRepository = supplierDueDilligenceProcessRepository;
            // Defaults to the null implementation until property injection replaces it;
            // CreateExternalUserForPerson relies on it for the activation URL format.
            AppUrlService = NullAppUrlService.Instance;
        }

        /// <summary>
        /// Public and settable so the container can inject it as a property.
        /// </summary>
        public IAppUrlService AppUrlService { get; set; }

        /// <summary>
        /// Builds an absolute client URL for a tenant, e.g. root "host/{TENANCY_NAME}", tenancy
        /// "t1" and route "app/x" give "host/t1/app/x".
        /// </summary>
        private async Task<string> CreateAppUrlAsync(int tenantId, string route = "")
        {
            var tenant = await TenantManager.FindByIdAsync(tenantId);
            // When no tenant is found, TenancyName is null and string.Replace with a null
            // replacement simply removes the placeholder.
            var account = _configuration["App:ClientRootAddress"].Replace("{TENANCY_NAME}", tenant?.TenancyName);

            // A slash is added only when the root lacks one, so root and route are joined by
            // exactly one separator; an empty route yields the root ending in "/".
            return account + (account.EndsWith("/") ? "" : "/") + route;
        }

        /// <summary>
        /// Creates, saves and activates an external login for a person and returns its new user Id;
        /// ForwardSupplierDueDilligenceProcess calls it only after the email was checked as unused.
        /// </summary>
        private async Task<long> CreateExternalUserForPerson(Person person, string email, string permission)
        {
            // The tenant's user limit is enforced before anything is written.
            await _userPolicy.CheckMaxUserCountAsync(person.TenantId);

            // Both variables are declared here; only surname gets a default, the localized caption
            // in parentheses.
            string userName, surname = "(" + L("DDAS.Caption") + ")";

            // Names over 64 characters are split: a 70-character name puts its first 64 characters
            // in Name and its last 6, followed by a space and the caption, in Surname, passed
            // through Ellipse(64).
            if (person.Name.Length > 64)
            {
                userName = person.Name[..64];
                var tmp = person.Name;
                surname = (tmp[64..] + " " + surname).Ellipse(64);
            }
            else
            {
                userName = person.Name;
            }

            // UserName and EmailAddress are both the email, which is why
            // ValidateEmailForExternalUserCreation matches either field.
            var user = new User
            {
                TenantId = person.TenantId,
                Name = userName,
                Surname = surname,
                UserName = email,
                EmailAddress = email,
                IsExternalUser = true,
                ShouldChangePasswordOnNextLogin = true
            };

            // The plain random password is kept only to be sent in the activation mail; the user
            // stores its hash.
            var randomPassword = await UserManager.CreateRandomPassword();
            user.Password = _passwordHasher.HashPassword(user, randomPassword);

            // CheckErrors turns an Identity failure into an exception so nothing below runs; the
            // save gives the user an Id before permissions are granted to it.
            CheckErrors(await UserManager.CreateAsync(user));
            await CurrentUnitOfWork.SaveChangesAsync();

            // Exactly one permission, validated by name, is granted to the external user.
            var grantedPermissions = _permissionManager.GetPermissionsFromNamesByValidating(new string[] { permission });
            await UserManager.SetGrantedPermissionsAsync(user, grantedPermissions);
            await CurrentUnitOfWork.SaveChangesAsync();

            // The confirmation code is set on the tracked user after the explicit saves, so it is
            // written with a later save of the same unit of work.
            user.SetNewEmailConfirmationCode();

            // The activation mail carries the plain random password alongside the link.
            await _userEmailer.SendEmailActivationLinkAsync(user, AppUrlService.CreateEmailActivationUrlFormat(person.TenantId), randomPassword);
            await _appNotifier.NewUserCreatedAsync(user);

            // The Id was filled in by the first SaveChangesAsync above.
            return user.Id;
        }

        /// <summary>
        /// Renders the information-request mail from an embedded HTML template by replacing its
        /// placeholders.
        /// </summary>
        private static string CreateInformationRequestedMailBody(string title, string subTitle, string link, string comments)
        {
            // This name must match the embedded resource's manifest name exactly, including
            // namespace and folder.
            var emailTemplateFileName = "Peltafen.Compliance.People.Resources.DueDilligenceInformationRequestedMailBody.html";

            using (var stream = typeof(DueDilligenceApplicationService).GetAssembly().GetManifestResourceStream(emailTemplateFileName))
            {
                byte[] buffer = stream.GetAllBytes();
                // The extra 1024 is only a capacity hint for the growth from replacements;
                // buffer.Length counts bytes, not characters.
                var sb = new StringBuilder(Encoding.UTF8.GetString(buffer), buffer.Length + 1024);

                sb.Replace("{EMAIL_TITLE}", title);
                sb.Replace("{EMAIL_SUB_TITLE}", subTitle);
                sb.Replace("{EMAIL_LINK}", link);
                // Only the comment text is HTML-encoded; title, subtitle and link are inserted as
                // given.
                sb.Replace("{EMAIL_BODY}", System.Net.WebUtility.HtmlEncode(comments));
                // The footer year comes from the server's current date each time a mail is built.
                sb.Replace("{THIS_YEAR}", DateTime.Today.Year.ToString());

                return sb.ToString();
            }
        }

        /// <summary>
        /// Gathers everything the due diligence PDF shows; every query uses AsNoTracking, so
        /// nothing loaded here is tracked or written back.
        /// </summary>
        private async Task<SupplierDueDilligenceDocModel> CreateSupplierDueDilligenceDocModel(int tenantId, long processId, long supplierId)
        {
            var process = await _ddpRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.Id == processId).FirstOrDefaultAsync();

            // Steps are loaded separately and ordered by Id so the PDF lists transitions in the
            // order they happened.
            process.Steps = await _ddpStepRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.DueDilligenceProcessId == process.Id).OrderBy(x => x.Id)
                .ToListAsync();

            // Loads the supplier with its person's lookups and its own lookup entities so the
            // mapped DTO carries their data.
            var supplier = await  _supplierRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.Person).ThenInclude(p => p.EmpresaTrans)
                .Include(p => p.Person).ThenInclude(p => p.SucursalTrans)
                .Include(p => p.Person).ThenInclude(p => p.IdentificationType)
                .Include(p => p.Actividad)
                .Include(p => p.FormaJuridica)
                .Include(p => p.CondicionFiscal)
                .Include(p => p.TipoSujetoObligado)
                .Where(x => x.Id == supplierId).FirstOrDefaultAsync();

            var model = new SupplierDueDilligenceDocModel
            {
                DueDilligenceProcess = ObjectMapper.Map<DueDilligenceProcessDto>(process),
                Supplier = ObjectMapper.Map<SupplierDto>(supplier),
                SupplierDynamicFormView = await _dynamicFormHelpers.CreateViewAsync(tenantId, "People.Supplier", supplier.SerializedDynFormData)
            };

            // Soft-deleted bank accounts are excluded by the explicit IsDeleted check.
            var bankAccounts = await _supplierBankAccountRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.SupplierId == supplier.Id && !x.IsDeleted).ToListAsync();

            model.BankAccounts = ObjectMapper.Map<List<SupplierBankAccountDto>>(bankAccounts);

            var documents = await _supplierDocumentRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.DocumentType)
                .Where(x => x.SupplierId == supplier.Id && !x.IsDeleted).ToListAsync();

            model.Documents = ObjectMapper.Map<List<SupplierDocumentDto>>(documents);

            // Addresses belong to the person, not the supplier, so they are filtered by PersonId.
            var domicilios = await _domicilioRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PersonId == supplier.PersonId && !x.IsDeleted).ToListAsync();

            model.Domicilios = ObjectMapper.Map<List<DomicilioDto>>(domicilios);

            // Corporate structure is loaded only for juridical persons; for other persons it is
            // left unset on the model.
            if (supplier.Person.PersonType == PersonType.Juridica)
            {
                var corpStructures = await _corporateStructureRepository.GetAll()
                    .AsNoTracking()
                    .Include(x => x.RelatedPerson).ThenInclude(x => x.IdentificationType)
                    .Include(x => x.TipoNomina)
                    .Where(x => x.PersonaJuridicaId == supplier.Person.Id && !x.IsDeleted).ToListAsync();

                model.CorporateStructure = ObjectMapper.Map<List<CorporateStructureDto>>(corpStructures);
            }

            // Earlier finished processes of the supplier; the caller inserts the new history
            // record only after this model is built, so it is not in this list.
            var dueDilligenceProcesses = await _supplierDueDilligenceProcessRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.SupplierId == supplier.Id && !x.IsDeleted).ToListAsync();

            model.DueDilligenceProcesses =
                ObjectMapper.Map<List<SupplierDueDilligenceProcessDto>>(dueDilligenceProcesses);

            return model;
        }

        /// <summary>
        /// Either permission admits the caller; the check inside narrows what a caller holding only
        /// the external permission may do.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Suppliers.Edit", "People.Permissions.Suppliers.External")]
        public async Task<DueDilligenceActionResult> ForwardSupplierDueDilligenceProcess(DueDilligenceActionEditInput input)
        {
            DueDilligenceProcess process = null;
            // Stays Empty when a new process is created, so the first step records Empty as its
            // previous state.
            var prevState = DueDilligenceProcessState.Empty;

            var tenantId = GetCurrentTenantIdOrCrash();
            // UserId is always set here because the method requires an authorized user.
            var userId = AbpSession.UserId.Value;

            var result = new DueDilligenceActionResult();

            // The tenant condition keeps a supplier id from another tenant from being found.
            var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.Id == input.EntityId && x.TenantId == tenantId);

            if (supplier == null)
            {
                throw new UserFriendlyException(L("Supplier.Msg.NoFound"));
            }

            // Without the edit permission, the caller must be this supplier's external user and
            // may only move the process to InformationCompleted.
            if (!await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.Edit"))
            {
                if (supplier.ExternalUserId != userId || input.TargetState != DueDilligenceProcessState.InformationCompleted)
                {
                    throw new AbpAuthorizationException("You are not allowed to forward this due dilligence process.");
                }
            }

            // The pattern is false for both null and 0, so either means the supplier has no active
            // process.
            if (supplier.CurrentDueDilligenceProcessId is > 0)
            {
                process = await _ddpRepository.FirstOrDefaultAsync(x => x.Id == supplier.CurrentDueDilligenceProcessId);

                if (process == null)
                {
                    throw new UserFriendlyException(L("DDAS.ProcessForEntityNotFound"));
                }

                // Allowed moves: WaitingExternalInfo goes to InformationCompleted or
                // InternalAnalysis; InformationCompleted goes back to WaitingExternalInfo or to
                // InternalAnalysis; InternalAnalysis goes to WaitingExternalInfo, PassedAssessment
                // or FailedAssessment. A move to the same state is rejected in every case.
                switch (process.CurrentState)
                {
                    case DueDilligenceProcessState.WaitingExternalInfo:
                        if (input.TargetState != DueDilligenceProcessState.InformationCompleted &&
                            input.TargetState != DueDilligenceProcessState.InternalAnalysis)
                        {
                            throw new UserFriendlyException(L("DDAS.InvalidForwardState", Enum.GetName(input.TargetState)));
                        }
                        break;
                    case DueDilligenceProcessState.InformationCompleted:
                        if (input.TargetState != DueDilligenceProcessState.WaitingExternalInfo &&
                            input.TargetState != DueDilligenceProcessState.InternalAnalysis)
                        {
                            throw new UserFriendlyException(L("DDAS.InvalidForwardState", Enum.GetName(input.TargetState)));
                        }
                        break;
                    case DueDilligenceProcessState.InternalAnalysis:
                        if (input.TargetState != DueDilligenceProcessState.WaitingExternalInfo &&
                            input.TargetState != DueDilligenceProcessState.PassedAssessment &&
                            input.TargetState != DueDilligenceProcessState.FailedAssessment)
                        {
                            throw new UserFriendlyException(L("DDAS.InvalidForwardState", Enum.GetName(input.TargetState)));
                        }
                        break;
                    // Any other current state on a process still linked to the supplier is treated
                    // as inconsistent data rather than a bad request.
                    default:
                        throw new InvalidOperationException("Invalid supplier state, it has a due dilligence process associated but it should not!");
                }
            }
            else
            {
                // A new process may only start by requesting external information or by going
                // straight to internal analysis.
                if (input.TargetState != DueDilligenceProcessState.WaitingExternalInfo &&
                    input.TargetState != DueDilligenceProcessState.InternalAnalysis)
                {
                    throw new UserFriendlyException(L("DDAS.InvalidForwardState", Enum.GetName(input.TargetState)));
                }
            }

            // Requesting external information needs a user to mail: the supplier's existing
            // external user, or a new one created from the given email.
            if (input.TargetState == DueDilligenceProcessState.WaitingExternalInfo)
            {
                User externalUser = null;

                // An existing external user takes precedence; in that case any email in the input
                // is ignored.
                if (supplier.ExternalUserId is > 0)
                {
                    externalUser = await _userRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == supplier.ExternalUserId);

                    if (externalUser == null)
                    {
                        throw new InvalidOperationException("Supplier external user not found!");
                    }
                }
                else if (input.ExternalUserEmail.IsPresent())
                {
                    // The email must not match the email or user name of any user in this tenant,
                    // including soft-deleted ones.
                    if (!await ValidateEmailForExternalUserCreation(input.ExternalUserEmail))
                    {
                        throw new UserFriendlyException(L("DDAS.InvalidExternalUserEmail"));
                    }

                    // The person is read only to copy its name and tenant into the new user.
                    var person = await _personRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == supplier.PersonId);

                    long personExternalUserId = await CreateExternalUserForPerson(person, input.ExternalUserEmail, "People.Permissions.Suppliers.External");

                    // The supplier was loaded tracked, so this id is persisted by the later
                    // UpdateAsync and SaveChangesAsync; the user is reread to get its email
                    // address.
                    supplier.ExternalUserId = personExternalUserId;
                    externalUser = await _userRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == supplier.ExternalUserId);

                    if (externalUser == null)
                    {
                        throw new InvalidOperationException("Supplier external user not found!");
                    }

                    result.PersonExternalUserCreated = true;
                }

                // With neither an existing user nor an email, no mail is sent and the transition
                // still proceeds.
                if (externalUser != null)
                {
                    var mailTitle = L("DDAS.Mail.Title");
                    var mailSubTitle = L("DDAS.Mail.SubTitle");
                    var mailLink = await CreateAppUrlAsync(tenantId, $"app/people/supplier-external-form/{supplier.Id}");
                    var mailBody = CreateInformationRequestedMailBody(mailTitle, mailSubTitle, mailLink, input.Comment);

                    try
                    {
                        // Only a successful send sets InformationRequestMailSent.
                        await _emailSender.SendAsync(externalUser.EmailAddress, L("DDAS.Mail.Subject"), mailBody);
                        result.InformationRequestMailSent = true;
                    }
                    catch (Exception ex)
                    {
                        // A send failure is rethrown with its message, so the process update and
                        // the step below are never reached.
                        throw new UserFriendlyException(L("DDAS.Mail.SendFailed", ex.Message));
                    }
                }
            }

            long processId;

            // A new process starts directly in the target state; an existing one keeps its Id and
            // has its previous state captured before being overwritten.
            if (process == null)
            {
                process = new DueDilligenceProcess()
                {
                    TenantId = tenantId,
                    OriginKind = "Supplier",
                    CurrentState = input.TargetState,
                    CurrentStateExpiration = input.ExternalProcessExpiration
                };

                // InsertAndGetIdAsync saves immediately so the new Id can be put on the step and
                // on the supplier.
                processId = await _ddpRepository.InsertAndGetIdAsync(process);
            }
            else
            {
                processId = process.Id;
                prevState = process.CurrentState;

                process.CurrentState = input.TargetState;
                process.CurrentStateExpiration = input.ExternalProcessExpiration;

                await _ddpRepository.UpdateAsync(process);
            }

            // Every accepted transition appends one step with the previous state, the new state
            // and the input comment.
            await _ddpStepRepository.InsertAsync(new DueDilligenceProcessStep
            {
                TenantId = tenantId,
                DueDilligenceProcessId = processId,
                PrevState = prevState,
                NextState = input.TargetState,
                Comment = input.Comment
            });

            // Passed and failed are final: the supplier is unlinked from the process and keeps
            // only the result.
            if (input.TargetState == DueDilligenceProcessState.PassedAssessment || input.TargetState == DueDilligenceProcessState.FailedAssessment)
            {
                supplier.CurrentDueDilligenceProcessId = null;
                supplier.DueDilligenceProcessResult = input.TargetState == DueDilligenceProcessState.PassedAssessment ?
                    DueDilligenceProcessResult.Passed :
                    DueDilligenceProcessResult.Failed;

                await _supplierRepository.UpdateAsync(supplier);

                // The save must happen before the PDF model is built, because those no-tracking
                // queries read from the database and must see the new state and step.
                await CurrentUnitOfWork.SaveChangesAsync();

                // Finds the supplier's latest history record by highest Id; with versions 1 and 2
                // present the new one becomes 3, and with none it becomes 1.
                var last = await _supplierDueDilligenceProcessRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.SupplierId == supplier.Id).OrderByDescending(x => x.Id).FirstOrDefaultAsync();

                // The watermark image is read from the web root's Common/Images folder.
                var watermarkPath = Path.Combine(_environment.WebRootPath, "Common", "Images", "peltafen-group.jpg");
                // The tenant's default user-scope time zone is handed to the document builder.
                var tzWindows = await _timeZoneService.GetDefaultTimezoneAsync(SettingScopes.User, tenantId);

                var ddDoc = await CreateSupplierDueDilligenceDocModel(tenantId, processId, supplier.Id);
                var ddBuilder = new SupplierDueDilligenceDocBuilder(LocalizationManager, watermarkPath, tzWindows);

                // For supplier 42 the name is "DD-42-" plus the current Clock time as
                // yyyy-MM-ddTHH.mm.ss and ".pdf", with dots instead of colons in the time.
                var ddFileName = $"DD-{supplier.Id}-{Clock.Now:yyyy-MM-ddTHH.mm.ss}.pdf";
                var ddBinaryObject = new BinaryObject(tenantId, ddBuilder.BuildDocument(ddDoc), ddFileName);

                // The PDF is stored first so its Id can be referenced by the history record.
                await _binaryObjectManager.SaveAsync(ddBinaryObject);

                // Each finished process adds one history record holding the result, the comment
                // and the PDF.
                var newSuppProcessId = await _supplierDueDilligenceProcessRepository.InsertAndGetIdAsync(
                    new SupplierDueDilligenceProcess
                    {
                        TenantId = tenantId,
                        SupplierId = supplier.Id,
                        Version = (last != null) ? last.Version + 1 : 1,
                        DueDilligenceProcessId = processId,
                        DueDilligenceProcessResult = supplier.DueDilligenceProcessResult,
                        Comments = input.Comment,
                        BinaryObjectId = ddBinaryObject.Id
                    });

                result.DueDilligenceProcessFinished = true;
                result.FinishedDueDilligenceProcessId = newSuppProcessId;

                // This save commits the new history record before the result is returned.
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            else
            {
                // Any earlier result is cleared while a process is open, and the supplier points
                // at the process now in use.
                supplier.DueDilligenceProcessResult = null;
                supplier.CurrentDueDilligenceProcessId = processId;

                await _supplierRepository.UpdateAsync(supplier);

                await CurrentUnitOfWork.SaveChangesAsync();

                result.DueDilligenceProcessStartedOrContinues = true;
            }

            // The risk job is queued only after the transition has been saved, and only when a
            // matrix id greater than zero is given.
            if (input.TargetState == DueDilligenceProcessState.InternalAnalysis)
            {
                if (input.RiskMatrixConfigurationId is > 0)
                {
                    // The matrix must belong to the current tenant and target suppliers; otherwise
                    // an exception is thrown after the transition is already saved.
                    var matrix = await _matrixConfigurationRepository.GetAll().AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == input.RiskMatrixConfigurationId && x.TenantId == tenantId);

                    if (matrix == null)
                    {
                        throw new InvalidOperationException("Risk matrix not found!");
                    }

                    if (matrix.TargetEntity != MatrixTargetEntity.Supplier)
                    {
                        throw new InvalidOperationException("Invalid risk matrix target entity!");
                    }

                    // The job runs in the background for this supplier and matrix on behalf of the
                    // calling user.
                    _riskAssessmentJobLauncher.LaunchEntityBackgroundJob(tenantId, userId, matrix.Id, supplier.Id, false, false);

                    result.RiskAssessmentJobLaunched = true;
                }
            }

            return result;
        }

        [HttpGet]
        [AbpAuthorize("People.Permissions")]
        public async Task<DueDilligenceProcessDto> GetDueDilligenceProcess(long dueDilligenceProcessId)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var ddp = await _ddpRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == dueDilligenceProcessId &&
                                                                                            x.TenantId == tenantId);

            if (ddp == null)
            {
                throw new UserFriendlyException(L("DDAS.Msg.DueDilligenceProcessNotFound"));
            }

            ddp.Steps = await _ddpStepRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.DueDilligenceProcessId == ddp.Id)
                .OrderBy(x => x.Id)
                .ToListAsync();

            return ObjectMapper.Map<DueDilligenceProcessDto>(ddp);
        }

        [HttpGet]
        [AbpAuthorize("People.Permissions")]
        public async Task<SupplierDueDilligenceFormDto> GetSupplierDueDilligenceFormData(long supplierId)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var supplier = await _supplierRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.Person).ThenInclude(p => p.IdentificationType)
                .Where(x => x.Id == supplierId && x.TenantId == tenantId)
                .FirstOrDefaultAsync();

            if (supplier == null)
            {
                throw new UserFriendlyException(L("Supplier.Msg.NotFound"));
            }

            User externalUser = null;

            if (supplier.ExternalUserId is > 0)
            {
                // May remain null if the stored external user id no longer matches a user row.
                externalUser = await _userRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == supplier.ExternalUserId);
            }

            DueDilligenceProcess currentProcess = null;

            if (supplier.CurrentDueDilligenceProcessId is > 0)
            {
                // Steps arrive through Include here, with no explicit ordering, unlike
                // GetDueDilligenceProcess.
                currentProcess = await _ddpRepository.GetAll()
                    .AsNoTracking()
                    .Include(p => p.Steps)
                    .Where(x => x.Id == supplier.CurrentDueDilligenceProcessId)
                    .FirstOrDefaultAsync();
            }
            
            // These non-deleted supplier matrices are the candidates for RiskMatrixConfigurationId
            // in a forward request.
            var matrixConfigurations = await _matrixConfigurationRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted && x.TargetEntity == MatrixTargetEntity.Supplier)
                .ToArrayAsync();

            return new SupplierDueDilligenceFormDto
            {
                Supplier = ObjectMapper.Map<SupplierDto>(supplier),
                ExternalUser = externalUser == null ? null : ObjectMapper.Map<UserListDto>(externalUser),
                CurrentProcess = currentProcess == null ? null : ObjectMapper.Map<DueDilligenceProcessDto>(currentProcess),
                Matrixes = ObjectMapper.Map<MatrixConfigurationDto[]>(matrixConfigurations),
            };
        }

        [HttpGet]
        [AbpAuthorize("People.Permissions")]
        public async Task<bool> ValidateEmailForExternalUserCreation(string email)
        {
            // A null, empty or whitespace email is never accepted.
            if (string.IsNullOrWhiteSpace(email)) return false;

            var tenantId = GetCurrentTenantIdOrCrash();

            // Soft-delete and tenant filters are off inside this block, so deleted users also
            // block the email; the explicit TenantId condition limits the check to the current
            // tenant.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete, AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant))
            {
                var foundUser = await _userRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId)
                    .FirstOrDefaultAsync(x => x.EmailAddress == email || x.UserName == email);

                // True means no user in the tenant uses the email as an email address or as a user
                // name.
                return foundUser == null;
            }
        }
    }
}
