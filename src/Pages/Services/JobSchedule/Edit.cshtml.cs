/*
 * Lets a user of the session's company view and edit one job schedule, and generate an invoice
 * from it. Every handler first needs a CompanyId in session and the JOB_SCHEDULE_MANAGE
 * permission, and the two POST handlers also need a UserId. GET loads the schedule with its work
 * order, customer, item and user names, plus the technician list. POST validates the form and
 * then, in one transaction, re-reads the stored row, rejects closed schedules, checks the
 * technician, derives the actual start and completion times from the new status, writes the row,
 * and carries COMPLETED or CANCELLED over to the work order and service request. Any path that
 * redisplays the form reloads the technicians and display fields from the database, because
 * neither is posted back.
 */
using System.ComponentModel.DataAnnotations;

using Dapper;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

using TalriVan.Services;

namespace TalriVan.Pages.Services.JobSchedule
{
    /// <summary>
    /// All three handlers open their own connection from the "B2BDB" connection string and dispose
    /// it when the handler returns.
    /// </summary>
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Asked about JOB_SCHEDULE_MANAGE before any database work in every handler.
        /// </summary>
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Used only by the invoice handler, which hands invoice creation to this service outside
        /// any transaction here.
        /// </summary>
        private readonly InvoiceService _invoiceService;

        public EditModel(
            IConfiguration config,
            PermissionService permissionService,
            InvoiceService invoiceService)
        {
            _config = config;
            _permissionService = permissionService;
            _invoiceService = invoiceService;
        }

        /// <summary>
        /// Filled from the database on GET and bound from the form on POST. On POST only some of
        /// its fields are written back, so posted codes, names and ids such as CustomerId are never
        /// trusted.
        /// </summary>
        [BindProperty]
        public JobScheduleEditModel JobSchedule { get; set; }
            = new JobScheduleEditModel();

        /// <summary>
        /// Not bound from the form, so it is empty on every POST until LoadTechnicians runs again.
        /// That is why each POST path that returns Page() reloads it first.
        /// </summary>
        public List<TechnicianOption> Technicians { get; set; }
            = new List<TechnicianOption>();

        /// <summary>
        /// Shows the form for the schedule whose id comes in the request. Login is checked before
        /// permission, and both are checked before any query.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(int id)
        {
            // Every query below filters on this company, so an id that belongs to another company
            // behaves exactly like a missing one.
            int? companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            bool canManage =
                await _permissionService.HasPermission(
                    HttpContext,
                    "JOB_SCHEDULE_MANAGE");

            if (!canManage)
            {
                return RedirectToPage("/AccessDenied");
            }

            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            // The INNER JOINs drop a schedule whose work order or customer is missing or belongs
            // to another company. The LEFT JOINs keep the row and leave ItemName, SKU and the two
            // user names null when there is no match. Dapper maps each column to the property of
            // the same name, which is why the user names are aliased.
            JobScheduleEditModel jobSchedule =
                await con.QueryFirstOrDefaultAsync<JobScheduleEditModel>(
                    @"
                    SELECT
                        js.JobScheduleId,
                        js.JobScheduleCode,

                        js.WorkOrderId,
                        wo.WorkOrderCode,

                        js.CustomerId,
                        c.CustomerName,
                        c.CustomerCode,

                        js.ItemId,
                        i.ItemName,
                        i.SKU,

                        js.TechnicianId,

                        js.ScheduledStart,
                        js.ScheduledEnd,

                        js.ActualStart,
                        js.CompletedAt,
                        js.CompletionNotes,
 js.InvoiceId,

                        js.Priority,
                        js.Description,
                        js.Status,

                        js.CreatedAt,
                        js.CreatedBy,

                        js.UpdatedAt,
                        js.UpdatedBy,

                        createdUser.FullName AS CreatedByName,
                        updatedUser.FullName AS UpdatedByName

                    FROM dbo.JobSchedules js

                    INNER JOIN dbo.WorkOrders wo
                        ON js.WorkOrderId = wo.WorkOrderId
                       AND wo.CompanyId = js.CompanyId

                    INNER JOIN dbo.Customers c
                        ON js.CustomerId = c.CustomerId
                       AND c.CompanyId = js.CompanyId

                    LEFT JOIN dbo.Items i
                        ON js.ItemId = i.ItemId
                       AND i.CompanyId = js.CompanyId

                    LEFT JOIN dbo.Users createdUser
                        ON js.CreatedBy = createdUser.UserId

                    LEFT JOIN dbo.Users updatedUser
                        ON js.UpdatedBy = updatedUser.UserId

                    WHERE js.JobScheduleId = @JobScheduleId
                      AND js.CompanyId = @CompanyId
                      AND js.IsDeleted = 0
                    ",
                    new
                    {
                        JobScheduleId = id,
                        CompanyId = companyId.Value
                    });

            // Null covers an unknown id, another company's schedule and a soft-deleted one
            // (IsDeleted = 1).
            if (jobSchedule == null)
            {
                return NotFound();
            }

            JobSchedule = jobSchedule;

            // Reuses the open connection so the dropdown is ready before the page renders.
            await LoadTechnicians(con, companyId.Value);

            return Page();
        }

        /// <summary>
        /// Saves the posted edits. The schedule id is taken from the bound model, not from the
        /// route.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            int? companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            bool canManage =
                await _permissionService.HasPermission(
                    HttpContext,
                    "JOB_SCHEDULE_MANAGE");

            if (!canManage)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Needed for UpdatedBy on every row this handler writes. Without it the user is sent
            // to login, even when permission passed.
            int? userId =
                HttpContext.Session.GetInt32("UserId");

            if (userId == null)
            {
                return RedirectToPage("/Login");
            }

            // Both times are compared as entered, so they share the company
            // time zone. An end equal to the start is rejected, and a missing end is allowed.
            if (JobSchedule.ScheduledEnd.HasValue &&
                JobSchedule.ScheduledEnd.Value <= JobSchedule.ScheduledStart)
            {
                ModelState.AddModelError(
                    "JobSchedule.ScheduledEnd",
                    "Scheduled End must be later than Scheduled Start.");
            }

            // The limit is 1000 characters, so 1000 passes and 1001 adds an error. Null or blank
            // text skips the check.
            if (!string.IsNullOrWhiteSpace(JobSchedule.Description) &&
                JobSchedule.Description.Length > 1000)
            {
                ModelState.AddModelError(
                    "JobSchedule.Description",
                    "Description cannot exceed 1000 characters.");
            }

            // Uses the same 1000-character rule as Description, but a null value here is later
            // stored as null, not as an empty string.
            if (!string.IsNullOrWhiteSpace(JobSchedule.CompletionNotes) &&
                JobSchedule.CompletionNotes.Length > 1000)
            {
                ModelState.AddModelError(
                    "JobSchedule.CompletionNotes",
                    "Completion Notes cannot exceed 1000 characters.");
            }

            // Contains on a string array compares ordinally, so "medium" or a null priority adds
            // an error and only these exact upper-case values pass.
            string[] validPriorities =
            {
                "LOW",
                "MEDIUM",
                "HIGH",
                "URGENT"
            };

            if (!validPriorities.Contains(JobSchedule.Priority))
            {
                ModelState.AddModelError(
                    "JobSchedule.Priority",
                    "Invalid priority.");
            }

            // These exact strings, including the space in "IN PROGRESS", are what the timestamp,
            // cascade and message branches below compare against.
            string[] validStatuses =
            {
                "SCHEDULED",
                "IN PROGRESS",
                "COMPLETED",
                "CANCELLED"
            };

            if (!validStatuses.Contains(JobSchedule.Status))
            {
                ModelState.AddModelError(
                    "JobSchedule.Status",
                    "Invalid status.");
            }

            // ModelState also holds the data-annotation errors from binding, so a missing
            // ScheduledStart lands here too. No transaction is opened on this path.
            if (!ModelState.IsValid)
            {
                // A separate connection is used because the main connection is only created after
                // validation passes. It is disposed when this block returns.
                using var validationCon = new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

                await validationCon.OpenAsync();

                await LoadTechnicians(validationCon, companyId.Value);
                // Replaces JobSchedule with the stored row when one is found, so the codes and
                // names shown come from the database again.
                await ReloadDisplayData(validationCon, companyId.Value);

                return Page();
            }

            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            using SqlTransaction tran = con.BeginTransaction();

            // Every write below shares this transaction. Any exception rolls all of them back
            // through the catch.
            try
            {
                // The stored row is read inside the transaction, and the closed-status check and
                // the cascades use it rather than the posted values. The join to WorkOrders
                // supplies the ServiceRequestId that the service-request cascade needs.
                var existing =
                    await con.QueryFirstOrDefaultAsync<ExistingSchedule>(
                        @"
                      SELECT
    js.JobScheduleId,
    js.JobScheduleCode,
    js.WorkOrderId,
    wo.ServiceRequestId,
    js.CustomerId,
    js.ItemId,
    js.Status,
    js.ActualStart,
    js.CompletedAt
FROM dbo.JobSchedules js
INNER JOIN dbo.WorkOrders wo
    ON js.WorkOrderId = wo.WorkOrderId
   AND wo.CompanyId = js.CompanyId

                        WHERE JobScheduleId = @JobScheduleId
                          AND js.CompanyId = @CompanyId
                          AND js.IsDeleted = 0
                        ",
                        new
                        {
                            JobScheduleId = JobSchedule.JobScheduleId,
                            CompanyId = companyId.Value
                        },
                        tran);

                // The schedule may have been deleted or may belong to another company. The
                // transaction is rolled back before leaving.
                if (existing == null)
                {
                    await tran.RollbackAsync();
                    return NotFound();
                }

                // The stored status decides this, so a schedule that is already COMPLETED or
                // CANCELLED cannot be reopened from the form. For example, a stored CANCELLED
                // gives "A cancelled Job Schedule cannot be edited." and a redirect back to the
                // GET page, which can show the message.
                if (existing.Status == "COMPLETED" ||
                    existing.Status == "CANCELLED")
                {
                    await tran.RollbackAsync();

                    TempData["ErrorMessage"] =
                        $"A {existing.Status.ToLower()} Job Schedule cannot be edited.";

                    return RedirectToPage(
                        "/Services/JobSchedule/Edit",
                        new { id = JobSchedule.JobScheduleId });
                }

                // A null TechnicianId leaves the schedule unassigned and skips the check. A chosen
                // one must pass the same company, role and ACTIVE filter that LoadTechnicians
                // uses, so a user who is not in the dropdown is refused.
                if (JobSchedule.TechnicianId.HasValue)
                {
                    int technicianId =
                        await con.ExecuteScalarAsync<int>(
                            @"
            SELECT COUNT(1)
            FROM dbo.Users
            WHERE UserId = @TechnicianId
              AND CompanyId = @CompanyId
              AND Role = 'TECHNICIAN'
              AND Status = 'ACTIVE'
        ",
                            new
                            {
                                TechnicianId =
                                    JobSchedule.TechnicianId.Value,

                                CompanyId =
                                    companyId.Value
                            },
                            tran);

                    if (technicianId == 0)
                    {
                        ModelState.AddModelError(
                            "JobSchedule.TechnicianId",
                            "Selected technician is not valid.");

                        // The rollback runs before the reload. The reload then uses the same
                        // connection with no transaction, which is why no transaction is passed to
                        // those queries.
                        await tran.RollbackAsync();

                        await ReloadPageData(
                            con,
                            companyId.Value);

                        return Page();
                    }
                }

                // Posted ActualStart and CompletedAt are ignored. The stored values are the
                // starting point, and the new status decides what happens to them. Trace: stored
                // SCHEDULED with both null, then IN PROGRESS sets ActualStart to now, then
                // COMPLETED keeps that start and sets CompletedAt. Going back to SCHEDULED clears
                // both, and CANCELLED keeps any start but clears CompletedAt.
                DateTime? actualStart = existing.ActualStart;
                DateTime? completedAt = existing.CompletedAt;

                if (JobSchedule.Status == "IN PROGRESS")
                {
                    // ??= keeps an earlier start, so moving between statuses does not reset when
                    // work began. These two stamps are UTC, unlike the scheduled times.
                    actualStart ??= DateTime.UtcNow;
                    completedAt = null;
                }
                else if (JobSchedule.Status == "COMPLETED")
                {
                    actualStart ??= DateTime.UtcNow;
                    // When both were null, each UtcNow is read separately, so the two stamps can
                    // differ by a tick.
                    completedAt ??= DateTime.UtcNow;
                }
                else if (JobSchedule.Status == "SCHEDULED")
                {
                    actualStart = null;
                    completedAt = null;
                }
                else if (JobSchedule.Status == "CANCELLED")
                {
                    completedAt = null;
                }

                // Only the technician, times, notes, priority, description and status are written.
                // Posted WorkOrderId, CustomerId, ItemId, InvoiceId and display names are never
                // saved. Form times are the company's wall-clock time and are stored as entered,
                // as Create stores them and the page and reports read them. A null Description is
                // stored as an empty string, while CompletionNotes keeps null.
                await con.ExecuteAsync(
                    @"
                    UPDATE dbo.JobSchedules

                    SET
                        TechnicianId =
                            @TechnicianId,

                        ScheduledStart =
                            @ScheduledStart,

                        ScheduledEnd =
                            @ScheduledEnd,

                        ActualStart =
                            @ActualStart,

                        CompletedAt =
                            @CompletedAt,

                        CompletionNotes =
                            @CompletionNotes,

                        Priority =
                            @Priority,

                        Description =
                            @Description,

                        Status =
                            @Status,

                        UpdatedAt =
                            SYSUTCDATETIME(),

                        UpdatedBy =
                            @UpdatedBy

                    WHERE JobScheduleId =
                          @JobScheduleId

                      AND CompanyId =
                          @CompanyId

                      AND IsDeleted = 0
                    ",
                    new
                    {
                        TechnicianId =
                            JobSchedule.TechnicianId,

                        ScheduledStart =
                            JobSchedule.ScheduledStart,

                        ScheduledEnd =
                            JobSchedule.ScheduledEnd,

                        ActualStart =
                            actualStart,

                        CompletedAt =
                            completedAt,

                        CompletionNotes =
                            JobSchedule.CompletionNotes,

                        Priority =
                            JobSchedule.Priority,

                        Description =
                            JobSchedule.Description ?? "",

                        Status =
                            JobSchedule.Status,

                        UpdatedBy =
                            userId.Value,

                        JobScheduleId =
                            JobSchedule.JobScheduleId,

                        CompanyId =
                            companyId.Value
                    },
                    tran);

                // Uses the WorkOrderId from the stored row. A soft-deleted work order matches no
                // row, and no error is raised.
                if (JobSchedule.Status == "COMPLETED")
                {
                    await con.ExecuteAsync(
                        @"
        UPDATE dbo.WorkOrders
        SET
            Status = 'COMPLETED',
            UpdatedAt = SYSUTCDATETIME(),
            UpdatedBy = @UpdatedBy
        WHERE WorkOrderId = @WorkOrderId
          AND CompanyId = @CompanyId
          AND IsDeleted = 0;
        ",
                        new
                        {
                            WorkOrderId =
                                existing.WorkOrderId,

                            CompanyId =
                                companyId.Value,

                            UpdatedBy =
                                userId.Value
                        },
                        tran);
                }

                // Same as the completion cascade, with CANCELLED as the status.
                if (JobSchedule.Status == "CANCELLED")
                {
                    await con.ExecuteAsync(
                        @"
        UPDATE dbo.WorkOrders
        SET
            Status = 'CANCELLED',
            UpdatedAt = SYSUTCDATETIME(),
            UpdatedBy = @UpdatedBy
        WHERE WorkOrderId = @WorkOrderId
          AND CompanyId = @CompanyId
          AND IsDeleted = 0;
        ",
                        new
                        {
                            WorkOrderId =
                                existing.WorkOrderId,

                            CompanyId =
                                companyId.Value,

                            UpdatedBy =
                                userId.Value
                        },
                        tran);
                }

                // When the work order has no service request, the parameter is null, and "= NULL"
                // matches no row in SQL, so nothing is changed.
                if (JobSchedule.Status == "COMPLETED")
                {
                    await con.ExecuteAsync(
                        @"
        UPDATE dbo.ServiceRequests
        SET
            Status = 'COMPLETED',
            UpdatedAt = SYSUTCDATETIME(),
            UpdatedBy = @UpdatedBy
        WHERE ServiceRequestId = @ServiceRequestId
          AND CompanyId = @CompanyId
          AND IsDeleted = 0;
        ",
                        new
                        {
                            ServiceRequestId =
                                existing.ServiceRequestId,

                            CompanyId =
                                companyId.Value,

                            UpdatedBy =
                                userId.Value
                        },
                        tran);
                }

                // Same as the completion cascade for service requests, with CANCELLED as the
                // status.
                if (JobSchedule.Status == "CANCELLED")
                {
                    await con.ExecuteAsync(
                        @"
        UPDATE dbo.ServiceRequests
        SET
            Status = 'CANCELLED',
            UpdatedAt = SYSUTCDATETIME(),
            UpdatedBy = @UpdatedBy
        WHERE ServiceRequestId = @ServiceRequestId
          AND CompanyId = @CompanyId
          AND IsDeleted = 0;
        ",
                        new
                        {
                            ServiceRequestId =
                                existing.ServiceRequestId,

                            CompanyId =
                                companyId.Value,

                            UpdatedBy =
                                userId.Value
                        },
                        tran);
                }

                // Nothing is visible to other connections until this point. The schedule update
                // and up to two cascades commit together.
                await tran.CommitAsync();

                // The message follows the posted status. SCHEDULED falls through to the generic
                // "updated" text.
                if (JobSchedule.Status == "COMPLETED")
                {
                    TempData["SuccessMessage"] =
                        $"Job Schedule {existing.JobScheduleCode} completed successfully.";
                }
                else if (JobSchedule.Status == "IN PROGRESS")
                {
                    TempData["SuccessMessage"] =
                        $"Job Schedule {existing.JobScheduleCode} is now in progress.";
                }
                else if (JobSchedule.Status == "CANCELLED")
                {
                    TempData["SuccessMessage"] =
                        $"Job Schedule {existing.JobScheduleCode} cancelled successfully.";
                }
                else
                {
                    TempData["SuccessMessage"] =
                        $"Job Schedule {existing.JobScheduleCode} updated successfully.";
                }

                // Redirects after a successful save, so refreshing the list does not post the form
                // again.
                return RedirectToPage(
                    "/Services/JobSchedule/Index");
            }
            catch (Exception ex)
            {
                // Undoes every write made so far in this request. The exception text is shown to
                // the user as a form-level error.
                await tran.RollbackAsync();

                ModelState.AddModelError(
                    "",
                    "Unable to update the Job Schedule: " + ex.Message);

                // Runs on the same connection after the rollback, so the form shows the stored row
                // and the technician list again.
                await ReloadPageData(con, companyId.Value);

                return Page();
            }
        }

        /// <summary>
        /// Handler for the GenerateInvoice form post. The id comes from the request, and no
        /// transaction is opened here.
        /// </summary>
        public async Task<IActionResult> OnPostGenerateInvoiceAsync(int id)
        {
            int? companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            bool canManage =
                await _permissionService.HasPermission(
                    HttpContext,
                    "JOB_SCHEDULE_MANAGE");

            if (!canManage)
            {
                return RedirectToPage("/AccessDenied");
            }

            int? userId =
                HttpContext.Session.GetInt32("UserId");

            if (userId == null)
            {
                return RedirectToPage("/Login");
            }

            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            // Reads only the four columns needed, as a dynamic row, still scoped to company and
            // not deleted.
            var schedule =
                await con.QueryFirstOrDefaultAsync<dynamic>(
                    @"
        SELECT
            JobScheduleId,
            JobScheduleCode,
            Status,
            InvoiceId
        FROM dbo.JobSchedules
        WHERE JobScheduleId = @JobScheduleId
          AND CompanyId = @CompanyId
          AND IsDeleted = 0
        ",
                    new
                    {
                        JobScheduleId = id,
                        CompanyId = companyId.Value
                    });

            if (schedule == null)
            {
                return NotFound();
            }

            // The status comparison here ignores case, unlike the ordinal status list in the save
            // handler.
            if (!string.Equals(
                    (string)schedule.Status,
                    "COMPLETED",
                    StringComparison.OrdinalIgnoreCase))
            {
                TempData["ErrorMessage"] =
                    "Invoice can only be generated for a completed Job Schedule.";

                return RedirectToPage(
                    "/Services/JobSchedule/Edit",
                    new { id });
            }

            // An existing invoice is opened instead of creating a second one. The dynamic value is
            // cast to long for the route.
            if (schedule.InvoiceId != null)
            {
                return RedirectToPage(
                    "/Invoices/Details",
                    new { id = (long)schedule.InvoiceId });
            }

            // The service gets the company and the schedule id, not the loaded row.
            long invoiceId =
                await _invoiceService
                    .GenerateInvoiceFromJobScheduleAsync(
                        companyId.Value,
                        id);

            // A result of zero or less counts as failure, and the user goes back to the edit page
            // with an error.
            if (invoiceId <= 0)
            {
                TempData["ErrorMessage"] =
                    "Unable to generate invoice.";

                return RedirectToPage(
                    "/Services/JobSchedule/Edit",
                    new { id });
            }

            return RedirectToPage(
                "/Invoices/Details",
                new { id = invoiceId });
        }

        /// <summary>
        /// Fills Technicians with the company's active TECHNICIAN users, sorted by FullName. The
        /// caller owns and opens the connection.
        /// </summary>
        private async Task LoadTechnicians(
            SqlConnection con,
            int companyId)
        {
            var technicians =
                await con.QueryAsync<TechnicianOption>(
                    @"
                SELECT
                    UserId AS TechnicianId,
                    FullName AS TechnicianName

                FROM dbo.Users

                WHERE CompanyId = @CompanyId
                  AND Role = 'TECHNICIAN'
                  AND Status = 'ACTIVE'

                ORDER BY FullName
            ",
                    new
                    {
                        CompanyId = companyId
                    });

            Technicians = technicians.ToList();
        }

        /// <summary>
        /// Runs the same query as GET, but keyed by the bound JobSchedule.JobScheduleId. If no row
        /// is found, the posted model is kept as it was.
        /// </summary>
        private async Task ReloadDisplayData(
            SqlConnection con,
            int companyId)
        {
            var jobSchedule =
                await con.QueryFirstOrDefaultAsync<JobScheduleEditModel>(
                    @"
                    SELECT
                        js.JobScheduleId,
                        js.JobScheduleCode,

                        js.WorkOrderId,
                        wo.WorkOrderCode,

                        js.CustomerId,
                        c.CustomerName,
                        c.CustomerCode,

                        js.ItemId,
                        i.ItemName,
                        i.SKU,

                        js.TechnicianId,

                        js.ScheduledStart,
                        js.ScheduledEnd,

                        js.ActualStart,
                        js.CompletedAt,
                        js.CompletionNotes,
js.InvoiceId,

                        js.Priority,
                        js.Description,
                        js.Status,

                        js.CreatedAt,
                        js.CreatedBy,

                        js.UpdatedAt,
                        js.UpdatedBy,

                        createdUser.FullName AS CreatedByName,
                        updatedUser.FullName AS UpdatedByName

                    FROM dbo.JobSchedules js

                    INNER JOIN dbo.WorkOrders wo
                        ON js.WorkOrderId =
                           wo.WorkOrderId
                       AND wo.CompanyId =
                           js.CompanyId

                    INNER JOIN dbo.Customers c
                        ON js.CustomerId =
                           c.CustomerId
                       AND c.CompanyId =
                           js.CompanyId

                    LEFT JOIN dbo.Items i
                        ON js.ItemId =
                           i.ItemId
                       AND i.CompanyId =
                           js.CompanyId

                    LEFT JOIN dbo.Users createdUser
                        ON js.CreatedBy =
                           createdUser.UserId

                    LEFT JOIN dbo.Users updatedUser
                        ON js.UpdatedBy =
                           updatedUser.UserId

                    WHERE js.JobScheduleId =
                          @JobScheduleId

                      AND js.CompanyId =
                          @CompanyId

                      AND js.IsDeleted = 0
                    ",
                    new
                    {
                        JobScheduleId =
                            JobSchedule.JobScheduleId,

                        CompanyId =
                            companyId
                    });

            if (jobSchedule != null)
            {
                JobSchedule = jobSchedule;
            }
        }

        /// <summary>
        /// Used on failures inside the save transaction. It loads technicians and then display
        /// data, on a connection the caller has already opened.
        /// </summary>
        private async Task ReloadPageData(
            SqlConnection con,
            int companyId)
        {
            await LoadTechnicians(con, companyId);
            await ReloadDisplayData(con, companyId);
        }

        /// <summary>
        /// Used both as the shape of the query rows and as the form-binding target. The defaults
        /// MEDIUM and SCHEDULED apply only until a GET or a bind replaces them.
        /// </summary>
        public class JobScheduleEditModel
        {
            public int JobScheduleId { get; set; }

            public string JobScheduleCode { get; set; } = "";

            [Required]
            public int WorkOrderId { get; set; }

            public string WorkOrderCode { get; set; } = "";

            public long CustomerId { get; set; }

            public string CustomerName { get; set; } = "";

            public string CustomerCode { get; set; } = "";

            public long? ItemId { get; set; }

            public string ItemName { get; set; }

            public string SKU { get; set; }

            /// <summary>
            /// Null means no technician is assigned.
            /// </summary>
            public int? TechnicianId { get; set; }

            /// <summary>
            /// The only time the form requires. The end is compared against it during validation.
            /// </summary>
            [Required]
            public DateTime ScheduledStart { get; set; }

            /// <summary>
            /// Optional. When it is set, it must be later than ScheduledStart.
            /// </summary>
            public DateTime? ScheduledEnd { get; set; }

            public DateTime? ActualStart { get; set; }

            public DateTime? CompletedAt { get; set; }

            public string CompletionNotes { get; set; }

            /// <summary>
            /// Set once an invoice exists for the schedule.
            /// </summary>
            public long? InvoiceId { get; set; }

            public string Priority { get; set; } = "MEDIUM";

            public string Description { get; set; } = "";

            public string Status { get; set; } = "SCHEDULED";

            public DateTime? CreatedAt { get; set; }

            public int? CreatedBy { get; set; }

            public string CreatedByName { get; set; }

            public DateTime? UpdatedAt { get; set; }

            public int? UpdatedBy { get; set; }

            public string UpdatedByName { get; set; }
        }

        /// <summary>
        /// The stored state read inside the save transaction. It drives the closed-status check,
        /// the timestamp carry-over, the cascades and the success message.
        /// </summary>
        private class ExistingSchedule
        {
            public int JobScheduleId { get; set; }

            public string JobScheduleCode { get; set; } = "";

            public int WorkOrderId { get; set; }

            /// <summary>
            /// Comes from the joined work order. When it is null, the service-request cascade
            /// matches no row.
            /// </summary>
            public int? ServiceRequestId { get; set; }

            public long CustomerId { get; set; }

            public long? ItemId { get; set; }

            public string Status { get; set; } = "SCHEDULED";

            public DateTime? ActualStart { get; set; }

            public DateTime? CompletedAt { get; set; }

            public long? InvoiceId { get; set; }
        }

        /// <summary>
        /// Filled by a query that aliases UserId and FullName to these names.
        /// </summary>
        public class TechnicianOption
        {
            public int TechnicianId { get; set; }

            public string TechnicianName { get; set; } = "";
        }
    }
}
