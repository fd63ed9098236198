/*
 * Builds a revenue report over invoices for the company named in the signed-in user's CompanyId
 * claim. The GET handler fills in a default date range and resolves the company, sending the user
 * to the login page if the claim is missing or not a number. It then runs two Dapper queries on
 * one connection: a company-scoped customer list and the filtered invoice rows. Totals and three
 * chart series are computed in memory from the loaded rows and serialized to JSON strings for the
 * view. The rows must be loaded before any total or chart is computed, because every one of them
 * is derived from Rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Services.Reports
{
    /// <summary>
    /// Page model whose bound filter properties are read on GET and whose result properties are
    /// filled by OnGetAsync before Page() is returned.
    /// </summary>
    public class RevenueModel : PageModel
    {
        /// <summary>
        /// Used only to read the "B2BDB" connection string.
        /// </summary>
        private readonly IConfiguration _config;

        public RevenueModel(IConfiguration config)
        {
            _config = config;
        }

        // =========================================
        // FILTERS
        // =========================================

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Inclusive end day: only the date part is sent, and the query uses InvoiceDate &lt;
        /// ToDate + 1 day, so an invoice at 23:59 on ToDate is still included.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Null or empty turns this filter off; otherwise ih.Status must equal it, with no case
        /// folding in the query itself.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Status { get; set; }

        /// <summary>
        /// Works like Status, but filters on ih.PaymentStatus.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? PaymentStatus { get; set; }

        /// <summary>
        /// Null means all customers; being a long?, there is no empty-string case to handle.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? CustomerId { get; set; }

        /// <summary>
        /// Filled with every customer of the company, ordered by name, whatever filters are set; it
        /// does not narrow Rows.
        /// </summary>
        public List<CustomerOption> Customers { get; set; }
            = new();

        // =========================================
        // REPORT ROWS
        // =========================================

        public List<RevenueRow> Rows { get; set; }
            = new();

        // =========================================
        // KPI
        // =========================================

        public int TotalInvoices { get; set; }

        /// <summary>
        /// Sum of GrandTotal over Rows, with a null GrandTotal counted as 0.
        /// </summary>
        public decimal TotalRevenue { get; set; }

        public decimal TotalPaid { get; set; }

        /// <summary>
        /// Taken from the stored BalanceAmount column, not computed as TotalRevenue minus
        /// TotalPaid, so the three totals need not reconcile.
        /// </summary>
        public decimal TotalOutstanding { get; set; }

        public decimal TotalTax { get; set; }

        public decimal TotalDiscount { get; set; }

        /// <summary>
        /// Left at 0 when there are no rows.
        /// </summary>
        public decimal AverageInvoice { get; set; }

        // =========================================
        // CHART DATA
        // =========================================

        public string MonthlyRevenueJson { get; set; } = "[]";

        /// <summary>
        /// JSON array of objects with Label, Value and Count per payment status.
        /// </summary>
        public string PaymentStatusJson { get; set; } = "[]";

        /// <summary>
        /// JSON array holding at most ten customers by revenue.
        /// </summary>
        public string CustomerRevenueJson { get; set; } = "[]";

        /// <summary>
        /// Handles GET, in this order: defaults, claim check, customer load, invoice load, totals,
        /// then chart JSON.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            // Defaults are applied before the claim check. If FromDate is later than ToDate,
            // nothing is swapped and the query returns no rows.
            if (!FromDate.HasValue)
            {
                FromDate = DateTime.Today.AddDays(-30);
            }

            if (!ToDate.HasValue)
            {
                ToDate = DateTime.Today;
            }

            // The company id from this claim scopes every query, including the customer join.
            var companyClaim =
                User.FindFirst("CompanyId");

            if (companyClaim == null)
            {
                return RedirectToPage("/Login");
            }

            // A claim that does not parse as a long is treated like a missing one.
            if (!long.TryParse(
                    companyClaim.Value,
                    out long companyId))
            {
                return RedirectToPage("/Login");
            }

            // One connection serves both queries, and the using declaration disposes it when the
            // handler returns.
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // =====================================
            // LOAD CUSTOMERS
            // =====================================

            Customers =
                (await con.QueryAsync<CustomerOption>(
@"
                    SELECT
                        CustomerId,
                        CustomerName
                    FROM dbo.Customers
                    WHERE CompanyId = @CompanyId
                    ORDER BY CustomerName
                    ",
                    new
                    {
                        CompanyId = companyId
                    })).ToList();

            // =====================================
            // LOAD REPORT
            // =====================================

            Rows =
                (await con.QueryAsync<RevenueRow>(
@"

SELECT

    ih.InvoiceId,

    ih.InvoiceNumber,

    ih.InvoiceDate,

    ih.DueDate,

    ih.Status,

    ih.Currency,

    ih.Subtotal,

    ih.TaxAmount,

    ih.TaxPercent,

    ih.DiscountAmount,

    ih.GrandTotal,

    ih.PaidAmount,

    ih.BalanceAmount,

    ih.PaymentStatus,

    ih.CustomerId,

    c.CustomerName

FROM dbo.InvoiceHeaders ih

LEFT JOIN dbo.Customers c
    ON c.CustomerId = ih.CustomerId
   AND c.CompanyId = ih.CompanyId

WHERE ih.CompanyId = @CompanyId

  AND ih.InvoiceDate >= @FromDate

  AND ih.InvoiceDate < DATEADD(
        DAY,
        1,
        @ToDate
      )

  AND
  (
      @Status IS NULL
      OR @Status = ''
      OR ih.Status = @Status
  )

  AND
  (
      @PaymentStatus IS NULL
      OR @PaymentStatus = ''
      OR ih.PaymentStatus = @PaymentStatus
  )

  AND
  (
      @CustomerId IS NULL
      OR ih.CustomerId = @CustomerId
  )

ORDER BY
    ih.InvoiceDate DESC,
    ih.InvoiceId DESC;
",
                    new
                    {
                        CompanyId = companyId,
                        FromDate = FromDate.Value.Date,
                        ToDate = ToDate.Value.Date,
                        Status,
                        PaymentStatus,
                        CustomerId
                    })).ToList();

            // =====================================
            // KPI
            // =====================================

            TotalInvoices =
                Rows.Count;

            // An invoice with a null GrandTotal adds 0 but still counts in TotalInvoices. For
            // example, totals of 100, 200 and null give TotalRevenue 300 and AverageInvoice 100.
            TotalRevenue =
                Rows.Sum(x =>
                    x.GrandTotal ?? 0);

            TotalPaid =
                Rows.Sum(x =>
                    x.PaidAmount ?? 0);

            // A null balance counts as 0.
            TotalOutstanding =
                Rows.Sum(x =>
                    x.BalanceAmount ?? 0);

            // A null tax amount counts as 0.
            TotalTax =
                Rows.Sum(x =>
                    x.TaxAmount ?? 0);

            // A null discount amount counts as 0.
            TotalDiscount =
                Rows.Sum(x =>
                    x.DiscountAmount ?? 0);

            // Guards the division, because dividing a decimal by zero throws.
            if (TotalInvoices > 0)
            {
                // Math.Round on a decimal uses banker's rounding by default, so 10.005 becomes
                // 10.00 and 10.015 becomes 10.02.
                AverageInvoice =
                    Math.Round(
                        TotalRevenue / TotalInvoices,
                        2);
            }

            // =====================================
            // MONTHLY REVENUE
            // =====================================

            var monthlyRevenue =
                Rows.GroupBy(x =>
                        new
                        {
                            x.InvoiceDate.Year,
                            x.InvoiceDate.Month
                        })
                    .Select(g =>
                        new
                        {
                            Label =
                                new DateTime(
                                        g.Key.Year,
                                        g.Key.Month,
                                        1)
                                    .ToString(
                                        "MMM yyyy"),

                            Value =
                                Math.Round(
                                    g.Sum(x =>
                                        x.GrandTotal ?? 0),
                                    2),

                            SortDate =
                                new DateTime(
                                    g.Key.Year,
                                    g.Key.Month,
                                    1)
                        })
                    .OrderBy(x =>
                        x.SortDate)
                    .Select(x =>
                        new
                        {
                            Label = x.Label,
                            Value = x.Value
                        })
                    .ToList();

            // The grouping above buckets rows by InvoiceDate year and month. SortDate orders the
            // buckets chronologically, since "MMM yyyy" labels would not sort correctly as text,
            // and it is then dropped so the JSON has only Label and Value. Labels use the current
            // culture, and months with no invoices are absent rather than zero.
            MonthlyRevenueJson =
                JsonSerializer.Serialize(
                    monthlyRevenue);

            // =====================================
            // PAYMENT STATUS
            // =====================================

            var paymentStatus =
                Rows.GroupBy(x =>
                        string.IsNullOrWhiteSpace(
                            x.PaymentStatus)
                            ? "Unknown"
                            : x.PaymentStatus)
                    .Select(g =>
                        new
                        {
                            Label = g.Key,

                            Value =
                                Math.Round(
                                    g.Sum(x =>
                                        x.GrandTotal ?? 0),
                                    2),

                            Count = g.Count()
                        })
                    .OrderByDescending(x =>
                        x.Value)
                    .ToList();

            // The grouping above puts null or whitespace payment statuses under "Unknown".
            // Otherwise it groups with the default case-sensitive string comparison, so "Paid" and
            // "PAID" form separate slices, ordered by revenue from highest to lowest.
            PaymentStatusJson =
                JsonSerializer.Serialize(
                    paymentStatus);

            // =====================================
            // CUSTOMER REVENUE
            // =====================================

            var customerRevenue =
                Rows.GroupBy(x =>
                        string.IsNullOrWhiteSpace(
                            x.CustomerName)
                            ? "Unknown Customer"
                            : x.CustomerName)
                    .Select(g =>
                        new
                        {
                            Label = g.Key,

                            Value =
                                Math.Round(
                                    g.Sum(x =>
                                        x.GrandTotal ?? 0),
                                    2)
                        })
                    .OrderByDescending(x =>
                        x.Value)
                    .Take(10)
                    .ToList();

            // The grouping above is by customer name rather than id, so two customers with the
            // same name merge. Invoices whose LEFT JOIN found no customer fall under "Unknown
            // Customer". Only the ten highest totals are kept.
            CustomerRevenueJson =
                JsonSerializer.Serialize(
                    customerRevenue);

            // Renders the page using the properties filled above.
            return Page();
        }

        // =====================================
        // VIEW MODELS
        // =====================================

        public class CustomerOption
        {
            public long CustomerId {
                get;
                set;
            }

            /// <summary>
            /// Defaults to an empty string so an option never carries a null name.
            /// </summary>
            public string CustomerName { get; set; } = "";
        }

        /// <summary>
        /// One invoice row; Dapper maps each selected column to the property of the same name.
        /// Money columns are nullable, so the sums above coalesce them to 0.
        /// </summary>
        public class RevenueRow
        {
            public long InvoiceId
            {
                get;
                set;
            }

            public string InvoiceNumber
            {
                get;
                set;
            }

            /// <summary>
            /// Non-nullable; its year and month key the monthly chart.
            /// </summary>
            public DateTime InvoiceDate
            {
                get;
                set;
            }

            public DateTime? DueDate
            {
                get;
                set;
            }

            public string Status
            {
                get;
                set;
            }

            public string Currency
            {
                get;
                set;
            }

            public decimal? Subtotal
            {
                get;
                set;
            }

            public decimal? TaxAmount
            {
                get;
                set;
            }

            public decimal? TaxPercent
            {
                get;
                set;
            }

            public decimal? DiscountAmount
            {
                get;
                set;
            }

            /// <summary>
            /// Drives revenue totals, the average and all three charts.
            /// </summary>
            public decimal? GrandTotal
            {
                get;
                set;
            }

            public decimal? PaidAmount
            {
                get;
                set;
            }

            /// <summary>
            /// Summed as stored for TotalOutstanding.
            /// </summary>
            public decimal? BalanceAmount
            {
                get;
                set;
            }

            public string PaymentStatus
            {
                get;
                set;
            }

            public long? CustomerId { get; set; }

            /// <summary>
            /// Null when the LEFT JOIN finds no customer with this id in the same company.
            /// </summary>
            public string CustomerName { get; set; }
        }
    }
}
