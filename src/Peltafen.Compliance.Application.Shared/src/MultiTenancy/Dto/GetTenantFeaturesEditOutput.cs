/*
 * Pairs a tenant's feature values, as name/value pairs, with the flat list of feature definitions.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Editions.Dto;

namespace Peltafen.Compliance.MultiTenancy.Dto
{
    public class GetTenantFeaturesEditOutput
    {
        public List<NameValueDto> FeatureValues { get; set; }

        public List<FlatFeatureDto> Features { get; set; }
    }
}
