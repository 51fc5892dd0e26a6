/*
 * Carries IVA condition data tied to a country in three shapes: a create input whose Name is
 * required and at most 128 characters, a read model keyed by long, and an update input whose int
 * Id must be at least 1.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Parameterization.Dto
{
    public class CreateIvaConditionInput 
    {
        [Required]
        [StringLength(128)]
        public string Name { get; set; }
        public int CountryId { get; set; }
    }

    public class IvaConditionDto : EntityDto<long>
    {
        public string Name { get; set; }
        public int CountryId { get; set; }
    }

    public class UpdateIvaConditionInput 
    {
        [Range(1, int.MaxValue)]
        public int Id { get; set; }
        public string Name { get; set; }
        public int CountryId { get; set; }
    }
}
