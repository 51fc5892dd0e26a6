/*
 * Derives a person's risk-matrix level from a stored accumulator configuration. ComputeIgr asks
 * the accumulator repository for an accumulator id for the person and the optional period. It
 * loads the configuration with that id from the context without tracking and returns its risk
 * level and name. In every other case it returns level zero with no name. The function exposes no
 * parameters, parameter options or map options.
 */
using Abp;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.RiskMatrix;
using Peltafen.Compliance.RiskMatrix.Functions;
using Peltafen.Compliance.RiskMatrix.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule
{
  public class AcumulatorRiskLevelRiskMatrixConceptFunction : ComplianceDomainServiceBase, IRiskMatrixConceptFunction
  {
    private readonly SosAcumulatorRepository _sosAcumulatorRepository;

    public AcumulatorRiskLevelRiskMatrixConceptFunction(SosAcumulatorRepository sosAcumulatorRepository)
    {
      LocalizationSourceName = "Sos";
      _sosAcumulatorRepository = sosAcumulatorRepository;
    }

    #region IRiskMatrixConceptFunction Members

    public string FunctionName => "AcumulatorRiskLevelRiskMatrixConceptFunction";

    public string DisplayName => L("AcumulatorRiskLevelRiskMatrixConceptFunction.DisplayName");

    public string Description => L("AcumulatorRiskLevelRiskMatrixConceptFunction.Description");

    public IgrMapMode IgrMapMode => IgrMapMode.HigherRisk;

    public ComputationResult ComputeIgr(ComplianceDbContext cntx, int tenantId, long personId, DateTime? fromPeriod, DateTime? toPeriod, FunctionParameterCollection parameters, RangeConceptItemCollection rangeItems, FunctionConceptIgrMapOptionCollection igrMapOptions)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (cntx == null)
        throw new ArgumentNullException(nameof(cntx));

      // An id of zero or less means the repository found nothing, and the method falls through to
      // the zero result.
      long acumId = _sosAcumulatorRepository.GetHigherRiskAcumulatorIdForIgrComputation(personId, fromPeriod, toPeriod);

      if (acumId > 0)
      {
        // The repository id is matched against the configuration table's Id. AsNoTracking keeps
        // this read-only lookup out of the context's change tracker.
        var c = cntx.SosAcumulatorConfiguration
          .AsNoTracking()
          .FirstOrDefault(x => x.Id == acumId);

        // A configuration from another tenant or with a risk level of zero is treated the same as
        // a missing one.
        if (c != null && c.RiskLevel > 0 && c.TenantId == tenantId)
          return new ComputationResult(c.RiskLevel, c.Name);
      }

      return new ComputationResult(0, null);
    }

    /// <summary>
    /// This and the next two members return empty arrays, so callers get no map options, parameter
    /// values or parameter descriptors to show.
    /// </summary>
    public FunctionIgrMapOptionDescriptor[] GetIgrMapOptions(int? tenantId)
    {
      return Array.Empty<FunctionIgrMapOptionDescriptor>();
    }

    public NameValue[] GetParameterOptions(int? tenantId, ComplianceDbContext cntx, string parameterName, NameValue[] parameters)
    {
      return Array.Empty<NameValue>();
    }

    public FunctionParameterDescriptor[] GetParameters(int? tenantId, ComplianceDbContext cntx)
    {
      return Array.Empty<FunctionParameterDescriptor>();
    }

    #endregion
  }
}
