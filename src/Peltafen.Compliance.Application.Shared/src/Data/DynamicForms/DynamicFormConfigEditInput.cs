/*
 * Edit input for a dynamic form configuration, carrying both the object model and its serialized
 * text.
 */
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Data.DynamicForms.Configuration;

namespace Peltafen.Compliance.Data.DynamicForms
{
    public class DynamicFormConfigEditInput
    {
        public DynForm Configuration { get; set; }

        public long? Id { get; set; }

        [Required]
        [MaxLength(256)]
        public string EntityName { get; set; }

        [Required]
        public int Version { get; set; }

        [Required]
        public bool IsInUse { get; set; }

        /// <summary>
        /// For a string, Required also rejects an empty value by default.
        /// </summary>
        [Required]
        public string SerializedConfiguration { get; set; }
    }
}
