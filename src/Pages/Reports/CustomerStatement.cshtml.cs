/*
 * Builds a paged customer account statement for the signed-in user's company. Every non-draft
 * sales invoice counts as a debit and every customer payment as a credit, optionally filtered by
 * customer name or code and by a date range. OnGetAsync runs three queries on one connection in a
 * fixed order. The first is a summary that sets the totals and the page count. The second is an
 * opening-balance query for activity before the start date. The third is the main query, which
 * returns one page of rows with a running balance per customer. The page number is clamped after
 * the summary, so the main query's offset stays within the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Claims;

using Dapper;

using Microsoft.AspNetCore.Authorization;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Reports
{
    public class CustomerStatementModel : PageModel
    {
        /// <summary>
        /// Used only to read the B2BDB connection string; each request creates its own connection
        /// from it.
        /// </summary>
        private readonly
            Microsoft.Extensions.Configuration.IConfiguration _config;

        /// <summary>
        /// Free-text filter matched with LIKE against both customer name and customer code. It is
        /// trimmed before use, and an empty value means all customers.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Customer { get; set; }

        /// <summary>
        /// Inclusive start day. The time of day is dropped before querying, and the same day also
        /// marks where the opening balance stops.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Inclusive end day: it reaches SQL as the following midnight and is compared with &lt;,
        /// so an end day of 31 March keeps every time on 31 March.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// One-based page bound from the query string. Values below 1 are raised to 1, and values
        /// past the last page are lowered to the last page.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Rows per page; it drives both TotalPages and the SQL offset.
        /// </summary>
        public int PageSize { get; set; } = 25;

        public int TotalPages { get; set; }

        public int TotalRecords { get; set; }

        public decimal TotalSales { get; set; }

        public decimal TotalReceived { get; set; }

        /// <summary>
        /// Net amount due across the filtered customers at the end of the range: opening balance
        /// plus sales minus receipts.
        /// </summary>
        public decimal Outstanding { get; set; }

        /// <summary>
        /// Counts transactions with a positive debit, so payments are excluded and an invoice whose
        /// total is 0 is not counted either.
        /// </summary>
        public int TotalInvoices { get; set; }

        /// <summary>
        /// Single currency label taken from MAX over all matched rows. When several currencies are
        /// present, only the one that sorts last under the database collation is shown.
        /// </summary>
        public string Currency { get; set; } = "";

        public List<CustomerStatementRow> Statement { get; set; } = new();

        public CustomerStatementModel(
            Microsoft.Extensions.Configuration.IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Company taken from the CompanyId claim. A missing or non-numeric claim yields 0, which
        /// OnGetAsync treats as not signed in; every query filters on this id.
        /// </summary>
        private long CompanyId =>
            long.TryParse(
                User.FindFirst("CompanyId")?.Value,
                out long companyId)
                ? companyId
                : 0;

        public async Task<IActionResult> OnGetAsync()
        {
            // Checked before any database work, so a request without a valid company id never
            // reaches SQL.
            if (CompanyId <= 0)
                return RedirectToPage("/Login");

            // Without this, page 0 would give an offset of -25, selecting row numbers above -25
            // and up to 0, which is no rows.
            if (PageNumber < 1)
                PageNumber = 1;

            using SqlConnection con =
                new(_config.GetConnectionString("B2BDB"));

            // Trimming here turns whitespace-only input into an empty string, which disables the
            // customer filter; the same trimmed value feeds all three queries.
            Customer = Customer?.Trim();

            // ================================================
            // SUMMARY
            // ================================================

            string summarySql =
            @"
WITH CustomerTransactions AS
(
    /* =========================================================
       SALES INVOICES
       ========================================================= */

    SELECT
        ih.InvoiceId AS DocumentId,

        ih.InvoiceDate AS TransactionDate,

        ih.GrandTotal AS Debit,

        CAST(0 AS decimal(18,2)) AS Credit,

        ih.Currency AS Currency

    FROM InvoiceHeaders ih

    INNER JOIN Customers c
        ON c.CustomerId = ih.CustomerId
        AND c.CompanyId = ih.CompanyId

    WHERE ih.CompanyId = @CompanyId

      AND c.IsDeleted = 0

      AND ih.Status <> 'DRAFT'

      AND
      (
          @Customer = ''
          OR c.CustomerName LIKE @CustomerSearch
          OR c.CustomerCode LIKE @CustomerSearch
      )

      AND
      (
          @FromDate IS NULL
          OR ih.InvoiceDate >= @FromDate
      )

      AND
      (
          @ToDate IS NULL
          OR ih.InvoiceDate < @ToDate
      )


    UNION ALL


    /* =========================================================
       CUSTOMER PAYMENTS
       ========================================================= */

    SELECT
        cp.CustomerPaymentId AS DocumentId,

        cp.PaymentDate AS TransactionDate,

        CAST(0 AS decimal(18,2)) AS Debit,

        cp.Amount AS Credit,

        cp.Currency AS Currency

    FROM CustomerPayments cp

    INNER JOIN Customers c
        ON c.CustomerId = cp.CustomerId
        AND c.CompanyId = cp.CompanyId

    WHERE cp.CompanyId = @CompanyId

      AND c.IsDeleted = 0

      AND
      (
          @Customer = ''
          OR c.CustomerName LIKE @CustomerSearch
          OR c.CustomerCode LIKE @CustomerSearch
      )

      AND
      (
          @FromDate IS NULL
          OR cp.PaymentDate >= @FromDate
      )

      AND
      (
          @ToDate IS NULL
          OR cp.PaymentDate < @ToDate
      )
)

SELECT

    COUNT(*) AS TotalRecords,

    ISNULL(SUM(Debit), 0) AS TotalSales,

    ISNULL(SUM(Credit), 0) AS TotalReceived,

    MAX(Currency) AS Currency,

    SUM(
        CASE
            WHEN Debit > 0 THEN 1
            ELSE 0
        END
    ) AS TotalInvoices

FROM CustomerTransactions;
";

            // An aggregate with no GROUP BY returns exactly one row even when nothing matches, so
            // QueryFirstAsync always has a row to read. Dates are passed without time of day, and
            // ToDate as the next midnight, so the whole end day counts.
            var summary =
                await con.QueryFirstAsync<CustomerStatementSummary>(
                    summarySql,
                    new
                    {
                        CompanyId,
                        Customer = Customer ?? "",
                        CustomerSearch = $"%{Customer}%",
                        FromDate = FromDate?.Date,
                        ToDate = ToDate?.Date.AddDays(1)
                    });

            // TotalRecords counts invoice rows and payment rows together, and it is the figure
            // paging is based on.
            TotalRecords = summary.TotalRecords;
            TotalSales = summary.TotalSales;
            TotalReceived = summary.TotalReceived;
            TotalInvoices = summary.TotalInvoices;
            // MAX returns null when no rows match, so fall back to an empty label.
            Currency = summary.Currency ?? "";

            // Example: 51 records at 25 per page gives 51 / 25.0 = 2.04, rounded up to 3 pages; 0
            // records gives 0 pages.
            TotalPages =
                (int)Math.Ceiling(
                    TotalRecords / (double)PageSize);

            // Applies only when at least one page exists. With 0 records PageNumber keeps its
            // value, and the main query simply returns no rows.
            if (TotalPages > 0 && PageNumber > TotalPages)
                PageNumber = TotalPages;

            // Balance carried in from before FromDate for the same customer filter: earlier
            // non-draft invoices minus earlier payments. With no FromDate, the @FromDate IS NOT
            // NULL test empties both sums, so the result is 0.
            const string openingSql =
            @"
SELECT

    ISNULL(
        (
            SELECT SUM(ih.GrandTotal)

            FROM InvoiceHeaders ih

            INNER JOIN Customers c
                ON c.CustomerId = ih.CustomerId
                AND c.CompanyId = ih.CompanyId

            WHERE ih.CompanyId = @CompanyId

              AND c.IsDeleted = 0

              AND ih.Status <> 'DRAFT'

              AND @FromDate IS NOT NULL

              AND ih.InvoiceDate < @FromDate

              AND
              (
                  @Customer = ''
                  OR c.CustomerName LIKE @CustomerSearch
                  OR c.CustomerCode LIKE @CustomerSearch
              )
        ),
        0
    )

    -

    ISNULL(
        (
            SELECT SUM(cp.Amount)

            FROM CustomerPayments cp

            INNER JOIN Customers c
                ON c.CustomerId = cp.CustomerId
                AND c.CompanyId = cp.CompanyId

            WHERE cp.CompanyId = @CompanyId

              AND c.IsDeleted = 0

              AND @FromDate IS NOT NULL

              AND cp.PaymentDate < @FromDate

              AND
              (
                  @Customer = ''
                  OR c.CustomerName LIKE @CustomerSearch
                  OR c.CustomerCode LIKE @CustomerSearch
              )
        ),
        0
    );
";

            // ISNULL in the SQL turns empty sums into 0. ToDate is not sent because only activity
            // before FromDate counts toward the opening figure.
            var outstanding =
                await con.ExecuteScalarAsync<decimal>(
                    openingSql,
                    new
                    {
                        CompanyId,
                        Customer = Customer ?? "",
                        CustomerSearch = $"%{Customer}%",
                        FromDate = FromDate?.Date
                    });

            // Example: an opening balance of 100, sales in range of 500 and receipts of 200 give
            // 100 + 500 - 200 = 400.
            Outstanding =
                outstanding + TotalSales - TotalReceived;

            // ================================================
            // MAIN SQL
            // ================================================

            const string sql =
            @"
WITH CustomerTransactions AS
(
    /* =========================================================
       SALES INVOICES
       ========================================================= */

    SELECT
        c.CustomerId,

        c.CustomerCode,

        c.CustomerName,

        ih.InvoiceDate AS TransactionDate,

        ih.InvoiceId AS DocumentId,

        ih.InvoiceNumber AS DocumentNo,

        'Sales Invoice' AS Description,

        CAST(ih.GrandTotal AS decimal(18,2)) AS Debit,

        CAST(0 AS decimal(18,2)) AS Credit,

        1 AS TransactionTypeOrder,

        ih.Currency AS Currency

    FROM InvoiceHeaders ih

    INNER JOIN Customers c
        ON c.CustomerId = ih.CustomerId
        AND c.CompanyId = ih.CompanyId

    WHERE ih.CompanyId = @CompanyId

      AND c.IsDeleted = 0

      AND ih.Status <> 'DRAFT'

      AND
      (
          @Customer = ''
          OR c.CustomerName LIKE @CustomerSearch
          OR c.CustomerCode LIKE @CustomerSearch
      )

      AND
      (
          @FromDate IS NULL
          OR ih.InvoiceDate >= @FromDate
      )

      AND
      (
          @ToDate IS NULL
          OR ih.InvoiceDate < @ToDate
      )


    UNION ALL


    /* =========================================================
       CUSTOMER PAYMENTS
       ========================================================= */

    SELECT
        c.CustomerId,

        c.CustomerCode,

        c.CustomerName,

        cp.PaymentDate AS TransactionDate,

        cp.CustomerPaymentId AS DocumentId,

        ISNULL(
            cp.PaymentNumber,
            'PAY-' +
            CAST(cp.CustomerPaymentId AS varchar(20))
        ) AS DocumentNo,

        'Customer Payment' AS Description,

        CAST(0 AS decimal(18,2)) AS Debit,

        CAST(cp.Amount AS decimal(18,2)) AS Credit,

        2 AS TransactionTypeOrder,

        cp.Currency AS Currency

    FROM CustomerPayments cp

    INNER JOIN Customers c
        ON c.CustomerId = cp.CustomerId
        AND c.CompanyId = cp.CompanyId

    WHERE cp.CompanyId = @CompanyId

      AND c.IsDeleted = 0

      AND
      (
          @Customer = ''
          OR c.CustomerName LIKE @CustomerSearch
          OR c.CustomerCode LIKE @CustomerSearch
      )

      AND
      (
          @FromDate IS NULL
          OR cp.PaymentDate >= @FromDate
      )

      AND
      (
          @ToDate IS NULL
          OR cp.PaymentDate < @ToDate
      )
),

OpeningBalances AS
(
    SELECT
        c.CustomerId,

        ISNULL(
            (
                SELECT SUM(ih.GrandTotal)

                FROM InvoiceHeaders ih

                WHERE ih.CompanyId = @CompanyId

                  AND ih.CustomerId = c.CustomerId

                  AND ih.Status <> 'DRAFT'

                  AND @FromDate IS NOT NULL

                  AND ih.InvoiceDate < @FromDate
            ),
            0
        )

        -

        ISNULL(
            (
                SELECT SUM(cp.Amount)

                FROM CustomerPayments cp

                WHERE cp.CompanyId = @CompanyId

                  AND cp.CustomerId = c.CustomerId

                  AND @FromDate IS NOT NULL

                  AND cp.PaymentDate < @FromDate
            ),
            0
        ) AS OpeningBalance

    FROM Customers c

    WHERE c.CompanyId = @CompanyId

      AND c.IsDeleted = 0

      AND
      (
          @Customer = ''
          OR c.CustomerName LIKE @CustomerSearch
          OR c.CustomerCode LIKE @CustomerSearch
      )
),

StatementWithBalance AS
(
    SELECT

        ct.CustomerId,

        ct.CustomerCode,

        ct.CustomerName,

        ct.TransactionDate,

        ct.DocumentId,

        ct.DocumentNo,

        ct.Description,

        ct.Debit,

        ct.Credit,

        (
            ISNULL(ob.OpeningBalance, 0)

            +

            SUM(
                ct.Debit - ct.Credit
            )
            OVER
            (
                PARTITION BY ct.CustomerId

                ORDER BY
                    ct.TransactionDate,
                    ct.TransactionTypeOrder,
                    ct.DocumentId

                ROWS BETWEEN
                    UNBOUNDED PRECEDING
                    AND CURRENT ROW
            )

        ) AS Balance,

        ct.Currency,

        ROW_NUMBER()
        OVER
        (
            ORDER BY
                ct.CustomerName,
                ct.TransactionDate,
                ct.TransactionTypeOrder,
                ct.DocumentId
        ) AS RowNumber

    FROM CustomerTransactions ct

    LEFT JOIN OpeningBalances ob
        ON ob.CustomerId = ct.CustomerId
)

SELECT

    CustomerId,

    CustomerCode,

    CustomerName,

    TransactionDate,

    DocumentId,

    DocumentNo,

    Description,

    Debit,

    Credit,

    Balance,

    Currency

FROM StatementWithBalance

WHERE RowNumber > @Offset

  AND RowNumber <=
      (@Offset + @PageSize)

ORDER BY RowNumber;
";

            // The main query rebuilds the same transactions with display columns and adds each
            // customer's opening balance. It keeps a running sum of debit minus credit per
            // customer, ordered by date, then invoices before payments on the same date, then
            // document id. Row numbers span the whole filtered set ordered by customer name, so a
            // balance on page 3 already includes rows from pages 1 and 2. Example: page 3 gives an
            // offset of (3 - 1) * 25 = 50, returning row numbers 51 to 75.
            var rows =
                await con.QueryAsync<CustomerStatementRow>(
                    sql,
                    new
                    {
                        CompanyId,
                        Customer = Customer ?? "",
                        CustomerSearch = $"%{Customer}%",
                        FromDate = FromDate?.Date,
                        ToDate = ToDate?.Date.AddDays(1),
                        Offset = (PageNumber - 1) * PageSize,
                        PageSize
                    });

            // A payment with a null PaymentNumber arrives with DocumentNo built as 'PAY-' plus its
            // payment id.
            Statement = rows.ToList();

            return Page();
        }

        /// <summary>
        /// Redirects to this page with no route values, so the next GET carries no customer, dates
        /// or page number in its query string.
        /// </summary>
        public IActionResult OnGetClear()
        {
            return RedirectToPage();
        }

        /// <summary>
        /// Shape of the summary query's single row. Dapper fills it by matching column aliases to
        /// property names, so renaming either side breaks the mapping.
        /// </summary>
        public class CustomerStatementSummary
        {
            public int TotalRecords { get; set; }

            public decimal TotalSales { get; set; }

            public decimal TotalReceived { get; set; }

            public int TotalInvoices { get; set; }

            public string? Currency { get; set; }
        }
    }

    /// <summary>
    /// One statement line from the main query, matched by column name. Balance is that customer's
    /// running balance after this line, opening balance included.
    /// </summary>
    public class CustomerStatementRow
    {
        public long CustomerId { get; set; }

        public string CustomerCode { get; set; } = "";

        public string CustomerName { get; set; } = "";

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
