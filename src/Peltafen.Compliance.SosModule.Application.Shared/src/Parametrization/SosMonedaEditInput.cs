/*
 * Holds the create or edit form for a currency. Normalize trims the text fields after ABP has
 * validated them.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosMonedaEditInput : IShouldNormalize
    {
        public long? Id { get; set; }

        /// <summary>
        /// ABP calls this after validation, so the 50 and 10 length limits apply to the untrimmed
        /// text. Values for which IsPresent is false become null, and others are trimmed, for
        /// example "  ARS " becomes "ARS".
        /// </summary>
        public void Normalize()
        {
            Name = Name.IsPresent() ? Name.Trim() : null;
            Symbol = Symbol.IsPresent() ? Symbol.Trim() : null;
        }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        [MaxLength(10)]
        public string Symbol { get; set; }

        [Required]
        public long CountryId { get; set; }

        [Required]
        public bool IsDeleted { get; set; }
    }
}
