namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Names of the People settings (PeopleSettingProvider).
    /// </summary>
    public static class AppSettings
    {
        public const string SharePeopleBetweenEmpresas = "People.SharePeopleBetweenEmpresas";
    }
}
