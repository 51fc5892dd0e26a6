/*
 * Names the entity whose form configuration editor is requested. The name is required and at most
 * 256 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Data.DynamicForms
{
    public class DynamicFormConfigEditorInput
    {
        [Required]
        [MaxLength(256)]
        public string EntityName { get; set; }
    }
}
