/*
 * Loads one job schedule for its edit page. After checking view access it reads the header row,
 * the linked SIM order details, the allocation rows, the ledger totals and the workflow snapshots
 * from AllocationLedger, then derives the display status, audit fields and read-only flags the
 * page binds to. Every query shares one SqlConnection that stays open for the request. Allocation
 * rows come from one of two private builders, chosen by whether the schedule has a SIM order, and
 * ComputeMaxQty and the totals only work once that choice has run. When a suspension's pause end
 * has passed, loading the page also resumes the job through a stored procedure, so a GET can write
 * to the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using TalriVan.Pages.RBAC;
using TalriVan.Pages.Services.Invoice;
using TalriVan.Pages.Services.SimOrder;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Services.JobSchedule
{
    [Authorize]
    public partial class EditModel : RbacPageModel
    {
        /// <summary>
        /// Used only to read the DefaultConnection connection string in OnGetAsync.
        /// </summary>
        private readonly IConfiguration _cfg;
        public EditModel(IConfiguration cfg) => _cfg = cfg;

        // ✅ System/UI state
        public bool UiSimOrderReadOnly { get; set; }
        /// <summary>
        /// Set near the end of OnGetAsync from WorkOrder.ScheduledStatus of the header's work
        /// order, and true only when that value is "SCHEDULED", ignoring case.
        /// </summary>
        public bool IsParentWorkOrderScheduled { get; set; }
        /// <summary>
        /// Holds the header's WorkOrderId converted to long, so it is set whenever the page
        /// renders.
        /// </summary>
        public long? ParentWorkOrderId { get; set; }

        /// <summary>
        /// On GET the whole object is replaced by the header row read from the database, and every
        /// later step in OnGetAsync changes that instance.
        /// </summary>
        [BindProperty]
        public JobScheduleInputModel JobSchedule { get; set; } = default!;

        /// <summary>
        /// SpecifyKind relabels the value as UTC without shifting it, so ConvertTimeFromUtc does
        /// not reject a value whose kind is Local, and an Unspecified value is read as UTC. For
        /// example, 18:30 UTC becomes 00:00 of the next day at the +05:30 offset.
        /// </summary>
        private string FormatIst(DateTime? utcDate, string format)
        {
            if (utcDate == null) return "-";

            var companyTimeZone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");

            return TimeZoneInfo
                .ConvertTimeFromUtc(
                    DateTime.SpecifyKind(utcDate.Value, DateTimeKind.Utc),
                    companyTimeZone
                )
                .ToString(format);
        }
        /// <summary>
        /// Returns "-" for null on its own and otherwise passes the value on to FormatIst. The
        /// default format uses a 12-hour clock with seconds and an AM/PM marker.
        /// </summary>
        public string FormatIstNullable(
    DateTime? valueUtc,
    string format = "dd/MM/yyyy hh:mm:ss tt")
        {
            if (!valueUtc.HasValue)
                return "-";

            return FormatIst(valueUtc, format);
        }

        /// <summary>
        /// MaxQty is the largest PreviewQtyUsed + NewQtyUsed over all rows, or 0 for an empty list.
        /// For example, rows (3 + 2) and (5 + 0) give 5. The list must already be built, and a null
        /// list is not handled here.
        /// </summary>
        private void ComputeMaxQty(List<JobScheduleAllocationRow> allocations)
        {
            JobSchedule.MaxQty = allocations
                .Any()
                ? allocations.Max(x => x.PreviewQtyUsed + x.NewQtyUsed)
                : 0;
        }

        /// <summary>
        /// Dapper fills this row by matching column names, which is why the technician query
        /// aliases FullName to TechnicianName.
        /// </summary>
        public class TechnicianOption
        {
            public int UserId { get; set; }
            public string TechnicianName { get; set; } = default!;
        }

        // ✅ NEW: SIM option row
        public class SimOptionRow
        {
            /// <summary>
            /// The SIM options reader fills these properties through GetOrdinal with the query's
            /// column aliases, so renaming a property or an alias breaks the mapping. The two ids
            /// are read without a null check, while the text fields accept NULL.
            /// </summary>
            public long SimOrderId { get; set; }
            public long ZonalSimRequestId { get; set; }

            public string? SimSerialNumber { get; set; }
            public string? OrangeTelicaSerialNumber { get; set; }
            public string? PlanCode { get; set; }
            public string? TelicaFriendlyName { get; set; }
            public string? OrangeAgent { get; set; }
            public string? OrangeDealer { get; set; }
        }

        /// <summary>
        /// Only users with RoleCode FIELD_TECHNICIAN are listed, ordered by name. A NULL IsActive
        /// counts as active because of ISNULL(...,1).
        /// </summary>
        public List<TechnicianOption> Technicians { get; set; } = new();
        /// <summary>
        /// Set from the separate CanAssign permission of the same submodule, after the connection
        /// is opened.
        /// </summary>
        public bool CanAssign { get; set; }

        // ✅ NEW: All assigned SIM orders for dropdown
        public List<SimOptionRow> SimOptions { get; set; } = new();

        /// <summary>
        /// Handles GET for the job schedule id. It returns Forbid without view permission and
        /// NotFound when the header query finds no row. Otherwise it fills the model and returns
        /// Page.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(int id)
        {
            // The permission check runs before any connection is opened, so a denied request does
            // no database work.
            if (!await HasAccessAsync(RbacSubModules.JobSchedule, "CanView"))
            {
                return Forbid();
            }

            var cs = _cfg.GetConnectionString("DefaultConnection");

            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            CanAssign = await HasAccessAsync(RbacSubModules.JobSchedule, "CanAssign");

            Technicians = (await conn.QueryAsync<TechnicianOption>(
                @"
        SELECT
            u.UserId,
            u.FullName AS TechnicianName
        FROM Users u
        WHERE u.RoleCode = 'FIELD_TECHNICIAN'
          AND ISNULL(u.IsActive,1)=1
        ORDER BY u.FullName;"
            )).ToList();

            // WorkOrder and Customer are inner joins, so a schedule missing either yields no row
            // and the handler returns NotFound. The SIM order, technician, service item and audit
            // users are left joins and only leave their fields null.
            var head = await conn.QuerySingleOrDefaultAsync<JobScheduleInputModel>(
                @"
        SELECT
            js.JobScheduleId,
            js.JobScheduleCode,
            js.WorkOrderId,
            wo.WorkOrderCode,
 wo.CustomerId AS CustomerId,
 wo.InvoiceId AS InvoiceId,

            c.CustomerName,
            c.CustomerCode,

            js.Status,
            js.Priority,
            js.TechnicianId,
            u.FullName AS TechnicianName,
            js.SimOrderId,
            so.SimOrderCode,


            i.ItemId,

js.ItemId,
i.SKU,

i.ItemName,
            js.ScheduledStart,
            js.ScheduledEnd,
            js.ActualStart,
            js.CompletedAt,
            js.Description,
            js.CompletionNotes,
            js.CreatedByUserId,
            cu.FullName AS CreatedByName,
            js.CreatedAt,
            js.UpdatedByUserId,
            uu.FullName AS UpdatedByName,
            js.UpdatedAt
        FROM JobSchedule js
        JOIN WorkOrder wo ON wo.WorkOrderId = js.WorkOrderId
JOIN Customer c ON c.CustomerId = wo.CustomerId


        LEFT JOIN SimOrder so
            ON so.SimOrderId = js.SimOrderId

        LEFT JOIN Users u
            ON u.UserId = js.TechnicianId

        LEFT JOIN ServicesOffered so2
            ON so2.ServiceId = wo.ServiceId
        LEFT JOIN Items i
            ON i.ItemId = so2.ItemId

        LEFT JOIN Users cu
            ON cu.UserId = js.CreatedByUserId

        LEFT JOIN Users uu
            ON uu.UserId = js.UpdatedByUserId

        WHERE js.JobScheduleId = @id;",
                new { id }
            );

      

            if (head is null)
                return NotFound();


            // From here on the header row is the bound model, and each later block overwrites some
            // of its fields.
            JobSchedule = head;

            // Finds the SIM order that points back at this schedule through
            // SimOrder.JobScheduleId. When one exists, it overwrites the header's SimOrderId and
            // fills the SIM detail fields. When none exists, the header values stay. The inner
            // joins treat a SIM order with no zonal request, order or SIM location row as not
            // found.
            await using (var cmd = new SqlCommand(@"
SELECT TOP 1 
    so.SimOrderId,
    zsr.ZonalSimRequestId,

    l.SerialNumber AS SimSerialNumber,
    tl.SerialNumber AS OrangeTelicaSerialNumber,
    o.PlanCode,
    tl.TelicaFriendlyName,
    o.AgentCode AS OrangeAgent,
    o.DealerCode AS OrangeDealer

FROM SimOrder so
JOIN ZonalSimRequest zsr 
    ON zsr.ZonalSimRequestId = so.ZonalSimRequestId
JOIN Orders o 
    ON o.OrangeOrderId = so.OrangeOrderId
JOIN Location l 
    ON l.LocationId = zsr.SimLocationId
LEFT JOIN Location tl 
    ON tl.LocationId = zsr.TelicaLocationId
WHERE so.JobScheduleId = @JobScheduleId;
", conn))
            {
                cmd.Parameters.AddWithValue("@JobScheduleId", id);

                await using var r = await cmd.ExecuteReaderAsync();

                if (await r.ReadAsync())
                {
                    JobSchedule.SimOrderId =
                        r.IsDBNull(0) ? null : r.GetInt64(0);

                    // The header's SimOrderCode is replaced by a code built from the id read here.
                    JobSchedule.SimOrderCode =
                        $"SIM-{JobSchedule.SimOrderId}";   // ✅ safe formatting

                    JobSchedule.ZonalSimRequestId =
                        r.IsDBNull(1) ? null : r.GetInt64(1);

                    JobSchedule.SimSerialNumber =
                        r.IsDBNull(2) ? null : r.GetString(2);

                    JobSchedule.OrangeTelicaSerialNumber =
                        r.IsDBNull(3) ? null : r.GetString(3);

                    JobSchedule.PlanCode =
                        r.IsDBNull(4) ? null : r.GetString(4);

                    JobSchedule.TelicaFriendlyName =
                        r.IsDBNull(5) ? null : r.GetString(5);

                    JobSchedule.OrangeAgentCode =
                        r.IsDBNull(6) ? null : r.GetString(6);

                    JobSchedule.OrangeDealerCode =
                        r.IsDBNull(7) ? null : r.GetString(7);
                }
            }

            var simOrderId = JobSchedule.SimOrderId;
            // Uses the status as stored in the header, before the COMPLETED and RESUMED overrides
            // further down.
            JobSchedule.AllocationEditingDisabled =
     string.Equals(JobSchedule.Status, "APPROVED", StringComparison.OrdinalIgnoreCase);

            if (simOrderId != null)
            {

                // Counts PREVIEW and CONSUME ledger rows for this schedule. A count of zero makes
                // the SIM builder prefill each row's preview quantity with its availability, and
                // any existing row makes it start at 0.
                var hasJsAllocations = await conn.ExecuteScalarAsync<int>(@"
        SELECT COUNT(1)
        FROM AllocationLedger
        WHERE ReferenceType='JOBSCHEDULE'
          AND ReferenceId=@ReferenceId
          AND EntryType IN ('PREVIEW','CONSUME');",
                    new { ReferenceId = id });

                JobSchedule.JobScheduleAllocations =
                    await BuildAllocationsFromSingleLedger_SimOrder(
                        conn,
                        simOrderId.Value, hasJsAllocations == 0
                    );


            }
            else
            {

                // Without a SIM order, allocations come from the work order's OrderId. If that is
                // NULL, JobScheduleAllocations keeps whatever the header model held.
                var orderId = await conn.ExecuteScalarAsync<long?>(
                    @"SELECT OrderId FROM WorkOrder WHERE WorkOrderId=@wo",
                    new { wo = head.WorkOrderId });

                if (orderId != null)
                {
                    JobSchedule.JobScheduleAllocations =
                        await BuildAllocationsFromSingleLedger_WorkOrder(
                            conn,
                            orderId.Value
                        );
                }

            }

            // The query result is turned into a list in a continuation. That continuation is
            // awaited, so the list is complete before the next step.
            JobSchedule.SelectedGroupAttributeIds =
    await conn.QueryAsync<long>(
        "SELECT GroupAttributeValueId FROM JobScheduleGroupAttribute WHERE JobScheduleId = @jsId",
        new { jsId = id }
    ).ContinueWith(t => t.Result.AsList());

            // Must follow the allocation branch above, because it reads the rows that branch
            // produced.
            ComputeMaxQty(JobSchedule.JobScheduleAllocations);
            // TotalQty counts only the preview quantities. The committed amount is computed
            // separately below as TotalActualQty.
            JobSchedule.TotalQty =
JobSchedule.JobScheduleAllocations
    .Sum(x => x.PreviewQtyUsed);
            /* ================= ACTUAL (final consume) TOTAL ================= */
            await using (var totalActualCmd = new SqlCommand(@"
SELECT ISNULL(SUM(ABS(QtyDelta)),0)
FROM AllocationLedger
WHERE ReferenceType='JOBSCHEDULE'
  AND ReferenceId=@ReferenceId
  AND EntryType='CONSUME';"
, conn))
            {
                // ABS turns negative CONSUME deltas into positive amounts. For example, deltas -2
                // and -3 give 5, and ISNULL gives 0 when there are no CONSUME rows.
                totalActualCmd.Parameters.AddWithValue("@ReferenceId", id);
                JobSchedule.TotalActualQty =
                    (int)(await totalActualCmd.ExecuteScalarAsync() ?? 0);
            }
            // The invoice id is read again from WorkOrder and replaces the InvoiceId loaded with
            // the header.
            var invoiceId = await conn.ExecuteScalarAsync<long?>(
       @"SELECT InvoiceId FROM WorkOrder WHERE WorkOrderId=@wo",
       new { wo = head.WorkOrderId });

            JobSchedule.InvoiceId = invoiceId;
            /* =====================================================
       LOAD WORKFLOW SNAPSHOTS (approved ledger)
       ===================================================== */

            /* ================= SUSPEND SNAPSHOT ================= */

            int? suspStatusCategoryId = null;
            // These hold the suspend snapshot, taken from the newest CREATE ledger row with
            // ConsumeOnApproval set (the highest AllocationLedgerId wins). They stay null when
            // there is no such row.
            DateTime? suspCreatedAtUtc = null;
            long? suspCreatedByUserId = null;
            string? suspCreatedByName = null;
            DateTime? pauseEndUtcFromLedger = null;

            // ✅ Get CREATE ledger row that contains SUSPEND snapshot (+ audit)
            await using (var cmd = new SqlCommand(@"
SELECT TOP 1
    al.AllocationLedgerId,
    al.CreatedAtUtc,
    u.UserId,
    u.FullName,
    al.ConsumeOnApproval,
    sc.StatusCategoryId,
    sc.StatusCategoryName
FROM AllocationLedger al
LEFT JOIN Users u
    ON u.UserId = al.CreatedByUserId
LEFT JOIN StatusCategory sc
    ON sc.StatusCategoryId = al.SuspendStatusCategoryId
WHERE al.ReferenceType='JOBSCHEDULE'
  AND al.ReferenceId=@ReferenceId
  AND al.EntryType='CREATE'
  AND al.ConsumeOnApproval IS NOT NULL
ORDER BY al.AllocationLedgerId DESC;
", conn))
            {
                // CreatedAtUtc is read below without a null check, so the matched row must have it
                // set.
                cmd.Parameters.AddWithValue("@ReferenceId", id);

                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    suspCreatedAtUtc = r.GetDateTime(1);

                    suspCreatedByUserId = r.IsDBNull(2) ? null : r.GetInt64(2);
                    suspCreatedByName = r.IsDBNull(3) ? null : r.GetString(3);

                    // StatusCategory is a left join, so this is null when the suspend category id
                    // does not resolve.
                    suspStatusCategoryId = r.IsDBNull(5) ? null : r.GetInt32(5);

                    // ✅ ConsumeOnApproval = PauseEnd
                    pauseEndUtcFromLedger = r.IsDBNull(4) ? null : r.GetDateTime(4);
                }
            }

            /* ================= END APPROVED SNAPSHOT ================= */

            DateTime? actualStartUtc = null;
            // These hold the END snapshot. They stay null unless an approved CONSUME row carrying
            // completion notes exists.
            DateTime? endCreatedAtUtc = null;

            long? endCreatedByUserId = null;
            string? endCreatedByName = null;

            int? endStatusCategoryId = null;

            string? completionNotes = null;

            // ✅ 1) CREATE ledger (this contains ActualStart)
            await using (var cmd = new SqlCommand(@"
SELECT TOP 1
    al.AllocationLedgerId,
    al.CreatedAtUtc,
    u.UserId,
    u.FullName,
    al.ConsumeOnApproval
FROM AllocationLedger al
LEFT JOIN Users u
    ON u.UserId = al.CreatedByUserId
WHERE al.ReferenceType='JOBSCHEDULE'
  AND al.ReferenceId=@ReferenceId
  AND al.EntryType='CREATE'
  AND al.ConsumeOnApproval IS NOT NULL
ORDER BY al.AllocationLedgerId DESC;
", conn))
            {
                // Uses the same filter and ordering as the suspend query, and takes that row's
                // CreatedAtUtc as the actual start.
                cmd.Parameters.AddWithValue("@ReferenceId", id);

                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    // ✅ ActualStart = ledger time when job started (SUSPEND/END created this row)
                    actualStartUtc = r.GetDateTime(1);
                }
            }

            // ✅ 2) END ledger = LAST approved CONSUME with CompletionNotes != null
            await using (var cmd = new SqlCommand(@"
SELECT TOP 1
    al.AllocationLedgerId,
    al.CreatedAtUtc AS EndCreatedAtUtc,
    u.UserId AS EndUserId,
    u.FullName AS EndUserName,
    al.ConsumeOnApproval,
    al.CompletionNotes,
    al.SuspendStatusCategoryId
FROM AllocationLedger al
LEFT JOIN Users u
    ON u.UserId = al.CreatedByUserId
WHERE al.ReferenceType = 'JOBSCHEDULE'
  AND al.ReferenceId = @ReferenceId
  AND al.EntryType = 'CONSUME'
  AND al.CompletionNotes IS NOT NULL   -- END marker
  AND al.ApprovalStatus = 'Approved'
ORDER BY al.AllocationLedgerId DESC;
", conn))
            {
                // The END row is the newest approved CONSUME entry with non-null CompletionNotes.
                // Its SuspendStatusCategoryId, in column 6, becomes the end status category.
                cmd.Parameters.AddWithValue("@ReferenceId", id);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    endCreatedAtUtc = r.GetDateTime(1);

                    endCreatedByUserId = r.IsDBNull(2) ? null : r.GetInt64(2);
                    endCreatedByName = r.IsDBNull(3) ? null : r.GetString(3);
                    endStatusCategoryId = r.IsDBNull(6) ? null : r.GetInt32(6);
                    completionNotes = r.IsDBNull(5) ? null : r.GetString(5);
                }
            }

            /* ================= MAP TO VIEWMODEL ================= */

            // ActualStart
            JobSchedule.ActualStart = actualStartUtc;

            // CompletedAt (shown only for completed job in UI)
            JobSchedule.CompletedAt =
                actualStartUtc != null ? endCreatedAtUtc : null;

            // Completion notes / end status
            JobSchedule.CompletionNotes = completionNotes;
            // Updated-by fields are replaced only when an END row exists and its creator resolved
            // to a user. Otherwise the header's audit values remain.
            if (endCreatedByUserId != null)
            {
                JobSchedule.UpdatedByUserId = endCreatedByUserId;
                JobSchedule.UpdatedByName = endCreatedByName;
                JobSchedule.UpdatedAt = endCreatedAtUtc;
            }
            /* ================= STATUS FINAL ================= */

            if (actualStartUtc != null && endCreatedAtUtc != null)
            {
                // Whenever both a start row and an END row exist, the status is forced to
                // COMPLETED, whatever the stored status says.
                JobSchedule.Status = "COMPLETED";
            }


            /* ================= AUTO RESUME (FE cannot click resume) ================= */

            if (
                string.Equals(JobSchedule.Status, "SUSPENDED", StringComparison.OrdinalIgnoreCase)
                && pauseEndUtcFromLedger != null
                && pauseEndUtcFromLedger.Value <= DateTime.UtcNow)
            {
                // Runs only when the status is SUSPENDED and the pause end is not in the future.
                // The current user is passed as creator, and @JobScheduleCode is registered as a
                // 30-character output parameter.
                await using (var cmd = new SqlCommand(
    "dbo.usp_JobSchedule_Resume",
    conn
)
                {
                    CommandType = System.Data.CommandType.StoredProcedure
                })
                {
                    cmd.Parameters.AddWithValue("@JobScheduleId", id);
                    cmd.Parameters.AddWithValue("@CreatedByUserId", GetUserId());

                    var jobScheduleCodeParam = cmd.Parameters.Add(
                        "@JobScheduleCode",
                        SqlDbType.NVarChar,
                        30
                    );
                    jobScheduleCodeParam.Direction = ParameterDirection.Output;

                    await cmd.ExecuteNonQueryAsync();
                }
                // The status is first set to RESUMED and then replaced by the stored status if the
                // re-read returns a non-blank value.
                JobSchedule.Status = "RESUMED";
                // refresh status
                var refreshedStatus = await conn.ExecuteScalarAsync<string>(
                    "SELECT Status FROM JobSchedule WHERE JobScheduleId=@id",
                    new { id });
                if (!string.IsNullOrWhiteSpace(refreshedStatus))
                    JobSchedule.Status = refreshedStatus;
            }

            /* ================= STATUS CATEGORY (Suspend / End) ================= */

            // Prefer END status if job ended, else use SUSPEND status
            JobSchedule.StatusCategoryId = endStatusCategoryId ?? suspStatusCategoryId;

            // ✅ IMPORTANT:
            // If newest is SUSPEND but pause window expired, UI should show RESUME (not READ ONLY)
            if (
                string.Equals(JobSchedule.Status, "SUSPENDED", StringComparison.OrdinalIgnoreCase)
                && pauseEndUtcFromLedger != null
                && pauseEndUtcFromLedger.Value <= DateTime.UtcNow
            )
            {
                // The condition matches the auto-resume block, so in practice this applies when
                // the re-read status after the procedure still said SUSPENDED. The page then shows
                // RESUMED instead of a read-only suspended state.
                JobSchedule.Status = "RESUMED";
            }

            /* ================= CREATED-BY DISPLAY (priority) ================= */
            /* END creator > SUSPEND creator > HEADER creator (header already loaded earlier) */

            if (endCreatedByUserId != null)
            {
                // Created-by display priority: the END row's creator first, then the suspend row's
                // creator, and otherwise the header's original values stay.
                JobSchedule.CreatedByUserId = endCreatedByUserId;
                JobSchedule.CreatedByName = endCreatedByName;
                JobSchedule.CreatedAt = endCreatedAtUtc; // optional if you want Created at = end time
            }
            else if (suspCreatedByUserId != null)
            {
                JobSchedule.CreatedByUserId = suspCreatedByUserId;
                JobSchedule.CreatedByName = suspCreatedByName;
                JobSchedule.CreatedAt = suspCreatedAtUtc; // optional
            }

            // Receives the header's WorkOrderId converted to long.
            GetParentWorkOrderUiState(Convert.ToInt64(JobSchedule.WorkOrderId));

            /* =====================================================
               LOAD SIM ORDER (only project/company available SIMs)
               ===================================================== */
            await using (var simCmd = new SqlCommand(
                    @"DECLARE @CompanyLocationId INT;

IF EXISTS (
    SELECT 1
    FROM Users u
    WHERE u.UserId = @UserId
      AND u.LocationId IS NOT NULL
)
BEGIN
    SELECT @CompanyLocationId = u.LocationId
    FROM Users u
    WHERE u.UserId = @UserId;
END
ELSE
BEGIN
    -- Admin/HQ: company is the location where the order/project was created
    SELECT @CompanyLocationId = o.OffsetLocationId
    FROM Orders o
    WHERE o.OrangeOrderId IN (
        SELECT SO.OrangeOrderId FROM SimOrder SO
        WHERE SO.JobScheduleId = @JobScheduleId
    );
END;


SELECT
    so.SimOrderId,
    zsr.ZonalSimRequestId,

    l.SerialNumber AS SimSerialNumber,
    tl.SerialNumber AS OrangeTelicaSerialNumber,
    o.PlanCode,
    tl.TelicaFriendlyName,
    o.AgentCode AS OrangeAgent,
    o.DealerCode AS OrangeDealer

FROM SimOrder so
JOIN ZonalSimRequest zsr 
    ON zsr.ZonalSimRequestId = so.ZonalSimRequestId

JOIN Orders o 
    ON o.OrangeOrderId = so.OrangeOrderId


JOIN Location l 
    ON l.LocationId = zsr.SimLocationId

LEFT JOIN Location tl 
    ON tl.LocationId = zsr.TelicaLocationId

WHERE
    so.JobScheduleId = @JobScheduleId
    AND zsr.CompanyLocationId = @CompanyLocationId

ORDER BY
    l.SerialNumber;",
                conn))
            {
                // The company location comes from the user's LocationId when set. Otherwise it
                // comes from OffsetLocationId of the orders behind this schedule's SIM orders, and
                // with several matches the T-SQL assignment keeps one of them. If neither yields a
                // value, @CompanyLocationId stays NULL, the equality filter matches nothing, and
                // SimOptions stays empty.
                simCmd.Parameters.AddWithValue("@UserId", GetUserId());
                simCmd.Parameters.AddWithValue("@JobScheduleId", id);

                await using var r = await simCmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // SimOptions starts empty per request and gains one entry per row, ordered by
                    // SIM serial number.
                    SimOptions.Add(new SimOptionRow
                    {
                        SimOrderId = r.GetInt64(r.GetOrdinal(nameof(SimOptionRow.SimOrderId))),
                        ZonalSimRequestId = r.GetInt64(r.GetOrdinal(nameof(SimOptionRow.ZonalSimRequestId))),

                        SimSerialNumber = r.IsDBNull(r.GetOrdinal("SimSerialNumber"))
                            ? null : r.GetString(r.GetOrdinal("SimSerialNumber")),

                        OrangeTelicaSerialNumber = r.IsDBNull(r.GetOrdinal("OrangeTelicaSerialNumber"))
                            ? null : r.GetString(r.GetOrdinal("OrangeTelicaSerialNumber")),

                        PlanCode = r.IsDBNull(r.GetOrdinal("PlanCode"))
                            ? null : r.GetString(r.GetOrdinal("PlanCode")),

                        TelicaFriendlyName = r.IsDBNull(r.GetOrdinal("TelicaFriendlyName"))
                            ? null : r.GetString(r.GetOrdinal("TelicaFriendlyName")),

                        OrangeAgent = r.IsDBNull(r.GetOrdinal("OrangeAgent"))
                            ? null : r.GetString(r.GetOrdinal("OrangeAgent")),

                        OrangeDealer = r.IsDBNull(r.GetOrdinal("OrangeDealer"))
                            ? null : r.GetString(r.GetOrdinal("OrangeDealer"))
                    });
                }
            }

            if (head.SimOrderId != null)
            {
                // The lock flag is read for the SimOrderId from the header row, not the value
                // possibly overwritten by the SIM lookup above. Without a header SIM order,
                // IsSimOrderLocked keeps its model default.
                JobSchedule.IsSimOrderLocked = await conn.ExecuteScalarAsync<bool>(
    "SELECT IsLocked FROM SimOrder WHERE SimOrderId = @Id",
    new { Id = head.SimOrderId }
);
            }

            // The scheduled window is editable only while ScheduledStart is later than the current
            // UTC time.
            JobSchedule.CanEditScheduledWindow = head!.ScheduledStart > DateTime.UtcNow;

            long parentWoId = Convert.ToInt64(head.WorkOrderId);

            // Reads WorkOrder.ScheduledStatus for the same work order that feeds
            // IsParentWorkOrderScheduled below.
            var parentStatus = await conn.ExecuteScalarAsync<string?>(
                "SELECT ScheduledStatus FROM WorkOrder WHERE WorkOrderId = @id",
                new { id = parentWoId });

            ParentWorkOrderId = parentWoId;
            IsParentWorkOrderScheduled = string.Equals(parentStatus, "SCHEDULED", StringComparison.OrdinalIgnoreCase);

            // ✅ UI ReadOnly for SimOrder dropdown when approved already
            UiSimOrderReadOnly = JobSchedule.IsSimOrderLocked;

            // ✅ Completed body lock (nothing changes after complete)
            UiCompletedReadOnly = string.Equals(JobSchedule.Status, "COMPLETED", StringComparison.OrdinalIgnoreCase);


            return Page();
        }

        /// <summary>
        /// Set at the end of OnGetAsync from the final display status. That status includes the
        /// COMPLETED value derived from the ledger, not only the stored one.
        /// </summary>
        public bool UiCompletedReadOnly { get; set; }

        /// <summary>
        /// Builds one row per zonal allocation of the zonal SIM behind this SIM order. Each row's
        /// availability is the larger remaining amount of the two quantity columns. isEditAvailable
        /// chooses whether PreviewQtyUsed starts at that availability or at 0.
        /// </summary>
        private static async Task<List<JobScheduleAllocationRow>> BuildAllocationsFromSingleLedger_SimOrder(
        SqlConnection conn,
        long simOrderId, bool isEditAvailable
)
        {
            // A missing SIM order or a NULL ZonalSimRequestId returns an empty list, which
            // ComputeMaxQty turns into MaxQty 0.
            var zonalRequestId = await conn.ExecuteScalarAsync<long?>(
                @"SELECT ZonalSimRequestId FROM SimOrder WHERE SimOrderId=@id",
                new { id = simOrderId });

            if (zonalRequestId == null)
                return new List<JobScheduleAllocationRow>();

            // Consumed amounts count CONSUME and RESERVE entries as absolute values, from every
            // job schedule whose SIM order uses the same zonal request. This shared usage lowers
            // what is left for this schedule.
            const string sql = @"
SELECT 
    za.GroupAttributeValueId,
    gav.GroupAttributeValueCode,
    gav.GroupAttributeValueName,

    -- Orange
    ZA.OrangeAllocQty AS PatchAllocQty,
    ISNULL((
        SELECT SUM(ABS(al.QtyDelta))
        FROM dbo.AllocationLedger al
        INNER JOIN dbo.SimOrder so
                ON so.JobScheduleId = al.ReferenceId
               AND so.ZonalSimRequestId = zsr.ZonalSimRequestId
        WHERE al.ZonalAllocationId = za.ZonalAllocationId
          AND al.EntryType IN ('CONSUME','RESERVE')
          AND al.ReferenceType = 'JOBSCHEDULE'
    ),0) AS OrangeConsumedQty,

    -- Telica
    ZA.TelicaAllocQty AS ModemAllocQty,
    ISNULL((
        SELECT SUM(ABS(al.QtyDelta))
        FROM dbo.AllocationLedger al
        INNER JOIN dbo.SimOrder so
                ON so.JobScheduleId = al.ReferenceId
               AND so.ZonalSimRequestId = zsr.ZonalSimRequestId
        WHERE al.ZonalAllocationId = za.ZonalAllocationId
          AND al.EntryType IN ('CONSUME','RESERVE')
          AND al.ReferenceType = 'JOBSCHEDULE'
    ),0) AS TelicaConsumedQty

FROM dbo.ZonalSimRequest zsr
INNER JOIN dbo.ZonalSim z 
       ON z.ZonalSimId = zsr.ZonalSimId
INNER JOIN dbo.ZonalAllocation za
       ON za.ZonalSimId = z.ZonalSimId
INNER JOIN dbo.GroupAttributeValue gav 
       ON gav.GroupAttributeValueId = za.GroupAttributeValueId
WHERE zsr.ZonalSimRequestId = @zonalRequestId
ORDER BY gav.GroupAttributeValueCode;
";

            var rows = new List<JobScheduleAllocationRow>();

            await using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@zonalRequestId", zonalRequestId.Value);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // GetInt32 requires these columns to be int-typed, and NULL is treated as 0.
                var patchAlloc = r.IsDBNull(3) ? 0 : r.GetInt32(3);
                var patchConsumed = r.IsDBNull(4) ? 0 : r.GetInt32(4);

                var modemAlloc = r.IsDBNull(5) ? 0 : r.GetInt32(5);
                var modemConsumed = r.IsDBNull(6) ? 0 : r.GetInt32(6);

                // Pick max avail among both axes (keep your UI logic)
                var patchAvail = Math.Max(0, patchAlloc - patchConsumed);
                // Each axis is clamped at 0. For example, allocation 10 with 4 consumed leaves 6,
                // allocation 3 with 5 consumed leaves 0, so maxAvail is 6 and the preview default
                // is 6 in edit mode or 0 otherwise.
                var modemAvail = Math.Max(0, modemAlloc - modemConsumed);

                // If Telica axis doesn’t apply in your master data, it may be 0.
                // In that case use patch avail. Otherwise choose the higher cap; never force 0-default.
                var maxAvail = Math.Max(patchAvail, modemAvail);

                // ✅ Keep your existing rule for EDIT MODE (do not change)
                var previewDefault = isEditAvailable
                    ? maxAvail
                    : 0;

                // MaximumQty and AllocatedQty both take maxAvail. ConsumedQty takes the first
                // axis's consumed total, and IsSelected always starts false.
                rows.Add(new JobScheduleAllocationRow
                {
                    GroupAttributeValueId = r.GetInt64(0),
                    GroupCode = r.GetString(1),
                    GroupName = r.GetString(2),

                    // Keep click flow intact: Qty is basis qty used by your existing logic/JS
                    MaximumQty = maxAvail,

                    AllocatedQty = maxAvail,          // available for this attribute for this zonal+order usage
                    ConsumedQty = patchConsumed,       // keep Orange consumed for display/history
                    IsSelected = false,
                    PreviewQtyUsed = previewDefault
                });
            }

            return rows;
        }

        /// <summary>
        /// Groups the allocation view's rows for one order by group attribute value. Groups with
        /// nothing left available are dropped, and every row starts with no preview quantity.
        /// </summary>
        private static async Task<List<JobScheduleAllocationRow>> BuildAllocationsFromSingleLedger_WorkOrder(
            SqlConnection conn,
            long orderId)
        {

            // Each ledger row's remaining amount is clamped at 0 before summing, and HAVING drops
            // groups whose sum is 0. For example, rows (alloc 5, consumed 2) and (alloc 1,
            // consumed 3) give available 3 + 0 = 3.
            const string sql = @"
SELECT
    AL.GroupAttributeValueId,
    G.GroupAttributeValueCode,
    G.GroupAttributeValueName,
    SUM(AL.AllocQty)            AS AllocQty,
    SUM(AL.ActualConsumedQty)   AS ConsumedQty,
    SUM(
        CASE 
            WHEN AL.AllocQty - AL.ActualConsumedQty < 0 
                THEN 0 
            ELSE AL.AllocQty - AL.ActualConsumedQty 
        END
    )                           AS AvailableQty
FROM vw_AllocationLedger AL
INNER JOIN GroupAttributeValue G 
     ON AL.GroupAttributeValueId = G.GroupAttributeValueId
WHERE AL.OrderId = @orderId
GROUP BY
    AL.GroupAttributeValueId,
    G.GroupAttributeValueCode,
    G.GroupAttributeValueName

HAVING SUM(
        CASE 
            WHEN AL.AllocQty - AL.ActualConsumedQty < 0 
                THEN 0 
            ELSE AL.AllocQty - AL.ActualConsumedQty 
        END
    ) > 0;
";

            var rows = new List<JobScheduleAllocationRow>();

            await using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@orderId", orderId);

                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // MaximumQty takes the summed AllocQty in column 3, AllocatedQty takes
                    // AvailableQty in column 5, and ConsumedQty takes column 4. A NULL in any of
                    // these becomes 0.
                    rows.Add(new JobScheduleAllocationRow
                    {
                        GroupAttributeValueId = r.GetInt64(0),
                        GroupCode = r.GetString(1),
                        GroupName = r.GetString(2),

                        MaximumQty = r.IsDBNull(3) ? 0 : r.GetInt32(3),

                        AllocatedQty = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                        ConsumedQty = r.IsDBNull(4) ? 0 : r.GetInt32(4),

                        IsSelected = false,
                        PreviewQtyUsed = 0 // 🔥 no preview in view
                    });
                }
            }

            return rows;
        }


    }
}
