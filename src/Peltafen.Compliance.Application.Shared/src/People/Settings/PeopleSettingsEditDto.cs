/*
 * Carries the setting for sharing people between empresas and whether that setting is disabled.
 */
namespace Peltafen.Compliance.People.Settings
{
    public class PeopleSettingsEditDto
    {
        public bool SharePeopleBetweenEmpresas { get; set; }
        public bool SharePeopleBetweenEmpresasDisabled { get; set; }
    }
}
