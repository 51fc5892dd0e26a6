/*
 * Contract for reading an invoice by its long id and for creating an invoice, both asynchronously.
 */
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.MultiTenancy.Accounting.Dto;

namespace Peltafen.Compliance.MultiTenancy.Accounting
{
    public interface IInvoiceAppService
    {
        Task<InvoiceDto> GetInvoiceInfo(EntityDto<long> input);

        Task CreateInvoice(CreateInvoiceDto input);
    }
}
