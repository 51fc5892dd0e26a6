/*
 * Transfers one test question, the DocumentId it belongs to, and its answers; Answers is not
 * created here and stays null until assigned.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Documents
{
    public class DocumentTestQuestionDefinitionDto : EntityDto<long>
    {
        public string Question { get; set; }
        /// <summary>
        /// Documento relacionado a la pregunta
        /// </summary>
        public long DocumentId { get; set; }
        public ICollection<DocumentTestAnswerDefinitionDto> Answers { get; set; }
    }
}
