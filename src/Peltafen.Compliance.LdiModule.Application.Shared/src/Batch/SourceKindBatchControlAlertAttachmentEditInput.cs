/*
 * Input for saving an alert attachment. Id is optional; the alert id and the description are
 * required.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class SourceKindBatchControlAlertAttachmentEditInput : IShouldNormalize
    {
        public long? Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string AlertId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Description { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// A Description or Notes value that IsPresent rejects becomes null; any other value is
        /// trimmed of surrounding spaces.
        /// </summary>
        public void Normalize()
        {
            Description = Description.IsPresent() ? Description.Trim() : null;
            Notes = Notes.IsPresent() ? Notes.Trim() : null;
        }
    }
}
