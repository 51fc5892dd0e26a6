/*
 * Gathers, for the current tenant, everything needed to edit one capture configuration: the stored
 * configuration when an id is given, the enabled alert configurations, the matrix configurations,
 * the business lines switched on by tenant features, and the import configurations grouped by the
 * kind of entity they capture. The seven feature flags are read first and used twice, once to
 * build the business list and once to choose which operation and other repository names count as
 * import configurations. All reads run with the soft-delete filter turned off, so deleted rows are
 * left out only where a query tests IsDeleted itself. Every query uses AsNoTracking and nothing is
 * written.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using System.Linq;
using Abp.Extensions;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Abp.Linq.Extensions;
using Abp.Authorization.Users;
using System.Linq.Dynamic.Core;
using Abp.Runtime.Security;
using Abp.Organizations;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosParametrizationApplicationService : SosApplicationServiceBase, ISosParametrizationApplicationService
    {
        /// <summary>
        /// An input Id of 0 means a new configuration and leaves Item null. Any other Id must match
        /// a row of the current tenant, or the call throws a user-friendly NotFound error before
        /// any other data is loaded.
        /// </summary>
        public async Task<SosCaptureConfigurationEditDto> GetSosCaptureConfigurationAsync(SosCaptureConfigurationInputDto input)
        {
            // Every feature check and every query below is limited to this tenant id.
            var tenantId = GetCurrentTenantOrCrash();

            // The seven flags are awaited one after another, and each result is used both for the
            // business list and for the repository name lists built further down.
            var assSets = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Assurance");
            var banking = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Banking");
            var concesion = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Concesionarios");
            var alyc = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Alyc");
            var psp = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Psp");
            var sgr = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Sgr");
            var cva = await FeatureChecker.IsEnabledAsync(tenantId, "Sos.Businesses.Cva");

            // For a new configuration this stays null. The null-forgiving operator only silences
            // the nullable warning, so callers must still handle a null Item.
            var Item = (SosCaptureConfigurationEditInput)null!;
            // With soft-delete filtering off, an existing configuration loads even if it was
            // soft-deleted. Alerts and matrices exclude deleted rows through their own IsDeleted
            // test, but the import configuration queries have no such test.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                if (input.Id != 0)
                {
                    // Matching on TenantId as well as Id means an id that belongs to another
                    // tenant ends in NotFound rather than returning that tenant's data.
                    var item = await _sosCaptureConfigurationRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                    if (item == null)
                    {
                        throw new UserFriendlyException(L("SosCaptureConfiguration.Msg.NotFound"));
                    }
                    Item = ObjectMapper.Map<SosCaptureConfigurationEditInput>(item);
                }

                // Only alerts that are both enabled and not deleted are returned, ordered by name.
                var alerts = await _sosAlertConfigurationRepository.GetAll().AsNoTracking()
                                .Where(x => x.TenantId == tenantId && x.IsEnabled && !x.IsDeleted)
                                .OrderBy(x => x.Name)
                                .ToArrayAsync();

                //Parametrización Matrices
                var matrices = await _matrixConfigurationRepository.GetAll().AsNoTracking()
                                .Where(x => x.TenantId == tenantId && !x.IsDeleted && x.TargetEntity == 0)
                                .OrderBy(x => x.Name).ToArrayAsync();

                // Each enabled feature adds one entry whose value is a fixed code from "0" to "6".
                // Because the list is sorted by localized name at the end, the code identifies the
                // business and the position does not. For example, with Banking and Alyc enabled
                // the result holds exactly the two entries "1" and "3".
                var businesses = new List<NameValue>();

                if (assSets)
                {
                    businesses.Add(new NameValue(L("SosBusinesses.Assurance"), "0"));
                }
                if (banking)
                {
                    businesses.Add(new NameValue(L("SosBusinesses.Banking"), "1"));
                }
                if (concesion)
                {
                    businesses.Add(new NameValue(L("SosBusinesses.Concesionarios"), "2"));
                }
                if (alyc)
                {
                    businesses.Add(new NameValue(L("SosBusinesses.Alyc"), "3"));
                }
                if (psp)
                {
                    businesses.Add(new NameValue(L("SosBusinesses.Psp"), "4"));
                }
                if (sgr)
                {
                    businesses.Add(new NameValue(L("SosBusinesses.Sgr"), "5"));
                }
                if (cva)
                {
                    businesses.Add(new NameValue(L("SosBusinesses.Cva"), "6"));
                }

                // Import configuration names

                var personRepositoryNames = new List<string>{
                    ("People.Customer")
                };
                var othersRepositoryNames = new List<string>();

                var operacionRepositoryNames = new List<string>();

                // This name is added whatever the features are. The PersonActividad query below
                // also matches it, so each such import configuration appears twice in the result,
                // once as PersonActividad and once as OtherCapture.
                othersRepositoryNames.Add("People.PersonActividad.CaptureOnly");
                if (banking) operacionRepositoryNames.Add("SosBankingOperacionCaptureOnly");
                if (concesion) operacionRepositoryNames.Add("SosConcesionariosOperacionCaptureOnly");
                // Alyc is the only feature that adds to both lists: its boleto name is returned as
                // OtherCapture and its operation name as Operacion.
                if (alyc) {
                    othersRepositoryNames.Add("SosAlycBoletoCaptureOnly");
                    operacionRepositoryNames.Add("SosAlycOperacionCaptureOnly");                
                }
                if (psp) operacionRepositoryNames.Add("SosPspOperacionCaptureOnly");
                if (sgr) operacionRepositoryNames.Add("SosSgrOperacionCaptureOnly");
                if (cva) operacionRepositoryNames.Add("SosCvaOperacionCaptureOnly");

                // The capacity of 32 is only a starting size, and the list grows past it if
                // needed.
                var entities = new List<SosCaptureConfigurationImportCnfgDto>(32);
                // Eight queries follow, and each fills one entity kind. Results are appended in
                // that fixed order of kinds and sorted by name only within each kind, so the final
                // list is grouped by kind rather than sorted overall.
                entities.AddRange(await _importConfigurationRepository.GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && personRepositoryNames.Contains(x.RepositoryName))
                    .OrderBy(x => x.Name)
                    .Select(x => new SosCaptureConfigurationImportCnfgDto()
                    { EntityKind = SosCaptureEntityKind.People, ImportConfigurationId = x.Id, ImportConfigurationName = x.Name })
                    .ToArrayAsync()
                    );

                // Matches a single fixed repository name, and no feature flag changes it.
                entities.AddRange(await _importConfigurationRepository.GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.RepositoryName == "People.CorporateStructure.CaptureOnly")
                    .OrderBy(x => x.Name)
                    .Select(x => new SosCaptureConfigurationImportCnfgDto()
                    { EntityKind = SosCaptureEntityKind.CorporateStructure, ImportConfigurationId = x.Id, ImportConfigurationName = x.Name })
                    .ToArrayAsync()
                    );

                entities.AddRange(await _importConfigurationRepository.GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.RepositoryName == "People.Domicilio.CaptureOnly")
                    .OrderBy(x => x.Name)
                    .Select(x => new SosCaptureConfigurationImportCnfgDto()
                    { EntityKind = SosCaptureEntityKind.Domicilio, ImportConfigurationId = x.Id, ImportConfigurationName = x.Name })
                    .ToArrayAsync()
                    );

                entities.AddRange(await _importConfigurationRepository.GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.RepositoryName == "People.PersonActividad.CaptureOnly")
                    .OrderBy(x => x.Name)
                    .Select(x => new SosCaptureConfigurationImportCnfgDto()
                    { EntityKind = SosCaptureEntityKind.PersonActividad, ImportConfigurationId = x.Id, ImportConfigurationName = x.Name })
                    .ToArrayAsync()
                    );

                // The account kind uses the plain name "SosCuenta", without the CaptureOnly suffix
                // that the other names carry.
                entities.AddRange(await _importConfigurationRepository.GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.RepositoryName == "SosCuenta")
                    .OrderBy(x => x.Name)
                    .Select(x => new SosCaptureConfigurationImportCnfgDto()
                    { EntityKind = SosCaptureEntityKind.SosCuenta, ImportConfigurationId = x.Id, ImportConfigurationName = x.Name })
                    .ToArrayAsync()
                    );

                entities.AddRange(await _importConfigurationRepository.GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.RepositoryName == "SosCuentaPersonCaptureOnly")
                    .OrderBy(x => x.Name)
                    .Select(x => new SosCaptureConfigurationImportCnfgDto()
                    { EntityKind = SosCaptureEntityKind.SosCuentaPerson, ImportConfigurationId = x.Id, ImportConfigurationName = x.Name })
                    .ToArrayAsync()
                    );

                // This list always holds the PersonActividad name, so the Contains test never runs
                // against an empty list.
                entities.AddRange(await _importConfigurationRepository.GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && othersRepositoryNames.Contains(x.RepositoryName))
                    .OrderBy(x => x.Name)
                    .Select(x => new SosCaptureConfigurationImportCnfgDto()
                    { EntityKind = SosCaptureEntityKind.OtherCapture, ImportConfigurationId = x.Id, ImportConfigurationName = x.Name })
                    .ToArrayAsync()
                    );

                // When no operation feature is enabled, operacionRepositoryNames is empty,
                // Contains matches nothing, and no Operacion entries are returned.
                entities.AddRange(await _importConfigurationRepository.GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && operacionRepositoryNames.Contains(x.RepositoryName))
                    .OrderBy(x => x.Name)
                    .Select(x => new SosCaptureConfigurationImportCnfgDto()
                    { EntityKind = SosCaptureEntityKind.Operacion, ImportConfigurationId = x.Id, ImportConfigurationName = x.Name })
                    .ToArrayAsync()
                    );

                // Businesses are sorted by their localized names, so their order depends on the
                // current culture. Alerts and matrices are mapped to DTOs only at this point,
                // after the queries above have finished.
                return new SosCaptureConfigurationEditDto()
                {
                    Item = Item,
                    Businesses = businesses.OrderBy(x => x.Name).ToArray(),
                    Alerts = ObjectMapper.Map<SosAlertConfigurationDto[]>(alerts),
                    RiskMatrixes = ObjectMapper.Map<RiskMatrix.Parametrization.MatrixConfigurationDto[]>(matrices),
                    ImportConfigurations = entities.ToArray(),
                };
            }
        }
    }
}
