/*
 * Input for creating or editing an alert attachment, whose Normalize method tidies the two
 * free-text fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosAlertAttachmentEditInput : IShouldNormalize
    {
        public long? Id { get; set; }
        public long? CustomerDocumentId { get; set; }
        [Required]
        public long AlertId { get; set; }
        [Required]
        [MaxLength(256)]
        public string Description { get; set; }
        public string Notes { get; set; }

        public void Normalize()
        {
            // Each text field is trimmed when IsPresent reports true and is otherwise replaced by
            // null.
            Description = Description.IsPresent() ? Description.Trim() : null;
            Notes = Notes.IsPresent() ? Notes.Trim() : null;
        }
    }
}
