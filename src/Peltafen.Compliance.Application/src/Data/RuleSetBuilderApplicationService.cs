/*
 * Answers rule-set-builder queries for the current tenant by handing them to services resolved
 * from the ABP IoC container. Each endpoint reads the tenant id, resolves every registered
 * ISegmentedInfoService or IValueProvider, picks the one or ones whose name matches the request,
 * and awaits its answer for that tenant. Every resolved instance is released in a finally block,
 * whether or not one matched and even if a call threw. Results that combine several services are
 * sorted by display name before they are returned.
 */
using Abp;
using Abp.Authorization;
using Abp.Dependency;
using Abp.MultiTenancy;
using Abp.UI;
using AutoMapper;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Abp.Application.Services;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Dtos;
using System.Collections.Generic;
using System;

namespace Peltafen.Compliance.Data
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class RuleSetBuilderApplicationService : ComplianceAppServiceBase, IRuleSetBuilderApplicationService
    {
        public RuleSetBuilderApplicationService()
        {
            // L(...) lookups in this class, such as the not-found message below, come from the
            // "Data" localization source.
            LocalizationSourceName = "Data";
        }

        [HttpGet]
        public async Task<NameValue[]> GetDataSetColumnBuildStepOptions(string serviceName, string dataSetName, string dataSetColumnName, int step, string[] selectedValues)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            // All registered implementations are resolved, not just the requested one, because the
            // match is made on each instance's ServiceName property; every one of them must then
            // be released.
            ISegmentedInfoService[] sisarr = IocManager.Instance.ResolveAll<ISegmentedInfoService>();
            try
            {
                // If two services report the same name, the first one the container returned is
                // used.
                ISegmentedInfoService sis = sisarr.FirstOrDefault(x => x.ServiceName == serviceName);

                // An unknown service name reaches the caller as a localized user-facing error, not
                // as an empty option list.
                if (sis == null)
                    throw new UserFriendlyException(L("SegmentedDataServiceNotFound"));

                return await sis.GetDataSetColumnBuildStepOptions(tenantId, dataSetName, dataSetColumnName, step, selectedValues);
            }
            finally
            {
                // The finally block also runs after the throw above, so the instances resolved
                // here go back to the container on every path.
                ReleaseServiceInstances(sisarr);
            }
        }
        
        [HttpGet]
        public async Task<NameValue[]> GetDataSetColumnValueOptions(string serviceName, string dataSetName, string dataSetColumnName)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            ISegmentedInfoService[] sisarr = IocManager.Instance.ResolveAll<ISegmentedInfoService>();
            try
            {
                ISegmentedInfoService sis = sisarr.FirstOrDefault(x => x.ServiceName == serviceName);

                if (sis == null)
                    throw new UserFriendlyException(L("SegmentedDataServiceNotFound"));

                return await sis.GetDataSetColumnValueOptions(tenantId, dataSetName, dataSetColumnName);
            }
            finally
            {
                ReleaseServiceInstances(sisarr);
            }
        }

        [HttpPost]
        public async Task<DataSet[]> GetDataSets(GetDataSetsInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            List<DataSet> dataSets = new List<DataSet>(32);
            // A null list of names matches no service, so the result is an empty array rather than
            // an error.
            string[] names = input.SegmentedInfoServiceNames ?? Array.Empty<string>();
            ISegmentedInfoService[] sisarr = IocManager.Instance.ResolveAll<ISegmentedInfoService>();
            try
            {
                // Services are awaited one after another. For example, names ["A", "B"] with both
                // registered gather A's data sets and then B's before sorting, and names that
                // match no registered service are ignored.
                foreach (ISegmentedInfoService s in sisarr.Where(x => names.Contains(x.ServiceName)))
                    dataSets.AddRange(await s.GetDataSetsAsync(tenantId));
            }
            finally
            {
                ReleaseServiceInstances(sisarr);
            }
            // Sorting runs over the combined list, so data sets from different services are
            // interleaved by DisplayName.
            return dataSets.OrderBy(x => x.DisplayName).ToArray();
        }

        [HttpGet]
        public async Task<NameValue[]> GetValueProviderOptions(string providerName)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            IValueProvider[] vparr = IocManager.Instance.ResolveAll<IValueProvider>();
            try
            {
                IValueProvider vp = vparr.FirstOrDefault(x => x.ProviderName == providerName);

                // Unlike the data-set lookups, an unknown provider name gives an empty option list
                // instead of an exception.
                if (vp != null)
                    return await vp.GetOptionsAsync(tenantId);

                return Array.Empty<NameValue>();
            }
            finally
            {
                ReleaseServiceInstances(vparr);
            }
        }

        [HttpGet]
        public Task<NameValue[]> GetValueProviders()
        {
            List<NameValue> list = new List<NameValue>(32);
            IValueProvider[] vparr = IocManager.Instance.ResolveAll<IValueProvider>();
            try
            {
                // Each NameValue takes the display name as its Name and the provider name as its
                // Value, so the sort below orders by display name.
                foreach (IValueProvider vp in vparr)
                    list.Add(new NameValue(vp.ProviderDisplayName, vp.ProviderName));
            }
            finally
            {
                ReleaseServiceInstances(vparr);
            }
            
            // Nothing here needs awaiting, so the finished array is wrapped in a completed task.
            return Task.FromResult(list.OrderBy(x => x.Name).ToArray());
        }

        private static void ReleaseServiceInstances(params object[] services)
        {
            // An ISegmentedInfoService[] or IValueProvider[] argument converts to object[] and is
            // passed as the params array itself. Each element is therefore released on its own,
            // starting with the last one resolved.
            for (int i = services.Length - 1; i >= 0; i--)
                IocManager.Instance.Release(services[i]);
        }
    }
}
