/*
 * Constant string keys for due diligence, with origin kinds grouped in a nested class.
 */
namespace Peltafen.Compliance.People.DueDilligence
{
    public static class DueDilligenceConsts
    {
        public static class OriginKinds
        {
            public const string Supplier = "Supplier";
        }
    }
}
