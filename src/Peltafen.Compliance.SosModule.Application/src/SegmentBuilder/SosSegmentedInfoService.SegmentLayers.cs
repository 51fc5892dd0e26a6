using Peltafen.Compliance.Data.Builders;
using Peltafen.Compliance.Data.Rules;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// The segment layers of the Sos data sets (.3's BuildForRule_* methods): each layer is the
    /// piece that builds the data set's segment on the Data.Query model, with the rule's
    /// predicates and the person filter.
    /// </summary>
    public partial class SosSegmentedInfoService
    {
        /// <summary>
        /// Hands the rule's conditions (tenant, person, rule) to the builder's layers.
        /// filterByPersonId is false for Sos.CuentaPerson, whose layer reaches the person through
        /// the account link, so no layer needs it.
        /// </summary>
        private static SegmentBuilder ApplyConditionsAsync(SegmentBuilder builder, int? tenantId, long personId, Rule rule, bool filterByPersonId = true)
        {
            return builder.WithConditions(tenantId, personId, rule);
        }

        private SegmentLayer InitializeLayer_SosConcesionariosOperacion()
        {
            return (b, segment) => GetBaseInfoForSegmentedInsightFinding(b.TenantId, b.PersonId, b.DataSet, b.Rule);
        }

        private SegmentLayer InitializeLayer_SosCuentaPerson()
        {
            return (b, segment) => GetSegmentForRuleAsync(b.TenantId, b.Rule, b.DataSet, b.PersonId);
        }

        private SegmentLayer InitializeLayer_SosCustomer()
        {
            return (b, segment) => GetSosCustomerSegmentAsync(b.DataSet, b.Rule, b.TenantId, b.PersonId);
        }

        private SegmentLayer InitializeLayer_SosCvaOperacion()
        {
            return (b, segment) => BuildSegmentAsync(b.TenantId, b.PersonId, b.DataSet, b.Rule);
        }

        private SegmentLayer InitializeLayer_SosPspOperacion()
        {
            return (b, segment) => BuildSosPspOperacionSegment(b.DataSet, b.Rule, b.TenantId, b.PersonId);
        }
    }
}
