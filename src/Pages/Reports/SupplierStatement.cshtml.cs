/*
 * Builds a paged supplier statement of non-draft purchase orders for the signed-in user's company.
 * The statement can be filtered by supplier text and an optional date range. OnGetAsync first runs
 * an aggregate query for the count, the grand total and a currency, and uses the count to size and
 * clamp the page. It then runs a second query that fetches just that page of rows. Both queries
 * share the same WHERE clause and parameter values, so the totals and page count describe exactly
 * the rows that paging walks through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using Dapper;
using TalriVan.Models.Entities;
using TalriVan.Services;
using ClosedXML.Excel;

namespace TalriVan.Pages.Reports
{
    public class SupplierStatementModel : PageModel
    {
        private readonly IConfiguration _config;

        /// <summary>
        /// Holds only the current page's rows; the totals come from the separate summary query.
        /// </summary>
        public List<SupplierStatementRow> Statement { get; set; }
            = new();

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound from the request, so a page holds at most 10 rows.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public string Currency { get; set; } = "";

        public SupplierStatementModel(
            IConfiguration config)
        {
            _config = config;
        }


        /// <summary>
        /// Matched as a substring against both supplier name and code; null or blank after trimming
        /// matches every supplier.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Supplier { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Treated as inclusive: the query compares against the following day, so orders at any
        /// time on this day are kept.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        public int TotalPages { get; set; }
        public int TotalRecords { get; set; }

        public decimal TotalPurchases { get; set; }
        public decimal TotalPaid { get; set; }
        public decimal Outstanding { get; set; }

        public int TotalBills { get; set; }


        /// <summary>
        /// Zero when the claim is absent or not a number, which OnGetAsync treats as not signed in.
        /// </summary>
        private long CompanyId =>
            long.TryParse(
                User.FindFirst("CompanyId")?.Value,
                out long companyId)
                ? companyId
                : 0;


        public async Task<IActionResult> OnGetAsync()
        {
            if (CompanyId <= 0)
                return RedirectToPage("/Login");

            if (PageNumber < 1)
                PageNumber = 1;

            // A search of only spaces becomes empty, which the SQL treats as no supplier filter.
            Supplier = Supplier?.Trim();

            using SqlConnection con =
                new(_config.GetConnectionString("B2BDB"));

            // COUNT(*) feeds both TotalRecords and TotalBills, so the two are equal, and
            // MAX(poh.Currency) yields one currency even when matching orders use several.
            string summarySql = @"
SELECT
    COUNT(*) AS TotalRecords,

    ISNULL(
        SUM(poh.GrandTotal),
        0
    ) AS TotalPurchases,

    COUNT(*) AS TotalBills,

    MAX(poh.Currency) AS Currency

FROM PurchaseOrderHeaders poh

INNER JOIN Suppliers s
    ON s.SupplierId = poh.SupplierId
    AND s.CompanyId = poh.CompanyId

WHERE poh.CompanyId = @CompanyId

  AND s.IsDeleted = 0

  AND poh.Status <> 'DRAFT'

  AND
  (
      @Supplier = ''
      OR s.SupplierName LIKE @SupplierSearch
      OR s.SupplierCode LIKE @SupplierSearch
  )

  AND
  (
      @FromDate IS NULL
      OR poh.PODate >= @FromDate
  )

  AND
  (
      @ToDate IS NULL
      OR poh.PODate < @ToDate
  );
";

            // Supplier is sent as "" when null so the @Supplier = '' test can switch the filter
            // off.
            var summary =
                await con.QueryFirstAsync<
                    SupplierStatementSummary>(
                summarySql,
                new
                {
                    CompanyId,
                    Supplier = Supplier ?? "",
                    SupplierSearch = $"%{Supplier}%",
                    FromDate = FromDate?.Date,
                    ToDate = ToDate?.Date.AddDays(1)
                });

            // =========================
            // SUMMARY VALUES
            // =========================

            TotalRecords = summary.TotalRecords;

            TotalPurchases =
                summary.TotalPurchases;

            TotalBills =
                summary.TotalBills;

            Currency =
                summary.Currency ?? "";

            TotalPaid =
                0;

            Outstanding =
                TotalPurchases - TotalPaid;

            // A partial page is rounded up: 23 records give 3 pages, and 0 records give 0 pages.
            TotalPages =
                (int)Math.Ceiling(
                    (double)TotalRecords / PageSize);

            // A page past the end is pulled back to the last page; with 0 pages PageNumber stays
            // as given and the page query returns nothing.
            if (TotalPages > 0 &&
                PageNumber > TotalPages)
            {
                PageNumber = TotalPages;
            }

            // Balance is each order's own GrandTotal, not a running total, and Credit is zero. The
            // order id breaks ties in ROW_NUMBER, so rows keep a fixed order and none repeat or
            // vanish between pages.
            string sql = @"
SELECT

    s.SupplierId,

    s.SupplierCode,

    s.SupplierName,

    poh.PODate AS TransactionDate,

    poh.PurchaseOrderId AS DocumentId,

    poh.PONumber AS DocumentNo,

    'Purchase Order' AS Description,

    CAST(
        poh.GrandTotal
        AS decimal(18,2)
    ) AS Debit,

    CAST(
        0 AS decimal(18,2)
    ) AS Credit,

    CAST(
        poh.GrandTotal
        AS decimal(18,2)
    ) AS Balance,

    poh.Currency AS Currency,

    ROW_NUMBER()
    OVER
    (
        ORDER BY
            s.SupplierName,
            poh.PODate,
            poh.PurchaseOrderId
    ) AS RowNumber

FROM PurchaseOrderHeaders poh

INNER JOIN Suppliers s
    ON s.SupplierId = poh.SupplierId
    AND s.CompanyId = poh.CompanyId

WHERE poh.CompanyId = @CompanyId

  AND s.IsDeleted = 0

  AND poh.Status <> 'DRAFT'

  AND
  (
      @Supplier = ''
      OR s.SupplierName LIKE @SupplierSearch
      OR s.SupplierCode LIKE @SupplierSearch
  )

  AND
  (
      @FromDate IS NULL
      OR poh.PODate >= @FromDate
  )

  AND
  (
      @ToDate IS NULL
      OR poh.PODate < @ToDate
  )

ORDER BY RowNumber

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY;
";

            // On page 3 with PageSize 10, the offset skips 20 rows and rows 21 to 30 are fetched.
            var rows =
                await con.QueryAsync<
                    SupplierStatementRow>(
                sql,
                new
                {
                    CompanyId,
                    Supplier = Supplier ?? "",
                    SupplierSearch = $"%{Supplier}%",
                    FromDate = FromDate?.Date,
                    ToDate = ToDate?.Date.AddDays(1),
                    Offset = (PageNumber - 1) * PageSize,
                    PageSize
                });

            Statement = rows.ToList();

            return Page();
        }


        /// <summary>
        /// The redirect URL carries no filter or page values, so the page reloads unfiltered at
        /// page 1.
        /// </summary>
        public IActionResult OnGetClear()
        {
            return RedirectToPage();
        }


        public class SupplierStatementSummary
        {
            public int TotalRecords { get; set; }

            public decimal TotalPurchases { get; set; }

            public decimal TotalPaid { get; set; }

            public int TotalBills { get; set; }

            public string? Currency { get; set; }
        }
    }


    public class SupplierStatementRow
    {
        public long SupplierId { get; set; }

        public string SupplierCode { get; set; } = "";

        public string SupplierName { get; set; } = "";

        public DateTime TransactionDate { get; set; }

        public long DocumentId { get; set; }

        public string DocumentNo { get; set; } = "";

        public string Description { get; set; } = "";

        public decimal Debit { get; set; }

        public decimal Credit { get; set; }

        public decimal Balance { get; set; }

        public string? Currency { get; set; }
    }
}
