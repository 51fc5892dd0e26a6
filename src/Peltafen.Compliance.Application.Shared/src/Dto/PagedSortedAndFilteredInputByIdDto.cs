/*
 * Paged, sorted input that also carries an integer Id.
 */
using Abp.Application.Services.Dto;



namespace Peltafen.Compliance.Dto
{
    public class PagedSortedAndFilteredInputByIdDto : PagedAndSortedInputDto
    {
        public int Id { get; set; }
    }
}
