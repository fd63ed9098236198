/*
 * Serves a Razor page that creates a manufacturing work order under a chosen production order, for
 * the company id held in session. GET fills defaults and loads a dropdown of open production
 * orders, plus details of a preselected one. POST trims and validates the input, then in one SQL
 * transaction re-reads the production order, copies its planning values into the input, checks the
 * product and operation sequence, draws a numbered code under an application lock and inserts the
 * row. Every redisplay first calls ReloadDropdownsAsync, and both load helpers read from and write
 * to the bound WorkOrder property.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;


namespace TalriVan.Pages.Manufacturing.WorkOrders
{
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<CreateModel> _logger;


        /// <summary>
        /// [BindProperty] binds only on POST by default, so on GET WorkOrder holds its initializer
        /// defaults, which OnGetAsync then adjusts.
        /// </summary>
        [BindProperty]
        public WorkOrderInput WorkOrder { get; set; } = new();

        /// <summary>
        /// LoadProductionOrdersAsync replaces this whole list on each GET and on each redisplayed
        /// POST.
        /// </summary>
        public List<SelectListItem> ProductionOrders { get; set; }
            = new();


        public CreateModel(
            IConfiguration configuration,
            ILogger<CreateModel> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// Evaluated on every access: the B2BDB entry wins and DefaultConnection is the fallback.
        /// If neither exists, the InvalidOperationException is thrown where a connection is built,
        /// not when the page model is constructed.
        /// </summary>
        private string ConnectionString
            => _configuration.GetConnectionString("B2BDB")
               ?? _configuration.GetConnectionString("DefaultConnection")
               ?? throw new InvalidOperationException(
                   "B2BDB / DefaultConnection connection string was not found.");

        /// <summary>
        /// The Selected* values are display-only text set by LoadProductionOrderInformationAsync.
        /// They carry no [BindProperty], so a POST starts them as null.
        /// </summary>
        public string? SelectedProductName { get; set; }

        public string? SelectedProductSKU { get; set; }

        public string? SelectedProductionOrderCode { get; set; }

        public string? SelectedProductionLineName { get; set; }

        public string? SelectedBOMCode { get; set; }


        /// <summary>
        /// A missing session company sends the user to login before anything loads. The optional
        /// query value preselects an order only when positive: productionOrderId=15 sets
        /// WorkOrder.ProductionOrderId to 15, while 0 or a negative value is ignored.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(int? productionOrderId = null)
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // Defaults replace only empty or out-of-range values: the start date becomes today,
            // the priority 2 (MEDIUM in PriorityText) and the status DRAFT.
            if (WorkOrder.PlannedStartDate == null)
                WorkOrder.PlannedStartDate = DateTime.Today;

            if (WorkOrder.Priority <= 0)
                WorkOrder.Priority = 2;

            if (string.IsNullOrWhiteSpace(WorkOrder.Status))
                WorkOrder.Status = "DRAFT";

            if (productionOrderId.HasValue && productionOrderId.Value > 0)
                WorkOrder.ProductionOrderId = productionOrderId.Value;

            try
            {
                await LoadProductionOrdersAsync(companyId.Value);

                // Loading the details also overwrites product, line, BOM, quantity and UOM with
                // the order's values, and may set the end date from its due date.
                if (WorkOrder.ProductionOrderId.HasValue)
                    await LoadProductionOrderInformationAsync(companyId.Value);

                return Page();
            }
            catch (Exception ex)
            {
                // A load failure does not fail the request. The error is logged and shown as a
                // page-level model error, and the page renders with whatever was loaded before the
                // exception.
                _logger.LogError(
                    ex,
                    "Error loading Create Work Order page. CompanyId={CompanyId}",
                    companyId.Value);

                ModelState.AddModelError(
                    string.Empty,
                    "Unable to load Work Order information: " + ex.Message);

                return Page();
            }
        }


        /// <summary>
        /// Validation runs in two stages. The form attributes and the manual checks below only add
        /// to ModelState and do not touch the database; the database checks then run inside one
        /// transaction. Each early return rolls back and reloads the dropdowns, and only a
        /// successful insert commits and redirects to the index.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // Normalize text fields

            WorkOrder.OperationName = WorkOrder.OperationName?.Trim() ?? "";
            // Trimming comes before the required checks, so a name or UOM of only spaces becomes
            // empty and fails them; Description may stay null.
            WorkOrder.Description = WorkOrder.Description?.Trim();
            WorkOrder.UOM = WorkOrder.UOM?.Trim() ?? "";


            // Validation

            if (WorkOrder.ProductionOrderId == null || WorkOrder.ProductionOrderId <= 0)
            {
                // ProductItemId must be posted with a positive value even though the production
                // order's product replaces it later.
                ModelState.AddModelError(
                    "WorkOrder.ProductionOrderId",
                    "Production Order is required.");
            }

            if (WorkOrder.ProductItemId == null || WorkOrder.ProductItemId <= 0)
            {
                ModelState.AddModelError(
                    "WorkOrder.ProductItemId",
                    "Product is required.");
            }

            if (string.IsNullOrWhiteSpace(WorkOrder.OperationName))
            {
                ModelState.AddModelError(
                    "WorkOrder.OperationName",
                    "Operation name is required.");
            }

            // This overlaps the [Range] attribute on OperationSequence; either one alone leaves
            // ModelState invalid.
            if (WorkOrder.OperationSequence <= 0)
            {
                ModelState.AddModelError(
                    "WorkOrder.OperationSequence",
                    "Operation sequence must be greater than zero.");
            }

            if (WorkOrder.PlannedQuantity <= 0)
            {
                ModelState.AddModelError(
                    "WorkOrder.PlannedQuantity",
                    "Planned quantity must be greater than zero.");
            }

            if (string.IsNullOrWhiteSpace(WorkOrder.UOM))
            {
                ModelState.AddModelError(
                    "WorkOrder.UOM",
                    "UOM is required.");
            }

            // The dates are compared only when both are present. A start on the 5th with an end on
            // the 3rd fails, while a missing end date passes.
            if (WorkOrder.PlannedStartDate != null &&
                WorkOrder.PlannedEndDate != null &&
                WorkOrder.PlannedEndDate.Value <
                WorkOrder.PlannedStartDate.Value)
            {
                ModelState.AddModelError(
                    "WorkOrder.PlannedEndDate",
                    "Due date cannot be earlier than start date.");
            }

            // An out-of-range priority is reported and also reset to 2, so the redisplayed form
            // shows MEDIUM instead of the rejected value; 7, for example, becomes 2.
            if (WorkOrder.Priority < 1 ||
                WorkOrder.Priority > 4)
            {
                ModelState.AddModelError(
                    "WorkOrder.Priority",
                    "Priority must be between 1 and 4.");

                WorkOrder.Priority = 2;
            }

            if (string.IsNullOrWhiteSpace(WorkOrder.Status))
                WorkOrder.Status = "DRAFT";


            // Returning here means the transaction's connection is never opened.
            if (!ModelState.IsValid)
            {
                await ReloadDropdownsAsync(companyId.Value);
                return Page();
            }


            // This connection and its transaction are disposed on every path out of the method.
            // The load helpers open their own connections, outside this transaction.
            await using var con =
                new SqlConnection(ConnectionString);

            await con.OpenAsync();

            await using var tx =
                (SqlTransaction)await con.BeginTransactionAsync();


            try
            {
                // Validate Production Order

                const string productionOrderSql = """
                SELECT
                    ProductionOrderId,
                    ProductionOrderCode,
                    ProductItemId,
                    ProductionLineId,
                    BOMId,
                    PlannedQuantity,
                    UOM,
                    DueDate,
                    Status
                FROM dbo.ProductionOrders
                WHERE ProductionOrderId = @ProductionOrderId
                  AND CompanyId = @CompanyId
                  AND IsDeleted = 0;
                """;

                // The company and soft-delete filters make an order from another company, or a
                // deleted one, read as not found. That case is thrown and handled by the catch
                // below as a general failure.
                var productionOrder =
                    await con.QueryFirstOrDefaultAsync<ProductionOrderData>(
                        productionOrderSql,
                        new
                        {
                            ProductionOrderId = WorkOrder.ProductionOrderId.Value,
                            CompanyId = companyId.Value
                        },
                        transaction: tx);

                if (productionOrder == null)
                {
                    throw new InvalidOperationException(
                        "Selected Production Order was not found.");
                }

                // Only a COMPLETED status is rejected here, ignoring case and surrounding spaces.
                // Any other status passes this check, including statuses the dropdown does not
                // list.
                if (string.Equals(
                        productionOrder.Status?.Trim(),
                        "COMPLETED",
                        StringComparison.OrdinalIgnoreCase))
                {
                    ModelState.AddModelError(
                        "WorkOrder.ProductionOrderId",
                        "A completed Production Order cannot be used to create a new Work Order.");

                    // Nothing has been written yet; the explicit rollback ends the transaction
                    // before the page is redisplayed.
                    await tx.RollbackAsync();
                    await ReloadDropdownsAsync(companyId.Value);
                    return Page();
                }

                // Auto-fill planning values from Production Order

                WorkOrder.ProductItemId =
                    productionOrder.ProductItemId;

                // The order's stored values replace whatever was posted for product, line, BOM,
                // quantity and UOM, so the inserted row carries the order's values.
                WorkOrder.ProductionLineId =
                    productionOrder.ProductionLineId;

                WorkOrder.BOMId =
                    productionOrder.BOMId;

                // The posted quantity and UOM were validated above but are replaced here by the
                // order's own values.
                WorkOrder.PlannedQuantity =
                    productionOrder.PlannedQuantity;

                WorkOrder.UOM =
                    productionOrder.UOM;


                // Validate product

                const string productSql = """
                SELECT COUNT(1)
                FROM dbo.Items
                WHERE ItemId = @ProductItemId
                  AND CompanyId = @CompanyId;
                """;

                // Counts matching items in the same company; a count of 0 throws into the catch.
                var productExists =
                    await con.ExecuteScalarAsync<int>(
                        productSql,
                        new
                        {
                            ProductItemId = WorkOrder.ProductItemId.Value,
                            CompanyId = companyId.Value
                        },
                        transaction: tx);

                if (productExists == 0)
                    throw new InvalidOperationException(
                        "Selected product was not found.");


                // Duplicate operation check
                // Multiple operations are allowed.
                // Only the exact same Production Order + Sequence is blocked.

                const string duplicateOperationSql = """
                SELECT COUNT(1)
                FROM dbo.WorkOrders WITH (UPDLOCK, HOLDLOCK)
                WHERE CompanyId = @CompanyId
                  AND ProductionOrderId = @ProductionOrderId
                  AND OperationSequence = @OperationSequence
                  AND IsDeleted = 0;
                """;

                // UPDLOCK with HOLDLOCK keeps a key-range lock on the matched range until the
                // transaction ends. A concurrent create for the same order and sequence therefore
                // waits here, instead of both requests seeing a count of zero.
                var duplicateOperationCount =
                    await con.ExecuteScalarAsync<int>(
                        duplicateOperationSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            ProductionOrderId = WorkOrder.ProductionOrderId.Value,
                            WorkOrder.OperationSequence
                        },
                        transaction: tx);

                // Sequences are unique per production order among non-deleted rows. Sequences 10
                // and 20 can coexist, but a second 10 is refused.
                if (duplicateOperationCount > 0)
                {
                    ModelState.AddModelError(
                        "WorkOrder.OperationSequence",
                        "A Work Order already exists for this operation sequence in the selected Production Order.");

                    await tx.RollbackAsync();
                    await ReloadDropdownsAsync(companyId.Value);
                    return Page();
                }


                // Generate Work Order code safely

                const string lockSql = """
                DECLARE @Result INT;

                EXEC @Result = sp_getapplock
                    @Resource = 'B2BDB_WorkOrderCode_Generation',
                    @LockMode = 'Exclusive',
                    @LockOwner = 'Transaction',
                    @LockTimeout = 10000;

                SELECT @Result;
                """;

                // With LockOwner 'Transaction', sp_getapplock holds the named exclusive lock until
                // commit or rollback, so code generation runs one request at a time. It waits up
                // to 10000 ms.
                var lockResult =
                    await con.ExecuteScalarAsync<int>(
                        lockSql,
                        transaction: tx);

                // sp_getapplock returns 0 or 1 when the lock is granted and a negative value on
                // timeout, deadlock or error, so any negative result aborts through the catch.
                if (lockResult < 0)
                    throw new InvalidOperationException(
                        "Unable to acquire Work Order code generation lock.");

                // The database sequence supplies the number. Sequence values are not handed back
                // on rollback, so a failed create can leave a gap in the codes.
                const string nextCodeSql = """
                SELECT NEXT VALUE FOR Seq_WorkOrderCode
                """;

                var generatedCodeNumber =
                    await con.ExecuteScalarAsync<int>(
                        nextCodeSql,
                        transaction: tx);

                // D8 pads the number to eight digits, so 42 becomes WO-00000042; a number with
                // more than eight digits is written in full.
                var workOrderCode =
                    $"WO-{generatedCodeNumber:D8}";

                const string codeExistsSql = """
                SELECT COUNT(1)
                FROM dbo.WorkOrders WITH (UPDLOCK, HOLDLOCK)
                WHERE WorkOrderCode = @WorkOrderCode;
                """;

                // This query has no CompanyId filter, so the code is checked across all companies.
                // A match throws; the code does not retry with another number.
                var codeCount =
                    await con.ExecuteScalarAsync<int>(
                        codeExistsSql,
                        new
                        {
                            WorkOrderCode = workOrderCode
                        },
                        transaction: tx);

                if (codeCount > 0)
                    throw new InvalidOperationException(
                        $"Work Order code {workOrderCode} already exists.");


                // Insert Work Order

                const string insertSql = """
                INSERT INTO dbo.WorkOrders
                (
                    CompanyId,
                    WorkOrderCode,
                    ProductionOrderId,
                    ProductItemId,
                    ProductionLineId,
                    BOMId,
                    OperationSequence,
                    OperationName,
                    PlannedQuantity,
                    UOM,
                    PlannedStartDate,
                    PlannedEndDate,
                    Status,
                    Priority,
                    Description,
                    IsActive,
                    IsDeleted,
                    CreatedAt
                )
                VALUES
                (
                    @CompanyId,
                    @WorkOrderCode,
                    @ProductionOrderId,
                    @ProductItemId,
                    @ProductionLineId,
                    @BOMId,
                    @OperationSequence,
                    @OperationName,
                    @PlannedQuantity,
                    @UOM,
                    @PlannedStartDate,
                    @PlannedEndDate,
                    @Status,
                    @Priority,
                    @Description,
                    1,
                    0,
                    SYSUTCDATETIME()
                );
                """;

                // Priority is stored as its text label from PriorityText, not as the number, so 3
                // is stored as HIGH. IsActive, IsDeleted and CreatedAt (UTC) are set in the SQL
                // itself.
                await con.ExecuteAsync(
                    insertSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        WorkOrderCode = workOrderCode,
                        ProductionOrderId = WorkOrder.ProductionOrderId.Value,
                        ProductItemId = WorkOrder.ProductItemId.Value,
                        WorkOrder.ProductionLineId,
                        WorkOrder.BOMId,
                        WorkOrder.OperationSequence,
                        WorkOrder.OperationName,
                        WorkOrder.PlannedQuantity,
                        WorkOrder.UOM,
                        WorkOrder.PlannedStartDate,
                        WorkOrder.PlannedEndDate,
                        Status = WorkOrder.Status,
                        Priority = WorkOrder.PriorityText,
                        WorkOrder.Description
                    },
                    transaction: tx);

                // Committing also releases the application lock and the range locks taken above.
                await tx.CommitAsync();


                // TempData carries the message across the redirect to the index page.
                TempData["Success"] =
                    $"Work Order {workOrderCode} created successfully.";

                return RedirectToPage(
                    "/Manufacturing/WorkOrders/Index");
            }
            catch (Exception ex)
            {
                // The rollback is wrapped because the transaction may already be finished or the
                // connection broken. A rollback failure must not replace the original exception,
                // which is logged below.
                try
                {
                    await tx.RollbackAsync();
                }
                catch
                {
                }

                _logger.LogError(
                    ex,
                    "Error creating Manufacturing Work Order. CompanyId={CompanyId}",
                    companyId.Value);

                // Every failure inside the transaction, including the not-found cases thrown
                // above, reaches the user as this page-level error with the exception text.
                ModelState.AddModelError(
                    string.Empty,
                    "Unable to create Work Order: " + ex.Message);

                await ReloadDropdownsAsync(companyId.Value);
                return Page();
            }
        }


        /// <summary>
        /// Runs before every redisplay in OnPostAsync. The detail step overwrites product, line,
        /// BOM, quantity and UOM in WorkOrder with the order's stored values.
        /// </summary>
        private async Task ReloadDropdownsAsync(int companyId)
        {
            await LoadProductionOrdersAsync(companyId);

            if (WorkOrder.ProductionOrderId.HasValue)
                await LoadProductionOrderInformationAsync(companyId);
        }


        /// <summary>
        /// Rebuilds ProductionOrders on each call. The connection is not opened here; Dapper opens
        /// and closes it around the query.
        /// </summary>
        private async Task LoadProductionOrdersAsync(int companyId)
        {
            await using var con =
                new SqlConnection(ConnectionString);

            // Lists only the company's non-deleted orders whose status, after trimming and
            // upper-casing (null counts as empty), is RELEASED or INPROGRESS. The inner join also
            // drops orders whose product item is missing, and the newest id comes first.
            const string sql = """
            SELECT
                PO.ProductionOrderId,
                PO.ProductionOrderCode,
                PO.ProductItemId,
                I.ItemName AS ProductName,
                I.SKU AS ProductSKU,
                PO.PlannedQuantity,
                PO.UOM,
                PO.OrderDate,
                PO.DueDate,
                PO.Status
            FROM dbo.ProductionOrders PO

            INNER JOIN dbo.Items I
                ON I.ItemId = PO.ProductItemId
               AND I.CompanyId = PO.CompanyId

            WHERE PO.CompanyId = @CompanyId
              AND PO.IsDeleted = 0
            AND UPPER(LTRIM(RTRIM(ISNULL(PO.Status, '')))) IN
            (
                'RELEASED',
                'INPROGRESS'
            )

            ORDER BY
                PO.ProductionOrderId DESC;
            """;

            var data =
                await con.QueryAsync<ProductionOrderOption>(
                    sql,
                    new
                    {
                        CompanyId = companyId
                    });


            ProductionOrders =
                data.Select(x =>
                {
                    var item = new SelectListItem
                    {
                        Value =
                            x.ProductionOrderId.ToString()
                    };

                    // The display text joins code, product name and an optional SKU in
                    // parentheses: code P1, name Bolt and SKU B-2 show as "P1 - Bolt (B-2)", and a
                    // blank SKU drops the parentheses.
                    item.Text =
                        x.ProductionOrderCode +
                        " - " +
                        x.ProductName +
                        (string.IsNullOrWhiteSpace(x.ProductSKU)
                            ? ""
                            : " (" + x.ProductSKU + ")");

                    // Marks the currently chosen order so the dropdown keeps its selection after a
                    // redisplay.
                    item.Selected =
                        WorkOrder.ProductionOrderId == x.ProductionOrderId;

                    return item;
                })
                .ToList();
        }


        /// <summary>
        /// Needs WorkOrder.ProductionOrderId to have a value, which both callers check first. If no
        /// row comes back (another company, deleted, or missing item), nothing changes and the
        /// Selected* texts stay null.
        /// </summary>
        private async Task LoadProductionOrderInformationAsync(
            int companyId)
        {
            await using var con =
                new SqlConnection(ConnectionString);

            // The left joins keep the order when its line or BOM is absent and leave those names
            // null. Status is not filtered, so a completed order still loads its details.
            const string sql = """
            SELECT
                PO.ProductionOrderId,
                PO.ProductionOrderCode,
                PO.ProductItemId,

                I.ItemName AS ProductName,
                I.SKU AS ProductSKU,

                PO.ProductionLineId,
                PL.ProductionLineName,

                PO.BOMId,
                B.BOMCode,
                B.BOMVersion,

                PO.PlannedQuantity,
                PO.UOM,
                PO.DueDate,
                PO.Status

            FROM dbo.ProductionOrders PO

            INNER JOIN dbo.Items I
                ON I.ItemId = PO.ProductItemId
               AND I.CompanyId = PO.CompanyId

            LEFT JOIN dbo.ProductionLines PL
                ON PL.ProductionLineId = PO.ProductionLineId
               AND PL.CompanyId = PO.CompanyId

            LEFT JOIN dbo.BOMs B
                ON B.BOMId = PO.BOMId
               AND B.CompanyId = PO.CompanyId

            WHERE PO.ProductionOrderId = @ProductionOrderId
              AND PO.CompanyId = @CompanyId
              AND PO.IsDeleted = 0;
            """;

            var selectedOrder =
                await con.QueryFirstOrDefaultAsync<ProductionOrderData>(
                    sql,
                    new
                    {
                        ProductionOrderId =
                            WorkOrder.ProductionOrderId.Value,
                        CompanyId = companyId
                    });

            if (selectedOrder != null)
            {
                SelectedProductionOrderCode =
                    selectedOrder.ProductionOrderCode;

                SelectedProductName =
                    selectedOrder.ProductName;

                SelectedProductSKU =
                    selectedOrder.ProductSKU;

                SelectedProductionLineName =
                    selectedOrder.ProductionLineName;

                // Built only when a BOM code exists; code B1 with version 3 shows as "B1 - Version
                // 3".
                if (!string.IsNullOrWhiteSpace(selectedOrder.BOMCode))
                {
                    SelectedBOMCode =
                        selectedOrder.BOMCode +
                        " - Version " +
                        selectedOrder.BOMVersion;
                }


                // These overwrite the bound input. On GET the form starts with the order's values,
                // and on a redisplayed POST any posted values for these fields are replaced.
                WorkOrder.ProductItemId =
                    selectedOrder.ProductItemId;

                WorkOrder.ProductionLineId =
                    selectedOrder.ProductionLineId;

                WorkOrder.BOMId =
                    selectedOrder.BOMId;

                WorkOrder.PlannedQuantity =
                    selectedOrder.PlannedQuantity;

                WorkOrder.UOM =
                    selectedOrder.UOM;


                // The due date fills the end date only when none was entered, and its time part is
                // dropped; an entered end date is kept.
                if (WorkOrder.PlannedEndDate == null &&
                    selectedOrder.DueDate != null)
                {
                    WorkOrder.PlannedEndDate =
                        selectedOrder.DueDate.Value.Date;
                }
            }
        }


        /// <summary>
        /// Form model bound from the page. Its attributes are checked during model binding and feed
        /// ModelState.IsValid together with the manual checks in OnPostAsync.
        /// </summary>
        public class WorkOrderInput
        {
            public int? ProductionOrderId { get; set; }

            public int? ProductItemId { get; set; }

            public int? ProductionLineId { get; set; }

            public int? BOMId { get; set; }

            /// <summary>
            /// Only this attribute enforces the upper bound of 99999; the manual check in
            /// OnPostAsync rejects only values of zero or below.
            /// </summary>
            [Range(1, 99999,
                ErrorMessage =
                    "Sequence must be between 1 and 99999.")]
            public int OperationSequence { get; set; } = 1;

            [MaxLength(30,
                ErrorMessage =
                    "Operation Name cannot exceed 30 characters.")]
            public string OperationName { get; set; } = "";

            public decimal PlannedQuantity { get; set; }

            public string UOM { get; set; } = "EA";

            public DateTime? PlannedStartDate { get; set; }

            public DateTime? PlannedEndDate { get; set; }

            public string Status { get; set; } = "DRAFT";

            public int Priority { get; set; } = 2;

            [MaxLength(100,
                ErrorMessage =
                    "Description cannot exceed 100 characters.")]
            public string? Description { get; set; }

            /// <summary>
            /// Maps 1 to 4 to the stored label. Any other number falls back to MEDIUM, which
            /// matches the reset to 2 in OnPostAsync.
            /// </summary>
            public string PriorityText =>
                Priority switch
                {
                    1 => "LOW",
                    2 => "MEDIUM",
                    3 => "HIGH",
                    4 => "URGENT",
                    _ => "MEDIUM"
                };
        }


        /// <summary>
        /// Row shape for the dropdown query. Dapper maps columns by name, so ProductName and
        /// ProductSKU depend on the aliases in that SQL.
        /// </summary>
        public class ProductionOrderOption
        {
            public int ProductionOrderId { get; set; }

            public int ProductItemId { get; set; }

            public string ProductionOrderCode { get; set; } = "";

            public string ProductName { get; set; } = "";

            public string? ProductSKU { get; set; }

            public decimal PlannedQuantity { get; set; }

            public string UOM { get; set; } = "EA";

            public DateTime OrderDate { get; set; }

            public DateTime? DueDate { get; set; }

            public string? Status { get; set; }
        }


        /// <summary>
        /// Used by both the POST's plain order query and the detail query. The POST query selects
        /// no name columns, so ProductName, ProductionLineName, BOMCode and BOMVersion stay null
        /// there.
        /// </summary>
        public class ProductionOrderData
        {
            public int ProductionOrderId { get; set; }

            public int ProductItemId { get; set; }

            public string ProductionOrderCode { get; set; } = "";

            public string? ProductName { get; set; }

            public string? ProductSKU { get; set; }

            public int? ProductionLineId { get; set; }

            public string? ProductionLineName { get; set; }

            public int? BOMId { get; set; }

            public string? BOMCode { get; set; }

            public string? BOMVersion { get; set; }

            public decimal PlannedQuantity { get; set; }

            public string UOM { get; set; } = "EA";

            public DateTime? DueDate { get; set; }

            public string? Status { get; set; }
        }


        public class ProductOption
        {
            public int ItemId { get; set; }

            public string ItemName { get; set; } = "";

            public string? SKU { get; set; }

            public string? UnitOfMeasure { get; set; }
        }


        public class ProductionLineOption
        {
            public int ProductionLineId { get; set; }

            public string ProductionLineName { get; set; } = "";
        }


        /// <summary>
        /// BOMVersion is text, as it is in ProductionOrderData, where the detail view builds "Code
        /// - Version x" from it.
        /// </summary>
        public class BOMOption
        {
            public int BOMId { get; set; }

            public string BOMCode { get; set; } = "";

            public string BOMVersion { get; set; } = "";

            public int ProductItemId { get; set; }

            public string? ProductName { get; set; }

            public DateTime? EffectiveFrom { get; set; }
        }
    }
}
