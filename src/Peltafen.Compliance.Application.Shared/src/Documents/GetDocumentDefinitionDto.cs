using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// Dto para pedir un solo documento
    /// </summary>
    public class GetDocumentDefinitionDto : EntityDto<long>
    {

        /// <summary>
        /// Language of the document requested.
        /// </summary>
        public virtual string Lang { get; set; }
        /// <summary>
        /// Separate from the inherited Id; how the two are used is up to the service.
        /// </summary>
        public virtual long? documentId { get; set; }


    }
}
