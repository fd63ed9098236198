/*
 * Backs a production report page that lists a company's production orders in a date range, each
 * with its produced and rejected totals from finished-goods records. OnGetAsync reads the company
 * id from session and redirects to login when it is missing or not positive. It then fills in any
 * missing date bounds before calling LoadReportAsync, which relies on both dates being set.
 * LoadReportAsync runs one Dapper query, keeps the rows and totals them into Summary for the page
 * to render.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TalriVan.Pages.Manufacturing.Reports.Production
{
    public class IndexModel : PageModel
    {
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        /// <summary>
        /// Replaced wholesale by LoadReportAsync; stays empty when the handler redirects.
        /// </summary>
        public List<ProductionReportRow> Rows { get; set; } = new();

        /// <summary>
        /// Filled in place by LoadReportAsync rather than replaced.
        /// </summary>
        public ProductionSummary Summary { get; set; } = new();

        public IndexModel(
            Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Bound from the query string on GET; a time part is dropped before querying.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Null or empty disables the status filter in the query; any other value must match
        /// po.Status exactly.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        private int? GetCompanyId()
        {
            // Null when the session has no CompanyId entry.
            return HttpContext.Session.GetInt32("CompanyId");
        }

        public async Task<IActionResult> OnGetAsync()
        {
            var companyId = GetCompanyId();

            // Zero or negative ids are treated the same as a missing session value.
            if (companyId == null || companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            if (FromDate == null)
            {
                // Defaults to the first day of the current month, so with no dates given and today
                // the 15th, the range covers the 1st through the 15th.
                FromDate = new DateTime(
                    DateTime.Today.Year,
                    DateTime.Today.Month,
                    1
                );
            }

            if (ToDate == null)
            {
                ToDate = DateTime.Today;
            }

            // Both dates are non-null here, which LoadReportAsync depends on.
            await LoadReportAsync(companyId.Value);

            return Page();
        }

        private async Task LoadReportAsync(int companyId)
        {
            using SqlConnection con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB")
                );

            await con.OpenAsync();

            // The upper bound is the day after ToDate, exclusive, so orders at any time on ToDate
            // are included. LEFT JOIN to FinishedGoods plus ISNULL gives 0 produced and 0 rejected
            // for orders with no output, and grouping yields one row per order. Missing lines or
            // warehouses show as '-'. Results are newest first, with the order id breaking ties.
            var result =
                await con.QueryAsync<ProductionReportRow>(
                    @"

SELECT

    po.ProductionOrderId,

    po.ProductionOrderCode,

    i.ItemName AS ProductName,

    i.SKU,

   ISNULL(pl.ProductionLineName, '-') AS ProductionLineName,

    ISNULL(w.WarehouseName, '-') AS WarehouseName,

    po.OrderDate,

    po.DueDate,

    po.PlannedQuantity,

    po.UOM,

    po.Status,

    ISNULL(
        SUM(fg.ProducedQuantity),
        0
    ) AS ProducedQuantity,

    ISNULL(
        SUM(fg.RejectedQuantity),
        0
    ) AS RejectedQuantity

FROM dbo.ProductionOrders po

INNER JOIN dbo.Items i
    ON i.ItemId = po.ProductItemId

LEFT JOIN dbo.ProductionLines pl
    ON pl.ProductionLineId = po.ProductionLineId

LEFT JOIN dbo.Warehouses w
    ON w.WarehouseId = po.WarehouseId

LEFT JOIN dbo.FinishedGoods fg
    ON fg.ProductionOrderId =
       po.ProductionOrderId

WHERE
    po.CompanyId = @CompanyId

    AND po.IsDeleted = 0

    AND po.OrderDate >= @FromDate

    AND po.OrderDate < DATEADD(
        DAY,
        1,
        @ToDate
    )

    AND
    (
        @Status IS NULL
        OR @Status = ''
        OR po.Status = @Status
    )

GROUP BY

    po.ProductionOrderId,

    po.ProductionOrderCode,

    i.ItemName,

    i.SKU,

  pl.ProductionLineName,

    w.WarehouseName,

    po.OrderDate,

    po.DueDate,

    po.PlannedQuantity,

    po.UOM,

    po.Status

ORDER BY
    po.OrderDate DESC,
    po.ProductionOrderId DESC;
",

new
{
    CompanyId = companyId,

    FromDate = FromDate!.Value.Date,

    ToDate = ToDate!.Value.Date,

    Status = Status
}

                );

            // Materialized once so the count and sums below don't re-enumerate the query result.
            Rows = result.ToList();

            // Counts orders, since the query returns one row per order id.
            Summary.TotalProductionOrders =
                Rows.Count;

            Summary.TotalPlannedQuantity =
                Rows.Sum(x =>
                    x.PlannedQuantity
                );

            Summary.TotalProducedQuantity =
                Rows.Sum(x =>
                    x.ProducedQuantity
                );

            // An order with no finished goods adds 0 to this total and to the produced total.
            Summary.TotalRejectedQuantity =
                Rows.Sum(x =>
                    x.RejectedQuantity
                );
        }

        //=====================================================
        // ROW MODEL
        //=====================================================

        public class ProductionReportRow
        {
            /// <summary>
            /// Dapper maps these properties by name to the query's column aliases, for example
            /// ProductName from i.ItemName.
            /// </summary>
            public long ProductionOrderId { get; set; }

            public string ProductionOrderCode { get; set; } = string.Empty;

            public string ProductName { get; set; } = string.Empty;

            public string SKU { get; set; } = string.Empty;

            public string ProductionLineName { get; set; } = string.Empty;

            public string WarehouseName { get; set; } = string.Empty;

            public DateTime OrderDate { get; set; }

            /// <summary>
            /// Nullable because the query passes po.DueDate through without a default.
            /// </summary>
            public DateTime? DueDate { get; set; }

            public decimal PlannedQuantity { get; set; }

            public decimal ProducedQuantity { get; set; }

            public decimal RejectedQuantity { get; set; }

            public string UOM { get; set; } = string.Empty;

            public string Status { get; set; } = string.Empty;
        }

        //=====================================================
        // SUMMARY MODEL
        //=====================================================

        public class ProductionSummary
        {
            /// <summary>
            /// Equals Rows.Count after a load.
            /// </summary>
            public int TotalProductionOrders { get; set; }

            public decimal TotalPlannedQuantity { get; set; }

            public decimal TotalProducedQuantity { get; set; }

            public decimal TotalRejectedQuantity { get; set; }
        }
    }
}
