/*
 * Backs the page that edits one work order, scoped to the company id held in the session. GET
 * checks the session and the WORK_ORDERS_MANAGE permission, loads the order with joined display
 * names, and fills the service-request and technician pick lists. POST repeats those checks and
 * validates the required fields. Inside one transaction it then re-reads the stored order,
 * verifies the chosen service request, technician and one-order-per-request rule, and updates the
 * row. Cancelling the order also cancels its service request. Any failure re-renders the page
 * after LoadCurrentDetails refills the display fields and both lists, which are not posted back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Services.WorkOrders
{
    /// <summary>
    /// Each handler opens its own SqlConnection from the "B2BDB" connection string, so helper
    /// methods never share the POST transaction.
    /// </summary>
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Asked for WORK_ORDERS_MANAGE on both GET and POST, after the session company check.
        /// </summary>
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Not a bound property, so it is empty on every POST until LoadServiceRequests runs again.
        /// </summary>
        public List<ServiceRequestOption> ServiceRequests { get; set; } = new();

        /// <summary>
        /// Filled only by LoadTechnicians; like ServiceRequests it must be reloaded before any
        /// Page() result.
        /// </summary>
        public List<TechnicianOption> Technicians { get; set; } = new();

        /// <summary>
        /// On POST, form fields named WorkOrder.* bind here; the ModelState keys used below
        /// ("WorkOrder.Status" and so on) match those names so errors show against the right
        /// inputs.
        /// </summary>
        [BindProperty]
        public WorkOrderInput WorkOrder { get; set; } = new();

        public EditModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Checks run in order: session company, then permission, then the load. A missing or
        /// foreign id ends at the index page rather than an error.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(int id)
        {
            // Every query below filters on this company id, so a work order id belonging to
            // another company behaves exactly like a missing one.
            int? companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            bool hasPermission =
                await _permissionService.HasPermission(HttpContext, "WORK_ORDERS_MANAGE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Dapper opens a closed connection for the query and closes it again, so no explicit
            // OpenAsync is needed here.
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // The INNER JOINs require the service request and customer to exist in the same
            // company, so an order lacking either returns no row and is treated as not found. The
            // LEFT JOINs for item, technician and audit users leave those names null instead. The
            // technician join matches only active TECHNICIAN users, so an order still assigned to
            // an inactive user keeps its TechnicianId but gets a null TechnicianName.
            const string sql = @"
                SELECT
                    wo.WorkOrderId,
                    wo.CompanyId,
                    wo.WorkOrderCode,

                    wo.ServiceRequestId,
                    sr.ServiceRequestCode,

                    wo.CustomerId,
                    c.CustomerCode,
                    c.CustomerName,

                    wo.ItemId,
                    i.SKU,
                    i.ItemName,

                   wo.TechnicianId,
t.FullName AS TechnicianName,

                    wo.WorkOrderDate,
                    wo.Priority,
                 wo.Description,
                    wo.Status,

                    wo.CreatedAt,
                    wo.CreatedBy,
                    u1.FullName AS CreatedByName,

                    wo.UpdatedAt,
                    wo.UpdatedBy,
                    u2.FullName AS UpdatedByName

                FROM WorkOrders wo

                INNER JOIN ServiceRequests sr
                    ON wo.ServiceRequestId =
                       sr.ServiceRequestId
                    AND sr.CompanyId =
                        wo.CompanyId

                INNER JOIN Customers c
                    ON wo.CustomerId =
                       c.CustomerId
                    AND c.CompanyId =
                        wo.CompanyId

                LEFT JOIN Items i
                    ON wo.ItemId =
                       i.ItemId
                    AND i.CompanyId =
                        wo.CompanyId

             LEFT JOIN Users t
    ON wo.TechnicianId = t.UserId
    AND t.CompanyId = wo.CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

                LEFT JOIN Users u1
                    ON wo.CreatedBy =
                       u1.UserId

                LEFT JOIN Users u2
                    ON wo.UpdatedBy =
                       u2.UserId

                WHERE wo.WorkOrderId = @WorkOrderId
                  AND wo.CompanyId = @CompanyId
                  AND wo.IsDeleted = 0;
            ";

            // QueryFirstOrDefaultAsync yields null when no row matches; the id and company filter
            // can match at most one work order.
            var record =
                await con.QueryFirstOrDefaultAsync<WorkOrderData>(
                    sql,
                    new
                    {
                        WorkOrderId = id,
                        CompanyId = companyId.Value
                    });

            // Covers unknown ids, other companies' orders and soft-deleted orders alike, with no
            // message set.
            if (record is null)
            {
                return RedirectToPage("/Services/WorkOrders/Index");
            }

            // Copies the stored values into the bound model so the form starts with the saved
            // state plus the joined names.
            WorkOrder.WorkOrderId = record.WorkOrderId;
            WorkOrder.WorkOrderCode = record.WorkOrderCode;

            WorkOrder.ServiceRequestId = record.ServiceRequestId;

            WorkOrder.CustomerId = record.CustomerId;

            WorkOrder.ItemId = record.ItemId;

            WorkOrder.TechnicianId = record.TechnicianId;

            WorkOrder.WorkOrderDate = record.WorkOrderDate;

            WorkOrder.Priority = record.Priority;

            WorkOrder.Description = record.Description;

            WorkOrder.Status = record.Status;

            WorkOrder.CustomerCode = record.CustomerCode;

            WorkOrder.CustomerName = record.CustomerName;

            WorkOrder.SKU = record.SKU;

            WorkOrder.ItemName = record.ItemName;

            WorkOrder.ServiceRequestCode = record.ServiceRequestCode;

            WorkOrder.TechnicianName = record.TechnicianName;

            WorkOrder.CreatedAt = record.CreatedAt;

            WorkOrder.CreatedByName = record.CreatedByName;

            WorkOrder.UpdatedAt = record.UpdatedAt;

            WorkOrder.UpdatedByName = record.UpdatedByName;

            // Passing the order's own service request id keeps that request in the list. Otherwise
            // the list query would exclude it, because this very work order already uses it.
            await LoadServiceRequests(
                companyId.Value,
                record.ServiceRequestId);

            await LoadTechnicians(companyId.Value);

            return Page();
        }

        /// <summary>
        /// Validates cheaply first, then repeats the real checks against the database inside a
        /// transaction before writing. Each rejection path either redirects or re-renders with
        /// reloaded lists.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            int? companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            bool hasPermission =
                await _permissionService.HasPermission(HttpContext, "WORK_ORDERS_MANAGE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // The id comes only from the posted form; a value of zero or below means no usable id
            // was bound, so there is nothing to edit.
            if (WorkOrder.WorkOrderId <= 0)
            {
                return RedirectToPage("/Services/WorkOrders/Index");
            }

            // ServiceRequestId is a non-nullable int, so an empty selection binds as 0 and is
            // caught here.
            if (WorkOrder.ServiceRequestId <= 0)
            {
                ModelState.AddModelError(
                    "WorkOrder.ServiceRequestId",
                    "Service Request is required.");
            }

            // A DateTime that was not posted or failed to bind stays at default(DateTime),
            // 0001-01-01, which is treated as missing.
            if (WorkOrder.WorkOrderDate == default)
            {
                ModelState.AddModelError(
                    "WorkOrder.WorkOrderDate",
                    "Work Order date is required.");
            }

            if (string.IsNullOrWhiteSpace(WorkOrder.Description))
            {
                ModelState.AddModelError(
                    "WorkOrder.Description",
                    "Work order description is required.");
            }

            if (string.IsNullOrWhiteSpace(WorkOrder.Priority))
            {
                ModelState.AddModelError(
                    "WorkOrder.Priority",
                    "Priority is required.");
            }

            if (string.IsNullOrWhiteSpace(WorkOrder.Status))
            {
                ModelState.AddModelError(
                    "WorkOrder.Status",
                    "Status is required.");
            }

            // All field checks run before this test so the user sees every error at once.
            // ModelState also carries any binding errors, such as an unparsable date.
            if (!ModelState.IsValid)
            {
                // Lists and display names are reloaded because none of them survive the POST.
                await LoadCurrentDetails(companyId.Value);
                return Page();
            }

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // BeginTransaction needs an already open connection, unlike the Dapper calls in GET.
            await con.OpenAsync();

            // Every command below passes this transaction; SqlClient rejects commands on a
            // connection with a pending transaction unless the transaction is attached.
            using var transaction = con.BeginTransaction();

            try
            {
                // Re-reads the stored row so the status rules below use the saved status, not the
                // posted one.
                const string currentSql = @"
                        SELECT
                            wo.WorkOrderId,
                            wo.WorkOrderCode,
                            wo.ServiceRequestId,
                            wo.CustomerId,
                            wo.ItemId,
                            wo.TechnicianId,
                            wo.WorkOrderDate,
                            wo.Priority,
                          wo.Description,
                            wo.Status,
                            wo.CreatedAt,
                            wo.CreatedBy,
                            wo.UpdatedAt,
                            wo.UpdatedBy

                        FROM WorkOrders wo

                        WHERE wo.WorkOrderId =
                              @WorkOrderId

                          AND wo.CompanyId =
                              @CompanyId

                          AND wo.IsDeleted = 0;
                        ";

                // The projected member WorkOrder.WorkOrderId becomes a property named WorkOrderId,
                // matching @WorkOrderId.
                var current =
                    await con.QueryFirstOrDefaultAsync<WorkOrderData>(
                        currentSql,
                        new
                        {
                            WorkOrder.WorkOrderId,
                            CompanyId = companyId.Value
                        },
                        transaction);

                // The order was deleted or moved out of reach since the page was loaded; nothing
                // has been written, so the rollback only releases the transaction.
                if (current is null)
                {
                    transaction.Rollback();
                    return RedirectToPage("/Services/WorkOrders/Index");
                }

                // Compares the stored status exactly as saved. Example: stored "CANCELLED"
                // produces the message "A cancelled Work Order cannot be edited."
                if (current.Status == "COMPLETED" ||
                    current.Status == "CANCELLED")
                {
                    transaction.Rollback();

                    TempData["ErrorMessage"] =
                        $"A {current.Status.ToLower()} Work Order cannot be edited.";

                    // Redirects instead of returning Page() so the GET reloads fresh data;
                    // TempData carries the message across the redirect.
                    return RedirectToPage(
                        "/Services/WorkOrders/Edit",
                        new
                        {
                            id = WorkOrder.WorkOrderId
                        });
                }

                // Trimmed, upper-cased and null-safe copies, so posted values like " completed "
                // compare equal to "COMPLETED".
                var currentStatus =
                    current.Status?.Trim().ToUpper();

                var selectedStatus =
                    WorkOrder.Status?.Trim().ToUpper();

                // Completion must happen from JobSchedule only
                if (selectedStatus == "COMPLETED" &&
                    currentStatus != "COMPLETED")
                {
                    // Example: stored "OPEN" with posted "Completed" normalises to "COMPLETED" and
                    // lands here. The page is re-rendered rather than redirected, so the user's
                    // other edits stay in the form.
                    ModelState.AddModelError(
                        "WorkOrder.Status",
                        "Work Order can be completed only from Job Schedule.");

                    // LoadCurrentDetails runs on its own connection, outside this transaction; no
                    // write has happened yet at this point.
                    await LoadCurrentDetails(companyId.Value);
                    transaction.Rollback();
                    return Page();
                }
                // Filters only on company and IsDeleted, not on the request's status, so any live
                // request of the company is accepted.
                const string serviceRequestSql = @"
                        SELECT
                            sr.ServiceRequestId,
                            sr.ServiceRequestCode,

                            sr.CustomerId,

                            sr.ItemId,

                            sr.TechnicianId,

                            sr.Priority,
                            sr.ProblemDescription,
                            sr.Status

                        FROM ServiceRequests sr

                        WHERE sr.ServiceRequestId =
                              @ServiceRequestId

                          AND sr.CompanyId =
                              @CompanyId

                          AND sr.IsDeleted = 0;
                        ";

                // Of this row, only ServiceRequestId, CustomerId and ItemId feed the update below.
                var serviceRequest =
                    await con.QueryFirstOrDefaultAsync<ServiceRequestData>(
                        serviceRequestSql,
                        new
                        {
                            WorkOrder.ServiceRequestId,
                            CompanyId = companyId.Value
                        },
                        transaction);

                // The posted id is unknown, deleted or belongs to another company.
                if (serviceRequest is null)
                {
                    ModelState.AddModelError(
                        "WorkOrder.ServiceRequestId",
                        "Invalid Service Request selected.");

                    await LoadCurrentDetails(companyId.Value);
                    transaction.Rollback();
                    return Page();
                }
                // Enforces at most one live work order per service request while ignoring this
                // order itself. Example: order 12 is linked to request 5. Posting request 7, which
                // order 20 already uses, returns 20 and is rejected. Posting request 5 again finds
                // only order 12, which is excluded, so the result is null.
                const string duplicateWorkOrderSql = @"
                        SELECT TOP 1
                            WorkOrderId

                        FROM WorkOrders

                        WHERE CompanyId =
                              @CompanyId

                          AND ServiceRequestId =
                              @ServiceRequestId

                          AND WorkOrderId <>
                              @WorkOrderId

                          AND IsDeleted = 0;
                        ";

                // ExecuteScalarAsync<int?> returns null when the query yields no row, so HasValue
                // means a conflicting order exists.
                var existingWorkOrderId =
                    await con.ExecuteScalarAsync<int?>(
                        duplicateWorkOrderSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            WorkOrder.ServiceRequestId,
                            WorkOrder.WorkOrderId
                        },
                        transaction);

                if (existingWorkOrderId.HasValue)
                {
                    ModelState.AddModelError(
                        "WorkOrder.ServiceRequestId",
                        "A Work Order already exists for this Service Request.");

                    await LoadCurrentDetails(companyId.Value);
                    transaction.Rollback();
                    return Page();
                }

                // A null TechnicianId means unassigned; the check is skipped and the update writes
                // NULL.
                if (WorkOrder.TechnicianId != null)
                {
                    // Uses the same company, role and status filter as LoadTechnicians, so a
                    // choice taken from the list passes unless the user changed in between.
                    const string technicianCheckSql = @"
                           SELECT COUNT(1)

FROM Users

WHERE UserId = @TechnicianId
  AND CompanyId = @CompanyId
  AND Role = 'TECHNICIAN'
  AND Status = 'ACTIVE';
                            ";

                    var technicianCount =
                        await con.ExecuteScalarAsync<int>(
                            technicianCheckSql,
                            new
                            {
                                TechnicianId =
                                   WorkOrder.TechnicianId.Value,
                                CompanyId = companyId.Value
                            },
                            transaction);

                    // Zero covers an unknown user, another company's user, a non-technician or an
                    // inactive technician.
                    if (technicianCount == 0)
                    {
                        ModelState.AddModelError(
                            "WorkOrder.TechnicianId",
                            "Invalid technician selected.");

                        await LoadCurrentDetails(companyId.Value);
                        transaction.Rollback();
                        return Page();
                    }
                }

                // UserId is read only now, just before the write, because it is needed solely for
                // UpdatedBy.
                var userId =
                    HttpContext.Session.GetInt32("UserId");

                if (userId == null)
                {
                    transaction.Rollback();
                    return RedirectToPage("/Login");
                }

                // UpdatedAt comes from the database UTC clock. WorkOrderCode, CreatedAt and
                // CreatedBy are never touched. The same company and IsDeleted filter as the
                // earlier read applies.
                const string updateSql = @"
                    UPDATE WorkOrders

                    SET
                        ServiceRequestId =
                            @ServiceRequestId,

                        CustomerId =
                            @CustomerId,

                        ItemId =
                            @ItemId,

                        TechnicianId =
                            @TechnicianId,

                        WorkOrderDate =
                            @WorkOrderDate,

                        Priority =
                            @Priority,

Description =
    @Description,

                        Status =
                            @Status,

                        UpdatedBy =
                            @UpdatedBy,

                        UpdatedAt =
                            SYSUTCDATETIME()

                    WHERE WorkOrderId =
                          @WorkOrderId

                      AND CompanyId =
                          @CompanyId

                      AND IsDeleted = 0;
                    ";

                // Customer and item are taken from the verified service request row, not from
                // posted fields, so they always follow the linked request. Priority and Status are
                // upper-cased and are non-null here because blank values were rejected earlier.
                // Description is trimmed, and null stays null.
                await con.ExecuteAsync(
                    updateSql,
                    new
                    {
                        WorkOrder.WorkOrderId,
                        CompanyId = companyId.Value,

                        serviceRequest.ServiceRequestId,
                        serviceRequest.CustomerId,

                        serviceRequest.ItemId,

                        WorkOrder.TechnicianId,

                        WorkOrder.WorkOrderDate,

                        Priority =
                            WorkOrder.Priority.Trim().ToUpper(),

                        Description =
    WorkOrder.Description?.Trim(),

                        Status =
                            WorkOrder.Status.Trim().ToUpper(),
                        UpdatedBy = userId.Value
                    },
                    transaction);
                // Keep Service Request status aligned with Work Order cancellation
                if (WorkOrder.Status.Trim().ToUpper() == "CANCELLED")
                {
                    // Sets the request to CANCELLED whatever its current status; the same company
                    // and IsDeleted filters limit it to the verified request.
                    const string cancelServiceRequestSql = @"
                        UPDATE ServiceRequests
                        SET
                            Status = 'CANCELLED',
                            UpdatedAt = SYSUTCDATETIME(),
                            UpdatedBy = @UpdatedBy
                        WHERE ServiceRequestId = @ServiceRequestId
                          AND CompanyId = @CompanyId
                          AND IsDeleted = 0;
                        ";

                    // Shares the transaction, so the work order update and the request
                    // cancellation commit together or not at all.
                    await con.ExecuteAsync(
                        cancelServiceRequestSql,
                        new
                        {
                            ServiceRequestId = serviceRequest.ServiceRequestId,
                            CompanyId = companyId.Value,
                            UpdatedBy = userId.Value
                        },
                        transaction);
                }
                // Only this commit makes the writes visible; every earlier return rolls back
                // first.
                transaction.Commit();

                // The code shown in the message comes from the posted model, not from the database
                // row.
                TempData["SuccessMessage"] =
                    $"Work Order {WorkOrder.WorkOrderCode} updated successfully.";

                // Redirecting after the successful POST keeps a browser refresh from resubmitting
                // the form.
                return RedirectToPage("/Services/WorkOrders/Index");
            }
            catch (Exception ex)
            {
                // A rollback that itself throws, for example after the connection has failed, is
                // swallowed so the original exception's message is the one reported.
                try
                {
                    transaction.Rollback();
                }
                catch
                {
                }

                // The empty key makes this a model-level error rather than one attached to a
                // field.
                ModelState.AddModelError(
                    string.Empty,
                    $"Unable to update the Work Order: {ex.Message}");

                await LoadCurrentDetails(companyId.Value);

                return Page();
            }
        }

        /// <summary>
        /// Re-reads the order by the posted WorkOrderId and overwrites only read-only display
        /// fields plus CustomerId and ItemId. The user's edited fields (service request,
        /// technician, date, priority, description, status) keep their posted values so the form
        /// re-shows the input. If the row is gone, the display fields stay as posted, but both
        /// lists are still loaded.
        /// </summary>
        private async Task LoadCurrentDetails(int companyId)
        {
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // Uses the same joins as the GET query, so the same not-found and null-name cases
            // apply here.
            const string sql = @"
                    SELECT
                        wo.WorkOrderId,
                        wo.WorkOrderCode,

                        wo.ServiceRequestId,
                        sr.ServiceRequestCode,

                        wo.CustomerId,
                        c.CustomerCode,
                        c.CustomerName,

                        wo.ItemId,
                        i.SKU,
                        i.ItemName,

                     wo.TechnicianId,
t.FullName AS TechnicianName,

                        wo.WorkOrderDate,
                        wo.Priority,
                      wo.Description,
                        wo.Status,

                        wo.CreatedAt,
                        u1.FullName AS CreatedByName,

                        wo.UpdatedAt,
                        u2.FullName AS UpdatedByName

                    FROM WorkOrders wo

                    INNER JOIN ServiceRequests sr
                        ON wo.ServiceRequestId =
                           sr.ServiceRequestId
                        AND sr.CompanyId =
                            wo.CompanyId

                    INNER JOIN Customers c
                        ON wo.CustomerId =
                           c.CustomerId
                        AND c.CompanyId =
                            wo.CompanyId

                    LEFT JOIN Items i
                        ON wo.ItemId =
                           i.ItemId
                        AND i.CompanyId =
                            wo.CompanyId
LEFT JOIN Users t
    ON wo.TechnicianId = t.UserId
    AND t.CompanyId = wo.CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

                    LEFT JOIN Users u1
                        ON wo.CreatedBy =
                           u1.UserId

                    LEFT JOIN Users u2
                        ON wo.UpdatedBy =
                           u2.UserId

                    WHERE wo.WorkOrderId =
                          @WorkOrderId

                      AND wo.CompanyId =
                          @CompanyId

                      AND wo.IsDeleted = 0;
                    ";

            var current =
                await con.QueryFirstOrDefaultAsync<WorkOrderData>(
                    sql,
                    new
                    {
                        WorkOrderId = WorkOrder.WorkOrderId,
                        CompanyId = companyId
                    });

            // A missing row is not an error here; callers have already chosen to return Page().
            if (current is not null)
            {
                WorkOrder.WorkOrderCode =
                    current.WorkOrderCode;

                WorkOrder.CustomerId =
                    current.CustomerId;

                WorkOrder.ItemId =
                    current.ItemId;

                WorkOrder.CustomerCode =
                    current.CustomerCode;

                WorkOrder.CustomerName =
                    current.CustomerName;

                WorkOrder.ItemName =
                    current.ItemName;

                WorkOrder.SKU =
                    current.SKU;

                WorkOrder.ServiceRequestCode =
                    current.ServiceRequestCode;

                WorkOrder.TechnicianName =
                    current.TechnicianName;

                WorkOrder.CreatedAt =
                    current.CreatedAt;

                WorkOrder.CreatedByName =
                    current.CreatedByName;

                WorkOrder.UpdatedAt =
                    current.UpdatedAt;

                WorkOrder.UpdatedByName =
                    current.UpdatedByName;
            }

            // Uses the posted ServiceRequestId, so a request the user picked stays in the list
            // even when another order holds it and the selection was rejected.
            await LoadServiceRequests(
                companyId,
                WorkOrder.ServiceRequestId);

            await LoadTechnicians(companyId);
        }

        /// <summary>
        /// Lists the company's live service requests that have no live work order, plus
        /// currentServiceRequestId even if it does, newest id first.
        /// </summary>
        private async Task LoadServiceRequests(
            int companyId,
            int currentServiceRequestId)
        {
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // The OR keeps the current request regardless of NOT EXISTS. Example: requests 5 and 7
            // both have orders and request 9 has none; with current id 5 the list is 9 and 5.
            // Customers are inner-joined, so a request without a same-company customer never
            // appears.
            const string sql = @"
                SELECT
                    sr.ServiceRequestId,
                    sr.ServiceRequestCode,

                    sr.CustomerId,
                    c.CustomerCode,
                    c.CustomerName,

                    sr.ItemId,
                    i.SKU,
                    i.ItemName,

                 sr.TechnicianId,
t.FullName AS TechnicianName,

                    sr.RequestDate,
                    sr.Priority,
                    sr.ProblemDescription,
                    sr.Status

                FROM ServiceRequests sr

                INNER JOIN Customers c
                    ON sr.CustomerId =
                       c.CustomerId
                    AND c.CompanyId =
                        sr.CompanyId

                LEFT JOIN Items i
                    ON sr.ItemId =
                       i.ItemId
                    AND i.CompanyId =
                        sr.CompanyId
LEFT JOIN Users t
    ON sr.TechnicianId = t.UserId
    AND t.CompanyId = sr.CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

                WHERE sr.CompanyId =
                      @CompanyId

                  AND sr.IsDeleted = 0

                  AND
                  (
                      sr.ServiceRequestId =
                      @CurrentServiceRequestId

                      OR NOT EXISTS
                      (
                          SELECT 1

                          FROM WorkOrders wo

                          WHERE wo.ServiceRequestId =
                                sr.ServiceRequestId

                            AND wo.CompanyId =
                                sr.CompanyId

                            AND wo.IsDeleted = 0
                      )
                  )

                ORDER BY
                    sr.ServiceRequestId DESC;
            ";

            // When currentServiceRequestId is 0, it matches no request and only unassigned
            // requests are listed.
            var results =
                await con.QueryAsync<ServiceRequestOption>(
                    sql,
                    new
                    {
                        CompanyId = companyId,
                        CurrentServiceRequestId = currentServiceRequestId
                    });

            ServiceRequests =
                results.ToList();
        }

        /// <summary>
        /// Returns active technicians of the company, ordered by name, aliasing UserId to
        /// TechnicianId so it maps onto TechnicianOption.
        /// </summary>
        private async Task LoadTechnicians(int companyId)
        {
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            const string sql = @"
        SELECT
            UserId AS TechnicianId,
            FullName AS TechnicianName

        FROM Users

        WHERE CompanyId = @CompanyId
          AND Role = 'TECHNICIAN'
          AND Status = 'ACTIVE'

        ORDER BY FullName;
    ";

            var results =
                await con.QueryAsync<TechnicianOption>(
                    sql,
                    new { CompanyId = companyId });

            Technicians = results.ToList();
        }

        /// <summary>
        /// Serves as both the posted form model and the holder of read-only display data. The
        /// defaults MEDIUM and OPEN matter only before GET overwrites them or when a POST omits
        /// those fields.
        /// </summary>
        public class WorkOrderInput
        {
            public int WorkOrderId { get; set; }

            public string WorkOrderCode { get; set; } = "";

            public int ServiceRequestId { get; set; }

            /// <summary>
            /// Stored as long while the ids of work orders and service requests are int, matching
            /// the types used by the query mappings.
            /// </summary>
            public long CustomerId { get; set; }

            public long? ItemId { get; set; }

            public int? TechnicianId { get; set; }

            /// <summary>
            /// Non-nullable, so a missing value shows up as default(DateTime), which the POST
            /// validation relies on.
            /// </summary>
            public DateTime WorkOrderDate { get; set; }

            public string Priority { get; set; } = "MEDIUM";

            public string? Description { get; set; }

            public string Status { get; set; } = "OPEN";

            public string? SKU { get; set; }

            public string? ItemName { get; set; }

            public string ServiceRequestCode { get; set; } = "";

            public string CustomerCode { get; set; } = "";

            public string CustomerName { get; set; } = "";

            public string? TechnicianName { get; set; }

            public DateTime? CreatedAt { get; set; }

            public string? CreatedByName { get; set; }

            public DateTime? UpdatedAt { get; set; }

            public string? UpdatedByName { get; set; }
        }

        /// <summary>
        /// Dapper fills properties by column name. Those a query does not select keep their
        /// defaults, so the name fields stay empty when read by the POST's currentSql.
        /// </summary>
        public class WorkOrderData
        {
            public int WorkOrderId { get; set; }

            public string WorkOrderCode { get; set; } = "";

            public int ServiceRequestId { get; set; }

            public long CustomerId { get; set; }

            public long? ItemId { get; set; }

            public string? SKU { get; set; }

            public string? ItemName { get; set; }

            public int? TechnicianId { get; set; }

            public string? TechnicianName { get; set; }

            public DateTime WorkOrderDate { get; set; }

            public string Priority { get; set; } = "MEDIUM";

            public string? Description { get; set; }

            public string Status { get; set; } = "OPEN";

            public string ServiceRequestCode { get; set; } = "";

            public string CustomerCode { get; set; } = "";

            public string CustomerName { get; set; } = "";

            /// <summary>
            /// Non-nullable here but nullable on WorkOrderInput, so a loaded row always carries a
            /// creation time.
            /// </summary>
            public DateTime CreatedAt { get; set; }

            public int CreatedBy { get; set; }

            public string? CreatedByName { get; set; }

            public DateTime? UpdatedAt { get; set; }

            public int? UpdatedBy { get; set; }

            public string? UpdatedByName { get; set; }
        }

        /// <summary>
        /// One row of the service-request pick list with its joined customer, item and technician
        /// names. TechnicianName is null when the assigned user is not an active technician.
        /// </summary>
        public class ServiceRequestOption
        {
            public int ServiceRequestId { get; set; }

            public string ServiceRequestCode { get; set; } = "";

            public long CustomerId { get; set; }

            public string CustomerCode { get; set; } = "";

            public string CustomerName { get; set; } = "";

            public long? ItemId { get; set; }

            public string? SKU { get; set; }

            public string? ItemName { get; set; }

            public int? TechnicianId { get; set; }

            public string? TechnicianName { get; set; }

            public DateTime RequestDate { get; set; }

            public string Priority { get; set; } = "MEDIUM";

            public string? ProblemDescription { get; set; }

            public string Status { get; set; } = "NEW";
        }

        /// <summary>
        /// Holds the row read by serviceRequestSql inside the POST transaction; it supplies the
        /// customer and item written onto the work order.
        /// </summary>
        public class ServiceRequestData
        {
            public int ServiceRequestId { get; set; }

            public string ServiceRequestCode { get; set; } = "";

            public long CustomerId { get; set; }

            public long? ItemId { get; set; }

            public int? TechnicianId { get; set; }

            public string Priority { get; set; } = "MEDIUM";

            public string? Description { get; set; }

            public string Status { get; set; } = "NEW";
        }

        /// <summary>
        /// Filled from Users through the TechnicianId and TechnicianName aliases in
        /// LoadTechnicians.
        /// </summary>
        public class TechnicianOption
        {
            public int TechnicianId { get; set; }

            public string TechnicianName { get; set; } = "";
        }
    }
}
