using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Localization.Dto
{
    /// <summary>
    /// A language as edited; IsEnabled is the opposite of the language's IsDisabled.
    /// </summary>
    public class ApplicationLanguageEditDto
    {
        public int? Id { get; set; }

        public string Name { get; set; }

        public string Icon { get; set; }

        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// A language as listed.
    /// </summary>
    public class ApplicationLanguageListDto : EntityDto
    {
        public int? TenantId { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Icon { get; set; }

        public bool IsDisabled { get; set; }
    }
}
