using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// Entity para modificar o agregar las preguntas de los cuestionarios
    /// </summary>
    public class CreateOrUpdateDocumentTestDefinitionInput
    {
        /// <summary>
        /// Null when the question is new, otherwise the id of the question to update.
        /// </summary>
        public long? Id { get; set; }
        public string Question { get; set; }
        /// <summary>
        /// Documento relacionado a la pregunta
        /// </summary>
        public long DocumentId { get; set; }
        /// <summary>
        /// Full set of answers for the question; any marking of correct ones travels on each
        /// answer.
        /// </summary>
        public Collection<DocumentTestAnswerDefinitionDto> Answers { get; set; }


    }
}
