/*
 * Input for creating or updating a document, with data-annotation markers for required fields and
 * text length limits.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Documents
{
    public class CreateOrUpdateDocumentInput
    {
        public virtual long Id { get; set; }
        /// <summary>
        /// Name is required and capped at 215 characters.
        /// </summary>
        [Required]
        [MaxLength(215)]
        public virtual string Name { get; set; }
        [MaxLength(256)]
        public virtual string Descripcion { get; set; }
        [Required]
        public virtual long TypeId { get; set; }
        [Required]
        public virtual DateTime EffectiveDate { get; set; }
        /// <summary>
        /// Lang is "es" unless the caller sets another value.
        /// </summary>
        public virtual string Lang { get; set; } = "es";

    }
}
