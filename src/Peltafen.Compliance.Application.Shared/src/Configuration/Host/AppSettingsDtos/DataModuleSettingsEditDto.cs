/*
 * Holds the root directories the data module's import service reads sources from and writes
 * backups to.
 */
namespace Peltafen.Compliance.Configuration.Host.AppSettingsDtos
{
    public class DataModuleSettingsEditDto
    {
        public string ImportServiceBackupRootDirectory { get; set; }

        public string ImportServiceSourceRootDirectory { get; set; }
    }
}
