/*
 * Reports the signed-in company's inventory transactions of type CONSUMPTION or OUT, as a page and
 * as a CSV download. Both GET handlers check the REPORTS_VIEW permission and read a numeric
 * CompanyId claim before calling LoadReportAsync. LoadReportAsync builds the SQL by appending
 * optional filters taken from the query string, runs it through Dapper, and fills Rows and four
 * totals. The page handler also loads active warehouses for the filter list. The export handler
 * skips that and turns Rows into quoted CSV fields. Each loader opens its own SqlConnection from
 * the B2BDB connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

using Dapper;

using TalriVan.Services;

namespace TalriVan.Pages.Manufacturing.MaterialConsumption
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;

        private readonly PermissionService _permissionService;

        public List<MaterialConsumptionRow> Rows { get; set; }
            = new();

        public List<WarehouseOption> Warehouses { get; set; }
            = new();

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;

            _permissionService =
                permissionService;
        }

        /// <summary>
        /// SupportsGet lets these filters bind from the query string on GET, so the export handler
        /// applies the same filters as the page whenever the request carries them.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? SearchTerm { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? WarehouseId { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        public int TotalRecords { get; set; }

        public decimal TotalConsumedQty { get; set; }

        public int TotalItems { get; set; }

        public int TotalWarehouses { get; set; }

        /// <summary>
        /// This is evaluated on every access and throws if the setting is absent, so both loaders
        /// fail before any connection is opened.
        /// </summary>
        private string ConnectionString =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException(
                "Connection string 'B2BDB' was not found.");

        /// <summary>
        /// Permission is checked first, then the claim. Users without REPORTS_VIEW go to
        /// AccessDenied, and a missing or non-numeric CompanyId sends the user to Login.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            bool allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "REPORTS_VIEW");

            if (!allowed)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            var claim =
                User.FindFirst(
                    "CompanyId");

            if (claim == null)
            {
                return RedirectToPage(
                    "/Login");
            }

            if (!long.TryParse(
                claim.Value,
                out long companyId))
            {
                return RedirectToPage(
                    "/Login");
            }

            // Warehouses only feed the filter options. LoadReportAsync neither reads nor changes
            // them.
            await LoadWarehousesAsync(
                companyId);

            await LoadReportAsync(
                companyId);

            return Page();
        }

        private async Task LoadWarehousesAsync(
            long companyId)
        {
            await using var con =
                new SqlConnection(
                    ConnectionString);

            // Lists only the company's active warehouses, sorted by name.
            const string sql = @"
SELECT
    WarehouseId,
    WarehouseCode,
    WarehouseName
FROM dbo.Warehouses
WHERE CompanyId = @CompanyId
  AND IsActive = 1
ORDER BY WarehouseName;
";

            var result =
                await con.QueryAsync<WarehouseOption>(
                    sql,
                    new
                    {
                        CompanyId = companyId
                    });
            Warehouses = result.ToList();
        }

        private async Task LoadReportAsync(
            long companyId)
        {
            await using var con =
                new SqlConnection(
                    ConnectionString);

            // The inner join on Items drops transactions whose item is missing or belongs to
            // another company. Warehouses are left-joined and restricted to the company, so a
            // transaction without a matching warehouse still appears with null code and name. A
            // null Quantity comes back as 0.
            string sql = @"
SELECT

    t.TransactionId,

    t.ItemId,

    t.WarehouseId,

    t.TransactionType,

    ISNULL(t.Quantity, 0)
        AS Quantity,

    t.ReferenceType,

    t.ReferenceId,

    t.CreatedAt,

    i.SKU,

    i.ItemName,

    i.UnitOfMeasure AS UOM,

    w.WarehouseCode,

    w.WarehouseName

FROM dbo.InventoryTransactions t

INNER JOIN dbo.Items i
    ON i.ItemId = t.ItemId

LEFT JOIN dbo.Warehouses w
    ON w.WarehouseId = t.WarehouseId
   AND w.CompanyId = @CompanyId

WHERE
    i.CompanyId = @CompanyId

    AND t.TransactionType IN
    (
        'CONSUMPTION',
        'OUT'
    )
";

            var p =
                new DynamicParameters();

            p.Add(
                "CompanyId",
                companyId);

            // A WarehouseId of 0 or below is treated as no warehouse filter.
            if (WarehouseId.HasValue &&
                WarehouseId.Value > 0)
            {
                sql += @"

    AND t.WarehouseId = @WarehouseId

";

                p.Add(
                    "WarehouseId",
                    WarehouseId.Value);
            }

            if (!string.IsNullOrWhiteSpace(
                SearchTerm))
            {
                // Matches the term as a substring of item name, SKU, warehouse name or code, or
                // reference type. Null warehouse and reference values are compared as empty
                // strings. The term is passed as a parameter after Trim, not spliced into the SQL.
                sql += @"

    AND
    (
        i.ItemName LIKE '%' + @SearchTerm + '%'

        OR i.SKU LIKE '%' + @SearchTerm + '%'

        OR ISNULL(w.WarehouseName, '')
            LIKE '%' + @SearchTerm + '%'

        OR ISNULL(w.WarehouseCode, '')
            LIKE '%' + @SearchTerm + '%'

        OR ISNULL(t.ReferenceType, '')
            LIKE '%' + @SearchTerm + '%'
    )

";

                p.Add(
                    "SearchTerm",
                    SearchTerm.Trim());
            }

            if (FromDate.HasValue)
            {
                sql += @"

    AND t.CreatedAt >= @FromDate

";

                // Truncated to midnight so the whole start day is included.
                p.Add(
                    "FromDate",
                    FromDate.Value.Date);
            }

            if (ToDate.HasValue)
            {
                // The end date is inclusive. A ToDate of day D keeps rows up to, but not
                // including, the midnight that starts day D+1.
                sql += @"

    AND t.CreatedAt <
        DATEADD(day, 1, @ToDate)

";

                p.Add(
                    "ToDate",
                    ToDate.Value.Date);
            }

            // Newest transactions come first, and ties are ordered by item name.
            sql += @"

ORDER BY
    t.CreatedAt DESC,
    i.ItemName;

";

            var result =
                await con.QueryAsync<
                MaterialConsumptionRow>(
                    sql,
                    p);

            Rows =
                result.ToList();

            // The totals are computed from the loaded rows, so they reflect the active filters.
            // For example, rows with items 5, 5, 7 and warehouses 1, null, 1 give TotalRecords 3,
            // TotalItems 2 and TotalWarehouses 1, because null warehouses are skipped.
            TotalRecords =
                Rows.Count;

            TotalConsumedQty =
                Rows.Sum(
                    x => x.Quantity);

            TotalItems =
                Rows
                    .Select(x => x.ItemId)
                    .Distinct()
                    .Count();

            TotalWarehouses =
                Rows
                    .Where(x => x.WarehouseId.HasValue)
                    .Select(x => x.WarehouseId!.Value)
                    .Distinct()
                    .Count();
        }

        /// <summary>
        /// Failures here return Forbid rather than a redirect, because the caller expects a file.
        /// </summary>
        public async Task<IActionResult>
            OnGetExportExcelAsync()
        {
            bool allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "REPORTS_VIEW");

            if (!allowed)
            {
                return Forbid();
            }

            var claim =
                User.FindFirst(
                    "CompanyId");

            if (claim == null)
            {
                return Forbid();
            }

            if (!long.TryParse(
                claim.Value,
                out long companyId))
            {
                return Forbid();
            }

            // Runs the same filtered query as the page. Warehouses are not loaded because the CSV
            // does not use them.
            await LoadReportAsync(
                companyId);

            var csv =
                new System.Text.StringBuilder();

            csv.AppendLine(
                "Date,Warehouse,Warehouse Code,Item Code,Item Name,UOM,Transaction Type,Reference,Consumed Quantity");

            foreach (var row in Rows)
            {
                // A reference with type X and id 42 becomes "X #42". Without an id it is the type
                // alone, or empty when the type is null.
                string reference =
                    row.ReferenceId.HasValue
                        ? $"{row.ReferenceType} #{row.ReferenceId}"
                        : row.ReferenceType ?? "";

                // ToLocalTime treats a CreatedAt of unspecified kind as UTC and converts it to the
                // server's local zone. Quantity is written unquoted with two decimals. The other
                // fields go through Csv.
                csv.AppendLine(
                    string.Join(
                        ",",
                        Csv(row.CreatedAt
                            .ToLocalTime()
                            .ToString(
                                "dd/MM/yyyy HH:mm")),

                        Csv(row.WarehouseName),

                        Csv(row.WarehouseCode),

                        Csv(row.SKU),

                        Csv(row.ItemName),

                        Csv(row.UOM),

                        Csv(row.TransactionType),

                        Csv(reference),

                        row.Quantity
                            .ToString(
                                "0.00")
                    )
                );
            }

            // The UTF-8 byte-order mark is prepended so that readers which look for it, Excel
            // among them, decode non-ASCII text correctly.
            var bytes =
                System.Text.Encoding
                    .UTF8
                    .GetPreamble()
                    .Concat(
                        System.Text.Encoding
                            .UTF8
                            .GetBytes(
                                csv.ToString()))
                    .ToArray();

            return File(
                bytes,
                "text/csv",
                $"Material_Consumption_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        }

        /// <summary>
        /// Every field is wrapped in quotes and embedded quotes are doubled, so a"b becomes "a""b".
        /// Commas and line breaks then stay inside one field. Null or empty input yields a pair of
        /// quotes.
        /// </summary>
        private static string Csv(
            string? value)
        {
            if (string.IsNullOrEmpty(
                value))
            {
                return "\"\"";
            }

            return "\"" +
                   value.Replace(
                       "\"",
                       "\"\"")
                   + "\"";
        }

        /// <summary>
        /// Dapper maps columns by name, which is why the SQL aliases UnitOfMeasure as UOM. The
        /// warehouse fields are nullable because of the left join.
        /// </summary>
        public class MaterialConsumptionRow
        {
            public long TransactionId { get; set; }

            public string TransactionType { get; set; }
                = string.Empty;

            public long ItemId { get; set; }

            public string SKU { get; set; }
                = string.Empty;

            public string ItemName { get; set; }
                = string.Empty;

            public string UOM { get; set; }
                = string.Empty;

            public long? WarehouseId { get; set; }

            public decimal Quantity { get; set; }

            public string? ReferenceType { get; set; }

            public long? ReferenceId { get; set; }

            public DateTime CreatedAt { get; set; }

            public string? WarehouseCode { get; set; }
            public string? WarehouseName { get; set; }
        }

        /// <summary>
        /// One row of the active-warehouse query, used to fill the warehouse filter list.
        /// </summary>
        public class WarehouseOption
        {
            public long WarehouseId { get; set; }

            public string? WarehouseCode { get; set; }

            public string? WarehouseName { get; set; }
        }
    }
}
