namespace Peltafen.Compliance.People
{
    public partial class PeopleAppService : ComplianceAppServiceBase, IPeopleAppService
    {
    }
}
