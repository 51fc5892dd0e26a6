using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// One user's copy of a document definition, holding that user's status and reading tests.
    /// </summary>
    public class DocumentDto : EntityDto<long>
    {
        /// <summary>
        /// Id del inquilino
        /// </summary>
        public int? TenantId { get; set; }



        /// <summary>
        /// Shared definition; several user documents may point at the same one.
        /// </summary>
        public virtual DocumentDefinitionDto DocumentDefinition { get; set; }
        /// <summary>
        /// id de usuario
        /// </summary>
        public long UserId { get; set; }
        /// <summary>
        /// Tests que son creados para verificar que el usuario ha realizado la lectura del documento
        /// </summary>
        public virtual ICollection<UserTestDto> UserTests { get; set; }
        /// <summary>
        /// Estatus del docuemnto para el usuario
        /// </summary>
        public virtual DocumentStatus Status { get; set; }
        /// <summary>
        /// Server-translated label for Status.
        /// </summary>
        public virtual string StatusNameTranslated { get; set; }
        /// <summary>
        /// True -> Indica si ha terminado de realizar el test para su visualizacion
        /// False -> Indica que no ha terminado de realizar el test para su visualizacion
        /// </summary>
        public virtual bool CompleteTest { get; set; }


    }
}
