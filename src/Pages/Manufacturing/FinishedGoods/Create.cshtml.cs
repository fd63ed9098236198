/*
 * Lets a user record a finished-goods receipt against one work order of the company held in
 * session. GET fills two dropdowns (work orders that have no finished good yet, and the products
 * of those work orders) and can prefill the form from a work order id in the query. POST validates
 * the bound quantities and reloads the stored work order to check that the posted ids agree with
 * it. It then rejects a second finished good for the same work order, fills blank fields from the
 * work order, generates the next FG code, inserts the row and redirects to the index. The dropdown
 * lists are not posted back, so the paths that redisplay the page reload them first.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Manufacturing.FinishedGoods
{
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Source of the "B2BDB" connection string, which every database step here reads.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly ILogger<CreateModel> _logger;

        /// <summary>
        /// Filled only by LoadDropdownsAsync; on POST these start empty until it runs again.
        /// </summary>
        public List<WorkOrderOption> WorkOrders { get; set; } = new();
        public List<ProductOption> Products { get; set; } = new();

        /// <summary>
        /// The only bound property, so on POST just the form fields arrive and the lists do not.
        /// </summary>
        [BindProperty]
        public FinishedGoodInput FinishedGood { get; set; } = new();

        /// <summary>
        /// Page-level message; the catch blocks append the exception text to it.
        /// </summary>
        public string? ErrorMessage { get; set; }

        public CreateModel(
            IConfiguration configuration,
            ILogger<CreateModel> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// workOrderId comes from the query string and only drives prefilling; without it the form
        /// shows its defaults.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long? workOrderId = null)
        {
            try
            {
                int? companyId = GetCompanyId();

                // Without a session company, LoadDropdownsAsync(0) just clears the lists and skips
                // the database.
                if (companyId == null)
                {
                    ErrorMessage = "Company information could not be determined.";

                    await LoadDropdownsAsync(0);
                    return Page();
                }

                await LoadDropdownsAsync(companyId.Value);

                // A missing or non-positive id skips the lookup. An id that is unknown or belongs
                // to another company returns null and leaves the defaults.
                if (workOrderId != null && workOrderId.Value > 0)
                {
                    var workOrder = await GetWorkOrderAsync(
                        companyId.Value,
                        workOrderId.Value);

                    if (workOrder != null)
                    {
                        // GET does not check whether this work order already has a finished good;
                        // POST rejects that case in its duplicate check.
                        FinishedGood.WorkOrderId = workOrder.WorkOrderId;
                        FinishedGood.ProductItemId = workOrder.ProductItemId;
                        FinishedGood.ProductionOrderId = workOrder.ProductionOrderId;
                        FinishedGood.ProductionLineId = workOrder.ProductionLineId;
                        FinishedGood.PlannedQuantity = workOrder.PlannedQuantity;
                        FinishedGood.UOM = workOrder.UOM;
                        FinishedGood.ReceiptDate = DateTime.Today;
                    }
                }

                // Falls back to today when the date still holds DateTime's default value.
                if (FinishedGood.ReceiptDate == default)
                {
                    FinishedGood.ReceiptDate = DateTime.Today;
                }

                // A blank status shows as Draft, the same fallback the insert uses.
                if (string.IsNullOrWhiteSpace(FinishedGood.Status))
                {
                    FinishedGood.Status = "Draft";
                }

                return Page();
            }
            catch (Exception ex)
            {
                // Any failure, including one partway through loading the dropdowns, still renders
                // the page with the message instead of an error response.
                _logger.LogError(ex, "Error loading Finished Goods Create page.");

                ErrorMessage =
                    "Unable to load Finished Good information: " +
                    ex.Message;

                return Page();
            }
        }

        public async Task<IActionResult> OnPostAsync()
        {
            try
            {
                int? companyId = GetCompanyId();

                if (companyId == null)
                {
                    ErrorMessage = "Company information could not be determined.";

                    await LoadDropdownsAsync(0);
                    return Page();
                }

                // Every check below adds to ModelState instead of returning, so the user sees all
                // problems at once. Keys of the form "FinishedGood.X" attach each message to its
                // field.
                if (FinishedGood.WorkOrderId <= 0)
                {
                    ModelState.AddModelError(
                        "FinishedGood.WorkOrderId",
                        "Please select a Work Order.");
                }

                if (FinishedGood.ProductItemId <= 0)
                {
                    ModelState.AddModelError(
                        "FinishedGood.ProductItemId",
                        "Please select a Product.");
                }

                if (FinishedGood.PlannedQuantity <= 0)
                {
                    ModelState.AddModelError(
                        "FinishedGood.PlannedQuantity",
                        "Planned Quantity must be greater than zero.");
                }

                if (FinishedGood.ProducedQuantity < 0)
                {
                    ModelState.AddModelError(
                        "FinishedGood.ProducedQuantity",
                        "Produced Quantity cannot be negative.");
                }

                if (FinishedGood.RejectedQuantity < 0)
                {
                    ModelState.AddModelError(
                        "FinishedGood.RejectedQuantity",
                        "Rejected Quantity cannot be negative.");
                }

                // Both checks are needed: with planned 100, produced 90 and rejected 20, the
                // produced quantity alone passes, but the sum of 110 fails the next check.
                if (FinishedGood.ProducedQuantity > FinishedGood.PlannedQuantity)
                {
                    ModelState.AddModelError(
                        "FinishedGood.ProducedQuantity",
                        "Produced Quantity cannot exceed Planned Quantity.");
                }

                if (FinishedGood.ProducedQuantity + FinishedGood.RejectedQuantity >
                    FinishedGood.PlannedQuantity)
                {
                    ModelState.AddModelError(
                        "FinishedGood.ProducedQuantity",
                        "Produced Quantity + Rejected Quantity cannot exceed Planned Quantity.");
                }

                // An unset date becomes today before validity is judged, so it never fails on its
                // own.
                if (FinishedGood.ReceiptDate == default)
                {
                    FinishedGood.ReceiptDate = DateTime.Today;
                }

                // IsValid also covers binding and attribute errors, such as Description exceeding
                // its MaxLength.
                if (!ModelState.IsValid)
                {
                    await LoadDropdownsAsync(companyId.Value);
                    return Page();
                }

                string connectionString =
                    _configuration.GetConnectionString("B2BDB")!;

                using SqlConnection con =
                    new SqlConnection(connectionString);

                // One open connection serves the lookup, the duplicate check, code generation and
                // the insert. The using declaration disposes it when the method exits.
                await con.OpenAsync();

                //
                // Get Work Order details
                //
                var workOrder =
                    await con.QueryFirstOrDefaultAsync<WorkOrderOption>(
                        @"
SELECT
    wo.WorkOrderId,
    wo.WorkOrderCode,
    wo.ProductItemId,
    wo.ProductionOrderId,
    wo.ProductionLineId,
    wo.PlannedQuantity,
    wo.UOM
FROM dbo.WorkOrders wo
WHERE wo.WorkOrderId = @WorkOrderId
  AND wo.CompanyId = @CompanyId;
",
                        new
                        {
                            WorkOrderId = FinishedGood.WorkOrderId,
                            CompanyId = companyId.Value
                        });

                // The lookup filters by company, so a work order of another company counts as not
                // found.
                if (workOrder == null)
                {
                    ModelState.AddModelError(
                        "FinishedGood.WorkOrderId",
                        "Selected Work Order was not found.");

                    await LoadDropdownsAsync(companyId.Value);
                    return Page();
                }

                // Posted ids are compared with the stored work order. A null production order or
                // line skips its comparison and is filled from the work order further down.
                if (FinishedGood.ProductItemId > 0 &&
                    FinishedGood.ProductItemId != workOrder.ProductItemId)
                {
                    ModelState.AddModelError(
                        "FinishedGood.ProductItemId",
                        "Selected Product does not match the Work Order.");
                }

                if (FinishedGood.ProductionOrderId != null &&
                    FinishedGood.ProductionOrderId != workOrder.ProductionOrderId)
                {
                    ModelState.AddModelError(
                        "FinishedGood.ProductionOrderId",
                        "Production Order does not match the Work Order.");
                }

                if (FinishedGood.ProductionLineId != null &&
                    FinishedGood.ProductionLineId != workOrder.ProductionLineId)
                {
                    ModelState.AddModelError(
                        "FinishedGood.ProductionLineId",
                        "Production Line does not match the Work Order.");
                }

                // Repeats the sum check against the stored planned quantity, since the posted one
                // may differ. Example: posted 200, stored 100, produced 150 passes the earlier
                // check but fails here.
                if (FinishedGood.ProducedQuantity + FinishedGood.RejectedQuantity >
                    workOrder.PlannedQuantity)
                {
                    ModelState.AddModelError(
                        "FinishedGood.ProducedQuantity",
                        "Produced Quantity + Rejected Quantity cannot exceed the Work Order's Planned Quantity.");
                }

                // A mismatch stops before the duplicate check and the insert.
                if (!ModelState.IsValid)
                {
                    await LoadDropdownsAsync(companyId.Value);
                    return Page();
                }

                //
                // Check duplicate
                //
                int duplicateCount =
                    await con.ExecuteScalarAsync<int>(
                        @"
    SELECT COUNT(1)
    FROM dbo.FinishedGoods
    WHERE CompanyId = @CompanyId
      AND WorkOrderId = @WorkOrderId;
    ",
                        new
                        {
                            CompanyId = companyId.Value,
                            WorkOrderId = FinishedGood.WorkOrderId
                        });

                // Allows one finished good per work order per company. The message goes both to
                // the field and to the page banner.
                if (duplicateCount > 0)
                {
                    ModelState.AddModelError(
                        "FinishedGood.WorkOrderId",
                        "A Finished Good already exists for the selected Work Order.");

                    ErrorMessage =
                        "A Finished Good already exists for the selected Work Order.";

                    await LoadDropdownsAsync(companyId.Value);
                    return Page();
                }

                //
                // Auto populate from Work Order
                //
                if (FinishedGood.ProductItemId <= 0)
                {
                    // Fills the remaining blanks from the work order, so the inserted row carries
                    // its product, order and line.
                    FinishedGood.ProductItemId = workOrder.ProductItemId;
                }

                if (FinishedGood.ProductionOrderId == null)
                {
                    FinishedGood.ProductionOrderId =
                        workOrder.ProductionOrderId;
                }

                if (FinishedGood.ProductionLineId == null)
                {
                    FinishedGood.ProductionLineId =
                        workOrder.ProductionLineId;
                }

                // Always overwritten, so the row stores the work order's planned quantity whatever
                // was posted.
                FinishedGood.PlannedQuantity =
                    workOrder.PlannedQuantity;

                // UOM defaults to "EA" in the input class, so this applies only when a blank value
                // was posted.
                if (string.IsNullOrWhiteSpace(FinishedGood.UOM))
                {
                    FinishedGood.UOM = workOrder.UOM;
                }

                //
                // Generate Finished Good Code
                //
                string finishedGoodCode =
                    await GenerateFinishedGoodCodeAsync(
                        con,
                        companyId.Value);

                //
                // Insert
                //
                string sql = @"
INSERT INTO dbo.FinishedGoods
(
    CompanyId,
    FinishedGoodCode,

    WorkOrderId,
    ProductionOrderId,
    ProductItemId,
    ProductionLineId,

    ReceiptDate,

    PlannedQuantity,
    ProducedQuantity,
    RejectedQuantity,

    UOM,
    Status,
    Description
)
VALUES
(
    @CompanyId,
    @FinishedGoodCode,

    @WorkOrderId,
    @ProductionOrderId,
    @ProductItemId,
    @ProductionLineId,

    @ReceiptDate,

    @PlannedQuantity,
    @ProducedQuantity,
    @RejectedQuantity,

    @UOM,
    @Status,
    @Description
);
";

                // Dapper matches the anonymous object's property names to the @ placeholders.
                // Status repeats the Draft fallback for a blank value.
                await con.ExecuteAsync(
                    sql,
                    new
                    {
                        CompanyId = companyId.Value,
                        FinishedGoodCode = finishedGoodCode,

                        FinishedGood.WorkOrderId,
                        FinishedGood.ProductionOrderId,
                        FinishedGood.ProductItemId,
                        FinishedGood.ProductionLineId,

                        FinishedGood.ReceiptDate,

                        FinishedGood.PlannedQuantity,
                        FinishedGood.ProducedQuantity,
                        FinishedGood.RejectedQuantity,

                        FinishedGood.UOM,
                        Status =
                            string.IsNullOrWhiteSpace(FinishedGood.Status)
                            ? "Draft"
                            : FinishedGood.Status,

                        FinishedGood.Description
                    });

                // TempData keeps the message across the redirect so the Index page can show it.
                TempData["SuccessMessage"] =
                    $"Finished Good {finishedGoodCode} created successfully.";

                // Redirecting after the insert means a browser refresh does not post the form
                // again.
                return RedirectToPage("./Index");
            }
            catch (SqlException ex)
            {
                // SQL errors get their own log entry and message prefix; other handling matches
                // the general catch below.
                _logger.LogError(ex,
                    "SQL error creating Finished Good.");

                ErrorMessage =
                    "FINISHED GOODS SQL ERROR: " + ex.Message;

                // Read again because the try block's companyId is out of scope. Without a company
                // the page shows empty lists.
                int? companyId = GetCompanyId();

                if (companyId != null)
                {
                    await LoadDropdownsAsync(companyId.Value);
                }

                return Page();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error creating Finished Good.");

                ErrorMessage =
                    "Unable to create Finished Good: " + ex.Message;

                int? companyId = GetCompanyId();

                if (companyId != null)
                {
                    await LoadDropdownsAsync(companyId.Value);
                }

                return Page();
            }
        }

        /// <summary>
        /// Fills both lists for one company. It resets them first, so a non-positive companyId
        /// leaves them empty and makes no query. The connection is never opened here; Dapper opens
        /// and closes a closed connection around each query.
        /// </summary>
        private async Task LoadDropdownsAsync(int companyId)
        {
            WorkOrders = new List<WorkOrderOption>();
            Products = new List<ProductOption>();

            if (companyId <= 0)
            {
                return;
            }

            string connectionString =
                _configuration.GetConnectionString("B2BDB")!;

            using SqlConnection con =
                new SqlConnection(connectionString);

            //
            // Work Orders not already converted to Finished Goods
            //
            string woSql = @"
SELECT
    wo.WorkOrderId,
    wo.WorkOrderCode,
    wo.ProductItemId,
    wo.ProductionOrderId,
    wo.ProductionLineId,
    wo.PlannedQuantity,
    wo.UOM

FROM dbo.WorkOrders wo

WHERE wo.CompanyId = @CompanyId

  AND NOT EXISTS
  (
      SELECT 1

      FROM dbo.FinishedGoods fg

      WHERE fg.CompanyId = wo.CompanyId
        AND fg.WorkOrderId = wo.WorkOrderId
       
  )

ORDER BY wo.WorkOrderId DESC;
";

            // Only work orders without a matching FinishedGoods row are listed, newest id first,
            // so converted ones disappear from the choice.
            var workOrderResult =
                await con.QueryAsync<WorkOrderOption>(
                    woSql,
                    new
                    {
                        CompanyId = companyId
                    });

            // Materialized so the page can enumerate the list after the connection is disposed.
            WorkOrders = workOrderResult.ToList();

            //
            // Products from Work Orders not already converted
            //
            string productSql = @"
SELECT DISTINCT
    i.ItemId AS ProductItemId,
    i.ItemName AS ProductName,
    i.SKU
FROM dbo.Items i

INNER JOIN dbo.WorkOrders wo
    ON wo.ProductItemId = i.ItemId
    AND wo.CompanyId = @CompanyId

WHERE i.CompanyId = @CompanyId

  AND NOT EXISTS
  (
      SELECT 1
      FROM dbo.FinishedGoods fg
      WHERE fg.CompanyId = wo.CompanyId
        AND fg.WorkOrderId = wo.WorkOrderId
        
  )

ORDER BY i.ItemName;
";

            // DISTINCT collapses a product that appears on several open work orders. The aliases
            // map ItemId and ItemName onto ProductOption.
            var productResult =
                await con.QueryAsync<ProductOption>(
                    productSql,
                    new
                    {
                        CompanyId = companyId
                    });

            Products = productResult.ToList();
        }

        /// <summary>
        /// Same query as the POST lookup, but on its own connection. It returns null when no row
        /// matches the id within the company.
        /// </summary>
        private async Task<WorkOrderOption?> GetWorkOrderAsync(
            int companyId,
            long workOrderId)
        {
            string connectionString =
                _configuration.GetConnectionString("B2BDB")!;

            using SqlConnection con =
                new SqlConnection(connectionString);

            return await con.QueryFirstOrDefaultAsync<WorkOrderOption>(
                @"
SELECT
    wo.WorkOrderId,
    wo.WorkOrderCode,
    wo.ProductItemId,
    wo.ProductionOrderId,
    wo.ProductionLineId,
    wo.PlannedQuantity,
    wo.UOM
FROM dbo.WorkOrders wo
WHERE wo.WorkOrderId = @WorkOrderId
  AND wo.CompanyId = @CompanyId;
",
                new
                {
                    CompanyId = companyId,
                    WorkOrderId = workOrderId
                });
        }

        /// <summary>
        /// Takes the text after "FG-" (SUBSTRING from position 4) of each code of the company.
        /// TRY_CONVERT turns non-numeric remainders into NULL, which MAX ignores. Example: the
        /// highest is FG-00000041, so 41 gives FG-00000042; with no rows the result is FG-00000001.
        /// The format pads to eight digits, and longer numbers print in full.
        /// </summary>
        private async Task<string> GenerateFinishedGoodCodeAsync(
    SqlConnection con,
    int companyId)
        {
            long? maxNumber =
                await con.ExecuteScalarAsync<long?>(
                    @"
SELECT
    MAX(
        TRY_CONVERT(
            BIGINT,
            SUBSTRING(
                FinishedGoodCode,
                4,
                LEN(FinishedGoodCode)
            )
        )
    )
FROM dbo.FinishedGoods
WHERE CompanyId = @CompanyId
  AND FinishedGoodCode LIKE 'FG-%';
",
                    new
                    {
                        CompanyId = companyId
                    });

            long newNumber =
                (maxNumber ?? 0) + 1;

            return $"FG-{newNumber:00000000}";
        }

        /// <summary>
        /// Null when the session holds no CompanyId, which every handler treats as the company
        /// being unknown.
        /// </summary>
        private int? GetCompanyId()
        {
            return HttpContext.Session.GetInt32("CompanyId");
        }

        /// <summary>
        /// Form model bound on POST. Its initializers give GET a date of today, a UOM of EA and a
        /// status of Draft.
        /// </summary>
        public class FinishedGoodInput
        {
            public long WorkOrderId { get; set; }

            public long? ProductionOrderId { get; set; }

            public long ProductItemId { get; set; }

            public long? ProductionLineId { get; set; }

            public DateTime ReceiptDate { get; set; } =
                DateTime.Today;

            public decimal PlannedQuantity { get; set; }

            public decimal ProducedQuantity { get; set; }

            public decimal RejectedQuantity { get; set; }

            /// <summary>
            /// Because of this default, the POST fallback to the work order's UOM applies only to a
            /// posted blank.
            /// </summary>
            public string UOM { get; set; } = "EA";

            public string Status { get; set; } = "Draft";

            /// <summary>
            /// Checked during model binding and surfaced through ModelState.IsValid in OnPostAsync.
            /// </summary>
            [MaxLength(
                100,
                ErrorMessage =
                "Description cannot exceed 100 characters.")]
            public string? Description { get; set; }
        }

        /// <summary>
        /// Row shape for work order queries; Dapper maps the selected columns by name. The nullable
        /// ids match columns that may be NULL.
        /// </summary>
        public class WorkOrderOption
        {
            public long WorkOrderId { get; set; }

            public string WorkOrderCode { get; set; }
                = string.Empty;

            public long ProductItemId { get; set; }

            public long? ProductionOrderId { get; set; }

            public long? ProductionLineId { get; set; }

            public decimal PlannedQuantity { get; set; }

            public string UOM { get; set; } = "EA";
        }

        /// <summary>
        /// Filled by the product query, whose column aliases supply these property names.
        /// </summary>
        public class ProductOption
        {
            public long ProductItemId { get; set; }

            public string ProductName { get; set; }
                = string.Empty;

            public string? SKU { get; set; }
        }
    }
}
