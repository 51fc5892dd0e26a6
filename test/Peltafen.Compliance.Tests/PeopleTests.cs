/*
 * Tests the People, CorporateStructure, DueDilligence, Commons and RuleSetBuilder services as the
 * Default tenant's admin over HTTP. The token and the seeded ids are static, filled once by
 * SetUpAsync under a semaphore, so every test instance shares them and every test calls SetUpAsync
 * first. Unique builds identifications from the clock and a counter, so rows left by other tests
 * or earlier runs on the shared host do not collide. Post, Get and Put unwrap success through
 * ComplianceHostFixture.Success, and Error returns the failure message. UploadAsync sends
 * multipart forms by hand, and ExternalUserAsync writes a user, its permission and its supplier
 * link straight into the database.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Abp;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Notifications;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.People.Suppliers;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The People jobs over HTTP, as the Default tenant's admin: customers, their documents and
    /// KYC, suppliers with bank accounts and documents, corporate structures and a supplier's due
    /// diligence (its mail goes to the mail stand-in).
    /// </summary>
    [Collection("Host")]
    public class PeopleTests
    {
        /// <summary>
        /// Route prefix joined to every service path by Post, Get, Put and Error.
        /// </summary>
        private const string Api = "/api/services/app/";
        /// <summary>
        /// Static so that all instances share it; it lets only one SetUpAsync seed at a time.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Non-null once the first SetUpAsync has logged in; later calls then skip the seeding.
        /// </summary>
        private static string _token;
        /// <summary>
        /// Ids of the records SetUpAsync creates, passed by the tests as identification type,
        /// document type and corporate role ids.
        /// </summary>
        private static long _dni;
        private static long _cuit;
        private static long _documentType;
        private static long _tipoNomina;

        private readonly ComplianceHostFixture _host;

        /// <summary>
        /// Supplied from the "Host" collection, not per class.
        /// </summary>
        public PeopleTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task Customers_are_created_listed_edited_deleted_and_recovered()
        {
            await SetUpAsync();
            // The list filter uses this id and matches both customers, since the company's
            // identification is the same id with a prefix.
            var id = Unique();
            var ana = await CreatePersonCustomerAsync(id, "Ana", "Paz");
            // Legal persons (personType 2) take a name; natural persons (personType 1) take first
            // and paternal names.
            var acme = (long)(await Post("People/CreateOrUpdateCustomer", new { personType = 2, identification = "30" + id, identificationTypeId = _cuit, name = "Acme SA" }))["id"];
            // The person's name is built from the first and paternal names joined by a space.
            Assert.Equal("Ana Paz", (string)ana["person"]["name"]);

            // Sorted by name, so the company comes first.
            var list = await Post("People/GetCustomersForUIList", new { identification = id, sorting = "Name", maxResultCount = 10 });
            Assert.Equal(new[] { "Acme SA", "Ana Paz" }, list["items"].Select(x => (string)x["name"]));
            // The type name resolves from the CUIT id seeded in SetUpAsync.
            Assert.Equal("CUIT", (string)list["items"][0]["identificationTypeName"]);

            // A descriptive value in the People.Actividad partition, used as the customer's
            // actividadId.
            var industria = (long)(await Post("Commons/CreateOrUpdateDescriptive", new { partitionKey = "People.Actividad", description = "Industria" }))["id"];
            // Sending the id makes this an edit; the identification fields are sent again with it.
            await Post("People/CreateOrUpdateCustomer", new { id = acme, personType = 2, identification = "30" + id, identificationTypeId = _cuit, name = "Acme Sociedad Anonima", phone1 = "011-4444", actividadId = industria });
            var edited = await Get($"People/GetCustomerForEdit?id={acme}");
            Assert.Equal("Acme Sociedad Anonima", (string)edited["item"]["person"]["name"]);
            Assert.Equal(("011-4444", industria), ((string)edited["item"]["phone1"], (long)edited["item"]["actividadId"]));

            // Deletion hides the company from the default list.
            await Post("People/DeleteCustomer", new { id = acme });
            Assert.Single((await Post("People/GetCustomersForUIList", new { identification = id, sorting = "Name", maxResultCount = 10 }))["items"]);
            // With showDeletedItems the list shows the deleted company instead of the live one, so
            // it still holds a single item.
            Assert.Single((await Post("People/GetCustomersForUIList", new { identification = id, sorting = "Name", maxResultCount = 10, showDeletedItems = true }))["items"]);
            // Once recovered, both customers are in the default list again.
            await Post("People/RecoverDeletedCustomer", new { id = acme });
            Assert.Equal(2, (await Post("People/GetCustomersForUIList", new { identification = id, sorting = "Name", maxResultCount = 10 }))["items"].Count());
        }

        [Fact]
        public async Task A_customer_with_an_identification_already_registered_or_an_unknown_id_is_refused()
        {
            await SetUpAsync();
            var id = Unique();
            await CreatePersonCustomerAsync(id, "Eva", "Sosa");

            // The same identification with the same type is refused, even with another name.
            Assert.Equal("A customer with this identification already exists.",
                await Error("People/CreateOrUpdateCustomer", new { personType = 1, identification = id, identificationTypeId = _dni, primerNombre = "Otra" }));
            // An id that does not exist gives the same not-found message for delete and for edit.
            Assert.Equal("The customer was not found.", await Error("People/DeleteCustomer", new { id = 999999 }));
            Assert.Equal("The customer was not found.",
                await Error("People/CreateOrUpdateCustomer", new { id = 999999, personType = 1, identification = id, identificationTypeId = _dni, primerNombre = "X" }));
        }

        [Fact]
        public async Task A_customer_document_is_uploaded_and_downloaded_back()
        {
            await SetUpAsync();
            var customer = (long)(await CreatePersonCustomerAsync(Unique(), "Ines", "Rey"))["id"];
            // The Guid makes the content unique, so the download is compared with this upload
            // only.
            var content = Encoding.UTF8.GetBytes("Copia del DNI " + Guid.NewGuid());

            // A controller route without the application service prefix, posted as a multipart
            // form.
            var uploaded = await UploadAsync("/People/UploadCustomerDocument", customer, content);
            Assert.True((bool)uploaded["success"], uploaded.ToString());
            var documents = await Post("People/GetCustomerDocumentsForList", new { customerId = customer, sorting = "Description", maxResultCount = 10 });
            // The description comes from the form field UploadAsync sends.
            Assert.Equal("Copia DNI", (string)documents["items"].Single()["description"]);

            // The file DTO is fetched first, then its bytes through the fixture's temp file
            // download.
            var file = await Get($"People/GetCustomerDocumentFileDto?id={(long)documents["items"][0]["id"]}");
            // The name is the one given to the multipart file part.
            Assert.Equal("copia.txt", (string)file["fileName"]);
            Assert.Equal(content, await _host.DownloadTempFileAsync(file, _token));

            // With no file part the upload answers success false instead of throwing.
            var empty = await UploadAsync("/People/UploadCustomerDocument", customer, null);
            Assert.False((bool)empty["success"]);
        }

        [Fact]
        public async Task The_KYC_document_comes_out_as_a_pdf()
        {
            await SetUpAsync();
            var customer = (long)(await CreatePersonCustomerAsync(Unique(), "Juan", "Lopez"))["id"];

            // The answer's result is the new KYC id itself.
            var kyc = (long)await Post("People/CreateCustomerKyc", new { customerId = customer, expiration = "2027-12-31", comments = "Verificado." });
            var listed = (await Post("People/GetCustomerKycForList", new { customerId = customer, maxResultCount = 10 }))["items"].Single();
            Assert.Equal(kyc, (long)listed["id"]);
            // The customer's first KYC has version 1.
            Assert.Equal(1, (int)listed["version"]);

            var file = await Get($"People/GetCustomerKycDocument?customerKycId={kyc}");
            // Built from the lowercased first and paternal names, the version and the expiration.
            Assert.Equal("KYC-juan-lopez-1-2027-12-31.pdf", (string)file["fileName"]);
            // The first four bytes are the PDF signature.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(await _host.DownloadTempFileAsync(file, _token), 0, 4));
            Assert.Equal("The KYC document was not found.", (string)(await _host.GetAsync(Api + "People/GetCustomerKycDocument?customerKycId=999999", _token))["error"]["message"]);
        }

        [Fact]
        public async Task A_supplier_gets_a_bank_account_and_a_company_gets_a_corporate_structure_of_two_members()
        {
            await SetUpAsync();
            var id = Unique();
            var supplier = await PutSupplierAsync(id);
            // A bank account marked as preferred for the new supplier.
            await Post("People/CreateOrUpdateSupplierBankAccount", new { supplierId = supplier, name = "Cuenta corriente", cbu = "0110599520000001234567", moneda = "ARS", isPrefered = true });
            Assert.Equal("Cuenta corriente", (string)(await Post("People/GetSupplierBankAccountsForList", new { supplierId = supplier, sorting = "Name", maxResultCount = 10 }))["items"].Single()["name"]);
            Assert.Equal("Proveedora " + id, (string)(await Post("People/GetSuppliersForUIList", new { identification = id, sorting = "Name", maxResultCount = 10 }))["items"].Single()["name"]);
            // A customer on the supplier's person is deleted; the supplier keeps its person.
            await Post("People/DeleteCustomer", new { id = (long)(await Post("People/CreateOrUpdateCustomer", new { personType = 2, identification = "33" + id, identificationTypeId = _cuit, name = "Proveedora " + id }))["id"] });
            // An edit by id keeps the identification and changes the name.
            await Put("People/UpdateSupplierExternal", new { id = supplier, personType = 2, identification = "33" + id, identificationTypeId = _cuit, name = "Proveedora SA " + id });
            // The new name shows in the list, so the supplier's person survived the customer's
            // deletion.
            Assert.Equal("Proveedora SA " + id, (string)(await Post("People/GetSuppliersForUIList", new { identification = id, sorting = "Name", maxResultCount = 10 }))["items"].Single()["name"]);

            // The corporate structure links persons, so the person id is taken, not the customer
            // id.
            var company = (long)(await Post("People/CreateOrUpdateCustomer", new { personType = 2, identification = "30" + id, identificationTypeId = _cuit, name = "Holding " + id }))["person"]["id"];
            // The member has the bare id with DNI type, so it does not collide with the company's
            // prefixed CUIT.
            var member = (long)(await CreatePersonCustomerAsync(id, "Ana", "Socia"))["person"]["id"];
            await Post("CorporateStructure/CreateOrUpdateCorporateStructure", new { personaJuridicaId = company, relatedPersonId = member, tipoNominaId = _tipoNomina, porcentajeAcciones = 60 });
            // With relatedPersonId 0, the identification, type and name describe a new person,
            // which FindPersonByIdentification finds below.
            await Post("CorporateStructure/CreateOrUpdateCorporateStructure", new
            {
                personaJuridicaId = company, relatedPersonId = 0, relatedPersonIdentification = "27" + id, relatedPersonIdentificationTypeId = _dni,
                relatedPersonName = "Luis Gomez", relatedPersonType = 1, tipoNominaId = _tipoNomina, porcentajeAcciones = 40
            });

            // This service returns the list itself, not a paged object.
            var structure = await Get($"CorporateStructure/GetCorporateStructureForList?personaJuridicaId={company}");
            Assert.Equal(new[] { "Ana Socia", "Luis Gomez" }, structure.Select(x => (string)x["relatedPerson"]["name"]));
            Assert.Equal("Luis Gomez", (string)(await Post("CorporateStructure/FindPersonByIdentification", new { identification = "27" + id, identificationTypeId = _dni }))["person"]["name"]);
            // Adding the same member again is refused.
            Assert.Equal("This person is already a member of the corporate structure.",
                await Error("CorporateStructure/CreateOrUpdateCorporateStructure", new { personaJuridicaId = company, relatedPersonId = member, tipoNominaId = _tipoNomina }));
            // The company cannot be a member of itself.
            Assert.Equal("A legal person cannot be a member of its own structure.",
                await Error("CorporateStructure/CreateOrUpdateCorporateStructure", new { personaJuridicaId = company, relatedPersonId = company, tipoNominaId = _tipoNomina }));
        }

        [Fact]
        public async Task An_external_supplier_user_edits_its_own_supplier_but_no_other_supplier_nor_the_customers()
        {
            await SetUpAsync();
            var id = Unique();
            // Two suppliers, and the external user is linked to the first only.
            var own = await PutSupplierAsync(id);
            var other = await PutSupplierAsync(Unique());
            var external = await ExternalUserAsync("proveedor" + id, own);

            // The external user may edit its own supplier.
            ComplianceHostFixture.Success(await _host.SendAsync(HttpMethod.Put, Api + "People/UpdateSupplierExternal", new { id = own, personType = 2, identification = "33" + id, identificationTypeId = _cuit, name = "Proveedora SRL " + id }, external));
            // Another supplier appears as not found, not as forbidden.
            Assert.Equal("The supplier was not found.", (string)ComplianceHostFixture.Failure(await _host.SendAsync(HttpMethod.Put, Api + "People/UpdateSupplierExternal", new { id = other, personType = 2, identification = "33" + id, identificationTypeId = _cuit, name = "Otra" }, external))["message"]);
            Assert.Equal("The supplier was not found.", (string)ComplianceHostFixture.Failure(await _host.PostAsync(Api + "People/GetSupplierBankAccountsForList", new { supplierId = other, sorting = "Name", maxResultCount = 10 }, external))["message"]);
            // The customer list is refused on permission, and the message names the People
            // permissions.
            Assert.Contains("People.Permissions", (string)ComplianceHostFixture.Failure(await _host.PostAsync(Api + "People/GetCustomersForUIList", new { sorting = "Name", maxResultCount = 10 }, external))["message"]);
        }

        [Fact]
        public async Task Due_diligence_asks_for_information_by_mail_and_ends_with_its_pdf()
        {
            await SetUpAsync();
            var id = Unique();
            var supplier = await PutSupplierAsync(id);
            var email = $"contacto{id}@proveedora.example";

            // The email is free before the process starts.
            Assert.True((bool)await Get($"DueDilligence/ValidateEmailForExternalUserCreation?email={email}"));
            // Forwarding with an email creates the external user and sends the information
            // request.
            var requested = await Post("DueDilligence/ForwardSupplierDueDilligenceProcess", new { entityId = supplier, targetState = 1, externalUserEmail = email, comment = "Complete el formulario " + id });
            Assert.True((bool)requested["personExternalUserCreated"]);
            Assert.True((bool)requested["informationRequestMailSent"]);
            Assert.Contains(Directory.GetFiles(_host.MailFolder, "*.eml").Select(File.ReadAllText),
                x => x.Contains("X-Envelope-To: " + email) && x.Contains("Subject: Information request"));
            // The email now belongs to the new external user and can no longer be used.
            Assert.False((bool)await Get($"DueDilligence/ValidateEmailForExternalUserCreation?email={email}"));

            // Jumping straight to state 4 is refused; after state 3 it is accepted.
            Assert.Equal("The due diligence process cannot move to the state Approved.",
                await Error("DueDilligence/ForwardSupplierDueDilligenceProcess", new { entityId = supplier, targetState = 4 }));
            await Post("DueDilligence/ForwardSupplierDueDilligenceProcess", new { entityId = supplier, targetState = 3, comment = "Recibido" });
            var finished = await Post("DueDilligence/ForwardSupplierDueDilligenceProcess", new { entityId = supplier, targetState = 4, comment = "Aprobado" });
            Assert.True((bool)finished["dueDilligenceProcessFinished"]);

            var form = await Get($"DueDilligence/GetSupplierDueDilligenceFormData?supplierId={supplier}");
            // The supplier's result is 1 after the approval.
            Assert.Equal(1, (int)form["supplier"]["dueDilligenceProcessResult"]);
            // A new supplier has a single process, whose PDF is fetched.
            var processes = await Post("People/GetSupplierDueDilligenceProcessForList", new { supplierId = supplier, sorting = "Id", maxResultCount = 10 });
            var file = await Get($"People/GetSupplierDueDilligenceDocument?supplierDueDilligenceProcessId={(long)processes["items"].Single()["id"]}");
            Assert.Equal("%PDF", Encoding.ASCII.GetString(await _host.DownloadTempFileAsync(file, _token), 0, 4));

            // Result 0 lists the suppliers with no result; the total counts those, not the approved one.
            var unassessed = await Post("People/GetSuppliersForUIList", new { dueDilligenceProcessResult = 0, sorting = "Name", maxResultCount = 1000 });
            Assert.Equal((int)unassessed["totalCount"], unassessed["items"].Count());
        }

        [Fact]
        public async Task A_person_s_activities_keep_one_principal_and_are_deleted_and_recovered()
        {
            await SetUpAsync();
            var person = (long)(await CreatePersonCustomerAsync(Unique(), "Rosa", "Diaz"))["person"]["id"];
            var comercio = (long)(await Post("Commons/CreateOrUpdateDescriptive", new { partitionKey = "People.Actividad", description = "Comercio" }))["id"];
            var servicios = (long)(await Post("Commons/CreateOrUpdateDescriptive", new { partitionKey = "People.Actividad", description = "Servicios" }))["id"];
            await Post("People/CreatePersonActividad", new { personId = person, actividadId = comercio, principal = true });
            // The second activity is added without principal.
            await Post("People/CreatePersonActividad", new { personId = person, actividadId = servicios });

            var activities = await Post("People/GetPersonActividadForList", new { personId = person, sorting = "Id", maxResultCount = 10 });
            // The row of the second activity.
            var second = (long)activities["items"].Single(x => (long)x["actividadId"] == servicios)["id"];
            Assert.Equal(second, (long)(await Get($"People/GetPersonActividadForEdit?id={second}"))["item"]["id"]);
            // Making the second activity principal must remove the flag from the first.
            await Post("People/SetPersonActividadAsPrincipal", new { id = second });
            activities = await Post("People/GetPersonActividadForList", new { personId = person, sorting = "Id", maxResultCount = 10 });
            // Only the second activity is still principal.
            Assert.Equal(new[] { servicios }, activities["items"].Where(x => (bool)x["principal"]).Select(x => (long)x["actividadId"]));

            // Deletion hides the activity from the list, and recovery brings it back.
            await Post("People/DeletePersonActividad", new { id = second });
            Assert.Single((await Post("People/GetPersonActividadForList", new { personId = person, sorting = "Id", maxResultCount = 10 }))["items"]);
            await Post("People/RecoverPersonActividad", new { id = second });
            Assert.Equal(2, (await Post("People/GetPersonActividadForList", new { personId = person, sorting = "Id", maxResultCount = 10 }))["items"].Count());
        }

        [Fact]
        public async Task The_people_data_sets_of_the_rule_builder_offer_their_columns_and_pick_lists()
        {
            await SetUpAsync();

            // Only the people service's data sets are asked for.
            var dataSets = await Post("RuleSetBuilder/GetDataSets", new { segmentedInfoServiceNames = new[] { "PersonSegmentedInfoService" } });
            // Sorted with ordinal comparison, so the check depends neither on the returned order
            // nor on culture.
            Assert.Equal(
                new[] { "People.CorporateStructure", "People.Customer", "People.Customer.Actividad", "People.Customer.Document", "People.Customer.Domicilio", "People.Domicilio", "People.Person", "People.Supplier" },
                dataSets.Select(x => (string)x["name"]).OrderBy(x => x, StringComparer.Ordinal));
            // A column that reaches the activity's risk level from the customer data set.
            Assert.Contains(dataSets.Single(x => (string)x["name"] == "People.Customer")["columns"], x => (string)x["columnName"] == "DS.People.Customer.ActividadId.RiskLevel");

            // The pick list for IdentificationTypeId includes the DNI type with the id seeded in
            // SetUpAsync.
            var types = await Get("RuleSetBuilder/GetDataSetColumnValueOptions?serviceName=PersonSegmentedInfoService&dataSetName=People.Person&dataSetColumnName=IdentificationTypeId");
            Assert.Contains(types, x => (string)x["name"] == "DNI" && (long)x["value"] == _dni);
            // The corporate role seeded in SetUpAsync appears among the options.
            var roles = await Get("RuleSetBuilder/GetDataSetColumnValueOptions?serviceName=PersonSegmentedInfoService&dataSetName=People.CorporateStructure&dataSetColumnName=TipoNominaId");
            Assert.Contains(roles, x => (string)x["name"] == "Accionista");
        }

        [Fact]
        public async Task A_customer_of_a_main_person_takes_its_name_and_a_credit_change_waits_for_approval_with_a_notice()
        {
            await SetUpAsync();
            var id = Unique();
            // The session gives the admin's tenant and user ids, needed to subscribe and to read
            // its notices.
            var session = await _host.SessionAsync(_token);
            var admin = new UserIdentifier((int)session["tenantId"], (long)session["userId"]);
            // Subscribes the admin so that notices published under this name reach its user
            // notifications.
            await _host.Services.GetRequiredService<INotificationSubscriptionManager>().SubscribeAsync(admin, "App.CustomerCreditChanged");
            // No id sent, so a new main person is created and its id returned.
            var person = (long)(await Put("People/UpdatePerson", new { personType = 2, identification = "20" + id, identificationTypeId = _cuit, name = "Andes " + id }))["id"];

            // The "x" sent as businessName is replaced by the main person's name, and the new
            // customer's creditStatus is 1.
            var created = await Put("People/UpdateCustomer", new { personType = 2, identification = "20" + id, identificationTypeId = _cuit, mainPersonId = person, businessName = "x", creditAmount = 1000, creditDays = 30 });
            Assert.Equal(("Andes " + id, "20" + id, 1), ((string)created["businessName"], (string)created["idTributaria"], (int)created["creditStatus"]));
            // The same credit amount and days give no credit change.
            var same = await Put("People/UpdateCustomer", new { id = (long)created["id"], personType = 2, identification = "20" + id, identificationTypeId = _cuit, mainPersonId = person, creditAmount = 1000, creditDays = 30 });
            Assert.Equal(JTokenType.Null, same["creditInfoChange"].Type);
            // Raising amount and days gives a credit change.
            var raised = await Put("People/UpdateCustomer", new { id = (long)created["id"], personType = 2, identification = "20" + id, identificationTypeId = _cuit, mainPersonId = person, creditAmount = 1500, creditDays = 45 });
            Assert.NotEqual(JTokenType.Null, raised["creditInfoChange"].Type);

            // One notice when created, none for the unchanged credit, one for the raise.
            var notices = 0;
            // Notices arrive asynchronously: up to 60 polls of 500 ms, about 30 seconds, stopping
            // once two are counted; the name filter leaves out notices from other tests.
            for (var i = 0; i < 60 && notices < 2; i++)
            {
                await Task.Delay(500);
                notices = (await _host.Services.GetRequiredService<IUserNotificationManager>().GetUserNotificationsAsync(admin, maxResultCount: 1000))
                    .Count(x => x.Notification.NotificationName == "App.CustomerCreditChanged" && (string)x.Notification.Data["customerName"] == "Andes " + id);
            }
            Assert.Equal(2, notices);
        }

        [Fact]
        public async Task A_supplier_of_a_main_person_is_saved_with_its_own_business_data_once()
        {
            await SetUpAsync();
            var id = Unique();
            var person = (long)(await Put("People/UpdatePerson", new { personType = 2, identification = "21" + id, identificationTypeId = _cuit, name = "Quito " + id }))["id"];
            // The spaces around the legal representative are trimmed.
            var supplier = await Put("People/UpdateSupplier", new { personType = 2, identification = "21" + id, identificationTypeId = _cuit, mainPersonId = person, representanteLegal = " Ana Paz " });
            Assert.Equal(("Quito " + id, "Ana Paz"), ((string)supplier["businessName"], (string)supplier["representanteLegal"]));

            // An edit by id keeps the same supplier id and stores the new values.
            var edited = await Put("People/UpdateSupplier", new { id = (long)supplier["id"], personType = 2, identification = "21" + id, identificationTypeId = _cuit, mainPersonId = person, representanteLegal = "Ana Paz Lopez", contabilidadEnLinea = true });
            Assert.Equal(((long)supplier["id"], "Ana Paz Lopez", true), ((long)edited["id"], (string)edited["representanteLegal"], (bool)edited["contabilidadEnLinea"]));

            // Sent directly because it must fail; a second supplier without an id for the same
            // identification is refused.
            var again = await _host.SendAsync(HttpMethod.Put, Api + "People/UpdateSupplier", new { personType = 2, identification = "21" + id, identificationTypeId = _cuit, mainPersonId = person }, _token);
            Assert.Equal("A person with this identification already exists.", (string)again["error"]["message"]);
        }

        [Fact]
        public async Task A_customer_with_no_name_is_refused()
        {
            await SetUpAsync();
            // A legal person with no name fails validation on Name.
            var company = await _host.PostAsync(Api + "People/CreateOrUpdateCustomer", new { personType = 2, identification = "30" + Unique(), identificationTypeId = _cuit }, _token);
            Assert.Equal("The Name field is required.", (string)company["error"]["validationErrors"].Single()["message"]);
            // A first name of spaces only counts as missing.
            var person = await _host.PostAsync(Api + "People/CreateOrUpdateCustomer", new { personType = 1, identification = Unique(), identificationTypeId = _dni, primerNombre = " " }, _token);
            Assert.Equal("The PrimerNombre field is required.", (string)person["error"]["validationErrors"].Single()["message"]);
        }

        /// <summary>
        /// Natural person customer with DNI type; returns the whole result, with its id and its
        /// person.
        /// </summary>
        private async Task<JToken> CreatePersonCustomerAsync(string identification, string primerNombre, string apellidoPaterno)
        {
            return await Post("People/CreateOrUpdateCustomer", new { personType = 1, identification, identificationTypeId = _dni, primerNombre, apellidoPaterno });
        }

        /// <summary>
        /// Created with the admin token through UpdateSupplierExternal with no id; identification
        /// is the id with a prefix, and the supplier id is returned.
        /// </summary>
        private async Task<long> PutSupplierAsync(string id) =>
            (long)(await Put("People/UpdateSupplierExternal", new { personType = 2, identification = "33" + id, identificationTypeId = _cuit, name = "Proveedora " + id }))["id"];

        /// <summary>
        /// A user of the tenant who holds only the external supplier permission and is the
        /// supplier's external user, as a due diligence makes one; returns its token.
        /// </summary>
        private async Task<string> ExternalUserAsync(string userName, long supplierId)
        {
            var tenantId = await _host.TenantIdAsync(_token);
            var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
            // The user, its permission and the supplier link are committed together when the unit
            // of work completes.
            using (var uow = uowManager.Begin())
            {
                // Sets the unit of work to the tenant, so the writes and the supplier lookup run
                // in that tenant's data.
                using (uowManager.Current.SetTenantId(tenantId))
                {
                    // Active and with a confirmed email, ready for the login below.
                    var user = new User { TenantId = tenantId, UserName = userName, Name = "Pablo", Surname = "Proveedor", EmailAddress = userName + "@proveedora.example", IsEmailConfirmed = true, IsActive = true, IsExternalUser = true };
                    // Hashed with the admin password constant, so the same constant logs this user
                    // in.
                    user.Password = new PasswordHasher<User>().HashPassword(user, ComplianceHostFixture.AdminPassword);
                    // Fills the normalized user and email names, which login lookups compare
                    // against, since the user is inserted through the repository.
                    user.SetNormalizedNames();
                    var userId = await _host.Services.GetRequiredService<IRepository<User, long>>().InsertAndGetIdAsync(user);
                    // The only permission granted to this user.
                    await _host.Services.GetRequiredService<IRepository<UserPermissionSetting, long>>().InsertAsync(new UserPermissionSetting { TenantId = tenantId, UserId = userId, Name = "People.Permissions.Suppliers.External", IsGranted = true });
                    (await _host.Services.GetRequiredService<IRepository<Supplier, long>>().GetAsync(supplierId)).ExternalUserId = userId;
                }

                await uow.CompleteAsync();
            }

            // Logs in with the new user's name on the Default tenant.
            return await _host.LogInAsync(userName, ComplianceHostFixture.AdminPassword, "Default");
        }

        /// <summary>
        /// Fails the test unless the answer is a success, and returns its result.
        /// </summary>
        private async Task<JToken> Put(string service, object body) => ComplianceHostFixture.Success(await _host.SendAsync(HttpMethod.Put, Api + service, body, _token));

        private async Task<JObject> UploadAsync(string url, long customerId, byte[] content)
        {
            // Form fields the upload route reads; the document type is the one seeded in
            // SetUpAsync.
            var form = new MultipartFormDataContent
            {
                { new StringContent(customerId.ToString()), "customerId" },
                { new StringContent(_documentType.ToString()), "documentTypeId" },
                { new StringContent("1"), "estado" },
                { new StringContent("Copia DNI"), "description" }
            };
            // With null content the form has no file part, which the upload refuses.
            if (content != null)
            {
                form.Add(new ByteArrayContent(content), "file", "copia.txt");
            }

            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            // The status is not checked; the body is parsed as a JSON object.
            return JObject.Parse(await (await _host.CreateClient().SendAsync(request)).Content.ReadAsStringAsync());
        }

        private async Task<JToken> Post(string service, object body) => ComplianceHostFixture.Success(await _host.PostAsync(Api + service, body, _token));

        private async Task<JToken> Get(string service) => ComplianceHostFixture.Success(await _host.GetAsync(Api + service, _token));

        /// <summary>
        /// Expects a failure and returns its message.
        /// </summary>
        private async Task<string> Error(string service, object body) => (string)ComplianceHostFixture.Failure(await _host.PostAsync(Api + service, body, _token))["message"];

        /// <summary>
        /// Keeps the ticks from the ninth digit on and appends a counter; with 18-digit ticks that
        /// leaves 10 digits, and counter 5 makes an 11-character id, with Interlocked keeping calls
        /// within one tick apart.
        /// </summary>
        private static string Unique() => DateTime.UtcNow.Ticks.ToString().Substring(8) + Interlocked.Increment(ref _counter);

        /// <summary>
        /// Shared by every instance and changed only through Interlocked.Increment.
        /// </summary>
        private static int _counter;

        /// <summary>
        /// Logs in as the tenant admin once and creates the identification types and the
        /// descriptive values (document type, corporate role) the tests use.
        /// </summary>
        private async Task SetUpAsync()
        {
            // The gate keeps two tests from seeding at the same time.
            await Gate.WaitAsync();
            try
            {
                if (_token == null)
                {
                    // The token is set before the seeding calls, which go through Post and so need
                    // it.
                    _token = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
                    // Created once per run, and their ids are kept for every test.
                    _dni = (long)(await Post("People/CreateOrUpdateIdentificationType", new { name = "DNI" }))["id"];
                    _cuit = (long)(await Post("People/CreateOrUpdateIdentificationType", new { name = "CUIT" }))["id"];
                    _documentType = (long)(await Post("Commons/CreateOrUpdateDescriptive", new { partitionKey = "People.DocumentType", description = "Documento de identidad" }))["id"];
                    _tipoNomina = (long)(await Post("Commons/CreateOrUpdateDescriptive", new { partitionKey = "People.TipoNomina", description = "Accionista" }))["id"];
                }
            }
            finally
            {
                // Released in finally so a failed setup does not block the tests waiting on the
                // gate.
                Gate.Release();
            }
        }
    }
}
