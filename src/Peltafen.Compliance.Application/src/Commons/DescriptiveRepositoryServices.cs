/*
 * Registers the "Commons.Descriptive" repository with the generic repository services. It answers
 * whether it handles a given repository name and supplies the allowed values for the PartitionKey
 * and RiskLevel columns. It names DescriptiveDataServices as the data service that performs the
 * upserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Dependency;
using Abp.Localization;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.DataBaseDescriptiveTables;

namespace Peltafen.Compliance.Commons
{
  public class DescriptiveRepositoryServices : RepositoryServices, ITransientDependency
  {
    /// <summary>
    /// Exact name this service answers for; any other repository name is declined.
    /// </summary>
    private const string s_repositoryName = "Commons.Descriptive";

    private readonly DescriptiveTablesProvider _descriptiveTablesProvider;
    private readonly IFeatureChecker _featureChecker;

    public DescriptiveRepositoryServices(
      DescriptiveTablesProvider descriptiveTablesProvider,
      IFeatureChecker featureChecker)
    {
      _descriptiveTablesProvider = descriptiveTablesProvider;
      _featureChecker = featureChecker;
      // Default localization source for this service; LGlobal reads from the "Globals" source
      // instead.
      LocalizationSourceName = "Commons";
    }

    /// <inheritdoc />
    public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
    {
      // string.Equals here is an ordinal, case-sensitive comparison, so "commons.descriptive"
      // would not match.
      return Task.FromResult(s_repositoryName.Equals(repositoryName));
    }

    /// <inheritdoc />
    public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
    {
      ThrowHelper.EnsureTenantId(tenantId);

      var result = new List<RepositoryColumnOptions>();

      // Preparar columna: PartitionKey
      var pkopts = new RepositoryColumnOptions() { ColumnName = "PartitionKey" };

      var groups = await _descriptiveTablesProvider.GetDescriptiveTablesAsync(tenantId);
      // Groups are sorted by Group and tables by Name, and only groups whose feature (named by
      // group.Name) is enabled for the tenant contribute options; each option is shown as "Group /
      // Name" and stores the table's Value.
      foreach (var group in groups.OrderBy(x => x.Group))
      {
        if (await _featureChecker.IsEnabledAsync(tenantId.Value, group.Name))
        {
          foreach (var value in group.Tables.OrderBy(x => x.Name))
          {
            pkopts.Options.Add(new RepositoryColumnOption($"{group.Group} / {value.Name}", value.Value));
          }
        }
      }

      result.Add(pkopts);

      // Preparar columna: RiskLevel
      var rkopts = new RepositoryColumnOptions() { ColumnName = "RiskLevel" };

      // Risk levels run from 0 to 5, and each label comes from the "Globals" source under keys
      // "Lbl.RiskLevel.0" to "Lbl.RiskLevel.5".
      rkopts.Options.Add(new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.0"), "0"));
      rkopts.Options.Add(new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.1"), "1"));
      rkopts.Options.Add(new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.2"), "2"));
      rkopts.Options.Add(new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.3"), "3"));
      rkopts.Options.Add(new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.4"), "4"));
      rkopts.Options.Add(new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.5"), "5"));

      result.Add(rkopts);

      // Listo.
      return result;
    }

    /// <inheritdoc />
    public override Type GetRepositoryDataServiceType(string repositoryName) => typeof(DescriptiveDataServices);

    string LGlobal(string n) => LocalizationManager.GetString("Globals", n);
  }
}
