/*
 * Input for saving an export configuration under a required name of up to 50 characters.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchControlExportConfigurationEditInput : IShouldNormalize
    {
        /// <summary>
        /// Range allows -1 and any larger value; a null Id skips the check.
        /// </summary>
        [Range(-1, long.MaxValue)]
        public long? Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        public BatchControlExportConfiguration Configuration { get; set; }

        public void Normalize()
        {
            Name = Name.IsPresent() ? Name.Trim() : null;
        }
    }
}
