/*
 * Backs the page that creates a service request for the company held in the session. Both handlers
 * first require a session CompanyId and the SERVICE_REQUESTS_CREATE permission. The GET handler
 * pre-fills the request date in the session's time zone and a MEDIUM priority, and LoadMasters
 * fills the customer, service item and technician lists. The POST handler validates in two passes:
 * first the fields alone, then each chosen id against the database. Only then does it draw a code
 * from a SQL sequence and insert the row in one transaction. Every path that redisplays the page
 * calls LoadMasters again, because the lists are not posted back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Services.ServiceRequests
{
    public class CreateModel : PageModel
    {
      
         /// <summary>
         /// Supplies the "B2BDB" connection string; each handler and LoadMasters opens its own
         /// connection from it.
         /// </summary>
         private readonly IConfiguration _config;
        /// <summary>
        /// Decides from the current HttpContext whether the user holds a named permission; both
        /// handlers check it before touching data.
        /// </summary>
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Active, non-deleted customers of the session's company, ordered by name; filled only by
        /// LoadMasters and not bound on post.
        /// </summary>
        public List<CustomerOption> Customers { get; set; } = new();

        /// <summary>
        /// Active, non-deleted items of type SERVICE for the dropdown, ordered by name.
        /// </summary>
        public List<ItemOption> Items { get; set; } = new();

        /// <summary>
        /// Active users whose role is TECHNICIAN, ordered by full name.
        /// </summary>
        public List<TechnicianOption> Technicians { get; set; } = new();

        /// <summary>
        /// The only bound property, so only the form fields of this input object survive a post.
        /// </summary>
        [BindProperty]
        public ServiceRequestInput ServiceRequest { get; set; } = new();

        public CreateModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }
        public async Task<IActionResult> OnGet()
        {
            // A missing CompanyId means no logged-in session, so the user is sent to login before
            // any permission or database work.
            var companyId =
    HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            bool canCreate =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SERVICE_REQUESTS_CREATE");

            if (!canCreate)
                return RedirectToPage("/AccessDenied");

            // TimeZoneId comes from the session; an absent value falls back to UTC.
            var tzId =
                HttpContext.Session.GetString("TimeZoneId") ?? "UTC";

            TimeZoneInfo tz;
            // FindSystemTimeZoneById throws when the id is unknown on this host, and the bare
            // catch then falls back to UTC rather than failing the page.
            try
            { tz = TimeZoneInfo.FindSystemTimeZoneById(tzId); }
            catch { tz = TimeZoneInfo.Utc; }

            // Converting UtcNow gives the user's local wall-clock time, so the date shown matches
            // their zone; with a zone of UTC+05:30 and UtcNow at 10:00, the field shows 15:30.
            ServiceRequest.RequestDate =
                TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.UtcNow,
                    tz);

            ServiceRequest.Priority = "MEDIUM";

            await LoadMasters(
                companyId.Value);

            return Page();
        }
        public async Task<IActionResult> OnPostAsync()
        {
            // The session and permission checks are repeated because a post can arrive without a
            // prior GET.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");


            bool canCreate =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SERVICE_REQUESTS_CREATE");

            if (!canCreate)
                return RedirectToPage("/AccessDenied");
            // A form posted with no customer binds CustomerId as 0, which this check turns into an
            // error.
            if (ServiceRequest.CustomerId <= 0)
            {
                ModelState.AddModelError(
                    "ServiceRequest.CustomerId",
                    "Customer is required.");
            }

            // An unparsed or missing date binds as DateTime.MinValue, which equals default and is
            // rejected here.
            if (ServiceRequest.RequestDate == default)
            {
                ModelState.AddModelError(
                    "ServiceRequest.RequestDate",
                    "Request date is required.");
            }

            if (string.IsNullOrWhiteSpace(
                ServiceRequest.ProblemDescription))
            {
                ModelState.AddModelError(
                    "ServiceRequest.ProblemDescription",
                    "Problem description is required.");
            }

            // Field errors stop the handler before any database call; the lists are reloaded so
            // the redisplayed form still has its dropdowns.
            if (!ModelState.IsValid)
            {
                await LoadMasters(
                    companyId.Value);

                return Page();
            }

            await using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            // Confirms the customer belongs to the session's company and is not deleted; this
            // check does not look at the customer's Status, unlike the dropdown query.
            var customerExists =
                await con.ExecuteScalarAsync<int?>(@"
                    SELECT CustomerId
                    FROM Customers
                    WHERE CustomerId = @CustomerId
                      AND CompanyId = @CompanyId
                      AND IsDeleted = 0",
                    new
                    {
                        ServiceRequest.CustomerId,
                        CompanyId = companyId.Value
                    });

            if (customerExists == null)
            {
                ModelState.AddModelError(
                    "ServiceRequest.CustomerId",
                    "Invalid customer.");
            }

            // Item and technician are optional; each is checked only when a value was posted, and
            // a null id is stored as NULL.
            if (ServiceRequest.ItemId.HasValue)
            {
                // The item must be in the same company, not deleted, active and of type SERVICE,
                // the same conditions the dropdown uses.
                var itemExists =
                    await con.ExecuteScalarAsync<int?>(@"
                        SELECT ItemId
                        FROM Items
                        WHERE ItemId = @ItemId
                          AND CompanyId = @CompanyId
                          AND IsDeleted = 0
                          AND IsActive = 1
                          AND ItemType = 'SERVICE'",
                        new
                        {
                            ItemId = ServiceRequest.ItemId.Value,
                            CompanyId = companyId.Value
                        });

                if (itemExists == null)
                {
                    ModelState.AddModelError(
                        "ServiceRequest.ItemId",
                        "Invalid service item.");
                }
            }

            if (ServiceRequest.TechnicianId.HasValue)
            {
                // The technician is checked only for company membership; role and status are not
                // part of this query.
                var technicianExists =
                    await con.ExecuteScalarAsync<int?>(@"
                        SELECT UserId
                        FROM Users
                        WHERE UserId = @TechnicianId
                          AND CompanyId = @CompanyId",
                        new
                        {
                            TechnicianId = ServiceRequest.TechnicianId.Value,
                            CompanyId = companyId.Value
                        });

                if (technicianExists == null)
                {
                    ModelState.AddModelError(
                        "ServiceRequest.TechnicianId",
                        "Invalid technician.");
                }
            }

            // All database-backed errors are collected before this second check, so the user sees
            // every invalid choice at once.
            if (!ModelState.IsValid)
            {
                await LoadMasters(
                    companyId.Value);

                return Page();
            }

            // The transaction groups the sequence draw and the insert; both commands must pass it,
            // since SqlClient rejects commands on a connection with an open transaction that do
            // not carry it.
            await using var transaction =
                con.BeginTransaction();

            try
            {
                // SQL Server does not return sequence values on rollback, so a failed insert
                // leaves a gap in the numbering.
                var nextRequestNo =
                    await con.ExecuteScalarAsync<int>(@"
                        SELECT NEXT VALUE FOR Seq_ServiceRequestCode
                        ",
                        transaction: transaction);

                // D8 pads the number to eight digits with leading zeros, so 42 becomes
                // SR-00000042.
                string serviceRequestCode =
                    $"SR-{nextRequestNo:D8}";

                // New rows always start with Status NEW, IsDeleted 0 and a server-side UTC
                // CreatedAt, none of which come from the form.
                const string sql = @"
                    INSERT INTO ServiceRequests
                    (
                        CompanyId,
                        ServiceRequestCode,
                        CustomerId,
                        ItemId,
                        TechnicianId,
                        RequestDate,
                        Priority,
                        ProblemDescription,
                        Status,
                        IsDeleted,
                        CreatedAt,
                        CreatedBy
                    )
                    VALUES
                    (
                        @CompanyId,
                        @ServiceRequestCode,
                        @CustomerId,
                        @ItemId,
                        @TechnicianId,
                        @RequestDate,
                        @Priority,
                        @ProblemDescription,
                        'NEW',
                        0,
                        SYSUTCDATETIME(),
                        @CreatedBy
                    );";

                // UserId may be absent from the session, in which case CreatedBy is written as
                // NULL.
                var createdBy =
                    HttpContext.Session.GetInt32("UserId");

                await con.ExecuteAsync(
                    sql,
                    new
                    {
                        CompanyId = companyId.Value,
                        ServiceRequestCode = serviceRequestCode,
                        CustomerId =
                            ServiceRequest.CustomerId,

                        ItemId =
                            ServiceRequest.ItemId,

                        TechnicianId =
                            ServiceRequest.TechnicianId,

                        RequestDate =
                            ServiceRequest.RequestDate,

                        Priority =
                            ServiceRequest.Priority,

                        ProblemDescription =
                            ServiceRequest.ProblemDescription?.Trim(),

                        CreatedBy =
                            createdBy
                    },
                    transaction);

                transaction.Commit();

                // TempData carries the message across the redirect to the Index page, which is
                // where it must be read.
                TempData["SuccessMessage"] =
                    "Service Request "
                    + serviceRequestCode
                    + " created successfully.";

                return RedirectToPage("Index");
            }
            catch
            {
                // Any exception from the sequence, insert or commit lands here; the user gets a
                // general model error and the form is redisplayed with its input kept.
                transaction.Rollback();

                ModelState.AddModelError(
                    string.Empty,
                    "Unable to create the service request.");

                await LoadMasters(
                    companyId.Value);

                return Page();
            }
        }
                 
            

        /// <summary>
        /// Opens its own connection; Dapper opens a closed connection for each query and closes it
        /// afterwards, so no explicit OpenAsync is needed. It replaces all three lists on every
        /// call.
        /// </summary>
        private async Task LoadMasters(int companyId)
        {
            await using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            const string customerSql = @"
                SELECT
                    CustomerId,
                    CustomerCode,
                    CustomerName

                FROM Customers

                WHERE CompanyId = @CompanyId
                AND IsDeleted = 0
                AND Status = 'ACTIVE'

                ORDER BY CustomerName";

            var customers =
                await con.QueryAsync<CustomerOption>(
                    customerSql,
                    new { CompanyId = companyId });

            Customers =
                customers.ToList();

            // The query selects more columns than ItemOption holds; Dapper skips columns with no
            // matching property.
            const string itemSql = @"
    SELECT
        ItemId,
        SKU,
        ItemName,
        ItemType,
        UnitOfMeasure,
        DefaultPrice,
        TaxPercent
    FROM Items
    WHERE CompanyId = @CompanyId
      AND IsDeleted = 0
      AND IsActive = 1
      AND ItemType = 'SERVICE'
    ORDER BY ItemName";

            var items =
                await con.QueryAsync<ItemOption>(
                    itemSql,
                    new { CompanyId = companyId });

            Items = items.ToList();

            // UPPER and ISNULL make the role and status match case-insensitive, and rows with a
            // NULL role or status never match.
            const string technicianSql = @"
    SELECT
        UserId AS TechnicianId,
        FullName AS TechnicianName

    FROM Users

    WHERE CompanyId = @CompanyId
    AND UPPER(ISNULL(Role, '')) = 'TECHNICIAN'
    AND UPPER(ISNULL(Status, '')) = 'ACTIVE'

    ORDER BY FullName";

            var technicians =
                await con.QueryAsync<TechnicianOption>(
                    technicianSql,
                    new
                    {
                        CompanyId = companyId
                    });

            Technicians =
                technicians.ToList();
        }

      /// <summary>
      /// Shape of the posted form; CustomerId is a non-nullable int so an empty selection reads as
      /// 0, while ItemId and TechnicianId stay null when not chosen.
      /// </summary>
      public class ServiceRequestInput
{
    public int CustomerId { get; set; }

    public int? ItemId { get; set; }

    public int? TechnicianId { get; set; }

    public DateTime RequestDate { get; set; }

    public string Priority { get; set; } = "MEDIUM";

    public string? ProblemDescription { get; set; }
}

          

   /// <summary>
   /// Row shape for the customer dropdown, mapped by Dapper from matching column names.
   /// </summary>
   public class CustomerOption
{
    public int CustomerId { get; set; }

    public string CustomerCode { get; set; } = "";

    public string CustomerName { get; set; } = "";
}

/// <summary>
/// Row shape for the service item dropdown; only these three columns are kept from the query.
/// </summary>
public class ItemOption
{
    public int ItemId { get; set; }

    public string SKU { get; set; } = "";

    public string ItemName { get; set; } = "";
}

/// <summary>
/// Row shape for the technician dropdown; the query aliases UserId and FullName to these names.
/// </summary>
public class TechnicianOption
{
    public int TechnicianId { get; set; }

    public string TechnicianName { get; set; } = "";
}
    }
}
