using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Pyc.Application.Shared.Dto
{
    /// <summary>
    /// A group of chapters as a reader sees it: only published chapters, each with the reader's
    /// status.
    /// </summary>
    public class PycGroupForReadDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public List<PycChapterDto> Chapters { get; set; }

        public DateTime? LastPublishedDate { get; set; }
    }
}
