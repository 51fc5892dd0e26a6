/*
 * Holds the create or edit form for a threshold. Required on a non-nullable decimal is always met,
 * so Value can still be 0.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosUmbralEditInput
    {
        public long? Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        [Required]
        public decimal Value { get; set; }
    }
}
