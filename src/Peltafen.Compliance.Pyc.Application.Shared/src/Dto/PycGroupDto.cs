using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Pyc.Application.Shared.Dto
{
    /// <summary>
    /// A group of chapters, with the reading and publishing figures shown to administrators.
    /// </summary>
    public class PycGroupDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public List<PycChapterDto> Chapters { get; set; }

        public int TotalTenantUsers { get; set; }

        public int UsersWhoConfirmedReading { get; set; }

        public int ChaptersPendingToValidate { get; set; }

        public int ChaptersPendingToPublish { get; set; }

        public DateTime? LastPublishedDate { get; set; }
    }
}
