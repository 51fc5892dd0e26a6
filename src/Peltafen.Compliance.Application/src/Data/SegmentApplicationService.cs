/*
 * Returns the current tenant's segments from a new SegmentDiscoverer, optionally filtered by
 * category. The categories argument is a space-separated list: "kyc aml" keeps segments whose
 * Categories contain "kyc" or "aml", and repeated spaces are dropped. A null or blank argument
 * returns every segment, while any filter excludes segments whose Categories is null.
 */
using Abp;
using Abp.Authorization;
using Abp.MultiTenancy;
using AutoMapper;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Abp.Application.Services;
using System;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.Data
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SegmentApplicationService : ComplianceAppServiceBase, ISegmentApplicationService
    {
        public async Task<Segment[]> GetSegmentOptions(string categories)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            SegmentDiscoverer sd = new SegmentDiscoverer();
            string[] cats = string.IsNullOrWhiteSpace(categories) ? Array.Empty<string>() : categories.Split(' ',
                    StringSplitOptions.RemoveEmptyEntries);
            Segment[] ss = await sd.GetSegmentsAsync(tenantId);
            return cats.Length == 0 ? ss : ss.Where(s => s.Categories != null && cats.Any(c => s.Categories.Contains(c))).ToArray();
        }
    }
}
