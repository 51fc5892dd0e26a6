/*
 * Carries currency data in three shapes: a create input whose Name is required and at most 128
 * characters, a read model keyed by long, and an update input keyed by int.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Parameterization.Dto
{
    public class CreateCurrencyInput 
    {
        [Required]
        [StringLength(128)]
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string IsoCode { get; set; }
    }

    public class CurrencyDto : EntityDto<long>
    {
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string IsoCode { get; set; }
    }

    public class UpdateCurrencyInput 
    {
        /// <summary>
        /// Rejects an Id of zero or below.
        /// </summary>
        [Range(1, int.MaxValue)]
        public int Id { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string IsoCode { get; set; }
    }
}
