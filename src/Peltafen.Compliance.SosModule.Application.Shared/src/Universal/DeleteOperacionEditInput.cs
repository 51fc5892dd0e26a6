/*
 * Takes the ids of the operations to delete and a required reason. Normalize keeps a trimmed
 * Reason when IsPresent holds and sets it to null otherwise, and it restores an empty id array if
 * null was assigned.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class DeleteOperacionEditInput : IShouldNormalize
    {
        public DeleteOperacionEditInput()
        {
            OperationIds ??= new string[0];
        }

        [Required]
        public string[] OperationIds { get; set; }
        [Required]
        public string Reason { get; set; }

        public void Normalize()
        {
            Reason = Reason.IsPresent() ? Reason.Trim() : null;
            OperationIds ??= new string[0];
        }
    }
}
