/*
 * Update input for a parameter type: Id must be 1 or more, and Name is not checked.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Parameterization.Dto
{
    public class UpdateParameterTypeInput 
    {
        [Range(1, int.MaxValue)]
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
