/*
 * Reads catalog items for one company from SQL Server through Dapper, opening a new connection per
 * call from the "B2BDB" connection string. GetItems returns a filtered list ordered by item name,
 * with category and user names joined in, and GetItem returns a single item or null. Both queries
 * skip rows flagged as deleted and are scoped by company id.
 */
using Dapper;
using TalriVan.Models;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services
{
    public class ItemService
    {
        private readonly string _cs;

        public ItemService(
            IConfiguration config)
        {
            // The connection string is read once here and reused by every query; this constructor
            // does not check that it exists.
            _cs = config.GetConnectionString("B2BDB");
        }

        public async Task<List<Item>> GetItems(
            long companyId,
            string? search = null,
            bool activeOnly = false)
        {
            using var con = new SqlConnection(_cs);

            // Trimming turns a whitespace-only search into an empty string, which the SQL treats
            // as no filter; null stays null through the ?. operator.
            search =
                search?.Trim();

            // A search matches a substring of ItemName or SKU, so "bolt" finds "Hex Bolt M8"; % or
            // _ typed by the user act as LIKE wildcards. LEFT JOINs keep items that have no
            // category or user, leaving those names null.
            var sql = @"
                SELECT
                    i.ItemId,
                    i.CompanyId,
                    i.CategoryId,
                    i.SKU,
                    i.ItemName,
                    i.ItemType,
                    i.Description,
                    i.UnitOfMeasure,
                    i.DefaultPrice,
                    i.IsActive,
                    i.CreatedAt,
                    i.CreatedBy,
                    i.UpdatedAt,
                    i.UpdatedBy,
                    c.CategoryName,
                    u1.FullName AS CreatedByName,
                    u2.FullName AS UpdatedByName
                FROM Items i

                LEFT JOIN Categories c
                    ON i.CategoryId = c.CategoryId
                    AND c.CompanyId = @CompanyId

                LEFT JOIN Users u1
                    ON i.CreatedBy = u1.UserId

                LEFT JOIN Users u2
                    ON i.UpdatedBy = u2.UserId

                WHERE i.CompanyId = @CompanyId
                AND i.IsDeleted = 0
                AND (
                        @Search IS NULL
                        OR @Search = ''
                        OR i.ItemName LIKE '%' + @Search + '%'
                        OR i.SKU LIKE '%' + @Search + '%'
                    )
                AND (
                        @ActiveOnly = 0
                        OR i.IsActive = 1
                    )

                ORDER BY i.ItemName";

            return (
                await con.QueryAsync<Item>(sql, new
                {
                    CompanyId = companyId,
                    Search = search,
                    ActiveOnly = activeOnly
                })
            ).ToList();
        }

        public async Task<Item?> GetItem(
            long companyId,
            long itemId)
        {
            using var con = new SqlConnection(_cs);

            // i.* maps every Items column onto Item by name; only CategoryName is joined in, so no
            // user names are filled here.
            var sql = @"
                SELECT
                    i.*,
                    c.CategoryName
                FROM Items i
                LEFT JOIN Categories c
                    ON i.CategoryId = c.CategoryId
                WHERE i.CompanyId = @CompanyId
                AND i.ItemId = @ItemId
                AND i.IsDeleted = 0";

            // Returns null when no row matches, which includes a deleted item or an item id
            // belonging to another company.
            return await con.QueryFirstOrDefaultAsync<Item>(
                sql,
                new
                {
                    CompanyId = companyId,
                    ItemId = itemId
                });
        }
    }
}
