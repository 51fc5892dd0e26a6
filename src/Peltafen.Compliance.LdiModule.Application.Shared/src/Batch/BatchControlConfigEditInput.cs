/*
 * Input for saving a batch control configuration, checked by its attributes and tidied by
 * Normalize.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.LdiModule.Alerts;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchControlConfigEditInput : IShouldNormalize
    {
        /// <summary>
        /// Range skips a null Id; any value given must be 1 or more.
        /// </summary>
        [Range(1, long.MaxValue)]
        public long? Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        [Required]
        [MaxLength(128)]
        public string SegmentName { get; set; }

        [Required]
        public long SearchConfigurationId { get; set; }

        public bool SearchName { get; set; }

        public bool SearchDocument { get; set; }

        public bool SearchIdTributaria { get; set; }

        public bool SearchModifiedPeopleOnly { get; set; }

        public SourceKindAlertConfig SourceKindAlertConfiguration { get; set; }

        /// <summary>
        /// A name that IsPresent accepts is trimmed, so "  Daily " becomes "Daily"; any other name
        /// is replaced by null.
        /// </summary>
        public void Normalize()
        {
            Name = Name.IsPresent() ? Name.Trim() : null;

            // The alert configuration is optional, so its name is normalized only when one is
            // attached.
            if (SourceKindAlertConfiguration != null)
            {
                SourceKindAlertConfiguration.Name = SourceKindAlertConfiguration.Name.IsPresent()
                    ? SourceKindAlertConfiguration.Name.Trim() : null;
            }
        }
    }
}
