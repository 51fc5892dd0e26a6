/*
 * Entity DTO with a long Id that summarizes an import configuration: its name, repository, source
 * file name, validity and invalidation reason.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Data.Capture
{
    public class ImportConfigurationDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string RepositoryName { get; set; }

        public string SourceFileName { get; set; }

        public bool IsValid { get; set; }

        public string InvalidationReason { get; set; }
    }
}
