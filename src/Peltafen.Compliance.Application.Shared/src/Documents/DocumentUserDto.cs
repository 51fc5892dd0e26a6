using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// Dto para guardar la informacion del ultimo usuario el cual guardo, edito, publico o valido
    /// </summary>
    public class DocumentUserDto : EntityDto<long>
    {
        /// <summary>
        /// Enough user fields to show a name and a contact; holds no permissions.
        /// </summary>
        public string Name { get; set; }
        public string Surname { get; set; }
        public string UserName { get; set; }
        public string EmailAddress { get; set; }
    }
}
