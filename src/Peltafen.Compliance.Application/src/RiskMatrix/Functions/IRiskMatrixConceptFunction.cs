/*
 * Contract for a named risk-matrix function that computes an IGR result for one person of a
 * tenant, optionally within a period. It also describes itself through display text, an
 * IgrMapMode, the IGR map options it offers, its parameters, and the allowed values for one
 * parameter given the others.
 */
using Abp;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Organizations;
using System;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.RiskMatrix.Functions
{
    public interface IRiskMatrixConceptFunction
    {
        string FunctionName { get; }

        string DisplayName { get; }

        string Description { get; }

        IgrMapMode IgrMapMode { get; }

        /// <summary>
        /// fromPeriod and toPeriod are nullable, so a computation can run with either bound left
        /// open.
        /// </summary>
        ComputationResult ComputeIgr(
            ComplianceDbContext cntx,
            int tenantId,
            long personId,
            DateTime? fromPeriod,
            DateTime? toPeriod,
            FunctionParameterCollection parameters,
            RangeConceptItemCollection rangeItems,
            FunctionConceptIgrMapOptionCollection igrMapOptions
        );

        FunctionIgrMapOptionDescriptor[] GetIgrMapOptions(int? tenantId);

        NameValue[] GetParameterOptions(
            int? tenantId,
            ComplianceDbContext cntx,
            string parameterName,
            NameValue[] parameters
        );

        FunctionParameterDescriptor[] GetParameters(
            int? tenantId,
            ComplianceDbContext cntx
        );
    }
}
