/*
 * Contract for recording a point-of-sale sale under a company and user, returning a long.
 */
namespace TalriVan.Services
{
    public interface IPOSService
    {
        Task<long> CreateSale(POSSaleViewModel model, long companyId, long userId);
    }
}
