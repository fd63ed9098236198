/*
 * Loads one sales return for display: its header, joined to the invoice and an optional customer,
 * and its lines, joined to item names and SKUs. OnGetAsync runs the header query first, filtered
 * by the requested id and by the signed-in user's CompanyId claim (0 when the claim is missing or
 * not a number). Only when a header row comes back does it query the lines; otherwise it answers
 * 404. Dapper fills the nested view models by matching column names.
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
/// OnGetAsync fills ReturnHeader and ReturnLines before the page renders; ReturnLines starts as an
/// empty list rather than null.
/// </summary>
public class DetailsModel : PageModel
{
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    // ==================================================
    // PROPERTIES
    // ==================================================

    public ReturnHeaderVM ReturnHeader
    {
        get; set;
    }
    public List<ReturnLineVM> ReturnLines
    {
        get; set;
    } = new();

    public DetailsModel(
        Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _config = config;
    }

    // ==================================================
    // COMPANY
    // ==================================================

    private long CompanyId =>
        long.TryParse(User.FindFirst("CompanyId")?.Value,
            out long companyId)
        ? companyId
        : 0;

    // ==================================================
    // LOAD DETAILS
    // ==================================================

    public async Task<IActionResult> OnGetAsync(long id)
    {
        // The using declaration disposes the connection when the method ends, and both queries
        // share it, with Dapper opening it if it is closed.
        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        // ==========================================
        // HEADER
        // ==========================================

        var header =
            await con.QueryFirstOrDefaultAsync<ReturnHeaderVM>(@"

SELECT

    rh.ReturnId,

    rh.ReturnNumber,

    rh.ReturnDate,

    ih.InvoiceNumber,

    ISNULL(c.CustomerName, 'Walk-In Customer') AS CustomerName,

    ih.Currency AS Currency,

    rh.GrandTotal AS TotalAmount

FROM POSReturnHeaders rh

INNER JOIN InvoiceHeaders ih
    ON rh.InvoiceId = ih.InvoiceId

LEFT JOIN Customers c
    ON ih.CustomerId = c.CustomerId

WHERE rh.ReturnId = @ReturnId
AND rh.CompanyId = @CompanyId

",
            new
            {
                ReturnId = id,
                CompanyId
            });

        // QueryFirstOrDefaultAsync yields null when no return matches both the id and the company,
        // so another company's return looks the same as a missing one.
        ReturnHeader = header;

        if (ReturnHeader == null)
            return NotFound();

        // ==========================================
        // ITEMS
        // ==========================================

        var items =
            await con.QueryAsync<ReturnLineVM>(@"

SELECT

    rl.ReturnLineId,

    rl.ItemId,

    ISNULL(i.ItemName, '') AS ItemName,

    ISNULL(i.SKU, '') AS SKU,

    rl.Qty,

    rl.UnitPrice,

    rl.DiscountPercent,

    rl.TaxPercent,

    rl.TaxAmount,

    rl.LineTotal

FROM POSReturnLines rl

LEFT JOIN Items i
    ON rl.ItemId = i.ItemId

WHERE rl.ReturnId = @ReturnId

ORDER BY rl.ReturnLineId

",
            new
            {
                ReturnId = id
            });

        // Rows arrive ordered by ReturnLineId, so the page shows them in that order; no rows give
        // an empty list.
        ReturnLines = items.ToList();

        return Page();
    }

    // ==================================================
    // HEADER VM
    // ==================================================

    public class ReturnHeaderVM
    {
        /// <summary>
        /// Property names match the header query's column aliases, which is how Dapper fills them;
        /// CustomerName holds 'Walk-In Customer' when the invoice has no matching customer row.
        /// </summary>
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

    // ==================================================
    // LINE VM
    // ==================================================

    public class ReturnLineVM
    {
        /// <summary>
        /// Filled from the lines query by column name; ItemName and SKU come back as empty strings,
        /// not null, when the item row is missing, because of ISNULL.
        /// </summary>
        public long ReturnLineId
        {
            get; set;
        }

        public long ItemId
        {
            get; set;
        }


        public string Currency
        {
            get; set;
        } = "";


        public string ItemName
        {
            get; set;
        } = "";


        public string SKU
        {
            get; set;
        } = "";


        public decimal Qty
        {
            get; set;
        }


        public decimal UnitPrice
        {
            get; set;
        }


        public decimal DiscountPercent
        {
            get; set;
        }


        public decimal TaxPercent
        {
            get; set;
        }


        public decimal TaxAmount
        {
            get; set;
        }


        public decimal LineTotal
        {
            get; set;
        }
    }
}
