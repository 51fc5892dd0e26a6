/*
 * Shared constant: the localization source name NpoiExcelExporterBase assigns.
 */
namespace Peltafen.Compliance
{
    public class ComplianceConsts
    {
        public const string LocalizationSourceName = "Compliance";
    }
}
