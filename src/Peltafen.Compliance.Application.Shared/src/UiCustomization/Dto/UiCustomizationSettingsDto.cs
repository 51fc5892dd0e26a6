/*
 * UI customization settings: base theme settings plus menu flags, where AllowMenuScroll starts
 * true and the other flags start false until set.
 */
using Peltafen.Compliance.Configuration.Dto;

namespace Peltafen.Compliance.UiCustomization.Dto
{
    public class UiCustomizationSettingsDto
    {
        public ThemeSettingsDto BaseSettings { get; set; }

        public bool IsLeftMenuUsed { get; set; }

        public bool IsTopMenuUsed { get; set; }

        public bool IsTabMenuUsed { get; set; }

        public bool AllowMenuScroll { get; set; } = true;
    }
}
