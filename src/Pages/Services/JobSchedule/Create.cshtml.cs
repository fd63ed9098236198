/*
 * Creates a job schedule for one work order of the company stored in session, checking login and
 * the JOB_SCHEDULE_MANAGE permission on both GET and POST. GET fills two dropdown lists through
 * LoadWorkOrders and LoadTechnicians and pre-sets the form with the current time in the session's
 * time zone. POST validates the form, then in one SQL transaction re-reads the work order, locks
 * and checks for an existing active schedule, checks the chosen technician, draws a code from a
 * sequence and inserts the row. Every path that shows the page again reloads both lists, because
 * they are not posted back with the form.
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

namespace TalriVan.Pages.Services.JobSchedule
{
    /// <summary>
    /// Razor page model; its WorkOrders and Technicians lists are filled per request and are empty
    /// until a Load method runs.
    /// </summary>
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _config;

        private readonly PermissionService _permissionService;

        /// <summary>
        /// Bound from the posted form on POST; on GET it only carries the defaults set in
        /// OnGetAsync.
        /// </summary>
        [BindProperty]
        public JobScheduleInput JobSchedule { get; set; }
            = new JobScheduleInput();

        /// <summary>
        /// Not bound, so a POST starts with an empty list and must call LoadWorkOrders before
        /// returning Page().
        /// </summary>
        public List<WorkOrderOption> WorkOrders { get; set; }
            = new List<WorkOrderOption>();

        public List<TechnicianOption> Technicians { get; set; }
            = new List<TechnicianOption>();

        public CreateModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;

            _permissionService = permissionService;
        }

        /// <summary>
        /// Shows the empty form: session check, permission check, list loading, then defaults.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            // A missing CompanyId means there is no logged-in session, so the user goes to the
            // login page before any permission or database work.
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            bool hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "JOB_SCHEDULE_MANAGE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // One open connection serves both list queries.
            await con.OpenAsync();

            await LoadWorkOrders(
                con,
                companyId.Value);

            await LoadTechnicians(
                con,
                companyId.Value);

            // Falls back to "UTC" when the session holds no zone id.
            string timeZoneId =
                HttpContext.Session.GetString("TimeZoneId")
                ?? "UTC";

            TimeZoneInfo timeZone =
                TimeZoneInfo.FindSystemTimeZoneById(
                    timeZoneId);

            // Turns the server's UTC clock into the user's wall-clock time so the form shows their
            // local "now".
            DateTime localNow =
                TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.UtcNow,
                    timeZone);

            // Rebuilding from the components drops the fractional seconds, e.g. 14:05:37.482
            // becomes 14:05:37, and the result has Kind Unspecified.
            JobSchedule.ScheduledStart =
                new DateTime(
                    localNow.Year,
                    localNow.Month,
                    localNow.Day,
                    localNow.Hour,
                    localNow.Minute,
                    localNow.Second);

            // Matches the JobScheduleInput defaults, so the form opens with MEDIUM priority and
            // SCHEDULED status.
            JobSchedule.Priority = "MEDIUM";

            JobSchedule.Status = "SCHEDULED";

            return Page();
        }

        /// <summary>
        /// Saves a new schedule; it either redirects to the index on commit or shows the page again
        /// with errors and reloaded lists.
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
                    "JOB_SCHEDULE_MANAGE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // UserId is needed for CreatedBy; a session with a company but no user is sent to
            // login as well.
            int? userId =
                HttpContext.Session.GetInt32("UserId");

            if (!userId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            // WorkOrderId is a non-nullable int, so [Required] cannot catch an unselected
            // dropdown; an empty selection binds as 0 and is rejected here.
            if (JobSchedule.WorkOrderId <= 0)
            {
                ModelState.AddModelError(
                    "JobSchedule.WorkOrderId",
                    "Please select a Work Order.");
            }

            // An unparsable or missing date binds as DateTime.MinValue, which equals default and
            // is rejected.
            if (JobSchedule.ScheduledStart == default)
            {
                ModelState.AddModelError(
                    "JobSchedule.ScheduledStart",
                    "Scheduled start is required.");
            }

            // End is optional; when given it must be strictly later, so start 09:00 with end 09:00
            // is an error.
            if (JobSchedule.ScheduledEnd.HasValue)
            {
                if (JobSchedule.ScheduledEnd.Value
                    <= JobSchedule.ScheduledStart)
                {
                    ModelState.AddModelError(
                        "JobSchedule.ScheduledEnd",
                        "Scheduled end must be later than scheduled start.");
                }
            }

            // The only priority values accepted, compared case-insensitively through
            // ToUpperInvariant.
            string[] validPriorities =
            {
                "LOW",
                "MEDIUM",
                "HIGH",
                "URGENT"
            };

            // A null priority turns into a null lookup, which is not in the array, so it is
            // reported as invalid.
            if (!validPriorities.Contains(
                    JobSchedule.Priority?.ToUpperInvariant()))
            {
                ModelState.AddModelError(
                    "JobSchedule.Priority",
                    "Invalid priority.");
            }

            // Limit applies to the posted text only; a description copied from the work order
            // later is not measured.
            if (!string.IsNullOrEmpty(JobSchedule.Description) &&
                JobSchedule.Description.Length > 1000)
            {
                ModelState.AddModelError(
                    "JobSchedule.Description",
                    "Description cannot exceed 1000 characters.");
            }

            // All field errors are collected first, so the user sees every problem at once; no
            // transaction is opened when any exist.
            if (!ModelState.IsValid)
            {
                using SqlConnection validationCon =
                    new SqlConnection(
                        _config.GetConnectionString("B2BDB"));

                await validationCon.OpenAsync();

                await LoadWorkOrders(
                    validationCon,
                    companyId.Value);

                await LoadTechnicians(
                    validationCon,
                    companyId.Value);

                return Page();
            }

            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // Second connection for the write path; the transaction below, disposed by its using,
            // rolls back anything not committed.
            await con.OpenAsync();

            using SqlTransaction tran =
                con.BeginTransaction();

            // Each early exit inside the try rolls back explicitly before reloading lists on the
            // same connection.
            try
            {
                // Re-reads the work order inside the transaction with the same company, deletion
                // and status filters as LoadWorkOrders, so a stale or foreign id posted from the
                // form is refused.
                string workOrderSql =
                    @"
                        SELECT
                            wo.WorkOrderId,
                            wo.WorkOrderCode,
                            wo.CustomerId,
                            c.CustomerName,
                            c.CustomerCode,
                            wo.ItemId,
                            i.ItemName,
                            i.SKU,
                           
                                             wo.TechnicianId,    
t.FullName AS TechnicianName,
                            wo.Priority,
                            wo.Description
                        FROM dbo.WorkOrders wo
                        INNER JOIN dbo.Customers c
                            ON wo.CustomerId =
                               c.CustomerId
                        LEFT JOIN dbo.Items i
                            ON wo.ItemId =
                               i.ItemId
                LEFT JOIN dbo.Users t
    ON wo.TechnicianId = t.UserId
    AND t.CompanyId = wo.CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'
                        WHERE wo.WorkOrderId =
                              @WorkOrderId
                          AND wo.CompanyId =
                              @CompanyId
                          AND wo.IsDeleted = 0
                          AND wo.Status IN ('OPEN', 'IN_PROGRESS')
                        ";

                // QueryFirstOrDefaultAsync returns null when no row matches, which the next check
                // turns into a form error.
                var workOrder =
                    await con.QueryFirstOrDefaultAsync<
                        WorkOrderData>(
                        workOrderSql,
                        new
                        {
                            JobSchedule.WorkOrderId,
                            CompanyId = companyId.Value
                        },
                        tran);

                // An empty key makes the error model-wide rather than tied to one field.
                if (workOrder == null)
                {
                    ModelState.AddModelError(
                        "",
                        "Selected Work Order was not found.");

                    await tran.RollbackAsync();

                    await LoadWorkOrders(
                        con,
                        companyId.Value);

                    await LoadTechnicians(
                        con,
                        companyId.Value);

                    return Page();
                }

                // UPDLOCK with HOLDLOCK keeps a range lock until commit or rollback, so a second
                // request for the same work order waits here and then counts the first one's row
                // instead of inserting a twin.
                string duplicateSql =
                    @"
                        SELECT COUNT(1)
                        FROM dbo.JobSchedules WITH (UPDLOCK, HOLDLOCK)
                        WHERE WorkOrderId =
                              @WorkOrderId
                          AND CompanyId =
                              @CompanyId
                          AND IsDeleted = 0
                          AND Status <> 'CANCELLED'
                        ";

                // Counts non-deleted, non-cancelled schedules; cancelled ones do not block a new
                // schedule.
                int duplicateCount =
                    await con.ExecuteScalarAsync<int>(
                        duplicateSql,
                        new
                        {
                            JobSchedule.WorkOrderId,
                            CompanyId = companyId.Value
                        },
                        tran);

                // Any count above zero means an active schedule exists; the same condition hides
                // such work orders in LoadWorkOrders.
                if (duplicateCount > 0)
                {
                    ModelState.AddModelError(
                        "",
                        "This Work Order already has an active Job Schedule.");

                    await tran.RollbackAsync();

                    await LoadWorkOrders(
                        con,
                        companyId.Value);

                    await LoadTechnicians(
                        con,
                        companyId.Value);

                    return Page();
                }

                // Only an explicitly chosen technician is checked; leaving it empty skips this
                // query.
                if (JobSchedule.TechnicianId.HasValue)
                {
                    // The technician must be an active TECHNICIAN user of the same company, the
                    // same rule LoadTechnicians uses to build the list.
                    string technicianSql =
                        @"
                        SELECT COUNT(1)
                        FROM dbo.Users
                        WHERE UserId =
                              @TechnicianId
                          AND CompanyId =
                              @CompanyId
                          AND Role = 'TECHNICIAN'
                          AND Status = 'ACTIVE'
                        ";

                    int technicianCount =
                        await con.ExecuteScalarAsync<int>(
                            technicianSql,
                            new
                            {
                                TechnicianId = JobSchedule.TechnicianId.Value,
                                CompanyId = companyId.Value
                            },
                            tran);

                    if (technicianCount == 0)
                    {
                        ModelState.AddModelError(
                            "JobSchedule.TechnicianId",
                            "Selected Technician was not found.");

                        await tran.RollbackAsync();

                        await LoadWorkOrders(
                            con,
                            companyId.Value);

                        await LoadTechnicians(
                            con,
                            companyId.Value);

                        return Page();
                    }
                }

                // Pads the next sequence value to nine digits: 42 becomes '000000000042', RIGHT
                // keeps '000000042', giving 'JS-000000042'. A SQL Server sequence value is not
                // returned on rollback, so failed attempts leave gaps.
                string codeSql =
                    @"
                        SELECT
                            'JS-' +
                            RIGHT(
                                '000000000' +
                                CAST(
                                    NEXT VALUE FOR
                                    dbo.Seq_JobSchedule
                                    AS VARCHAR(9)
                                ),
                                9
                            )
                        ";

                // Passed by name because there are no parameters for this query.
                string jobScheduleCode =
                    await con.ExecuteScalarAsync<string>(
                        codeSql,
                        transaction: tran);

                long customerId =
                    workOrder.CustomerId;

                long? itemId =
                    workOrder.ItemId;

                // A chosen technician wins; otherwise the work order's stored TechnicianId is
                // copied as is, and may be null.
                int? technicianId =
                    JobSchedule.TechnicianId
                    ?? workOrder.TechnicianId;

                // Blank priority takes the work order's value; the result is upper-cased before
                // insert.
                string priority =
                    string.IsNullOrWhiteSpace(
                        JobSchedule.Priority)
                    ? workOrder.Priority
                    : JobSchedule.Priority;

                // Stores the upper-case form, so "high" is saved as "HIGH".
                priority =
                    priority.ToUpperInvariant();

                // Same fallback as priority: blank input takes the work order description.
                string description =
                    string.IsNullOrWhiteSpace(
                        JobSchedule.Description)
                    ? workOrder.Description
                    : JobSchedule.Description;

                // Guarantees a non-null string even when the work order has no description.
                description ??= "";

                // Status, IsDeleted and CreatedAt are fixed in SQL, so the posted Status is not
                // used.
                string insertSql =
                    @"
                    INSERT INTO dbo.JobSchedules
                    (
                        CompanyId,
                        JobScheduleCode,
                        WorkOrderId,
                        CustomerId,
                        ItemId,
                        TechnicianId,
                        ScheduledStart,
                        ScheduledEnd,
                        Priority,
                        Description,
                        Status,
                        IsDeleted,
                        CreatedAt,
                        CreatedBy
                    )
                    VALUES
                    (
                        @CompanyId,
                        @JobScheduleCode,
                        @WorkOrderId,
                        @CustomerId,
                        @ItemId,
                        @TechnicianId,
                        @ScheduledStart,
                        @ScheduledEnd,
                        @Priority,
                        @Description,
                        'SCHEDULED',
                        0,
                        SYSUTCDATETIME(),
                        @CreatedBy
                    )
                    ";

                await con.ExecuteAsync(
                    insertSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        JobScheduleCode = jobScheduleCode,
                        JobSchedule.WorkOrderId,
                        CustomerId = customerId,
                        ItemId = itemId,
                        TechnicianId = technicianId,
                        JobSchedule.ScheduledStart,
                        JobSchedule.ScheduledEnd,
                        Priority = priority,
                        Description = description,
                        CreatedBy = userId.Value
                    },
                    tran);

                // Commit releases the duplicate-check lock; until here nothing is visible to other
                // requests.
                await tran.CommitAsync();

                // TempData keeps the message across the redirect for the index page to show.
                TempData["SuccessMessage"] =
                    $"Job Schedule {jobScheduleCode} created successfully.";

                return RedirectToPage(
                    "/Services/JobSchedule/Index");
            }
            catch (Exception ex)
            {
                // Any failure in the queries or insert undoes the whole unit, including the lock.
                await tran.RollbackAsync();

                // The exception text is appended to the model-wide error shown on the page.
                ModelState.AddModelError(
                    "",
                    "Unable to create the Job Schedule: "
                    + ex.Message);

                await LoadWorkOrders(
                    con,
                    companyId.Value);

                await LoadTechnicians(
                    con,
                    companyId.Value);

                return Page();
            }
        }

        /// <summary>
        /// Fills WorkOrders with the company's open or in-progress, non-deleted work orders that
        /// have no active schedule, highest id first; run without a transaction.
        /// </summary>
        private async Task LoadWorkOrders(
            SqlConnection con,
            int companyId)
        {
            // The Users join adds TechnicianName only for an active TECHNICIAN of the same
            // company; otherwise the name is null while TechnicianId keeps its stored value.
            const string sql = @"
                    SELECT

                        wo.WorkOrderId,

                        wo.WorkOrderCode,

                        wo.CustomerId,

                        c.CustomerName,

                        c.CustomerCode,

                        wo.ItemId,

                        i.ItemName,

                        i.SKU,

                     wo.TechnicianId,

t.FullName AS TechnicianName,

                        wo.Priority,

                        wo.Description

                    FROM dbo.WorkOrders wo

                    INNER JOIN dbo.Customers c
                        ON wo.CustomerId =
                           c.CustomerId

                    LEFT JOIN dbo.Items i
                        ON wo.ItemId =
                           i.ItemId

               LEFT JOIN dbo.Users t
    ON wo.TechnicianId = t.UserId
    AND t.CompanyId = wo.CompanyId
    AND t.Role = 'TECHNICIAN'
    AND t.Status = 'ACTIVE'

                    WHERE wo.CompanyId =
                          @CompanyId

                      AND wo.IsDeleted = 0

              AND wo.Status IN ('OPEN', 'IN_PROGRESS')

                      -- Do not show a Work Order
                      -- that already has an active Job Schedule.

                      AND NOT EXISTS
                      (
                          SELECT 1

                          FROM dbo.JobSchedules js

                          WHERE js.WorkOrderId =
                                wo.WorkOrderId

                            AND js.CompanyId =
                                wo.CompanyId

                            AND js.IsDeleted = 0

                            AND js.Status <> 'CANCELLED'
                      )

                    ORDER BY
                        wo.WorkOrderId DESC
                    ";

            var rows =
                await con.QueryAsync<
                    WorkOrderOption>(
                    sql,
                    new
                    {
                        CompanyId = companyId
                    });

            // Replaces the list rather than appending, so a repeated call does not duplicate
            // entries.
            WorkOrders =
                rows.ToList();
        }

        /// <summary>
        /// Form fields; Priority and Status defaults apply when the form is first bound or a field
        /// is missing from the post.
        /// </summary>
        public class JobScheduleInput
        {
            /// <summary>
            /// Has no effect on a value type, hence the manual check for 0 in OnPostAsync.
            /// </summary>
            [Required]
            public int WorkOrderId { get; set; }

            public int? TechnicianId { get; set; }

            [Required]
            public DateTime ScheduledStart { get; set; }

            public DateTime? ScheduledEnd { get; set; }

            public string Priority { get; set; }
                = "MEDIUM";

            public string Description { get; set; }
                = "";

            /// <summary>
            /// Shown on the form only; the insert always writes 'SCHEDULED'.
            /// </summary>
            public string Status { get; set; }
                = "SCHEDULED";
        }

        /// <summary>
        /// Row shape for the work order dropdown; Dapper maps the columns of LoadWorkOrders by
        /// matching names.
        /// </summary>
        public class WorkOrderOption
        {
            public int WorkOrderId { get; set; }

            public string WorkOrderCode { get; set; }
                = "";

            public long CustomerId { get; set; }

            public string CustomerName { get; set; }
                = "";

            public string CustomerCode { get; set; }
                = "";

            public long? ItemId { get; set; }

            public string ItemName { get; set; }

            public string SKU { get; set; }

            /// <summary>
            /// Nullable because the work order may have no assigned technician.
            /// </summary>
            public int? TechnicianId { get; set; }

            public string TechnicianName { get; set; }

            public string Priority { get; set; }
                = "MEDIUM";

            public string Description { get; set; }
                = "";
        }

        /// <summary>
        /// Row shape for the technician dropdown, matched to the aliased columns of
        /// LoadTechnicians.
        /// </summary>
        public class TechnicianOption
        {
            public int TechnicianId { get; set; }

            public string TechnicianName { get; set; }
                = "";
        }

        /// <summary>
        /// Same columns as WorkOrderOption, used only for the in-transaction re-read whose values
        /// feed the insert.
        /// </summary>
        private class WorkOrderData
        {
            public int WorkOrderId { get; set; }

            public string WorkOrderCode { get; set; }
                = "";

            public long CustomerId { get; set; }

            public string CustomerName { get; set; }
                = "";

            public string CustomerCode { get; set; }
                = "";

            public long? ItemId { get; set; }

            public string ItemName { get; set; }

            public string SKU { get; set; }

            public int? TechnicianId { get; set; }

            public string TechnicianName { get; set; }

            public string Priority { get; set; }
                = "MEDIUM";

            public string Description { get; set; }
                = "";
        }
        /// <summary>
        /// Fills Technicians with the company's active TECHNICIAN users ordered by name.
        /// </summary>
        private async Task LoadTechnicians(
            SqlConnection con,
            int companyId)
        {
            // UserId and FullName are aliased so Dapper can map them onto TechnicianOption's
            // property names.
            const string techSql = @"
            SELECT
                UserId AS TechnicianId,
                FullName AS TechnicianName

            FROM dbo.Users

            WHERE CompanyId = @CompanyId
              AND Role = 'TECHNICIAN'
              AND Status = 'ACTIVE'

            ORDER BY FullName
            ";

            var techRows =
                await con.QueryAsync<
                    TechnicianOption>(
                    techSql,
                    new
                    {
                        CompanyId = companyId
                    });

            // Overwrites any earlier list, as LoadWorkOrders does.
            Technicians =
                techRows.ToList();
        }
    }
}
