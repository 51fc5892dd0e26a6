using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// One quiz question asked to a user, with the answers chosen and whether they were right.
    /// </summary>
    public class UserTestDto : EntityDto<long>
    {
        public virtual DocumentTestQuestionDefinitionDto DocumentTestQuestionDefinition { get; set; }
        /// <summary>
        /// Can hold more than one selected answer for the same question.
        /// </summary>
        public virtual ICollection<UserTestAnswerSelectedDto> AnwsersSelected { get; set; }
        /// <summary>
        /// null -> When has not answered  anwsersSelected
        /// True -> Opción seleccionada es la correcta
        /// False -> opción seleccionada incorrecta
        /// </summary>
        public virtual bool? GotItRight { get; set; }
    }
}
