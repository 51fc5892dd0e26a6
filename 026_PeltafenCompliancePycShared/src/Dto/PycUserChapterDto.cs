using Abp.Application.Services.Dto;
using Peltafen.Compliance.Documents;

namespace Peltafen.Compliance.Pyc.Application.Shared.Dto
{
    /// <summary>
    /// A user's reading record of one published version of a chapter.
    /// </summary>
    public class PycUserChapterDto : EntityDto<long>
    {
        public long DocumentDefinitionId { get; set; }

        public long UserId { get; set; }

        public DocumentStatus DocumentStatus { get; set; }
    }
}
