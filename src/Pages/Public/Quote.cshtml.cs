/*
 * A public Razor page lets a customer who holds a quote's public token view that quote and answer
 * it by accepting, rejecting or asking for a revision. OnGet finds the quote by token and copies
 * its header and customer fields into page properties. Each post handler reads the quote again by
 * the token in route data and runs a chain of status checks and an order-existence check. It then
 * writes the new status, the customer's comment and the current UTC time. Every outcome except an
 * unknown token redirects back to this page with a TempData message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Dapper;

namespace TalriVan.Pages.Public;

public class QuoteModel : PageModel
{
    private readonly IConfiguration _config;

    public QuoteModel(IConfiguration config)
    {
        _config = config;
    }

    public string QuoteNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public decimal GrandTotal { get; set; }
    public string CurrencySymbol { get; set; } = "";
    public string Status { get; set; } = "";

    /// <summary>
    /// Filled from the posted form in the post handlers only, since BindProperty without
    /// SupportsGet skips GET; whichever handler runs stores it as CustomerRemarks.
    /// </summary>
    [BindProperty]
    public string CustomerComment { get; set; } = "";

    /// <summary>
    /// Read from configuration on every access; each handler builds and disposes its own connection
    /// from it.
    /// </summary>
    private string Connection =>
        _config.GetConnectionString("B2BDB");


    public async Task<IActionResult> OnGet(string token)
    {
        using var con = new SqlConnection(Connection);

        // The status filter makes ORDERED, CANCELLED and EXPIRED quotes answer 404 here, while
        // ACCEPTED, REJECTED and REVISION_REQUESTED quotes still display.
        var quote = await con.QueryFirstOrDefaultAsync<dynamic>(@"
SELECT
q.QuoteNumber,
c.CustomerName,
q.GrandTotal,
q.Currency,
q.Status
FROM QuoteHeaders q
JOIN Customers c ON q.CustomerId = c.CustomerId
WHERE q.PublicToken = @token
AND q.Status NOT IN ('ORDERED','CANCELLED','EXPIRED')
", new { token });

        if (quote == null)
            return NotFound();

        // The row is dynamic, so these assignments convert at run time; GrandTotal must come back
        // as a type assignable to decimal, and the Currency column is copied unchanged into
        // CurrencySymbol.
        QuoteNumber = quote.QuoteNumber;
        CustomerName = quote.CustomerName;
        GrandTotal = quote.GrandTotal;
        CurrencySymbol = quote.Currency;
        Status = quote.Status;

        return Page();
    }

    public async Task<IActionResult> OnPostAcceptAsync()
    {
        // With no token in route values this is null; SQL's "PublicToken = NULL" matches no row,
        // so the handler returns NotFound.
        string token = RouteData.Values["token"]?.ToString();

        using var con = new SqlConnection(Connection);

        // Unlike OnGet there is no status filter, so closed quotes reach the checks below and get
        // a message instead of a 404.
        var quote = await con.QueryFirstOrDefaultAsync<dynamic>(@"
SELECT QuoteId, Status
FROM QuoteHeaders
WHERE PublicToken = @token
", new { token });

        if (quote == null)
            return NotFound();

        if (quote.Status == "ORDERED")
        {
            TempData["Message"] = "This quotation has already been converted to an order.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        if (quote.Status == "CANCELLED")
        {
            TempData["Message"] = "This quotation has been cancelled.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        if (quote.Status == "EXPIRED")
        {
            TempData["Message"] = "This quotation has expired.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        // Looks for an order row tied to the quote whatever its status says, so a linked order
        // blocks the response even when the status is not ORDERED.
        int exists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM OrderHeaders
WHERE QuoteId = @QuoteId
", new { quote.QuoteId });

        if (exists > 0)
        {
            TempData["Message"] = "This quotation is already converted to an order.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        // Only ACCEPTED is refused at this point; a REJECTED or REVISION_REQUESTED quote with no
        // order passes every check and is overwritten to ACCEPTED.
        if (quote.Status == "ACCEPTED")
        {
            TempData["Message"] = "Quotation already accepted.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        // Keyed by the QuoteId read above; the UPDATE itself does not recheck the status, so it
        // relies on the checks just run.
        await con.ExecuteAsync(@"
UPDATE QuoteHeaders
SET
Status = 'ACCEPTED',
CustomerResponseStatus = 'ACCEPTED',
CustomerRemarks = @CustomerComment,
CustomerRespondedAt = SYSUTCDATETIME()
WHERE QuoteId = @QuoteId
", new
        {
            QuoteId = quote.QuoteId,
            CustomerComment = CustomerComment
        });

        TempData["Message"] = "Thank you. You have accepted the quotation.";

        return RedirectToPage("/Public/Quote", new { token });
    }


    /// <summary>
    /// Follows the same check order as accept, but also refuses a quote already REJECTED; a
    /// REVISION_REQUESTED quote can still be rejected.
    /// </summary>
    public async Task<IActionResult> OnPostRejectAsync()
    {
        string token = RouteData.Values["token"]?.ToString();

        using var con = new SqlConnection(Connection);

        var quote = await con.QueryFirstOrDefaultAsync<dynamic>(@"
SELECT QuoteId, Status
FROM QuoteHeaders
WHERE PublicToken = @token
", new { token });

        if (quote == null)
            return NotFound();

        if (quote.Status == "ORDERED")
        {
            TempData["Message"] = "This quotation has already been converted to an order.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        if (quote.Status == "CANCELLED")
        {
            TempData["Message"] = "This quotation has been cancelled.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        if (quote.Status == "EXPIRED")
        {
            TempData["Message"] = "This quotation has expired.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        int exists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM OrderHeaders
WHERE QuoteId = @QuoteId
", new { quote.QuoteId });

        if (exists > 0)
        {
            TempData["Message"] = "This quotation is already converted to an order.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        // ACCEPTED is final for this handler, so a customer cannot reverse an acceptance through
        // this page.
        if (quote.Status == "ACCEPTED")
        {
            TempData["Message"] = "Accepted quotation cannot be rejected.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        if (quote.Status == "REJECTED")
        {
            TempData["Message"] = "Quotation already rejected.";
            return RedirectToPage("/Public/Quote", new { token });
        }


        await con.ExecuteAsync(@"
UPDATE QuoteHeaders
SET
Status = 'REJECTED',
CustomerResponseStatus = 'REJECTED',
CustomerRemarks = @CustomerComment,
CustomerRespondedAt = SYSUTCDATETIME()
WHERE QuoteId = @QuoteId
", new
        {
            QuoteId = quote.QuoteId,
            CustomerComment = CustomerComment
        });

        TempData["Message"] = "You have rejected the quotation.";

        return RedirectToPage("/Public/Quote", new { token });
    }

    /// <summary>
    /// Allows a revision request only when the status is none of ORDERED, CANCELLED, EXPIRED,
    /// ACCEPTED, REJECTED or REVISION_REQUESTED and no order row exists.
    /// </summary>
    public async Task<IActionResult> OnPostReviseAsync()
    {
        string token = RouteData.Values["token"]?.ToString();

        using var con = new SqlConnection(Connection);

        var quote = await con.QueryFirstOrDefaultAsync<dynamic>(@"
SELECT QuoteId, Status
FROM QuoteHeaders
WHERE PublicToken = @token
", new { token });

        if (quote == null)
            return NotFound();

        if (quote.Status == "ORDERED")
        {
            TempData["Message"] = "This quotation has already been converted to an order.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        if (quote.Status == "CANCELLED")
        {
            TempData["Message"] = "This quotation has been cancelled.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        if (quote.Status == "EXPIRED")
        {
            TempData["Message"] = "This quotation has expired.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        int exists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM OrderHeaders
WHERE QuoteId = @QuoteId
", new { quote.QuoteId });

        if (exists > 0)
        {
            TempData["Message"] = "This quotation is already converted to an order.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        if (quote.Status == "ACCEPTED")
        {
            TempData["Message"] = "Accepted quotation cannot request revision.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        if (quote.Status == "REJECTED")
        {
            TempData["Message"] = "Rejected quotation cannot request revision.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        // Blocks repeat requests, so a second comment cannot overwrite the CustomerRemarks and
        // CustomerRespondedAt set by the first request.
        if (quote.Status == "REVISION_REQUESTED")
        {
            TempData["Message"] = "Revision request already submitted.";
            return RedirectToPage("/Public/Quote", new { token });
        }

        // The same three columns are written as in accept and reject, so CustomerResponseStatus
        // always mirrors Status after any customer response.
        await con.ExecuteAsync(@"
UPDATE QuoteHeaders
SET
Status = 'REVISION_REQUESTED',
CustomerResponseStatus = 'REVISION_REQUESTED',
CustomerRemarks = @CustomerComment,
CustomerRespondedAt = SYSUTCDATETIME()
WHERE QuoteId = @QuoteId
", new
        {
            QuoteId = quote.QuoteId,
            CustomerComment = CustomerComment
        });

        TempData["Message"] = "Revision request sent to sales team.";

        return RedirectToPage("/Public/Quote", new { token });
    }

}
