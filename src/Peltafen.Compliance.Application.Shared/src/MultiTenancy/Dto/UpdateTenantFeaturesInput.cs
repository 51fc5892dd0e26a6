/*
 * Gives a tenant id and the feature name/value pairs to set for it.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.MultiTenancy.Dto
{
    public class UpdateTenantFeaturesInput
    {
        public int Id { get; set; }

        public List<NameValueDto> FeatureValues { get; set; }
    }
}
