/*
 * Serves a page for editing one work order that belongs to the company stored in session, backed
 * by SQL Server through Dapper. The GET handler reads the row and turns its text Status and
 * Priority into the form's values through NormalizeStatus and PriorityToNumber. It then fills the
 * production order list on the same connection. The POST handler trims and validates the bound
 * WorkOrder, and on failure reloads that list and redisplays the page. When input is valid, one
 * transaction confirms the work order exists for the company, copies item, line, BOM, quantity and
 * UOM from the chosen production order, and rejects a duplicate operation sequence. It then
 * updates the row, cancels the parent production order when the status is CANCELLED, and commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Dapper;

namespace TalriVan.Pages.Manufacturing.WorkOrders
{
    /// <summary>
    /// Both handlers share the WorkOrder property: GET fills it from the database, and POST
    /// receives it from the form, rewrites several fields and saves it. Every query is limited to
    /// the session's CompanyId and to rows with IsDeleted = 0.
    /// </summary>
    public class EditModel : PageModel
    {
        // -----------------------------------------------------------------
        // Private Fields
        // -----------------------------------------------------------------

        private readonly IConfiguration _configuration;
        /// <summary>
        /// Written to only from the two catch blocks, with the work order id and company id as
        /// structured values.
        /// </summary>
        private readonly ILogger<EditModel> _logger;

        // -----------------------------------------------------------------
        // View Models
        // -----------------------------------------------------------------

        // This model is bound directly from the Razor edit form.
        //
        // Keep property names identical to hidden input names.
        //
        // Example:
        //
        // asp-for="WorkOrder.WorkOrderId"
        // asp-for="WorkOrder.ProductionOrderId"
        // asp-for="WorkOrder.PlannedQuantity"
        //
        public class WorkOrderEditModel
        {
            /// <summary>
            /// Must be positive on post. A value of zero or less adds a model-level error before
            /// any database access.
            /// </summary>
            public long WorkOrderId { get; set; }
            public string WorkOrderCode { get; set; } = "";

            /// <summary>
            /// Nullable so an unselected production order binds as null, which validation reports
            /// as required.
            /// </summary>
            public int? ProductionOrderId { get; set; }

            /// <summary>
            /// Checked for a positive value on post, then replaced by the chosen production order's
            /// item before the update, so the posted value is never saved.
            /// </summary>
            public long? ProductItemId { get; set; }
            /// <summary>
            /// Like BOMId below, replaced on save by the production order's value, which may be
            /// null.
            /// </summary>
            public int? ProductionLineId { get; set; }
            public int? BOMId { get; set; }

            /// <summary>
            /// Must be greater than zero. It must also be unique among non-deleted work orders of
            /// the same company and production order, excluding this one.
            /// </summary>
            public int OperationSequence { get; set; } = 1;

            public string OperationName { get; set; } = "";

            /// <summary>
            /// Validated as greater than zero on post, but the saved quantity is always the
            /// production order's PlannedQuantity.
            /// </summary>
            public decimal PlannedQuantity { get; set; }

            /// <summary>
            /// The "EA" default applies only to a fresh instance. On load it becomes the stored UOM
            /// or an empty string, and on save the production order's UOM.
            /// </summary>
            public string UOM { get; set; } = "EA";

            /// <summary>
            /// Both dates are optional. The end-before-start check runs only when both have values,
            /// and equal dates pass.
            /// </summary>
            public DateTime? PlannedStartDate { get; set; }
            public DateTime? PlannedEndDate { get; set; }

            // OPEN / ASSIGNED / IN_PROGRESS / COMPLETED / CANCELLED
            public string Status { get; set; } = "OPEN";

            // 1 = Low, 2 = Medium, 3 = High, 4 = Urgent
            public int Priority { get; set; } = 2;

            /// <summary>
            /// Trimmed on post. Null stays null, and whitespace-only becomes an empty string.
            /// </summary>
            public string? Description { get; set; }
        }

        // Used when SQL maps Status and Priority as text.
        private class WorkOrderDbModel
        {
            /// <summary>
            /// Row shape for the GET query. Nullable text columns here are turned into non-null
            /// form values in OnGetAsync.
            /// </summary>
            public long WorkOrderId { get; set; }
            public string WorkOrderCode { get; set; } = "";

            /// <summary>
            /// Non-nullable here and copied into the form's nullable int.
            /// </summary>
            public int ProductionOrderId { get; set; }

            /// <summary>
            /// Read as long and assigned to the form's long? field.
            /// </summary>
            public long ProductItemId { get; set; }

            public int? ProductionLineId { get; set; }
            public int? BOMId { get; set; }

            public int OperationSequence { get; set; }
            /// <summary>
            /// A null database value becomes an empty string in the form.
            /// </summary>
            public string? OperationName { get; set; }

            public decimal PlannedQuantity { get; set; }
            /// <summary>
            /// A null UOM becomes an empty string on load rather than the form's "EA" default.
            /// </summary>
            public string? UOM { get; set; }

            public DateTime? PlannedStartDate { get; set; }
            public DateTime? PlannedEndDate { get; set; }

            // DATABASE VALUES:
            // OPEN / ASSIGNED / IN_PROGRESS / COMPLETED / CANCELLED
            public string? Status { get; set; }

            // DATABASE VALUES:
            // LOW / NORMAL / MEDIUM / HIGH / URGENT
            public string? Priority { get; set; }

            /// <summary>
            /// Copied unchanged, null included.
            /// </summary>
            public string? Description { get; set; }
        }

        /// <summary>
        /// Row read inside the post transaction to confirm the work order exists for the company.
        /// After that read, only WorkOrderCode is used, in the success message.
        /// </summary>
        private class CurrentWorkOrder
        {
            public long WorkOrderId { get; set; }

            public string WorkOrderCode { get; set; } = "";

            // WorkOrders.ProductionOrderId is NOT NULL in our DB.
            public int ProductionOrderId { get; set; }
        }

        /// <summary>
        /// The chosen production order, read inside the post transaction. Its item, line, BOM,
        /// quantity and UOM overwrite the posted values before the update.
        /// </summary>
        private class ProductionOrderData
        {
            // ProductionOrders.ProductionOrderId is INT.
            public int ProductionOrderId { get; set; }

            /// <summary>
            /// Read as int and widened implicitly when assigned to the form's long? ProductItemId.
            /// </summary>
            public int ProductItemId { get; set; }

            public int? ProductionLineId { get; set; }

            public int? BOMId { get; set; }

            public decimal PlannedQuantity { get; set; }

            /// <summary>
            /// Null becomes an empty string when copied to the work order.
            /// </summary>
            public string? UOM { get; set; }

            public DateTime? DueDate { get; set; }

            public string? Status { get; set; }
        }

        /// <summary>
        /// One selectable production order, with display names from joined tables so the page can
        /// show product, line and BOM beside each id.
        /// </summary>
        public class ProductionOrderOption
        {
            public int ProductionOrderId { get; set; }

            public string ProductionOrderCode { get; set; } = "";

            public long ProductItemId { get; set; }
            /// <summary>
            /// Comes from an INNER JOIN, so a production order with no matching item in the same
            /// company does not appear in the list.
            /// </summary>
            public string ProductName { get; set; } = "";
            public string? ProductSKU { get; set; }

            /// <summary>
            /// Line and BOM columns are nullable because they come from LEFT JOINs, which yield
            /// nulls when no match exists.
            /// </summary>
            public int? ProductionLineId { get; set; }
            public string? ProductionLineName { get; set; }

            public int? BOMId { get; set; }
            public string? BOMCode { get; set; }
            public string? BOMVersion { get; set; }

            public decimal PlannedQuantity { get; set; }
            public string? UOM { get; set; }
        }

        /// <summary>
        /// Without SupportsGet, BindProperty binds only on POST, so OnGetAsync fills this property
        /// by hand.
        /// </summary>
        [BindProperty]
        public WorkOrderEditModel WorkOrder { get; set; } = new();

        /// <summary>
        /// Not bound and not kept between requests. Every path that renders the page must refill
        /// it, or the selector is empty.
        /// </summary>
        public List<ProductionOrderOption> ProductionOrders { get; set; } = new();

        // -----------------------------------------------------------------
        // Constructor
        // -----------------------------------------------------------------

        public EditModel(
            IConfiguration configuration,
            ILogger<EditModel> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        // -----------------------------------------------------------------
        // Connection String
        // -----------------------------------------------------------------

        private string ConnectionString
        {
            get
            {
                // Evaluated on each access. "B2BDB" is used when present, otherwise
                // "DefaultConnection", and if both are null an InvalidOperationException is
                // thrown.
                return
                    _configuration.GetConnectionString("B2BDB")
                    ?? _configuration.GetConnectionString("DefaultConnection")
                    ?? throw new InvalidOperationException(
                        "B2BDB / DefaultConnection connection string was not found.");
            }
        }

        // -----------------------------------------------------------------
        // OnGet - Load existing Work Order
        // -----------------------------------------------------------------

        public async Task<IActionResult> OnGetAsync(long id)
        {
            // With no CompanyId in session the user is sent to login before any query runs.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // Non-positive ids skip the database entirely.
            if (id <= 0)
            {
                return RedirectToPage("./Index");
            }

            try
            {
                // Disposed when the method ends, after LoadProductionOrdersAsync has also used it.
                await using var con = new SqlConnection(ConnectionString);

                await con.OpenAsync();

                // Filtering on CompanyId and IsDeleted makes another company's work order, or a
                // soft-deleted one, look the same as a missing id.
                var data = await con.QueryFirstOrDefaultAsync<WorkOrderDbModel>(@"
SELECT
    WO.WorkOrderId,
    WO.WorkOrderCode,
    WO.ProductionOrderId,
    WO.ProductItemId,
    WO.ProductionLineId,
    WO.BOMId,
    WO.OperationSequence,
    WO.OperationName,
    WO.PlannedQuantity,
    WO.UOM,
    WO.PlannedStartDate,
    WO.PlannedEndDate,
    WO.Status,
    WO.Priority,
    WO.Description
FROM dbo.WorkOrders WO
WHERE WO.WorkOrderId = @WorkOrderId
  AND WO.CompanyId = @CompanyId
  AND WO.IsDeleted = 0;
",
                    new
                    {
                        WorkOrderId = id,
                        CompanyId = companyId.Value
                    });

                // TempData is used because the message must survive the redirect.
                if (data == null)
                {
                    TempData["ErrorMessage"] = "Work Order not found.";
                    return RedirectToPage("./Index");
                }

                WorkOrder.WorkOrderId = data.WorkOrderId;
                WorkOrder.WorkOrderCode = data.WorkOrderCode;
                WorkOrder.ProductionOrderId = data.ProductionOrderId;
                WorkOrder.ProductItemId = data.ProductItemId;
                WorkOrder.ProductionLineId = data.ProductionLineId;
                WorkOrder.BOMId = data.BOMId;
                WorkOrder.OperationSequence = data.OperationSequence;
                WorkOrder.OperationName = data.OperationName ?? "";
                WorkOrder.PlannedQuantity = data.PlannedQuantity;
                WorkOrder.UOM = data.UOM ?? "";
                WorkOrder.PlannedStartDate = data.PlannedStartDate;
                WorkOrder.PlannedEndDate = data.PlannedEndDate;
                // For example, " in progress " becomes "IN_PROGRESS" and "DRAFT" becomes "OPEN",
                // so the form only ever sees the five known statuses.
                WorkOrder.Status = NormalizeStatus(data.Status);
                // For example, "NORMAL" and "MEDIUM" both load as 2, and a later save writes 2
                // back as "MEDIUM".
                WorkOrder.Priority = PriorityToNumber(data.Priority);
                WorkOrder.Description = data.Description;

                // Reuses the open connection rather than opening a second one.
                await LoadProductionOrdersAsync(con, companyId.Value);

                return Page();
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Error loading Work Order {WorkOrderId}. CompanyId={CompanyId}",
                    id,
                    companyId.Value);

                // The page is rendered rather than redirected. WorkOrder holds whatever was copied
                // before the failure, and ProductionOrders may still be empty.
                ModelState.AddModelError(
                    string.Empty,
                    "Unable to load Work Order: " + ex.Message);

                return Page();
            }
        }

        // -----------------------------------------------------------------
        // OnPost - Update Work Order
        // -----------------------------------------------------------------

        public async Task<IActionResult> OnPostAsync()
        {
            // Same session check as GET, repeated because a post can arrive after the session has
            // lost CompanyId.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // -------------------------------------------------------------
            // Clean text values.
            // -------------------------------------------------------------

            WorkOrder.WorkOrderCode = WorkOrder.WorkOrderCode?.Trim() ?? "";
            // Trimming happens before validation, so the required checks and the saved values both
            // use the trimmed text.
            WorkOrder.OperationName = WorkOrder.OperationName?.Trim() ?? "";
            WorkOrder.UOM = WorkOrder.UOM?.Trim() ?? "";
            WorkOrder.Description = WorkOrder.Description?.Trim();

            // -------------------------------------------------------------
            // Server-side validation.
            // -------------------------------------------------------------

            if (WorkOrder.WorkOrderId <= 0)
            {
                // An empty key puts the error in the page-level summary instead of under a field.
                ModelState.AddModelError("", "Invalid Work Order.");
            }

            // An id that is missing or zero is rejected here. Later code relies on this when it
            // reads ProductionOrderId.Value without a null check.
            if (!WorkOrder.ProductionOrderId.HasValue || WorkOrder.ProductionOrderId.Value <= 0)
            {
                ModelState.AddModelError(
                    "WorkOrder.ProductionOrderId",
                    "Production Order is required.");
            }

            if (!WorkOrder.ProductItemId.HasValue || WorkOrder.ProductItemId.Value <= 0)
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

            // Besides the error, the value is reset to 2 so the redisplayed form shows a valid
            // priority. The error still blocks saving.
            if (WorkOrder.Priority < 1 || WorkOrder.Priority > 4)
            {
                ModelState.AddModelError(
                    "WorkOrder.Priority",
                    "Priority must be between 1 and 4.");

                WorkOrder.Priority = 2;
            }

            if (WorkOrder.PlannedStartDate.HasValue &&
                WorkOrder.PlannedEndDate.HasValue &&
                WorkOrder.PlannedEndDate.Value < WorkOrder.PlannedStartDate.Value)
            {
                ModelState.AddModelError(
                    "WorkOrder.PlannedEndDate",
                    "End date cannot be earlier than start date.");
            }

            // Blank becomes "OPEN" here. NormalizeStatus would give the same result at save time.
            if (string.IsNullOrWhiteSpace(WorkOrder.Status))
            {
                WorkOrder.Status = "OPEN";
            }

            // No connection is open yet, so LoadAllDropdownsAsync opens its own to refill the
            // list.
            if (!ModelState.IsValid)
            {
                await LoadAllDropdownsAsync(companyId.Value);
                return Page();
            }

            // The connection and transaction live until the method returns. SqlClient requires
            // every command on a connection with a pending transaction to be given that
            // transaction, which is why each call below passes it.
            await using var con = new SqlConnection(ConnectionString);
            await con.OpenAsync();

            // Dapper's async calls accept the transaction as a SqlTransaction, hence the cast.
            await using var transaction = (SqlTransaction)await con.BeginTransactionAsync();

            try
            {
                // ---------------------------------------------------------
                // Confirm that the edited Work Order belongs to this company.
                // ---------------------------------------------------------

                var currentWorkOrder = await con.QueryFirstOrDefaultAsync<CurrentWorkOrder>(@"
SELECT
    WorkOrderId,
    WorkOrderCode,
    ProductionOrderId
FROM dbo.WorkOrders
WHERE WorkOrderId = @WorkOrderId
  AND CompanyId = @CompanyId
  AND IsDeleted = 0;
",
                    new
                    {
                        WorkOrderId = WorkOrder.WorkOrderId,
                        CompanyId = companyId.Value
                    },
                    transaction);

                // Throwing sends control to the catch block, which rolls back and shows the
                // message on the page.
                if (currentWorkOrder is null)
                {
                    throw new InvalidOperationException("Work Order was not found.");
                }

                // ---------------------------------------------------------
                // Get selected Production Order and copy its values.
                //
                // Why this is needed:
                // - The Work Order is operation-level.
                // - The Production Order is batch/plan-level.
                // - The Production Order already knows the item, line, BOM, UOM.
                // ---------------------------------------------------------

                var productionOrder = await con.QueryFirstOrDefaultAsync<ProductionOrderData>(@"
SELECT
    ProductionOrderId,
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
",
                    new
                    {
                        ProductionOrderId = WorkOrder.ProductionOrderId.Value,
                        CompanyId = companyId.Value
                    },
                    transaction);

                // Scoped to the company, so a production order id from another company is treated
                // as not found.
                if (productionOrder is null)
                {
                    throw new InvalidOperationException("Selected Production Order was not found.");
                }

                // These copies make the work order carry the production order's current values.
                // The item, quantity and UOM posted from the form are never saved, even though
                // they were validated.
                WorkOrder.ProductItemId = productionOrder.ProductItemId;
                WorkOrder.ProductionLineId = productionOrder.ProductionLineId;
                WorkOrder.BOMId = productionOrder.BOMId;
                WorkOrder.PlannedQuantity = productionOrder.PlannedQuantity;
                // UOM validation ran on the posted value, so an empty string can still be saved
                // here when the production order's UOM is null.
                WorkOrder.UOM = productionOrder.UOM ?? "";

                // ---------------------------------------------------------
                // Prevent duplicate operation sequence inside same Production Order.
                // ---------------------------------------------------------

                var duplicateSequenceCount = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM dbo.WorkOrders
WHERE CompanyId = @CompanyId
  AND ProductionOrderId = @ProductionOrderId
  AND OperationSequence = @OperationSequence
  AND WorkOrderId <> @WorkOrderId
  AND IsDeleted = 0;
",
                    new
                    {
                        CompanyId = companyId.Value,
                        ProductionOrderId = WorkOrder.ProductionOrderId.Value,
                        OperationSequence = WorkOrder.OperationSequence,
                        WorkOrderId = WorkOrder.WorkOrderId
                    },
                    transaction);

                if (duplicateSequenceCount > 0)
                {
                    ModelState.AddModelError(
                        "WorkOrder.OperationSequence",
                        "A Work Order already exists for this operation sequence in the selected Production Order.");

                    // Rolled back explicitly because this path returns the page instead of
                    // throwing into the catch block.
                    await transaction.RollbackAsync();

                    // The dropdowns are reloaded on a new connection while the transaction's
                    // connection is still open.
                    await LoadAllDropdownsAsync(companyId.Value);
                    return Page();
                }

                // May be null, and Dapper then sends NULL for UpdatedBy.
                var updatedByUserId = HttpContext.Session.GetInt32("UserId");

                // Repeats the company and IsDeleted filters, and the database sets UpdatedAt in
                // UTC.
                var affected = await con.ExecuteAsync(@"
UPDATE dbo.WorkOrders
SET
    ProductionOrderId = @ProductionOrderId,
    ProductItemId = @ProductItemId,
    ProductionLineId = @ProductionLineId,
    BOMId = @BOMId,
    OperationSequence = @OperationSequence,
    OperationName = @OperationName,
    PlannedQuantity = @PlannedQuantity,
    UOM = @UOM,
    PlannedStartDate = @PlannedStartDate,
    PlannedEndDate = @PlannedEndDate,
    Status = @Status,
    Priority = @Priority,
    Description = @Description,
    UpdatedAt = SYSUTCDATETIME(),
    UpdatedBy = @UpdatedBy
WHERE WorkOrderId = @WorkOrderId
  AND CompanyId = @CompanyId
  AND IsDeleted = 0;
",
                    new
                    {
                        WorkOrderId = WorkOrder.WorkOrderId,
                        CompanyId = companyId.Value,

                        ProductionOrderId = WorkOrder.ProductionOrderId.Value,

                        ProductItemId = WorkOrder.ProductItemId.Value,
                        ProductionLineId = WorkOrder.ProductionLineId,
                        BOMId = WorkOrder.BOMId,

                        OperationSequence = WorkOrder.OperationSequence,
                        OperationName = WorkOrder.OperationName,

                        PlannedQuantity = WorkOrder.PlannedQuantity,
                        UOM = WorkOrder.UOM,

                        PlannedStartDate = WorkOrder.PlannedStartDate,
                        PlannedEndDate = WorkOrder.PlannedEndDate,

                        // Safety: always normalize before saving.
                        Status = NormalizeStatus(WorkOrder.Status),

                        // Converts numeric dropdown value to database text.
                        // Ensure production DB accepts: LOW, MEDIUM, HIGH, URGENT.
                        Priority = PriorityToText(WorkOrder.Priority),

                        Description = WorkOrder.Description,

                        UpdatedBy = updatedByUserId
                    },
                    transaction);

                // Zero rows means the row vanished or was soft-deleted after the earlier check.
                // Throwing rolls back everything done so far.
                if (affected == 0)
                {
                    throw new InvalidOperationException(
                        "No Work Order was updated.");
                }

                // ---------------------------------------------------------
                // If Work Order status is cancelled, also cancel parent
                // Production Order.
                // ---------------------------------------------------------

                if (NormalizeStatus(WorkOrder.Status) == "CANCELLED")
                {
                    // Runs in the same transaction, so the work order update and the production
                    // order cancel commit or roll back together. Only the parent's Status changes
                    // here.
                    await con.ExecuteAsync(@"
                        UPDATE dbo.ProductionOrders
                        SET
                            Status = 'CANCELLED'
                        WHERE ProductionOrderId = @ProductionOrderId
                          AND CompanyId = @CompanyId
                          AND IsDeleted = 0;
                        ",
                                            new
                                            {
                                                ProductionOrderId = WorkOrder.ProductionOrderId.Value,
                                                CompanyId = companyId.Value
                                            },
                                            transaction);
                }

                // Nothing above is visible to other connections until this commit.
                await transaction.CommitAsync();

                // Uses the code read from the database, since the code posted from the form is not
                // used for the update.
                TempData["Success"] =
                    $"Work Order {currentWorkOrder.WorkOrderCode} updated successfully.";

                return RedirectToPage("./Index");
            }
            catch (Exception ex)
            {
                // Wrapped in its own try so that a failing rollback, such as after a broken
                // connection, does not replace the original exception being handled.
                try
                {
                    await transaction.RollbackAsync();
                }
                catch
                {
                    // Ignore rollback error.
                }

                _logger.LogError(
                    ex,
                    "Error updating Work Order {WorkOrderId}. CompanyId={CompanyId}",
                    WorkOrder.WorkOrderId,
                    companyId.Value);

                // The exception text is shown in the page summary, and the page is redisplayed
                // with the posted values.
                ModelState.AddModelError(
                    string.Empty,
                    "Unable to update Work Order: " + ex.Message);

                // Uses a new connection rather than the one the transaction ran on.
                await LoadAllDropdownsAsync(companyId.Value);

                return Page();
            }
        }

        // -----------------------------------------------------------------
        // Load Dropdowns for edit page.
        // -----------------------------------------------------------------

        private async Task LoadAllDropdownsAsync(int companyId)
        {
            // Opens and disposes its own connection, for callers that have no open connection to
            // pass to LoadProductionOrdersAsync.
            await using var con = new SqlConnection(ConnectionString);

            await con.OpenAsync();
            await LoadProductionOrdersAsync(con, companyId);
        }

        private async Task LoadProductionOrdersAsync(
            SqlConnection con,
            int companyId)
        {
            // Replaces the whole list with the company's non-deleted production orders, newest id
            // first. Line and BOM names are null when there is no match in the same company.
            ProductionOrders = (await con.QueryAsync<ProductionOrderOption>(@"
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
    PO.UOM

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

WHERE PO.CompanyId = @CompanyId
  AND PO.IsDeleted = 0

ORDER BY PO.ProductionOrderId DESC;
",
                new
                {
                    CompanyId = companyId
                }))
            .ToList();
        }

        // -----------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------

        private static string NormalizeStatus(string? status)
        {
            // Null, empty or whitespace-only input gives "OPEN".
            if (string.IsNullOrWhiteSpace(status))
            {
                return "OPEN";
            }

            // Matching ignores case and surrounding spaces. For example, "Released" gives
            // "ASSIGNED", and any value not listed gives "OPEN".
            return status.Trim().ToUpperInvariant() switch
            {
                "OPEN" => "OPEN",
                "ASSIGNED" => "ASSIGNED",
                "IN_PROGRESS" => "IN_PROGRESS",
                "IN PROGRESS" => "IN_PROGRESS",
                "COMPLETED" => "COMPLETED",
                "CANCELLED" => "CANCELLED",

                // Backward-compatible safety.
                "DRAFT" => "OPEN",
                "RELEASED" => "ASSIGNED",

                _ => "OPEN"
            };
        }

        /// <summary>
        /// Converts the database's text priority to the form's 1 to 4 scale. Blank input gives 2.
        /// </summary>
        private static int PriorityToNumber(string? priority)
        {
            if (string.IsNullOrWhiteSpace(priority))
            {
                return 2;
            }

            // "NORMAL" and "MEDIUM" both give 2, and unrecognised text also gives 2.
            return priority.Trim().ToUpperInvariant() switch
            {
                "LOW" => 1,
                "NORMAL" => 2,
                "MEDIUM" => 2,
                "HIGH" => 3,
                "URGENT" => 4,
                _ => 2
            };
        }

        /// <summary>
        /// Inverse of the form scale: 1 to 4 map to LOW, MEDIUM, HIGH and URGENT, and any other
        /// number gives "MEDIUM". "NORMAL" is never produced.
        /// </summary>
        private static string PriorityToText(int priority)
        {
            return priority switch
            {
                1 => "LOW",
                2 => "MEDIUM",
                3 => "HIGH",
                4 => "URGENT",
                _ => "MEDIUM"
            };
        }
    }
}
