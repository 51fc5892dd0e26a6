/*
 * Lists, for a tenant or for the host, the look-up table groups to offer, each with its tables'
 * localized names. The static group table is walked in order; a group is dropped when no provider
 * defines its feature or, for a tenant, when that tenant has it off. With no tenant id, every
 * group whose feature is defined is returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.Localization;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.DataBaseDescriptiveTables
{
    /// <summary>
    /// The descriptive (look-up) tables that share the Commons.Descriptive store, grouped by the
    /// module that reads them. A group's Name is the feature that turns its module on; a tenant is
    /// offered only the groups whose feature it has enabled. Each table's Value is its
    /// PartitionKey.
    /// </summary>
    public class DescriptiveTablesProvider : ITransientDependency
    {
        /// <summary>
        /// Each entry ties a feature name, a group name and its tables' partition keys; a new table
        /// needs its key here, and its display name is read as Descriptive.{key} from the Commons
        /// source.
        /// </summary>
        private static readonly (string Feature, string Group, string[] PartitionKeys)[] s_groups =
        {
            ("People", "People", new[]
            {
                "People.Actividad", "People.CanalOperacion", "People.CondicionFiscal", "People.CondicionLaboral",
                "People.DocumentType", "People.EstadoCivil", "People.FormaJuridica", "People.Ocupacion",
                "People.PerfilInversor", "People.Sexo", "People.TipoNomina", "People.TipoPersonaControlante",
                "People.TipoRelacion", "People.TipoSociedad", "People.TipoSocio", "People.TipoSujetoObligado"
            }),
            ("Sos", "Sos", new[]
            {
                "Sos.IdentificacionConcesionario", "Sos.ModalidadPago", "Sos.OrigenFondos", "Sos.Producto",
                "Sos.TipoCbuCvu", "Sos.TipoCuenta", "Sos.TipoFirmanteCuentaPerson", "Sos.TipoOperacion",
                "Sos.TipoRelacionCuentaPerson", "Sos.TipoVehiculo"
            }),
            ("RiesgoOperativo", "RiesgoOperativo", new[]
            {
                "RiesgoOperativo.BusinessUnit", "RiesgoOperativo.RiskCategory", "RiesgoOperativo.TipoMitigante",
                "RiesgoOperativo.TipoMotivoFactor"
            })
        };

        private readonly IFeatureManager _featureManager;
        private readonly IFeatureChecker _featureChecker;
        private readonly ILocalizationManager _localizationManager;

        public DescriptiveTablesProvider(IFeatureManager featureManager, IFeatureChecker featureChecker, ILocalizationManager localizationManager)
        {
            _featureManager = featureManager;
            _featureChecker = featureChecker;
            _localizationManager = localizationManager;
        }

        public async Task<DescriptiveGroupDto[]> GetDescriptiveTablesAsync(int? tenantId)
        {
            var result = new List<DescriptiveGroupDto>();

            foreach (var group in s_groups)
            {
                // Skips groups whose feature no provider defines, before any tenant check is made.
                if (_featureManager.GetOrNull(group.Feature) == null)
                {
                    continue;
                }

                // Host calls (no tenant id) skip this check.
                if (tenantId.HasValue && !await _featureChecker.IsEnabledAsync(tenantId.Value, group.Feature))
                {
                    continue;
                }

                // Name is the feature; each table is a pair of its localized name and its
                // partition key, e.g. key People.Sexo shown as the Commons text
                // Descriptive.People.Sexo.
                result.Add(new DescriptiveGroupDto
                {
                    Name = group.Feature,
                    Group = group.Group,
                    Tables = group.PartitionKeys
                        .Select(x => new NameValueDto(_localizationManager.GetString("Commons", "Descriptive." + x), x))
                        .ToArray()
                });
            }

            // Groups come out in the order of the static table.
            return result.ToArray();
        }
    }
}
