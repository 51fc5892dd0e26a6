using System;
using System.Linq;
using System.Text;
using Abp.Dependency;
using Abp.Localization;
using Abp.MultiTenancy;
using Peltafen.Compliance.Data.Export;
using Peltafen.Compliance.Agent.Configuration;
using Peltafen.Compliance.Agent;
using Abp.Domain.Repositories;

namespace Peltafen.Compliance.LdiModule.Batch
{
    /// <summary>
    /// This task evaluates all people with a control configured earlier.
    /// </summary>
    public class BatchEvaluationTask : ITask, ITransientDependency
    {
        private readonly ILocalizationManager _localizationManager;
        private readonly IRepository<BatchControlConfig, long> _batchControlConfigRepository;

        public BatchEvaluationTask(ILocalizationManager localizationManager, IRepository<BatchControlConfig, long> batchControlconfigRepository)
        {
            _localizationManager = localizationManager;
            _batchControlConfigRepository = batchControlconfigRepository;
        }

        private string L(string n)
        {
            return _localizationManager.GetString("Ldi", n);
        }

        public string Name
        {
            get { return "Ldi.BatchEvaluationTask"; }
        }

        public string FriendlyName
        {
            get { return L("Ldi.BatchEvaluationTask.FriendlyName"); }
        }

        public string Description
        {
            get { return L("Ldi.BatchEvaluationTask.Description"); }
        }

        public string InstanceNameFormat
        {
            get { return L("Ldi.BatchEvaluationTask.InstanceNameFormat"); }
        }

        public Type JobType
        {
            get
            {
                return typeof(BatchEvaluationAsyncBackgroundJob);
            }
        }

        /// <summary>
        /// Null and zero both count as no tenant.
        /// </summary>
        private static void EnsureTenantId(int? tenantId)
        {
            if (tenantId == null || tenantId.Value == 0)
            {
                throw new Abp.UI.UserFriendlyException("No Tenant Id!");
            }
        }

        private Option[] GetBatchControlConfigOptions(int? tenantId)
        {
            // Options are sorted by name; the value is the config id as text, which the launcher
            // receives as batchControlConfigId.
            return _batchControlConfigRepository.GetAll()
                .Where(x => x.TenantId == tenantId)
                .OrderBy(x => x.Name)
                .Select(x => new Option
                {
                    Value = x.Id.ToString(),
                    Text = x.Name
                })
                .ToArray();
        }

        public ConfigurationOptions GetConfigurationOptions(int? tenantId)
        {
            EnsureTenantId(tenantId);

            var options = new ConfigurationOptions();

            options.Inputs = new Input[]
            {
                new Input
                {
                    // Name must stay "BatchControlConfig"; the launcher passes the chosen id to
                    // the job under that argument name.
                    Required = true,
                    Name = "BatchControlConfig",
                    Type = InputType.SearchableCombobox,
                    Label = L("Ldi.BatchEvaluationTask.Input.BatchControlConfig"),
                    Help = L("Ldi.BatchEvaluationTask.Input.BatchControlConfig.Help"),
                    Options = GetBatchControlConfigOptions(tenantId)
                }
            };

            return options;
        }
    }
}
