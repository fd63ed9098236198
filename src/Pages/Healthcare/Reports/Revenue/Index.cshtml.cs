/*
 * Builds a revenue report of non-draft invoices for the company found in the session or the user's
 * claims. Filters bind from the query string. OnGetAsync applies default dates and opens one SQL
 * connection, then passes it first to LoadCustomersAsync for the customer list and then to
 * LoadRevenueAsync for the filtered invoice rows. LoadRevenueAsync then works out totals, paid and
 * unpaid counts and a display currency in memory from those rows, so every figure matches the rows
 * shown.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Security.Claims;

namespace TalriVan.Pages.Healthcare.Reports.Revenue
{
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Read only to get the "B2BDB" connection string on each request.
        /// </summary>
        private readonly IConfiguration _configuration;

        public IndexModel(
            IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Bound on GET as well as POST. When it is null, OnGetAsync sets it to the first day of
        /// the current month.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Treated as inclusive. The query compares against the start of the following day, so
        /// invoices timed at any hour on this date are included.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Null leaves the report across all customers of the company.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? CustomerId { get; set; }

        /// <summary>
        /// Matched after trimming and ignoring case. A null, empty or whitespace value turns the
        /// filter off.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? PaymentStatus { get; set; }

        /// <summary>
        /// Matched as a substring of invoice number, customer code, customer name, payment status
        /// or currency. Any one match keeps the row.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public List<CustomerOption> Customers { get; set; }
            = new();

        public List<RevenueRow> Rows { get; set; }
            = new();

        /// <summary>
        /// Replaced in LoadRevenueAsync. It becomes empty when the rows mix currencies.
        /// </summary>
        public string CurrencyCode { get; set; }
            = "SGD";

        /// <summary>
        /// These counts and sums are filled from Rows after loading, so they follow the active
        /// filters and not the whole ledger.
        /// </summary>
        public int TotalInvoices { get; set; }

        public int PaidInvoices { get; set; }

        public int UnpaidInvoices { get; set; }

        public decimal TotalSubtotal { get; set; }

        public decimal TotalTax { get; set; }

        public decimal TotalRevenue { get; set; }

        public decimal TotalPaid { get; set; }

        public decimal TotalOutstanding { get; set; }

        /// <summary>
        /// The company must be resolved before any database work. Without it the request goes to
        /// login and no query runs.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var companyId =
                GetCompanyId();

            // Zero means neither the session nor the claim held a positive numeric id.
            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            // Example: a request on the 20th with no dates covers the 1st through the 20th of that
            // month.
            if (!FromDate.HasValue)
            {
                var today = DateTime.Today;

                FromDate = new DateTime(
                    today.Year,
                    today.Month,
                    1
                );
            }

            if (!ToDate.HasValue)
            {
                ToDate = DateTime.Today;
            }

            var cs =
                _configuration.GetConnectionString(
                    "B2BDB"
                );

            // A missing connection string is a configuration error, so this throws instead of
            // showing an empty report.
            if (string.IsNullOrWhiteSpace(cs))
            {
                throw new InvalidOperationException(
                    "B2BDB connection string was not found."
                );
            }

            // One connection is shared by both loaders. It is disposed when OnGetAsync returns,
            // after both have finished, and the loaders receive it already open.
            await using var con =
                new SqlConnection(cs);

            await con.OpenAsync();

            // Customers load whether or not any invoices match, so the filter list is always
            // filled.
            await LoadCustomersAsync(
                con,
                companyId
            );

            await LoadRevenueAsync(
                con,
                companyId
            );

            return Page();
        }

        /// <summary>
        /// Runs the filtered invoice query, stores the rows, then derives every summary figure and
        /// the currency from those rows.
        /// </summary>
        private async Task LoadRevenueAsync(
            SqlConnection con,
            long companyId)
        {
            // The LEFT JOIN keeps invoices whose customer is missing or belongs to another
            // company; these show 'Unknown Customer'. A null BalanceAmount falls back to
            // GrandTotal. Invoices with a null Status are kept; only 'DRAFT' is dropped. Each
            // filter has the form "@X IS NULL OR …", so a null parameter disables it. Unmatched
            // customers give null code and name, so the search can hit such rows only through
            // invoice fields.
            const string sql = @"

SELECT

    ih.InvoiceId,

    ih.InvoiceNumber,

    ih.InvoiceDate,

    ih.Currency,

    ISNULL(ih.Subtotal, 0)
        AS Subtotal,

    ISNULL(ih.TaxAmount, 0)
        AS TaxAmount,

    ISNULL(ih.GrandTotal, 0)
        AS GrandTotal,

    ISNULL(ih.PaidAmount, 0)
        AS PaidAmount,

    ISNULL(
        ih.BalanceAmount,
        ISNULL(ih.GrandTotal, 0)
    )
        AS BalanceAmount,

    ih.PaymentStatus,

    ih.Status,

    ih.CustomerId,


    /* CUSTOMER */

    ISNULL(
        c.CustomerCode,
        ''
    )
        AS CustomerCode,

    ISNULL(
        c.CustomerName,
        'Unknown Customer'
    )
        AS CustomerName


FROM dbo.InvoiceHeaders ih


LEFT JOIN dbo.Customers c

    ON c.CustomerId =
       ih.CustomerId

    AND c.CompanyId =
        ih.CompanyId


WHERE

    ih.CompanyId =
        @CompanyId


    /* ---------------------------------------------------------
       EXCLUDE DRAFT INVOICES
       --------------------------------------------------------- */

    AND ISNULL(
        ih.Status,
        ''
    ) <> 'DRAFT'


    /* ---------------------------------------------------------
       FROM DATE
       --------------------------------------------------------- */

    AND
    (
        @FromDate IS NULL

        OR ih.InvoiceDate >=
           @FromDate
    )


    /* ---------------------------------------------------------
       TO DATE
       --------------------------------------------------------- */

    AND
    (
        @ToDate IS NULL

        OR ih.InvoiceDate <
           DATEADD(
               DAY,
               1,
               @ToDate
           )
    )


    /* ---------------------------------------------------------
       CUSTOMER
       --------------------------------------------------------- */

    AND
    (
        @CustomerId IS NULL

        OR ih.CustomerId =
           @CustomerId
    )


    /* ---------------------------------------------------------
       PAYMENT STATUS
       --------------------------------------------------------- */

    AND
    (
        @PaymentStatus IS NULL

        OR @PaymentStatus = ''

        OR UPPER(
            ISNULL(
                ih.PaymentStatus,
                ''
            )
        ) =
           UPPER(
               @PaymentStatus
           )
    )


    /* ---------------------------------------------------------
       SEARCH
       --------------------------------------------------------- */

    AND
    (
        @Search IS NULL

        OR @Search = ''

        OR ih.InvoiceNumber LIKE
           '%' + @Search + '%'

        OR c.CustomerCode LIKE
           '%' + @Search + '%'

        OR c.CustomerName LIKE
           '%' + @Search + '%'

        OR ih.PaymentStatus LIKE
           '%' + @Search + '%'

        OR ih.Currency LIKE
           '%' + @Search + '%'
    )


ORDER BY

    ih.InvoiceDate DESC,

    ih.InvoiceId DESC;

";

            // Dates are cut to midnight with .Date, so the time of day in the input is ignored.
            // Blank strings become null so the SQL skips those filters, and other strings are
            // trimmed before matching.
            var rows =
                await con.QueryAsync<RevenueRow>(
                    sql,
                    new
                    {
                        CompanyId = companyId,

                        FromDate =
                            FromDate?.Date,

                        ToDate =
                            ToDate?.Date,

                        CustomerId =
                            CustomerId,

                        PaymentStatus =
                            string.IsNullOrWhiteSpace(
                                PaymentStatus
                            )
                            ? null
                            : PaymentStatus.Trim(),

                        Search =
                            string.IsNullOrWhiteSpace(
                                Search
                            )
                            ? null
                            : Search.Trim()
                    }
                );

            // Materialised once so the counts and sums below walk a list and don't enumerate the
            // query result again.
            Rows =
                rows.ToList();


            TotalInvoices =
                Rows.Count;


            TotalSubtotal =
                Rows.Sum(x =>
                    x.Subtotal
                );


            TotalTax =
                Rows.Sum(x =>
                    x.TaxAmount
                );


            TotalRevenue =
                Rows.Sum(x =>
                    x.GrandTotal
                );


            TotalPaid =
                Rows.Sum(x =>
                    x.PaidAmount
                );


            // This sums BalanceAmount, which for a null balance is the full GrandTotal, so it need
            // not equal TotalRevenue minus TotalPaid.
            TotalOutstanding =
                Rows.Sum(x =>
                    x.BalanceAmount
                );


            // A null status, or any value other than "paid" in some casing with surrounding
            // spaces, counts as not paid.
            PaidInvoices =
                Rows.Count(x =>

                    string.Equals(

                        x.PaymentStatus
                            ?.Trim(),

                        "PAID",

                        StringComparison
                            .OrdinalIgnoreCase
                    )
                );


            // The exact complement of PaidInvoices, so the two always add up to TotalInvoices.
            UnpaidInvoices =
                Rows.Count(x =>

                    !string.Equals(

                        x.PaymentStatus
                            ?.Trim(),

                        "PAID",

                        StringComparison
                            .OrdinalIgnoreCase
                    )
                );


            /* ---------------------------------------------------------
               DETERMINE CURRENCY
               --------------------------------------------------------- */

            var currencies =
                Rows
                    .Where(x =>
                        !string.IsNullOrWhiteSpace(
                            x.Currency
                        )
                    )
                    .Select(x =>
                        x.Currency
                         .Trim()
                    )
                    .Distinct()
                    .ToList();


            // Codes are trimmed but compared case-sensitively. Example: "USD", "USD " and "SGD"
            // give two distinct codes, so the code is cleared. No rows, or only blank codes, fall
            // back to "SGD".
            if (currencies.Count == 1)
            {
                CurrencyCode =
                    currencies[0];
            }
            else if (currencies.Count > 1)
            {
                CurrencyCode =
                    "";
            }
            else
            {
                CurrencyCode =
                    "SGD";
            }
        }

        /// <summary>
        /// Loads every non-deleted customer of the company, treating a null IsDeleted as not
        /// deleted, sorted by name. The list ignores the report filters.
        /// </summary>
        private async Task LoadCustomersAsync(
            SqlConnection con,
            long companyId)
        {
            const string sql = @"

SELECT

    CustomerId,

    CustomerCode,

    CustomerName

FROM dbo.Customers

WHERE CompanyId =
      @CompanyId

  AND ISNULL(IsDeleted, 0) = 0

ORDER BY

    CustomerName;

";

            var customers =
                await con.QueryAsync<CustomerOption>(
                    sql,
                    new
                    {
                        CompanyId = companyId
                    }
                );

            Customers =
                customers.ToList();
        }

        /// <summary>
        /// The session is checked before the claim. A value that is missing, not numeric or not
        /// positive is skipped, and 0 is returned when neither source gives an id.
        /// </summary>
        private long GetCompanyId()
        {
            var sessionValue =
                HttpContext.Session.GetString(
                    "CompanyId"
                );

            if (long.TryParse(
                    sessionValue,
                    out var sessionCompanyId)
                && sessionCompanyId > 0)
            {
                return sessionCompanyId;
            }

            var claimValue =
                User.FindFirst(
                    "CompanyId"
                )?.Value;

            if (long.TryParse(
                    claimValue,
                    out var claimCompanyId)
                && claimCompanyId > 0)
            {
                return claimCompanyId;
            }

            return 0;
        }

        /// <summary>
        /// Filled by Dapper, matching column names to property names.
        /// </summary>
        public class CustomerOption
        {
            public long CustomerId { get; set; }

            public string CustomerCode { get; set; }
                = string.Empty;

            public string CustomerName { get; set; }
                = string.Empty;
        }

        /// <summary>
        /// Property names match the aliases in the revenue query. Dapper uses them to fill each
        /// row, and the report reads them for its totals.
        /// </summary>
        public class RevenueRow
        {
            public long InvoiceId { get; set; }

            public string InvoiceNumber { get; set; }
                = string.Empty;

            public DateTime InvoiceDate { get; set; }

            public string CustomerCode { get; set; }
                = string.Empty;

            public string CustomerName { get; set; }
                = string.Empty;

            /// <summary>
            /// Nullable because the invoice's CustomerId column is selected as it is and may be
            /// null.
            /// </summary>
            public long? CustomerId { get; set; }

            public string Currency { get; set; }
                = string.Empty;

            public decimal Subtotal { get; set; }

            public decimal TaxAmount { get; set; }

            public decimal GrandTotal { get; set; }

            public decimal PaidAmount { get; set; }

            public decimal BalanceAmount { get; set; }

            public string? PaymentStatus { get; set; }

            public string? Status { get; set; }
        }
    }
}
