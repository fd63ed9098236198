/*
 * Reads a company's active, non-deleted customers, newest id first, with country, currency and
 * creator and updater names filled in from lookup tables. The connection string is read once in
 * the constructor, and each call opens its own connection.
 */
namespace TalriVan.Services
{
    using Dapper;
    using TalriVan.Models;
    using Microsoft.Data.SqlClient;

    public class CustomerService
    {
        private readonly string _cs;

        public CustomerService(Microsoft.Extensions.Configuration.IConfiguration config)
        {

            _cs =
            config.GetConnectionString("B2BDB");

        }

        public async Task<List<Customer>> GetCustomers(long companyId)
        {

            using var con =
            new SqlConnection(_cs);

            // The LEFT JOINs keep customers whose country, currency or user ids have no match, and
            // those name columns come back null. Columns map to Customer properties by name, so
            // CreatedByName and UpdatedByName depend on their aliases.
            string sql = @"
            SELECT
                c.CustomerId,
                c.CustomerCode,
                c.CustomerName,
                c.CustomerType,
                c.ContactPerson,
                c.UEN,
                c.Email,
                c.Phone,
                c.BillingAddress,
                c.ShippingAddress,
                c.City,
                c.Country,
                co.CountryName,
                c.PostalCode,
                c.Currency,
                cu.CurrencyName,
                c.PaymentTerms,
                c.CreditLimit,
                c.Status,
                c.CompanyId,
                c.CreatedAt,
                c.UpdatedAt,
c.CreatedBy,
c.UpdatedBy,
                u1.FullName AS CreatedByName,
                u2.FullName AS UpdatedByName
            FROM Customers c

            LEFT JOIN Countries co
                ON c.Country = co.CountryCode

            LEFT JOIN Currencies cu
                ON c.Currency = cu.CurrencyCode

            LEFT JOIN Users u1
                ON c.CreatedBy = u1.UserId

            LEFT JOIN Users u2
                ON c.UpdatedBy = u2.UserId

            WHERE c.CompanyId = @CompanyId
            AND c.IsDeleted = 0
AND c.Status = 'ACTIVE'

            ORDER BY c.CustomerId DESC";

            // Dapper opens the closed connection for the query and closes it afterwards, and the
            // using disposes it.
            var data =
            await con.QueryAsync<Customer>(

                sql,

                new
                {
                    CompanyId = companyId
                }

            );

            return data.ToList();

        }

    }
}
