/*
 * Edit input for an API import configuration, checked by data annotations and normalized through
 * ABP's IShouldNormalize hook.
 */
using Abp.Runtime.Validation;
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Data.Capture
{
    public class ApiImportConfigurationEditInput : IShouldNormalize
    {
        /// <summary>
        /// Range only applies when Id has a value, so a null Id passes and negative ids are
        /// rejected.
        /// </summary>
        [Range(0, long.MaxValue)]
        public long? Id { get; set; }


        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        [Required]
        [MaxLength(256)]
        public string RepositoryName { get; set; }

        [Required]
        public ApiImportConfiguration ImportConfiguration { get; set; }

        public bool IsValid { get; set; }

        public string InvalidationReason { get; set; }

        public void Normalize()
        {
            // A whitespace-only value becomes null rather than empty; any other value is trimmed,
            // so '  Sales ' becomes 'Sales'.
            Name = string.IsNullOrWhiteSpace(Name) ? null : Name.Trim();
            RepositoryName = string.IsNullOrWhiteSpace(RepositoryName) ? null : RepositoryName.Trim();
        }
    }
}
