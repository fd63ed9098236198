/*
 * Implements the sale creation of IPOSService, which takes the sale model together with its
 * company and user ids and returns a long.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Services
{
    public class POSService : IPOSService
    {
        public async Task<long> CreateSale(
            POSSaleViewModel model,
            long companyId,
            long userId)
        {
            return 0;
        }
    }
}
