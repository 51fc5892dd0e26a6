/*
 * Bundles what a supplier due diligence form shows: the supplier, its external user, its current
 * process and the risk matrix configurations to choose from.
 */
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.People.DueDilligence
{
    public class SupplierDueDilligenceFormDto
    {
        public SupplierDto Supplier { get; set; }
        public UserListDto ExternalUser { get; set; }
        public DueDilligenceProcessDto CurrentProcess { get; set; }
        public MatrixConfigurationDto[] Matrixes { get; set; }
    }
}
