/*
 * Creates a work order from an existing service request for the company stored in the session. The
 * GET handler checks the session and permission. It then prefills the form with the current India
 * time and a default priority, and with the request's technician and priority when an id is
 * passed. Finally it fills the two dropdown lists. The POST handler validates the bound input,
 * then runs one SQL transaction: it re-reads the request, locks and checks for a live work order,
 * verifies the technician, draws a code from a sequence, inserts the row and marks a NEW request
 * CONVERTED. Every path that redisplays the page reloads both lists, because they are not posted
 * back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

using Dapper;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

using TalriVan.Services;

namespace TalriVan.Pages.Services.WorkOrders
{
    /// <summary>
    /// Page model for the create form; besides the Authorize attribute, both handlers also require
    /// a CompanyId in session and the "WORK_ORDERS_CREATE" permission.
    /// </summary>
    [Authorize]
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string used by the post handler and by both list
        /// loaders.
        /// </summary>
        private readonly IConfiguration _config;

        /// <summary>
        /// Both handlers ask it whether the current HttpContext holds "WORK_ORDERS_CREATE" before
        /// reading or writing any data.
        /// </summary>
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Choices for the service request dropdown; it is not bound, so every handler path that
        /// returns Page() must refill it through LoadServiceRequests or the redisplayed form shows
        /// an empty list.
        /// </summary>
        public List<ServiceRequestOption> ServiceRequests
        {
            get;
            set;
        } = new();
        /// <summary>
        /// Active technicians for the dropdown, refilled by LoadTechnicians under the same rule as
        /// ServiceRequests.
        /// </summary>
        public List<TechnicianOption> Technicians
        {
            get;
            set;
        } = new();
        /// <summary>
        /// Filled from the posted form on POST only; on GET, OnGetAsync sets its defaults directly.
        /// </summary>
        [BindProperty]
        public WorkOrderInput WorkOrder
        {
            get;
            set;
        } = new();
        public CreateModel(
            IConfiguration config,
            PermissionService permissionService

        )
        {
            _config = config;
            _permissionService = permissionService;
        }
        /// <summary>
        /// serviceRequestId is optional and only used to preselect a request when the page is
        /// opened from one.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(int? serviceRequestId)
        {
            // A session without CompanyId has no logged-in company, so the user goes to login
            // before any permission check or query.
            int? companyId =
               HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            bool hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "WORK_ORDERS_CREATE"
                );

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }
            // The default date is the current time in India Standard Time with seconds dropped:
            // 09:07:45 UTC becomes 14:37:45 IST and is set as 14:37:00.
            TimeZoneInfo indiaTimeZone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
            DateTime nowIst = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, indiaTimeZone);

            WorkOrder.WorkOrderDate = new DateTime(
                nowIst.Year,
                nowIst.Month,
                nowIst.Day,
                nowIst.Hour,
                nowIst.Minute,
                0
            );
            WorkOrder.Priority = "MEDIUM";

            // The lists must be loaded first because the preselection below searches
            // ServiceRequests.
            await LoadServiceRequests(companyId.Value);
            await LoadTechnicians(companyId.Value);

            // Preselection works only when the id is in the loaded list, which holds only this
            // company's requests with no non-deleted work order; an unknown or already-converted
            // id silently keeps the defaults.
            if (serviceRequestId.HasValue && serviceRequestId.Value > 0)
            {
                var selectedServiceRequest = ServiceRequests.FirstOrDefault(x =>
                    x.ServiceRequestId == serviceRequestId.Value
                );

                if (selectedServiceRequest != null)
                {
                    WorkOrder.ServiceRequestId = selectedServiceRequest.ServiceRequestId;
                    // This may be null when the request has no technician, and the POST then
                    // reports the technician as required until one is chosen.
                    WorkOrder.TechnicianId = selectedServiceRequest.TechnicianId;
                    WorkOrder.Priority = selectedServiceRequest.Priority;
                }
            }


            return Page();
        }
        /// <summary>
        /// Checks run in a fixed order: session, permission, field validation, then database checks
        /// inside a transaction, and only then the writes.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            bool hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "WORK_ORDERS_CREATE"
                );

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // The bound int stays 0 when nothing is selected, so zero or less means no service
            // request was chosen.
            if (WorkOrder.ServiceRequestId <= 0)
            {
                ModelState.AddModelError(
                    "WorkOrder.ServiceRequestId",
                    "Service Request is required."
                );
            }

            if (!WorkOrder.TechnicianId.HasValue ||
                WorkOrder.TechnicianId.Value <= 0)
            {
                ModelState.AddModelError(
                    "WorkOrder.TechnicianId",
                    "Technician is required."
                );
            }

            // A missing or unparsable date leaves the property at default(DateTime), which is
            // treated as not entered.
            if (WorkOrder.WorkOrderDate == default)
            {
                ModelState.AddModelError(
                    "WorkOrder.WorkOrderDate",
                    "Work Order date is required."
                );
            }

            if (string.IsNullOrWhiteSpace(
                    WorkOrder.Description))
            {
                ModelState.AddModelError(
                    "WorkOrder.Description",
                    "Work order description is required."
                );
            }

            // This also catches binding errors already in ModelState, so the database is only
            // touched for input that passed every check.
            if (!ModelState.IsValid)
            {
                await LoadServiceRequests(companyId.Value);
                await LoadTechnicians(companyId.Value);

                return Page();
            }

            // One connection and one transaction carry all reads and writes, so the checks, the
            // insert and the status update commit or roll back together.
            string connStr =
                _config.GetConnectionString("B2BDB");

            using SqlConnection con =
                new SqlConnection(connStr);

            await con.OpenAsync();

            using SqlTransaction transaction =
                con.BeginTransaction();

            try
            {
                // The request is re-read on the server rather than taken from the form, and
                // limited to the session company; the inner join on Customers makes a request
                // without a matching customer in the same company count as not found.
                string serviceRequestSql = @"
                        SELECT
                            sr.ServiceRequestId,
                            sr.ServiceRequestCode,

                            sr.CustomerId,
                            c.CustomerName,
                            c.CustomerCode,

                            sr.ItemId,
                            i.ItemName,
                            i.SKU,

                         sr.TechnicianId,
t.FullName AS TechnicianName,

                            sr.Priority,
                            sr.ProblemDescription,
                            sr.Status

                        FROM ServiceRequests sr

                        INNER JOIN Customers c
                            ON sr.CustomerId = c.CustomerId
                            AND c.CompanyId = sr.CompanyId

                        LEFT JOIN Items i
                            ON sr.ItemId = i.ItemId
                            AND i.CompanyId = sr.CompanyId

                     LEFT JOIN Users t
    ON sr.TechnicianId = t.UserId
    AND t.CompanyId = sr.CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

                        WHERE sr.ServiceRequestId = @ServiceRequestId
                          AND sr.CompanyId = @CompanyId
                          AND sr.IsDeleted = 0
                        ";

                var serviceRequest =
                    await con.QueryFirstOrDefaultAsync<ServiceRequestData>(
                        serviceRequestSql,
                        new
                        {
                            ServiceRequestId = WorkOrder.ServiceRequestId,
                            CompanyId = companyId.Value
                        },
                        transaction
                    );

                // This happens when the id does not belong to this company, or the request was
                // deleted or lost its customer since the page was shown.
                if (serviceRequest == null)
                {
                    ModelState.AddModelError(
                        string.Empty,
                        "The selected Service Request was not found."
                    );

                    await LoadServiceRequests(companyId.Value);
                    await LoadTechnicians(companyId.Value);

                    return Page();
                }

                // UPDLOCK with HOLDLOCK keeps a lock on the matched range until the transaction
                // ends, so a second concurrent post for the same request waits here and then finds
                // the first one's row instead of inserting a duplicate.
                string duplicateSql = @"
                        SELECT TOP 1
                            WorkOrderId

                        FROM WorkOrders WITH (UPDLOCK, HOLDLOCK)

                        WHERE CompanyId = @CompanyId
                          AND ServiceRequestId = @ServiceRequestId
                          AND IsDeleted = 0
                        ";

                int? existingWorkOrderId =
                    await con.ExecuteScalarAsync<int?>(
                        duplicateSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            ServiceRequestId = WorkOrder.ServiceRequestId
                        },
                        transaction
                    );

                if (existingWorkOrderId.HasValue)
                {
                    ModelState.AddModelError(
                        string.Empty,
                        "A Work Order already exists for this Service Request."
                    );

                    await LoadServiceRequests(companyId.Value);
                    await LoadTechnicians(companyId.Value);

                    return Page();
                }

                // Validation has already required a value, so on this path the check below always
                // runs.
                if (WorkOrder.TechnicianId.HasValue)
                {
                    // Uses the same rules as LoadTechnicians, so an id that is inactive, not a
                    // technician, or from another company is rejected even if posted directly.
                    string technicianSql = @"
                          SELECT COUNT(1)
FROM Users
WHERE UserId = @TechnicianId
  AND CompanyId = @CompanyId
  AND Role = 'TECHNICIAN'
  AND Status = 'ACTIVE'
                            ";

                    int technicianCount =
                        await con.ExecuteScalarAsync<int>(
                            technicianSql,
                            new
                            {
                                TechnicianId = WorkOrder.TechnicianId.Value,
                                CompanyId = companyId.Value
                            },
                            transaction
                        );

                    if (technicianCount == 0)
                    {
                        ModelState.AddModelError(
                            "WorkOrder.TechnicianId",
                            "Invalid technician selected."
                        );

                        await LoadServiceRequests(companyId.Value);
                        await LoadTechnicians(companyId.Value);

                        return Page();
                    }
                }

                // SQL Server sequences are not rolled back with the transaction, so any failure
                // after this draw leaves a gap in the work order codes.
                string numberSql = @"
                        SELECT NEXT VALUE FOR Seq_WorkOrderCode
                        ";

                int nextNumber =
                    await con.ExecuteScalarAsync<int>(
                        numberSql,
                        transaction: transaction
                    );

                // D8 zero-pads to at least eight digits: 42 gives "WO-00000042", while 123456789
                // keeps all nine digits.
                string workOrderCode =
                    $"WO-{nextNumber:D8}";

                // The creator comes from the session; without it the transaction is rolled back
                // explicitly, releasing the duplicate-check lock, before redirecting to login.
                int? userId =
                    HttpContext.Session.GetInt32("UserId");

                if (!userId.HasValue)
                {
                    transaction.Rollback();

                    return RedirectToPage("/Login");
                }

                // CreatedAt is set by the database in UTC, while WorkOrderDate is stored exactly
                // as entered on the form.
                string insertSql = @"
                    INSERT INTO WorkOrders
                    (
                        CompanyId,
                        WorkOrderCode,
                        ServiceRequestId,
                        CustomerId,
                        ItemId,
                        TechnicianId,
                        WorkOrderDate,
                        Priority,
                        Description,
                        IsDeleted,
                        CreatedAt,
                        CreatedBy
                    )
                    VALUES
                    (
                        @CompanyId,
                        @WorkOrderCode,
                        @ServiceRequestId,
                        @CustomerId,
                        @ItemId,
                        @TechnicianId,
                        @WorkOrderDate,
                        @Priority,
                        @Description,
                        0,
                        SYSUTCDATETIME(),
                        @CreatedBy
                    );";
                // CustomerId and ItemId come from the re-read request rather than the form, so the
                // work order always matches its request; the description is trimmed before saving.
                await con.ExecuteAsync(
                    insertSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        WorkOrderCode = workOrderCode,

                        ServiceRequestId = serviceRequest.ServiceRequestId,
                        CustomerId = serviceRequest.CustomerId,
                        ItemId = serviceRequest.ItemId,

                        TechnicianId = WorkOrder.TechnicianId,
                        WorkOrderDate = WorkOrder.WorkOrderDate,

                        Priority = WorkOrder.Priority,
                        Description = WorkOrder.Description?.Trim(),

                        CreatedBy = userId.Value
                    },
                    transaction
                );
                // Only a request still in NEW becomes CONVERTED; a request in any other status
                // keeps it, and the work order is still created because the affected row count is
                // not checked.
                string updateServiceRequestSql = @"
    UPDATE ServiceRequests
    SET
        Status = 'CONVERTED'
    WHERE ServiceRequestId = @ServiceRequestId
      AND CompanyId = @CompanyId
      AND IsDeleted = 0
      AND Status = 'NEW'
    ";

                await con.ExecuteAsync(
                    updateServiceRequestSql,
                    new
                    {
                        ServiceRequestId = serviceRequest.ServiceRequestId,
                        CompanyId = companyId.Value
                    },
                    transaction
                );
                // Commit makes the insert and status change visible together and releases the lock
                // taken by the duplicate check.
                transaction.Commit();

                // TempData survives the redirect so the index page can show the generated code.
                TempData["SuccessMessage"] =
                    $"Work Order {workOrderCode} created successfully.";

                return RedirectToPage("/Services/WorkOrders/Index");
            }
            catch (Exception ex)
            {
                // Rollback can itself throw, for example when the connection has failed;
                // swallowing that keeps the original exception's message for the user.
                try
                {
                    transaction.Rollback();
                }
                catch
                {
                }

                ModelState.AddModelError(
                    string.Empty,
                    "Unable to create the Work Order: " + ex.Message
                );

                await LoadServiceRequests(companyId.Value);
                await LoadTechnicians(companyId.Value);

                return Page();
            }
        }
        /// <summary>
        /// Opens its own connection outside any transaction, which Dapper opens and closes around
        /// the query. Lists this company's non-deleted requests that have no non-deleted work
        /// order, newest id first, without filtering on status.
        /// </summary>
        private async Task LoadServiceRequests(int companyId)
        {
            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB")
                );

            string sql = @"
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
                    ON sr.CustomerId = c.CustomerId
                    AND c.CompanyId = sr.CompanyId

                LEFT JOIN Items i
                    ON sr.ItemId = i.ItemId
                    AND i.CompanyId = sr.CompanyId

              LEFT JOIN Users t
    ON sr.TechnicianId = t.UserId
    AND t.CompanyId = sr.CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

                WHERE sr.CompanyId = @CompanyId
                  AND sr.IsDeleted = 0

                AND NOT EXISTS
                (
                    SELECT 1
                    FROM WorkOrders wo

                    WHERE wo.ServiceRequestId =
                          sr.ServiceRequestId

                      AND wo.CompanyId =
                          sr.CompanyId

                      AND wo.IsDeleted = 0
                )

                ORDER BY sr.ServiceRequestId DESC;
            ";

            var rows =
                await con.QueryAsync<ServiceRequestOption>(
                    sql,
                    new { CompanyId = companyId }
                );

            ServiceRequests = rows.ToList();
        }
        /// <summary>
        /// Returns this company's active technicians sorted by name; the column aliases let Dapper
        /// map rows onto TechnicianOption by name.
        /// </summary>
        private async Task LoadTechnicians(int companyId)
        {
            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB")
                );

            string sql = @"
        SELECT
            UserId AS TechnicianId,
            FullName AS TechnicianName

        FROM Users

        WHERE CompanyId = @CompanyId
          AND Role = 'TECHNICIAN'
          AND Status = 'ACTIVE'

        ORDER BY FullName;
    ";

            var rows =
                await con.QueryAsync<TechnicianOption>(
                    sql,
                    new { CompanyId = companyId }
                );

            Technicians = rows.ToList();
        }
        /// <summary>
        /// Posted form fields; Priority also falls back to "MEDIUM" when the form omits it.
        /// </summary>
        public class WorkOrderInput
        {
            public int ServiceRequestId { get; set; }

            public int? TechnicianId { get; set; }

            public DateTime WorkOrderDate { get; set; }

            public string Priority { get; set; } = "MEDIUM";

            public string? Description { get; set; }
        }

        /// <summary>
        /// Row shape for the dropdown, mapped by column name, so the TechnicianName alias in the
        /// SQL must match this property.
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

            public string Priority { get; set; } = "MEDIUM";

            public DateTime RequestDate { get; set; }

            public string? ProblemDescription { get; set; }

            public string Status { get; set; } = "NEW";
        }

        /// <summary>
        /// Shape of the server-side re-read in OnPostAsync; unlike ServiceRequestOption it has no
        /// RequestDate and allows null customer fields, and only ServiceRequestId, CustomerId and
        /// ItemId feed the insert.
        /// </summary>
        public class ServiceRequestData
        {
            public int ServiceRequestId { get; set; }

            public string ServiceRequestCode { get; set; } = "";

            public long CustomerId { get; set; }

            public string? CustomerCode { get; set; }

            public string? CustomerName { get; set; }

            public long? ItemId { get; set; }

            public string? SKU { get; set; }

            public string? ItemName { get; set; }

            public int? TechnicianId { get; set; }

            public string? TechnicianName { get; set; }

            public string Priority { get; set; } = "MEDIUM";

            public string? ProblemDescription { get; set; }

            public string Status { get; set; } = "NEW";
        }

        /// <summary>
        /// One dropdown entry; TechnicianId carries the Users.UserId that is later checked and
        /// stored on the work order.
        /// </summary>
        public class TechnicianOption
        {
            public int TechnicianId { get; set; }

            public string TechnicianName { get; set; } = "";
        }
    }
}
