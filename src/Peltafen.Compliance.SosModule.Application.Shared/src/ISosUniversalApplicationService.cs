/*
 * Declares account and account-person calls. Both groups pair Delete with Recover on an
 * EntityDto<long> id and return lists as PagedResultDto pages.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Accounts (cuentas) and the persons linked to them.
    /// </summary>
    public interface ISosUniversalApplicationService : IApplicationService
    {
        Task CreateOrUpdateCuenta(SosCuentaEditInput input);

        Task DeleteCuenta(EntityDto<long> input);

        /// <summary>
        /// Takes a bare long id, whereas GetCuentaForEdit takes an EntityDto&lt;long&gt;.
        /// </summary>
        Task<SosCuentaDto> GetCuenta(long id);

        Task<SosCuentaEditDto> GetCuentaForEdit(EntityDto<long> input);

        Task<PagedResultDto<SosCuentaDto>> GetCuentasForList(SosCuentaListInput input);

        Task RecoverCuenta(EntityDto<long> input);

        Task CreateOrUpdateCuentaPerson(SosCuentaPersonEditInput input);

        Task DeleteCuentaPerson(EntityDto<long> input);

        /// <summary>
        /// Takes the same SosCuentaPersonListInput as GetCuentaPersonForList, but pages PersonDto2
        /// rows instead of SosCuentaPersonDto.
        /// </summary>
        Task<PagedResultDto<PersonDto2>> GetAvailablePersonsForCuenta(SosCuentaPersonListInput input);

        Task<SosCuentaPersonEditDto> GetCuentaPersonForEdit(EntityDto<long> input);

        Task<PagedResultDto<SosCuentaPersonDto>> GetCuentaPersonForList(SosCuentaPersonListInput input);

        /// <summary>
        /// Takes an EntityDto&lt;long?&gt;, a nullable id, while DeleteCuentaPerson and
        /// RecoverCuentaPerson take an EntityDto&lt;long&gt;.
        /// </summary>
        Task HardDeleteCuentaPerson(EntityDto<long?> input);

        Task RecoverCuentaPerson(EntityDto<long> input);
    }
}
