/*
 * Carries one non-nullable long Id, which reads 0 when it is never assigned.
 */
namespace Peltafen.Compliance.ChoModule.Reporting
{
    public class CheckOneReportBuildOutput
    {
        public long Id { get; set; }
    }
}
