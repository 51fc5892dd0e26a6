using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// One answer option of a quiz question.
    /// </summary>
    public class DocumentTestAnswerDefinitionDto : EntityDto<long>
    {

        public virtual string Answer { get; set; }

        /// <summary>
        /// Back-reference to the question this answer belongs to.
        /// </summary>
        public virtual long QuestionId { get; set; }
        /// <summary>
        /// True -> Indica que es la respuesta correcta
        /// False -> Indica que no es la respuesta correcta
        /// </summary>
        public virtual bool IsCorrect { get; set; }


    }
}
