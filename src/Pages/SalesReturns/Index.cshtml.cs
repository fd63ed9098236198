/*
 * Lists a company's sales returns one page at a time, newest first, with an optional text search.
 * OnGetAsync normalizes the bound PageNumber and PageSize, counts the matching returns into
 * TotalRecords, and clamps PageNumber to the last page that count allows. Only then does it
 * compute the row offset and fetch the page. Both queries share the same joins, CompanyId claim
 * filter and search clause, so the count and the rows describe the same set.
 */
using Dapper;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalriVan.Pages.SalesReturns;

/// <summary>
/// PageNumber, PageSize and Search bind from the query string on GET, so paging and search links
/// must carry them as query values.
/// </summary>
public class IndexModel : PageModel
{
    private readonly IConfiguration _config;

    // ==================================================
    // MODELS
    // ==================================================

    public List<SalesReturnVM> Returns
    {
        get; set;
    } = new();
    [BindProperty(SupportsGet = true)]
    public int PageNumber
    {
        get; set;
    } = 1;

    [BindProperty(SupportsGet = true)]
    public int PageSize
    {
        get; set;
    } = 10;

    public IndexModel(IConfiguration config)
    {
        _config = config;
    }

    // ==================================================
    // PROPERTIES
    // ==================================================

    [BindProperty(SupportsGet = true)]
    public string? Search
    {
        get; set;
    }


    // ==================================================
    // PAGINATION PROPERTIES
    // ==================================================

    public int TotalRecords
    {
        get; set;
    }


    /// <summary>
    /// Rounds up so a partial last page counts: 23 records at 10 per page give 2.3, hence 3 pages;
    /// 0 records give 0 pages.
    /// </summary>
    public int TotalPages =>
        (int)Math.Ceiling(
            (double)TotalRecords / PageSize);

    // ==================================================
    // COMPANY
    // ==================================================

    private long CompanyId =>
        long.TryParse(User.FindFirst("CompanyId")?.Value,
            out long companyId)
        ? companyId
        : 0;

    // ==================================================
    // LOAD RETURNS
    // ==================================================

    public async Task OnGetAsync()
    {
        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        // ==========================================
        // SAFETY
        // ==========================================

        if (PageNumber < 1)
            PageNumber = 1;

        // A zero or negative size would leave TotalPages and the offset without sensible values,
        // so it falls back to 10.
        if (PageSize <= 0)
            PageSize = 10;

        // ==========================================
        // SEARCH CONDITION
        // ==========================================

        string searchCondition = @"

AND
(
       rh.ReturnNumber LIKE @Search
    OR ih.InvoiceNumber LIKE @Search
    OR ISNULL(c.CustomerName, 'Walk-in Customer') LIKE @Search
)";

        // A blank or whitespace-only search drops the clause, so every return of the company is
        // counted and listed and @Search goes unused.
        if (string.IsNullOrWhiteSpace(Search))
        {
            searchCondition = "";
        }


        // ==========================================
        // COUNT QUERY
        // ==========================================

        string countSql = $@"

SELECT COUNT(*)

FROM POSReturnHeaders rh

INNER JOIN InvoiceHeaders ih
    ON rh.InvoiceId = ih.InvoiceId

LEFT JOIN Customers c
    ON ih.CustomerId = c.CustomerId

WHERE rh.CompanyId = @CompanyId

{searchCondition}
";


        // Only the fixed clause text is spliced into the SQL; the user's text travels as @Search,
        // trimmed and wrapped in %, so ' R-10 ' becomes '%R-10%' and matches anywhere in the
        // return number, invoice number or customer name.
        TotalRecords =
            await con.ExecuteScalarAsync<int>(
                countSql,
                new
                {
                    CompanyId,
                    Search = $"%{Search?.Trim()}%"
                });


        // ==========================================
        // SAFETY FIX
        // ==========================================

        if (TotalPages > 0 &&
            PageNumber > TotalPages)
        {
            // Uses the fresh count: PageNumber 5 with 3 pages becomes 3; with no records
            // TotalPages is 0 and PageNumber stays as bound.
            PageNumber = TotalPages;
        }


        // ==========================================
        // OFFSET
        // ==========================================

        int offset =
            (PageNumber - 1) * PageSize;


        // ==========================================
        // MAIN QUERY
        // ==========================================

        string sql = $@"

SELECT

    rh.ReturnId,

    rh.ReturnNumber,

    rh.ReturnDate,

    ih.InvoiceNumber,

    ISNULL(c.CustomerName, 'Walk-in Customer') AS CustomerName,

    ih.Currency AS Currency,

    rh.GrandTotal AS TotalAmount

FROM POSReturnHeaders rh

INNER JOIN InvoiceHeaders ih
    ON rh.InvoiceId = ih.InvoiceId

LEFT JOIN Customers c
    ON ih.CustomerId = c.CustomerId

WHERE rh.CompanyId = @CompanyId

{searchCondition}

ORDER BY rh.ReturnDate DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY;
";


        // Page 3 at size 10 gives offset 20, so rows 21 to 30 are requested and, with 23 records,
        // rows 21 to 23 come back; OFFSET/FETCH relies on the ORDER BY.
        Returns =
            (await con.QueryAsync<SalesReturnVM>(
                sql,
                new
                {
                    CompanyId,
                    Search = $"%{Search?.Trim()}%",
                    Offset = offset,
                    PageSize
                })).ToList();
    }

    // ==================================================
    // CLEAR
    // ==================================================

    public IActionResult OnGetClear()
    {
        // Search is not passed along, so the list returns unfiltered at page one with the current
        // page size.
        return RedirectToPage(new
        {
            PageNumber = 1,
            PageSize = this.PageSize
        });
    }


    // ==================================================
    // MODELS
    // ==================================================

    public class SalesReturnVM
    {
        public long ReturnId
        {
            get; set;
        }


        public string ReturnNumber
        {
            get; set;
        } = "";


        public DateTime ReturnDate
        {
            get; set;
        }


        public string InvoiceNumber
        {
            get; set;
        } = "";


        public string CustomerName
        {
            get; set;
        } = "";


        public string Currency
        {
            get; set;
        } = "";


        public decimal TotalAmount
        {
            get; set;
        }
    }
}
