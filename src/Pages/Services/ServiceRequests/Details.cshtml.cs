/*
 * Shows one service request of the session's company and lets the user edit it. The GET handler
 * needs SERVICE_REQUESTS_VIEW, loads the joined request row through LoadRequest, copies its
 * editable fields into the bound Input and fills the dropdowns through LoadMasters. The POST
 * handler needs SERVICE_REQUESTS_EDIT. It normalises and validates Input, applies status rules
 * against the stored status and checks each referenced id before running the UPDATE. Whenever it
 * redisplays the page it calls LoadRequest and LoadMasters again, since neither the read-only
 * details nor the lists are posted back. The helpers take the caller's connection, so one
 * connection serves a whole request.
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
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Services.ServiceRequests
{
    public class DetailsModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string for the connections opened in both handlers.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Filled by LoadRequest; it is null when no matching row exists despite the non-null
        /// declaration, and the GET handler checks for that.
        /// </summary>
        public ServiceRequestDetails ServiceRequest { get; set; } = default!;

        /// <summary>
        /// Customer choices as value/text pairs, where the text reads as name followed by code in
        /// brackets.
        /// </summary>
        public List<SelectListItem> Customers { get; set; } = new();

        public List<SelectListItem> ServiceItems { get; set; } = new();

        public List<SelectListItem> Technicians { get; set; } = new();

        /// <summary>
        /// Only Input is bound on post; ServiceRequest and the lists must be reloaded before any
        /// redisplay.
        /// </summary>
        [BindProperty]
        public EditRequestModel Input { get; set; } = new();

        public DetailsModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public async Task<IActionResult> OnGetAsync(int id)
        {
            // Without a CompanyId in session the user is sent to login; every query below is
            // scoped by this value.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");


            bool canView =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SERVICE_REQUESTS_VIEW");

            if (!canView)
                return RedirectToPage("/AccessDenied");



            // Ids of zero or below cannot match a row, so they return 404 without a database call.
            if (id <= 0)
                return NotFound();

            await using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            await LoadRequest(
                con,
                companyId.Value,
                id);

            // A request of another company, a deleted one, or one whose customer row is missing in
            // the same company all yield no row and so a 404.
            if (ServiceRequest == null)
                return NotFound();

            // Copies the stored values into the form model so the edit form opens showing the
            // current data.
            Input.ServiceRequestId =
                ServiceRequest.ServiceRequestId;

            Input.ServiceRequestCode =
                ServiceRequest.ServiceRequestCode;

            Input.CustomerId =
                ServiceRequest.CustomerId;

            Input.ItemId =
                ServiceRequest.ItemId;

            Input.TechnicianId =
                ServiceRequest.TechnicianId;

            Input.RequestDate =
                ServiceRequest.RequestDate;

            Input.Priority =
                ServiceRequest.Priority;

            Input.ProblemDescription =
                ServiceRequest.ProblemDescription;

            Input.Status =
                ServiceRequest.Status;

            await LoadMasters(
                con,
                companyId.Value);

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");
            // Editing needs a separate permission from viewing, so a user may see the page yet be
            // sent to AccessDenied on save.
            bool canEdit =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SERVICE_REQUESTS_EDIT");

            if (!canEdit)
                return RedirectToPage("/AccessDenied");

            if (Input.ServiceRequestId <= 0)
                return NotFound();

            // Blank priority becomes MEDIUM and anything else is trimmed and upper-cased before
            // validation, so " high " is accepted as HIGH.
            Input.Priority =
                string.IsNullOrWhiteSpace(
                    Input.Priority)
                ? "MEDIUM"
                : Input.Priority
                    .Trim()
                    .ToUpper();

            // Status gets the same treatment with NEW as the blank default; the comparisons
            // further down rely on this upper-case form.
            Input.Status =
                string.IsNullOrWhiteSpace(
                    Input.Status)
                ? "NEW"
                : Input.Status
                    .Trim()
                    .ToUpper();

            Input.ProblemDescription =
                Input.ProblemDescription?.Trim();

            if (Input.CustomerId <= 0)
            {
                ModelState.AddModelError(
                    "Input.CustomerId",
                    "Please select a customer.");
            }

            if (Input.RequestDate == default)
            {
                ModelState.AddModelError(
                    "Input.RequestDate",
                    "Please select request date.");
            }

            if (string.IsNullOrWhiteSpace(
                Input.ProblemDescription))
            {
                ModelState.AddModelError(
                    "Input.ProblemDescription",
                    "Please enter problem / service description.");
            }

            // The priority must be one of these four values after normalising; other text such as
            // "NORMAL" is rejected.
            var validPriorities =
                new[]
                {
            "URGENT",
            "HIGH",
            "MEDIUM",
            "LOW"
                };

            if (!validPriorities.Contains(
                Input.Priority))
            {
                ModelState.AddModelError(
                    "Input.Priority",
                    "Invalid priority.");
            }

            // Only these three statuses may be submitted; COMPLETED is not in the list, so it
            // cannot be set from this form even though it is checked as a stored status below.
            var validStatuses =
                new[]
                {
            "NEW",
            "CONVERTED",
            "CANCELLED"
                };

            if (!validStatuses.Contains(
                    Input.Status))
            {
                ModelState.AddModelError(
                    "Input.Status",
                    "Invalid status.");
            }

            // Field errors are reported before any lookup of the stored request; a fresh
            // connection reloads the details and lists for the redisplay.
            if (!ModelState.IsValid)
            {
                await using var invalidCon =
                    new SqlConnection(
                        _config.GetConnectionString(
                            "B2BDB"));

                await LoadRequest(
                    invalidCon,
                    companyId.Value,
                    Input.ServiceRequestId);

               

                await LoadMasters(
                    invalidCon,
                    companyId.Value);

                return Page();
            }

            await using var con =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"));

            // Confirms the request exists in this company and is not deleted before any status
            // rule runs; a miss returns 404.
            var exists =
                await con.ExecuteScalarAsync<int?>(
                    @"
                    SELECT ServiceRequestId
                    FROM ServiceRequests
                    WHERE ServiceRequestId = @ServiceRequestId
                      AND CompanyId = @CompanyId
                      AND IsDeleted = 0",
                    new
                    {
                        Input.ServiceRequestId,
                        CompanyId = companyId.Value
                    });

            if (exists == null)
                return NotFound();

            // Reads the stored status so the rules below compare the old status with the requested
            // one; it is trimmed and upper-cased to match the normalised Input.Status.
            var currentStatus =
    await con.ExecuteScalarAsync<string>(@"
        SELECT Status
        FROM ServiceRequests
        WHERE ServiceRequestId = @ServiceRequestId
          AND CompanyId = @CompanyId
          AND IsDeleted = 0;
        ",
        new
        {
            Input.ServiceRequestId,
            CompanyId = companyId.Value
        });

            currentStatus =
                currentStatus?.Trim().ToUpper();

            // A stored CANCELLED status may only be submitted as CANCELLED; any other value is
            // refused with a field error.
            if (currentStatus == "CANCELLED" &&
                Input.Status != "CANCELLED")
            {
                ModelState.AddModelError(
                    "Input.Status",
                    "A cancelled Service Request cannot be reopened.");

                await LoadRequest(
                    con,
                    companyId.Value,
                    Input.ServiceRequestId);

               

                await LoadMasters(
                    con,
                    companyId.Value);

                return Page();
            }

            // Cancelled or completed requests cannot be saved at all. A cancelled request posted
            // as CANCELLED passes the rule above and is stopped here, redirecting to the details
            // page with the message in TempData.
            if (currentStatus == "CANCELLED" ||
                currentStatus == "COMPLETED")
            {
                TempData["ErrorMessage"] =
                    $"A {currentStatus.ToLower()} Service Request cannot be edited.";

                return RedirectToPage(
                    "/Services/ServiceRequests/Details",
                    new
                    {
                        id = Input.ServiceRequestId
                    });
            }

            // A converted request must stay CONVERTED; any other submitted status, including
            // CANCELLED, is refused.
            if (currentStatus == "CONVERTED" &&
                Input.Status != "CONVERTED")
            {
                ModelState.AddModelError(
                    "Input.Status",
                    "A converted Service Request cannot be changed back to New.");

                await LoadRequest(
                    con,
                    companyId.Value,
                    Input.ServiceRequestId);

               

                await LoadMasters(
                    con,
                    companyId.Value);

                return Page();
            }

            // The customer must belong to the company and not be deleted; its Status is not
            // checked here.
            var customerExists =
                await con.ExecuteScalarAsync<int?>(
                    @"
                    SELECT CustomerId
                    FROM Customers
                    WHERE CustomerId = @CustomerId
                      AND CompanyId = @CompanyId
                      AND IsDeleted = 0",
                    new
                    {
                        Input.CustomerId,
                        CompanyId = companyId.Value
                    });

            if (customerExists == null)
            {
                ModelState.AddModelError(
                    "Input.CustomerId",
                    "Invalid customer.");

                await LoadRequest(
                    con,
                    companyId.Value,
                    Input.ServiceRequestId);

              

                await LoadMasters(
                    con,
                    companyId.Value);

                return Page();
            }

            // Item and technician checks run only when a value was posted; a null clears the
            // column in the UPDATE.
            if (Input.ItemId.HasValue)
            {
                // Uses the same item conditions as the dropdown: same company, not deleted,
                // active, of type SERVICE.
                var itemExists =
                    await con.ExecuteScalarAsync<int?>(
                        @"
                        SELECT ItemId
                        FROM Items
                        WHERE ItemId = @ItemId
                          AND CompanyId = @CompanyId
                          AND IsDeleted = 0
                          AND IsActive = 1
                          AND ItemType = 'SERVICE'",
                        new
                        {
                            ItemId =
                                Input.ItemId.Value,
                            CompanyId = companyId.Value
                        });

                if (itemExists == null)
                {
                    ModelState.AddModelError(
                        "Input.ItemId",
                        "Invalid service item.");

                    await LoadRequest(
                        con,
                        companyId.Value,
                        Input.ServiceRequestId);

                   

                    await LoadMasters(
                        con,
                        companyId.Value);

                    return Page();
                }
            }

            if (Input.TechnicianId.HasValue)
            {
                // The technician is checked only for company membership, not for role or status.
                var technicianExists =
                    await con.ExecuteScalarAsync<int?>(
                        @"
                        SELECT UserId
                        FROM Users
                        WHERE UserId = @TechnicianId
                          AND CompanyId = @CompanyId",
                        new
                        {
                            TechnicianId =
                                Input.TechnicianId.Value,
                            CompanyId = companyId.Value
                        });

                if (technicianExists == null)
                {
                    ModelState.AddModelError(
                        "Input.TechnicianId",
                        "Invalid technician.");

                    await LoadRequest(
                        con,
                        companyId.Value,
                        Input.ServiceRequestId);

                    await LoadMasters(
                        con,
                        companyId.Value);

                    return Page();
                }
            }

            // UserId may be absent from session, in which case UpdatedBy is written as NULL.
            int? userId =
                HttpContext.Session
                    .GetInt32("UserId");

            // The SET list has no CustomerId, so the stored customer stays as it was even though
            // Input.CustomerId is passed and validated. The WHERE repeats the company and
            // IsDeleted conditions, and UpdatedAt is taken from the server's UTC clock.
            await con.ExecuteAsync(
                @"
         UPDATE ServiceRequests
SET
    ItemId = @ItemId,
    TechnicianId = @TechnicianId,
    RequestDate = @RequestDate,
    Priority = @Priority,
    ProblemDescription = @ProblemDescription,
    Status = @Status,
                    UpdatedAt = SYSUTCDATETIME(),
                    UpdatedBy = @UpdatedBy

                WHERE ServiceRequestId =
                    @ServiceRequestId

                  AND CompanyId =
                    @CompanyId

                  AND IsDeleted = 0",
                new
                {
                    Input.ServiceRequestId,
                    CompanyId = companyId.Value,

                    Input.CustomerId,

                    Input.ItemId,

                    Input.TechnicianId,

                    Input.RequestDate,

                    Input.Priority,

                    Input.ProblemDescription,

                    Input.Status,

                    UpdatedBy = userId
                });

            return RedirectToPage(
                "Index");
        }

        /// <summary>
        /// Loads the request with customer, item and user names and stores it in ServiceRequest, or
        /// null when no row matches. The caller decides what a null means.
        /// </summary>
        private async Task LoadRequest(
            SqlConnection con,
            int companyId,
            int id)
        {
            // The INNER JOIN to Customers requires a customer in the same company, so a request
            // without one returns no row. Items and users are LEFT JOINs, so a missing item or
            // user leaves those columns null. No technician name is selected; only TechnicianId
            // comes back.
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

sr.RequestDate,
                    sr.Priority,
                    sr.ProblemDescription,
                    sr.Status,

                    sr.CreatedAt,
                    sr.UpdatedAt,

                    u1.FullName AS CreatedByName,
                    u2.FullName AS UpdatedByName

                FROM ServiceRequests sr

                INNER JOIN Customers c
                    ON sr.CustomerId = c.CustomerId
                    AND c.CompanyId = sr.CompanyId

                LEFT JOIN Items i
                    ON sr.ItemId = i.ItemId
                    AND i.CompanyId = sr.CompanyId

            
                LEFT JOIN Users u1
                    ON sr.CreatedBy = u1.UserId

                LEFT JOIN Users u2
                    ON sr.UpdatedBy = u2.UserId

                WHERE sr.ServiceRequestId =
                    @ServiceRequestId

                  AND sr.CompanyId =
                    @CompanyId

                  AND sr.IsDeleted = 0";

            var request =
                await con.QueryFirstOrDefaultAsync
                    <ServiceRequestDetails>(
                        sql,
                        new
                        {
                            ServiceRequestId = id,
                            CompanyId = companyId
                        });

            // QueryFirstOrDefaultAsync returns null when nothing matches, and that null passes
            // straight into ServiceRequest.
            ServiceRequest = request!;
        }

        /// <summary>
        /// Rebuilds all three dropdown lists on the given connection. Each list is replaced rather
        /// than appended to, so it can be called more than once per request.
        /// </summary>
        private async Task LoadMasters(SqlConnection con, int companyId)
        {
            // Unlike the create page, this customer query does not filter on Status, so any
            // non-deleted customer of the company is offered.
            const string customerSql = @"
                    SELECT
                        CustomerId,
                        CustomerCode,
                        CustomerName

                    FROM Customers

                    WHERE CompanyId =
                        @CompanyId

                      AND IsDeleted = 0

                    ORDER BY CustomerName";

            var customers =
                await con.QueryAsync
                    <CustomerDto>(
                        customerSql,
                        new
                        {
                            CompanyId = companyId
                        });

            // Each option's text joins name and code, so a customer named Main Street Repairs with
            // code CUST-001 shows as "Main Street Repairs (CUST-001)".
            Customers = customers.Select(x =>
                new SelectListItem
                {
                    Value =
                        x.CustomerId.ToString(),

                    Text =
                        x.CustomerName +
                        " (" +
                        x.CustomerCode +
                        ")"
                }).ToList();

            const string itemsSql = @"
                    SELECT
                        ItemId,
                        SKU,
                        ItemName

                    FROM Items

                    WHERE CompanyId =
                        @CompanyId

                      AND IsDeleted = 0

                      AND IsActive = 1

                      AND ItemType = 'SERVICE'

                    ORDER BY ItemName";

            var items =
                await con.QueryAsync
                    <ServiceItemDto>(
                        itemsSql,
                        new
                        {
                            CompanyId = companyId
                        });

            ServiceItems =
                items.Select(x =>
                    new SelectListItem
                    {
                        Value =
                            x.ItemId.ToString(),

                        Text =
                            x.ItemName +
                            " (" +
                            x.SKU +
                            ")"
                    }).ToList();

            // Role and Status are compared as stored, with no UPPER or ISNULL, so a technician
            // stored in a different letter case does not appear in this list.
            const string technicianSql = @"
        SELECT
            UserId AS TechnicianId,
            FullName AS TechnicianName

        FROM Users

        WHERE CompanyId = @CompanyId
          AND Role = 'TECHNICIAN'
          AND Status = 'ACTIVE'

        ORDER BY FullName";

            var technicians =
                await con.QueryAsync<TechnicianDto>(
                    technicianSql,
                    new
                    {
                        CompanyId = companyId
                    });

            Technicians =
                technicians.Select(x =>
                    new SelectListItem
                    {
                        Value = x.TechnicianId.ToString(),
                        Text = x.TechnicianName
                    })
                    .ToList();
        }

        /// <summary>
        /// Row shape returned by LoadRequest; names must match the selected column names and
        /// aliases for Dapper to fill them. The item fields and the two name fields are nullable
        /// because they come from LEFT JOINs.
        /// </summary>
        public class ServiceRequestDetails
        {
            public int ServiceRequestId { get; set; }

            public string ServiceRequestCode { get; set; } = "";

            public int CustomerId { get; set; }
            public string CustomerCode { get; set; } = "";
            public string CustomerName { get; set; } = "";

            public int? ItemId { get; set; }
            public string? SKU { get; set; }
            public string? ItemName { get; set; }

            public int? TechnicianId { get; set; }

            public DateTime RequestDate { get; set; }

            public string Priority { get; set; } = "MEDIUM";
            public string? ProblemDescription { get; set; }

            public string Status { get; set; } = "NEW";

            public DateTime CreatedAt { get; set; }
            public DateTime? UpdatedAt { get; set; }

            public string? CreatedByName { get; set; }
            public string? UpdatedByName { get; set; }
        }

        /// <summary>
        /// Posted form model; ServiceRequestCode is carried for display only and is not written by
        /// the UPDATE.
        /// </summary>
        public class EditRequestModel
        {
            public int ServiceRequestId { get; set; }

            public string ServiceRequestCode { get; set; } = "";

            public int CustomerId { get; set; }
            public int? ItemId { get; set; }

            public int? TechnicianId { get; set; }

            public DateTime RequestDate { get; set; }

            public string Priority { get; set; } = "MEDIUM";
            public string? ProblemDescription { get; set; }

            public string Status { get; set; } = "NEW";
        }

        /// <summary>
        /// Row shape for the customer query, turned into SelectListItem values by LoadMasters.
        /// </summary>
        public class CustomerDto
        {
            public int CustomerId { get; set; }
            public string CustomerCode { get; set; } = "";
            public string CustomerName { get; set; } = "";
        }

        /// <summary>
        /// Row shape for the service item query; SKU supplies the bracketed part of the option
        /// text.
        /// </summary>
        public class ServiceItemDto
        {
            public int ItemId { get; set; }
            public string SKU { get; set; } = "";
            public string ItemName { get; set; } = "";
        }

        /// <summary>
        /// Row shape for the technician query, filled through the TechnicianId and TechnicianName
        /// aliases.
        /// </summary>
        public class TechnicianDto
        {
            public int TechnicianId { get; set; }
            public string TechnicianName { get; set; } = "";
        }
    }
}
