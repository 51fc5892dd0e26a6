/*
 * Fully audited entity DTO of a dynamic form configuration. DynFormDataJsonConverter finds it by
 * EntityName and Version to type stored control values.
 */
using Abp.Application.Services.Dto;
using System;
using Peltafen.Compliance.Data.DynamicForms.Configuration;

namespace Peltafen.Compliance.Data.DynamicForms
{
    public class DynamicFormConfigDto : FullAuditedEntityDto<long>
    {
        public DynForm Configuration { get; set; }

        public string EntityName { get; set; }

        public int Version { get; set; }

        public bool IsInUse { get; set; }

        public string SerializedConfiguration { get; set; }
    }
}
