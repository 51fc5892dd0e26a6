/*
 * Setting name keys grouped by target: base URI, user name and password for the CheckOne API and
 * for RiesgoOnline, plus one panel style setting. Every key is prefixed with Consts.SchemaName.
 */
namespace Peltafen.Compliance.ChoModule;

public static class ChoSettingNames
{
    public static class CheckOneApi
    {
        /// <summary>
        /// With SchemaName set to "Cho", this key becomes "Cho.Cho.BaseUri".
        /// </summary>
        public const string BaseUri = $"{Consts.SchemaName}.Cho.BaseUri";
        public const string UserName = $"{Consts.SchemaName}.Cho.UserName";
        public const string Password = $"{Consts.SchemaName}.Cho.Password";
    }
    
    public static class RiesgoOnline
    {
        public const string BaseUri = $"{Consts.SchemaName}.ROL.BaseUri";
        public const string UserName = $"{Consts.SchemaName}.ROL.UserName";
        public const string Password = $"{Consts.SchemaName}.ROL.Password";
    }

    public static class CheckOnePanelStyleSetting
    {
        public const string Cho_Panel_StyleSetting = $"{Consts.SchemaName}.Panel.StyleSetting";
    }
}
