/*
 * Application service contract for supplier due diligence. It forwards a process with an action
 * input and returns the action result, reads a process by id, loads a supplier's form data, and
 * checks an email before an external user is created.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.People.DueDilligence;

namespace Peltafen.Compliance.People
{
    public interface IDueDilligenceApplicaionService : IApplicationService
    {
        Task<DueDilligenceActionResult> ForwardSupplierDueDilligenceProcess(DueDilligenceActionEditInput input);
        
        Task<DueDilligenceProcessDto> GetDueDilligenceProcess(long dueDilligenceProcessId);
        
        Task<SupplierDueDilligenceFormDto> GetSupplierDueDilligenceFormData(long supplierId);
        
        Task<bool> ValidateEmailForExternalUserCreation(string email);
    }
}
