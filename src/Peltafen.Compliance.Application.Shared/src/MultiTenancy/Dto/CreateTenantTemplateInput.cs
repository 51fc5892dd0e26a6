namespace Peltafen.Compliance.MultiTenancy.Dto
{
    /// <summary>
    /// A tenant template to create, with its admin user.
    /// </summary>
    public class CreateTenantTemplateInput
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }

        public string AdminEmailAddress { get; set; }

        public string AdminPassword { get; set; }

        public bool ShouldChangePasswordOnNextLogin { get; set; }
    }
}
