/*
 * Creates a material request with its item lines for the signed-in user's company. GET resolves
 * the company from claims or session, fills in a default request date and priority, loads the
 * project, site and item dropdown lists, and adds one blank item row. POST normalises and
 * validates the input into ModelState. It then runs one transaction that re-checks the project and
 * site against the company, takes a request number from a database sequence, inserts the header as
 * DRAFT and inserts one line per item using the item master's details, then commits. Any failure
 * rolls back and redisplays the form with the dropdowns reloaded, since those lists are never
 * posted back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Construction.MaterialRequests
{
    /// <summary>
    /// GetCompanyId and GetUserId read the signed-in user's claims, so the page needs an
    /// authenticated user.
    /// </summary>
    [Authorize]
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Used only by GetConnection to read the B2BDB connection string.
        /// </summary>
        private readonly IConfiguration _config;

        /// <summary>
        /// Not bound from the form; POST sets it once a number has been taken from the sequence.
        /// </summary>
        public string RequestNo { get; set; } = string.Empty;

        /// <summary>
        /// POST trims and upper-cases this value and then accepts only LOW, NORMAL or HIGH.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Priority is required.")]
        public string Priority { get; set; } = "NORMAL";

        /// <summary>
        /// Bound as an indexed list from the form; null entries are skipped by both the validation
        /// loop and the insert loop.
        /// </summary>
        [BindProperty]
        public List<MaterialRequestItemInput> Items { get; set; } = new();

        /// <summary>
        /// Projects, ProjectSites and ItemMaster are not posted back, so every path that returns
        /// Page() reloads them.
        /// </summary>
        public List<ProjectVM> Projects { get; set; } = new();
        public List<ProjectSiteVM> ProjectSites { get; set; } = new();
        public List<ItemVM> ItemMaster { get; set; } = new();

        public class ProjectVM
        {
            public long ProjectId { get; set; }
            public string ProjectCode { get; set; }
            public string ProjectName { get; set; }
        }

        /// <summary>
        /// Carries each site's ProjectId so sites can be matched to projects on the client side.
        /// </summary>
        public class ProjectSiteVM
        {
            public long ProjectSiteId { get; set; }
            public long? ProjectId { get; set; }
            public string SiteCode { get; set; }
            public string SiteName { get; set; }
        }

        /// <summary>
        /// Used both for the item dropdown and for the per-line lookup in POST, whose values are
        /// copied into the saved line.
        /// </summary>
        public class ItemVM
        {
            public long ItemId { get; set; }
            public string SKU { get; set; }
            public string ItemName { get; set; }
            public string Description { get; set; }
            public string UnitOfMeasure { get; set; }
        }

        /// <summary>
        /// On save only ItemId, RequestedQuantity, RequiredDate and Remarks are read; SKU, name,
        /// description and unit come from the Items table, not from these posted values.
        /// </summary>
        public class MaterialRequestItemInput
        {
            public long? ItemId { get; set; }
            public string SKU { get; set; }
            public string ItemName { get; set; }
            public string Description { get; set; }
            public string UnitOfMeasure { get; set; }
            public decimal? RequestedQuantity { get; set; }
            public DateTime? RequiredDate { get; set; }
            [StringLength(200, ErrorMessage = "Remarks cannot exceed 200 characters.")]
            public string Remarks { get; set; }
        }

        public CreateModel(IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Returns a new, unopened connection that the caller must open and dispose; throws if
        /// B2BDB is missing or blank.
        /// </summary>
        private SqlConnection GetConnection()
        {
            var connectionString = _config.GetConnectionString("B2BDB");
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException("B2BDB connection string is not configured.");
            }

            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// Set when the company cannot be resolved or an exception is caught, so the page can show
        /// the message.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Nullable so that an empty selection fails the Required check; POST also rejects zero or
        /// negative ids.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Please select a project.")]
        public long? ProjectId { get; set; }

        /// <summary>
        /// Optional; it is checked against the database only when it is positive.
        /// </summary>
        [BindProperty]
        public long? ProjectSiteId { get; set; }

        /// <summary>
        /// Non-nullable, so Required cannot catch a missing value here; POST compares it against
        /// default instead.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Request date is required.")]
        public DateTime RequestDate { get; set; }

        /// <summary>
        /// Optional header-level date; POST rejects it if its date part falls before RequestDate.
        /// </summary>
        [BindProperty]
        public DateTime? RequiredDate { get; set; }

        [BindProperty]
        [StringLength(200, ErrorMessage = "Remarks cannot exceed 200 characters.")]
        public string Remarks { get; set; }

        /// <summary>
        /// Always returns the page; an unknown company or a load error shows ErrorMessage instead
        /// of throwing.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            try
            {
                var companyId = GetCompanyId();

                if (companyId <= 0)
                {
                    ErrorMessage = "Company could not be identified.";
                    return Page();
                }

                // Nothing is bound on GET, so this always defaults the form to today.
                if (RequestDate == default)
                {
                    RequestDate = DateTime.Today;
                }

                if (string.IsNullOrWhiteSpace(Priority))
                {
                    Priority = "NORMAL";
                }

                // Each loader opens its own connection, and they run one after another.
                await LoadProjects(companyId);
                await LoadProjectSites(companyId);
                await LoadItems(companyId);

                // Adds one empty row so the form starts with a single item line to fill in.
                if (Items.Count == 0)
                {
                    Items.Add(new MaterialRequestItemInput());
                }

                return Page();
            }
            catch (Exception ex)
            {
                // The raw exception message is shown to the user.
                ErrorMessage = "Unable to load material request: " + ex.Message;
                return Page();
            }
        }

        public async Task<IActionResult> OnPostAsync()
        {
            var companyId = GetCompanyId();

            if (companyId <= 0)
            {
                // LoadDropdowns returns at once for a company id of zero or less, so the lists
                // stay empty on this path.
                ErrorMessage = "Company could not be identified.";
                await LoadDropdowns(companyId);
                return Page();
            }

            // For example, " high " becomes "HIGH", and a blank value becomes NORMAL before the
            // allowed-value check runs.
            Priority = string.IsNullOrWhiteSpace(Priority) ? "NORMAL" : Priority.Trim().ToUpperInvariant();
            Remarks = Remarks?.Trim();

            // Catches a bound value of 0, which passes the Required attribute.
            if (!ProjectId.HasValue || ProjectId.Value <= 0)
            {
                ModelState.AddModelError(nameof(ProjectId), "Please select a project.");
            }

            if (RequestDate == default)
            {
                ModelState.AddModelError(nameof(RequestDate), "Request date is required.");
            }

            if (Priority != "LOW" && Priority != "NORMAL" && Priority != "HIGH")
            {
                ModelState.AddModelError(nameof(Priority), "Invalid priority.");
            }

            // Only date parts are compared, so a required date on the same day passes whatever its
            // time is, while one a day earlier fails.
            if (RequiredDate.HasValue && RequiredDate.Value.Date < RequestDate.Date)
            {
                ModelState.AddModelError(nameof(RequiredDate), "Required date cannot be before request date.");
            }

            if (Items == null || Items.Count == 0)
            {
                // Errors keyed to an empty string appear in the validation summary rather than
                // next to a field.
                ModelState.AddModelError(string.Empty, "Please add at least one material item.");
            }
            else
            {
                // Messages use i + 1, so the first row is reported as "Material item 1"; null rows
                // still take up a number.
                for (int i = 0; i < Items.Count; i++)
                {
                    var item = Items[i];

                    if (item == null)
                    {
                        continue;
                    }

                    if (!item.ItemId.HasValue || item.ItemId.Value <= 0)
                    {
                        ModelState.AddModelError(string.Empty, $"Material item {i + 1}: Please select an item.");
                    }

                    if (!item.RequestedQuantity.HasValue || item.RequestedQuantity.Value <= 0)
                    {
                        ModelState.AddModelError(string.Empty, $"Material item {i + 1}: Quantity must be greater than zero.");
                    }
                    else
                    {
                        // Values above 999999.99 are rejected before the decimal-place check runs.
                        if (item.RequestedQuantity.Value > 999999.99M)
                        {
                            ModelState.AddModelError(string.Empty, $"Material item {i + 1}: Quantity cannot exceed 999999.99.");
                        }

                        // decimal.Round uses banker's rounding, but any change means there were
                        // extra digits. For example, 1.005 rounds to 1.00, which differs, so it is
                        // rejected; 2.50 stays 2.50 and passes.
                        var roundedQty = decimal.Round(item.RequestedQuantity.Value, 2);
                        if (roundedQty != item.RequestedQuantity.Value)
                        {
                            ModelState.AddModelError(string.Empty, $"Material item {i + 1}: Quantity can have a maximum of 2 decimal places.");
                        }
                    }


                    // Counts the raw length, including leading and trailing spaces, although the
                    // saved value is trimmed.
                    if (!string.IsNullOrWhiteSpace(item.Remarks) && item.Remarks.Length > 200)
                    {
                        ModelState.AddModelError(string.Empty, $"Material item {i + 1}: Remarks cannot exceed 200 characters.");
                    }

                    if (item.RequiredDate.HasValue && item.RequiredDate.Value.Date < RequestDate.Date)
                    {
                        ModelState.AddModelError(string.Empty, $"Material item {i + 1}: Required date cannot be before request date.");
                    }
                }
            }

            // The lists are reloaded because the form does not post them back.
            if (!ModelState.IsValid)
            {
                await LoadDropdowns(companyId);
                return Page();
            }

            // The connection and transaction are disposed when the method exits; nothing is saved
            // unless CommitAsync is reached.
            await using var con = GetConnection();
            await con.OpenAsync();

            await using var transaction = await con.BeginTransactionAsync();

            try
            {
                // Uses the same company, deletion and PLANNING/ACTIVE filter as LoadProjects, so a
                // posted id outside that list is rejected.
                var projectCount = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM dbo.Projects
WHERE ProjectId = @ProjectId
  AND CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0
  AND UPPER(ISNULL(Status, '')) IN ('PLANNING', 'ACTIVE');
",
                    new
                    {
                        ProjectId = ProjectId.Value,
                        CompanyId = companyId
                    },
                    transaction);

                if (projectCount == 0)
                {
                    throw new InvalidOperationException("Selected project was not found.");
                }

                // The site is checked only for company and deletion, not for status or for
                // belonging to the chosen project.
                if (ProjectSiteId.HasValue && ProjectSiteId.Value > 0)
                {
                    var siteCount = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM dbo.ProjectSites
WHERE ProjectSiteId = @ProjectSiteId
  AND CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0;
",
                        new
                        {
                            ProjectSiteId = ProjectSiteId.Value,
                            CompanyId = companyId
                        },
                        transaction);

                    if (siteCount == 0)
                    {
                        throw new InvalidOperationException("Selected project site was not found.");
                    }
                }

                // Can be null when no numeric user claim exists; RequestedBy and CreatedBy are
                // then stored as null.
                var userId = GetUserId();

                // SQL Server sequences are not rolled back with the transaction, so a failed save
                // uses up a number and leaves a gap.
                var requestNo = await GenerateRequestNumberAsync(con, transaction, companyId);
                RequestNo = requestNo;

                // SCOPE_IDENTITY in the same batch returns the identity created by this insert,
                // which becomes the parent id for the lines.
                var materialRequestId = await con.ExecuteScalarAsync<long>(@"
INSERT INTO dbo.MaterialRequests
(
    CompanyId,
    ProjectId,
    ProjectSiteId,
    RequestNo,
    RequestDate,
    RequiredDate,
    Priority,
    Status,
    RequestedBy,
    Remarks,
    CreatedAt,
    CreatedBy,
    IsDeleted
)
VALUES
(
    @CompanyId,
    @ProjectId,
    @ProjectSiteId,
    @RequestNo,
    @RequestDate,
    @RequiredDate,
    @Priority,
    'DRAFT',
    @RequestedBy,
    @Remarks,
    SYSUTCDATETIME(),
    @CreatedBy,
    0
);

SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
",
                    new
                    {
                        CompanyId = companyId,
                        ProjectId = ProjectId.Value,
                        ProjectSiteId = ProjectSiteId,
                        RequestNo = requestNo,
                        RequestDate = RequestDate.Date,
                        RequiredDate = RequiredDate?.Date,
                        Priority = Priority,
                        RequestedBy = userId,
                        Remarks = Remarks,
                        CreatedBy = userId
                    },
                    transaction);

                if (materialRequestId <= 0)
                {
                    throw new InvalidOperationException("Material request could not be created.");
                }

                // Counts the lines actually inserted so a request that ends up with no lines can
                // be rejected.
                var validItemCount = 0;

                foreach (var inputItem in Items)
                {
                    // Validation has already rejected non-null rows without an item or a positive
                    // quantity, so in practice this skips only null entries.
                    if (inputItem == null || !inputItem.ItemId.HasValue || inputItem.ItemId.Value <= 0 || !inputItem.RequestedQuantity.HasValue || inputItem.RequestedQuantity.Value <= 0)
                    {
                        continue;
                    }

                    // Looks up the item within the company so the line stores the SKU, name,
                    // description and unit as they are at request time.
                    var item = await con.QueryFirstOrDefaultAsync<ItemVM>(@"
SELECT TOP 1
    ItemId,
    SKU,
    ItemName,
    Description,
    UnitOfMeasure
FROM dbo.Items
WHERE ItemId = @ItemId
  AND CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0;
",
                        new
                        {
                            ItemId = inputItem.ItemId.Value,
                            CompanyId = companyId
                        },
                        transaction);

                    if (item == null)
                    {
                        // One unknown or other-company item aborts the whole request, header
                        // included.
                        throw new InvalidOperationException($"Selected item {inputItem.ItemId.Value} was not found.");
                    }

                    await con.ExecuteAsync(@"
INSERT INTO dbo.MaterialRequestItems
(
    MaterialRequestId,
    ItemId,
    SKU,
    ItemName,
    Description,
    UnitOfMeasure,
    RequestedQuantity,
    RequiredDate,
    Remarks,
    CreatedAt,
    CreatedBy,
    IsDeleted
)
VALUES
(
    @MaterialRequestId,
    @ItemId,
    @SKU,
    @ItemName,
    @Description,
    @UnitOfMeasure,
    @RequestedQuantity,
    @RequiredDate,
    @Remarks,
    SYSUTCDATETIME(),
    @CreatedBy,
    0
);
",
                        new
                        {
                            MaterialRequestId = materialRequestId,
                            ItemId = item.ItemId,
                            SKU = item.SKU,
                            ItemName = item.ItemName,
                            Description = item.Description,
                            UnitOfMeasure = item.UnitOfMeasure,
                            RequestedQuantity = inputItem.RequestedQuantity.Value,
                            RequiredDate = inputItem.RequiredDate?.Date,
                            Remarks = string.IsNullOrWhiteSpace(inputItem.Remarks) ? null : inputItem.Remarks.Trim(),
                            CreatedBy = userId
                        },
                        transaction);

                    validItemCount++;
                }

                // A posted list that contains only null entries passes validation but inserts
                // nothing; throwing here rolls back the header.
                if (validItemCount == 0)
                {
                    throw new InvalidOperationException("Please add at least one valid material item.");
                }

                // Commits before setting TempData and redirecting, so the success message is shown
                // only for saved data.
                await transaction.CommitAsync();

                TempData["SuccessMessage"] = $"Material Request {requestNo} created successfully.";
                return RedirectToPage("./Index");
            }
            catch (Exception ex)
            {
                // The rollback is wrapped in its own try so that a failing rollback, such as on a
                // broken connection, does not replace the original error.
                try
                {
                    await transaction.RollbackAsync();
                }
                catch
                {
                }

                ErrorMessage = "Unable to create material request: " + ex.Message;
                // The same text also goes into the validation summary.
                ModelState.AddModelError(string.Empty, ErrorMessage);
                await LoadDropdowns(companyId);
                return Page();
            }
        }

        /// <summary>
        /// Draws the next value from one sequence shared by all companies; companyId does not
        /// affect the number. For example, 42 becomes "MR-000000042" through the D9 zero-padding.
        /// </summary>
        private async Task<string> GenerateRequestNumberAsync(
            SqlConnection con,
            System.Data.Common.DbTransaction transaction,
            long companyId)
        {
            var sequenceValue = await con.ExecuteScalarAsync<long>(@"
        SELECT NEXT VALUE FOR dbo.Seq_MaterialRequestNo;
    ",
                transaction: transaction);

            return $"MR-{sequenceValue:D9}";
        }

        /// <summary>
        /// Reloads all three lists after a failed POST; it does nothing when the company id is not
        /// positive.
        /// </summary>
        private async Task LoadDropdowns(long companyId)
        {
            if (companyId <= 0)
            {
                return;
            }

            await LoadProjects(companyId);
            await LoadProjectSites(companyId);
            await LoadItems(companyId);
        }

        /// <summary>
        /// Lists the company's non-deleted projects in PLANNING or ACTIVE status, newest id first,
        /// matching the check POST runs before saving.
        /// </summary>
        private async Task LoadProjects(long companyId)
        {
            await using var con = GetConnection();

            var rows = await con.QueryAsync<ProjectVM>(@"
SELECT
    ProjectId,
    ProjectCode,
    ProjectName
FROM dbo.Projects
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0
  AND UPPER(ISNULL(Status, '')) IN ('PLANNING', 'ACTIVE')
ORDER BY ProjectId desc;
", new { CompanyId = companyId });

            Projects = rows.ToList();
        }

        /// <summary>
        /// Unlike the POST site check, this list also filters sites by PLANNING or ACTIVE status.
        /// </summary>
        private async Task LoadProjectSites(long companyId)
        {
            await using var con = GetConnection();

            var rows = await con.QueryAsync<ProjectSiteVM>(@"
SELECT
    ProjectSiteId,
    ProjectId,
    SiteCode,
    SiteName
FROM dbo.ProjectSites
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0
  AND UPPER(ISNULL(Status, '')) IN ('PLANNING', 'ACTIVE')
ORDER BY  ProjectSiteId desc;
", new { CompanyId = companyId });

            ProjectSites = rows.ToList();
        }

        /// <summary>
        /// Leaves out items with a null or empty name and sorts by name, then by id to order
        /// duplicate names.
        /// </summary>
        private async Task LoadItems(long companyId)
        {
            await using var con = GetConnection();

            var rows = await con.QueryAsync<ItemVM>(@"
SELECT
    ItemId,
    SKU,
    ItemName,
    Description,
    UnitOfMeasure
FROM dbo.Items
WHERE CompanyId = @CompanyId
  AND ISNULL(IsDeleted, 0) = 0
  AND ISNULL(ItemName, '') <> ''
ORDER BY ItemName, ItemId;
", new { CompanyId = companyId });

            ItemMaster = rows.ToList();
        }

        /// <summary>
        /// The first claim that is present wins, even if it is not a number; in that case parsing
        /// fails and the session value is tried instead of the other claims. Returns 0 when neither
        /// source yields a number.
        /// </summary>
        private long GetCompanyId()
        {
            var raw =
                User.FindFirst("CompanyId")?.Value
                ?? User.FindFirst("company_id")?.Value
                ?? User.FindFirst("CompanyID")?.Value;

            if (long.TryParse(raw, out var id))
            {
                return id;
            }

            var sessionRaw = HttpContext.Session.GetString("CompanyId");

            return long.TryParse(sessionRaw, out id) ? id : 0;
        }

        /// <summary>
        /// NameIdentifier is tried first; if it is present but not numeric the result is null,
        /// because the ?? chain only skips missing claims.
        /// </summary>
        private long? GetUserId()
        {
            var raw =
                User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                ?? User.FindFirst("UserId")?.Value
                ?? User.FindFirst("user_id")?.Value
                ?? User.FindFirst("UserID")?.Value;

            return long.TryParse(raw, out var id) ? id : null;
        }
    }
}
