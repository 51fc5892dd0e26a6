using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Documents;

namespace Peltafen.Compliance.Pyc.Application.Shared.Dto
{
    /// <summary>
    /// A user's reading record of one published version of a chapter, with the user's test.
    /// </summary>
    public class PycUserChapterDto : EntityDto<long>
    {
        public long PycChapterId { get; set; }

        public long DocumentDefinitionId { get; set; }

        public long UserId { get; set; }

        public DocumentStatus DocumentStatus { get; set; }

        public bool CompleteTest { get; set; }

        public List<UserTestDto> UserTests { get; set; }
    }
}
