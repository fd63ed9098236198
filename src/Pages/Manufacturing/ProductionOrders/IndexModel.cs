/*
 * Lists one company's production orders that are not deleted on a Razor page, with an optional
 * free-text filter. OnGetAsync reads the company id from session and checks a permission before it
 * touches the database. It then runs two Dapper queries on the same connection with the same
 * CompanyId and Search parameters: a count into TotalCount, then the full row set into Orders.
 * Dapper maps each row by column name into the nested ProductionOrderRow.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Manufacturing.ProductionOrders
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Starts as an empty list, so the page can still enumerate it if no query has filled it.
        /// </summary>
        public List<ProductionOrderRow> Orders { get; set; }
            = new();

        public IndexModel(
            IConfiguration config,
            LoggingService logger,
            PermissionService permissionService)
        {
            _config = config;
            _logger = logger;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Resolved again on each access. It throws only when the connection is built, which
        /// happens after the login and permission redirects, so a missing setting never blocks
        /// those redirects.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException(
                "B2BDB connection string is not configured.");

        /// <summary>
        /// SupportsGet lets the value bind from the query string on a GET request, not only from a
        /// posted form.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public int TotalCount { get; set; }

        /// <summary>
        /// The session check comes first because companyId.Value is used later as the tenant filter
        /// in both queries. The permission checked here is PRODUCTION_ORDERS_CREATE, not a separate
        /// view permission.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            bool allowed =
                await _permissionService.HasPermission(
                    HttpContext,
                    "PRODUCTION_ORDERS_CREATE");

            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }

            using SqlConnection con =
                new(Connection);

            // Blank or whitespace input becomes null, so the "@Search IS NULL" branch in both
            // queries matches every row. Otherwise the value is trimmed: "  PO-12 " becomes
            // "PO-12" and matches any searched column containing that text.
            string? search =
                string.IsNullOrWhiteSpace(Search)
                ? null
                : Search.Trim();

            // ===================================================
            // TOTAL COUNT
            // ===================================================

            TotalCount =
                await con.ExecuteScalarAsync<int>(
                    @"
                    SELECT COUNT(1)
                    FROM ProductionOrders PO
                    INNER JOIN Items I
                        ON I.ItemId = PO.ProductItemId
                       AND I.CompanyId = PO.CompanyId
                    LEFT JOIN ProductionLines PL
                        ON PL.ProductionLineId =
                           PO.ProductionLineId
                       AND PL.CompanyId = PO.CompanyId
LEFT JOIN Warehouses W
    ON W.WarehouseId = PO.WarehouseId
   AND W.CompanyId = PO.CompanyId
                    WHERE PO.CompanyId = @CompanyId
                      AND PO.IsDeleted = 0
                      AND
                      (
                          @Search IS NULL
                          OR PO.ProductionOrderCode LIKE '%' + @Search + '%'
                          OR I.ItemName LIKE '%' + @Search + '%'
                          OR I.SKU LIKE '%' + @Search + '%'
                          OR PL.ProductionLineName LIKE '%' + @Search + '%'
                          OR PO.Status LIKE '%' + @Search + '%'
OR W.WarehouseCode LIKE '%' + @Search + '%'
OR W.WarehouseName LIKE '%' + @Search + '%'
                      )
                    ",

                    new
                    {
                        CompanyId = companyId.Value,
                        Search = search
                    });

            // ===================================================
            // LIST PRODUCTION ORDERS
            // ===================================================

            Orders =
                (await con.QueryAsync<ProductionOrderRow>(
                    @"
        SELECT
            PO.ProductionOrderId,

            PO.ProductionOrderCode,

            PO.ProductionPlanId,

            PO.ProductItemId,

            I.ItemName AS ProductName,

            I.SKU AS ProductSKU,

            PO.ProductionLineId,

            PL.ProductionLineName,

            PO.WarehouseId,

            W.WarehouseCode,

            W.WarehouseName,

            PO.BOMId,

            B.BOMCode,

            B.BOMVersion,

            PO.OrderDate,

            PO.PlannedQuantity,

            PO.UOM,

            PO.Status,

            PO.Priority,

            PO.DueDate,

            PO.Description,

            PO.IsActive,

            PO.CreatedAt

        FROM ProductionOrders PO

        INNER JOIN Items I
            ON I.ItemId = PO.ProductItemId
           AND I.CompanyId = PO.CompanyId

        LEFT JOIN ProductionLines PL
            ON PL.ProductionLineId = PO.ProductionLineId
           AND PL.CompanyId = PO.CompanyId

        LEFT JOIN Warehouses W
            ON W.WarehouseId = PO.WarehouseId
           AND W.CompanyId = PO.CompanyId

        LEFT JOIN BOMs B
            ON B.BOMId = PO.BOMId
           AND B.CompanyId = PO.CompanyId

        WHERE PO.CompanyId = @CompanyId
          AND PO.IsDeleted = 0

          AND
          (
              @Search IS NULL

              OR PO.ProductionOrderCode
                 LIKE '%' + @Search + '%'

              OR I.ItemName
                 LIKE '%' + @Search + '%'

              OR I.SKU
                 LIKE '%' + @Search + '%'

              OR PL.ProductionLineName
                 LIKE '%' + @Search + '%'

              OR W.WarehouseCode
                 LIKE '%' + @Search + '%'

              OR W.WarehouseName
                 LIKE '%' + @Search + '%'

              OR PO.Status
                 LIKE '%' + @Search + '%'
          )

        ORDER BY
            PO.ProductionOrderId DESC
        ",

                    new
                    {
                        CompanyId = companyId.Value,
                        Search = search
                    }))
                .ToList();

            // Renders the page with TotalCount and Orders filled in.
            return Page();
        }

        // ==========================================================
        // VIEW MODEL
        // ==========================================================

        public class ProductionOrderRow
        {
            public int ProductionOrderId { get; set; }

            public string ProductionOrderCode { get; set; } = "";

            public int? ProductionPlanId { get; set; }

            public int ProductItemId { get; set; }

            /// <summary>
            /// Filled from the I.ItemName AS ProductName alias. Without the alias, Dapper would not
            /// match the column to this property.
            /// </summary>
            public string ProductName { get; set; } = "";

            /// <summary>
            /// Filled from the I.SKU alias.
            /// </summary>
            public string? ProductSKU { get; set; }

            public int? ProductionLineId { get; set; }

            /// <summary>
            /// Null when the order has no production line or no matching line row in the same
            /// company, because of the left join.
            /// </summary>
            public string? ProductionLineName { get; set; }

            /// <summary>
            /// Declared as long, unlike the other id properties, which are int.
            /// </summary>
            public long? WarehouseId { get; set; }

            public string? WarehouseCode { get; set; }

            public string? WarehouseName { get; set; }

            public int? BOMId { get; set; }

            /// <summary>
            /// BOM columns come from a left join, so they are null when no BOMs row matches.
            /// </summary>
            public string? BOMCode { get; set; }

            public string? BOMVersion { get; set; }

            public DateTime OrderDate { get; set; }

            public decimal PlannedQuantity { get; set; }

            public string UOM { get; set; } = "";

            /// <summary>
            /// Status is one of the searched columns, so a filter such as "Open" matches on status
            /// text as well.
            /// </summary>
            public string Status { get; set; } = "";

            public int Priority { get; set; }

            public DateTime? DueDate { get; set; }

            public string? Description { get; set; }

            public bool IsActive { get; set; }

            public DateTime CreatedAt { get; set; }
        }
    }
}
