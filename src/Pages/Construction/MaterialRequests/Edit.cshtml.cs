/*
 * Edits one material request and its item lines for the signed-in user's company, reading and
 * writing with plain SQL through Microsoft.Data.SqlClient. A GET fills the project, site and item
 * option lists, then loads the request header and its live items into the bound properties. The
 * default POST validates the bound form, refuses requests whose stored status is APPROVED, and in
 * one transaction rewrites the header and replaces every item line. Two more handlers move the
 * status from DRAFT to SUBMITTED and from SUBMITTED to APPROVED, each as a single guarded UPDATE.
 * Every query is scoped by the company id taken from the user's claims.
 */
using TalriVan.Pages.Construction.MaterialRequests;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using System.Data;


namespace TalriVan.Pages.Construction.MaterialRequests
{
    /// <summary>
    /// Razor page model whose bound properties carry the request header and item lines between the
    /// form and the database; option lists are not bound, so every path that re-renders the page
    /// must reload them.
    /// </summary>
    public class EditModel : PageModel
    {
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Filled by LoadMaterialRequest for display only; UpdateMaterialRequest never writes it
        /// back, so a posted value has no effect on the row.
        /// </summary>
        [BindProperty]
        public string RequestNo { get; set; } = "";

        [BindProperty]
        public string Priority { get; set; } = "NORMAL";

        /// <summary>
        /// The three option lists start empty on each request and stay empty unless a Load method
        /// runs, as on the invalid-company path where LoadDropDowns returns early.
        /// </summary>
        public List<SelectListItem> ProjectOptions { get; set; } = new();
        public List<SelectListItem> ProjectSiteOptions { get; set; } = new();
        public List<ItemOptionVM> ItemOptions { get; set; } = new();

        /// <summary>
        /// Posted item lines; on save they replace the stored lines wholesale rather than being
        /// matched to existing rows.
        /// </summary>
        [BindProperty]
        public List<MaterialItemVM> Items { get; set; } = new();

        public EditModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Read on every use, so each helper that opens a connection throws
        /// InvalidOperationException when the B2BDB entry is absent.
        /// </summary>
        private string ConnectionString =>
            _configuration.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException("Connection string 'B2BDB' was not found.");

        /// <summary>
        /// SupportsGet lets the id bind from the query or route on GET; the POST handlers rely on
        /// it, together with the company id, to pick the row they update.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long MaterialRequestId { get; set; }

        [BindProperty]
        public long? ProjectId { get; set; }

        [BindProperty]
        public long? ProjectSiteId { get; set; }

        [BindProperty]
        public DateTime RequestDate { get; set; }

        [BindProperty]
        public DateTime? RequiredDate { get; set; }

        [BindProperty]
        [StringLength(200)]
        public string? Remarks { get; set; }

        [BindProperty]
        public string? Status { get; set; }

        /// <summary>
        /// Case-insensitive, so a stored status of "approved" also counts; it reflects the Status
        /// loaded by LoadMaterialRequest.
        /// </summary>
        public bool IsApproved =>
            string.Equals(Status, "APPROVED", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Loads option lists first, then the request; a company id of zero or less renders the
        /// page with an error and no data instead of returning 404.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long materialRequestId)
        {
            MaterialRequestId = materialRequestId;

            var companyId = GetCompanyId();

            if (companyId <= 0)
            {
                ModelState.AddModelError(string.Empty, "Company could not be identified.");
                return Page();
            }

            await LoadProjects(companyId);
            await LoadItems(companyId);

            // False when no undeleted row matches both the id and the company, so another
            // company's request is reported as not found.
            var loaded = await LoadMaterialRequest(companyId, materialRequestId);

            if (!loaded)
            {
                return NotFound();
            }

            // Must run after LoadMaterialRequest because the site list is filtered by the
            // ProjectId that call sets.
            await LoadProjectSites(companyId, ProjectId);

            if (!loaded)
            {
                return NotFound();
            }

            return Page();
        }

        /// <summary>
        /// Default save handler: checks the company, blocks approved requests, validates header and
        /// items, then saves and redirects to the index, re-rendering with errors otherwise.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            var companyId = GetCompanyId();

            // With no company, LoadDropDowns returns at once, so the page comes back with empty
            // option lists alongside the error.
            if (companyId <= 0)
            {
                ModelState.AddModelError(string.Empty, "Company could not be identified.");
                await LoadDropDowns(companyId);
                return Page();
            }

            // Reads the stored status rather than the posted Status field, so a changed hidden
            // field cannot bypass the check; only APPROVED blocks the edit, DRAFT and SUBMITTED
            // requests can still be saved.
            var isApproved = await IsRequestApproved(companyId);

            if (isApproved)
            {
                TempData["ErrorMessage"] = "This material request is already approved and cannot be modified.";
                return RedirectToPage("/Construction/MaterialRequests/Index");
            }
            if (companyId <= 0)
            {
                ModelState.AddModelError(string.Empty, "Company could not be identified.");
                await LoadDropDowns(companyId);
                return Page();
            }

            // UpdateMaterialRequest dereferences ProjectId without a check, relying on this rule
            // to have rejected null and non-positive values.
            if (ProjectId == null || ProjectId <= 0)
                ModelState.AddModelError("ProjectId", "Please select a project.");

            // An unbound or unparsable date leaves RequestDate at DateTime.MinValue, which this
            // treats as missing.
            if (RequestDate == default)
                ModelState.AddModelError("RequestDate", "Request date is required.");

            // Compares dates only: request 10 March and required 9 March fails, while the same day
            // at any times passes.
            if (RequiredDate.HasValue && RequiredDate.Value.Date < RequestDate.Date)
                ModelState.AddModelError("RequiredDate", "Required date cannot be before request date.");

            // Case-sensitive, so "normal" is rejected even though the save step would upper-case
            // it.
            if (Priority != "LOW" && Priority != "NORMAL" && Priority != "HIGH")
                ModelState.AddModelError("Priority", "Invalid priority.");

            if (Items == null || Items.Count == 0)
            {
                ModelState.AddModelError(string.Empty, "Please add at least one material item.");
            }
            else
            {
                for (var i = 0; i < Items.Count; i++)
                {
                    // Errors go to the empty key with a 1-based position, so item 3 reports as
                    // "Material item 3".
                    if (Items[i].ItemId == null || Items[i].ItemId! <= 0)
                        ModelState.AddModelError(string.Empty, $"Material item {i + 1}: Please select an item.");

                    if (Items[i].RequestedQuantity == null || Items[i].RequestedQuantity <= 0)
                    {
                        ModelState.AddModelError(string.Empty, $"Material item {i + 1}: Quantity must be greater than zero.");
                    }
                    else
                    {
                        // 999999.99 is the largest value with eight digits of which two are
                        // decimals, matching the precision 8, scale 2 parameter used on insert.
                        if (Items[i].RequestedQuantity > 999999.99m)
                            ModelState.AddModelError(string.Empty, $"Material item {i + 1}: Quantity cannot exceed 999999.99.");

                        // A quantity of 1.234 rounds to 1.23, which differs, so it is rejected;
                        // 1.50 rounds to 1.50, which equals 1.5 as a decimal, so it passes.
                        if (Decimal.Round(Items[i].RequestedQuantity!.Value, 2) != Items[i].RequestedQuantity)
                            ModelState.AddModelError(string.Empty, $"Material item {i + 1}: Quantity can have a maximum of 2 decimal places.");
                    }
                }
            }

            // Validation and data-annotation errors share ModelState, so a Remarks value over 200
            // characters also stops the save here.
            if (!ModelState.IsValid)
            {
                await LoadDropDowns(companyId);
                return Page();
            }

            try
            {
                await UpdateMaterialRequest(companyId);

                return RedirectToPage("/Construction/MaterialRequests/Index");
            }
            catch (Exception ex)
            {
                // The exception text is shown to the user, e.g. "Material request was not found."
                // when the header UPDATE matches no row.
                ModelState.AddModelError(string.Empty, "Unable to update material request: " + ex.Message);
                await LoadDropDowns(companyId);
                return Page();
            }
        }

        /// <summary>
        /// Moves a DRAFT request to SUBMITTED without loading or validating the form; the outcome
        /// is reported through TempData after a redirect.
        /// </summary>
        public async Task<IActionResult> OnPostSubmitAsync()
        {
            var companyId = GetCompanyId();

            if (companyId <= 0)
            {
                TempData["ErrorMessage"] = "Company could not be identified.";
                return RedirectToPage("/Construction/MaterialRequests/Index");
            }
            using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            // The status condition in the WHERE clause makes the transition atomic: a request that
            // is not DRAFT, is deleted or belongs to another company matches no row.
            using var command = new SqlCommand(@"
UPDATE dbo.MaterialRequests
SET
    Status = 'SUBMITTED',
    UpdatedAt = SYSUTCDATETIME(),
    UpdatedBy = @UpdatedBy
WHERE MaterialRequestId = @MaterialRequestId
  AND CompanyId = @CompanyId
  AND IsDeleted = 0
  AND Status = 'DRAFT';", connection);

            command.Parameters.Add("@MaterialRequestId", SqlDbType.BigInt).Value = MaterialRequestId;
            command.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;

            var userId = GetUserId();
            // A missing or non-numeric user claim writes NULL to UpdatedBy rather than zero.
            command.Parameters.Add("@UpdatedBy", SqlDbType.BigInt).Value =
                userId > 0 ? userId : DBNull.Value;

            var rows = await command.ExecuteNonQueryAsync();
            TempData["Debug"] = $"Submit executed. Rows affected = {rows}";
            // Zero rows cannot tell apart a wrong status, a deleted row or an id outside the
            // company, so all get the same draft-only message.
            if (rows == 0)
            {
                TempData["ErrorMessage"] = "Only a draft material request can be submitted.";
            }
            else
            {
                TempData["SuccessMessage"] = "Material request submitted successfully.";
            }

            return RedirectToPage("/Construction/MaterialRequests/Index");
        }
        /// <summary>
        /// Same pattern as submit, moving SUBMITTED to APPROVED, after which the default POST
        /// refuses further edits.
        /// </summary>
        public async Task<IActionResult> OnPostApproveAsync()
        {
            var companyId = GetCompanyId();

            if (companyId <= 0)
            {
                TempData["ErrorMessage"] = "Company could not be identified.";
                return RedirectToPage("/Construction/MaterialRequests/Index");
            }

            using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            using var command = new SqlCommand(@"
        UPDATE dbo.MaterialRequests
        SET
            Status = 'APPROVED',
            UpdatedAt = SYSUTCDATETIME(),
            UpdatedBy = @UpdatedBy
        WHERE MaterialRequestId = @MaterialRequestId
          AND CompanyId = @CompanyId
          AND IsDeleted = 0
          AND Status = 'SUBMITTED';", connection);

            command.Parameters.Add("@MaterialRequestId", SqlDbType.BigInt).Value = MaterialRequestId;
            command.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;

            var userId = GetUserId();
            command.Parameters.Add("@UpdatedBy", SqlDbType.BigInt).Value =
                userId > 0 ? userId : DBNull.Value;

            var rows = await command.ExecuteNonQueryAsync();

            if (rows == 0)
            {
                TempData["ErrorMessage"] = "Only a submitted material request can be approved.";
            }
            else
            {
                TempData["SuccessMessage"] = "Material request approved successfully.";
            }

            return RedirectToPage("/Construction/MaterialRequests/Index");
        }

        /// <summary>
        /// Returns false when the header is not found, leaving properties untouched; on success it
        /// sets every header property and replaces Items with the live lines in id order.
        /// </summary>
        private async Task<bool> LoadMaterialRequest(long companyId, long materialRequestId)
        {
            using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            const string requestSql = @"
SELECT
    MaterialRequestId,
    RequestNo,
    ProjectId,
    ProjectSiteId,
    RequestDate,
    RequiredDate,
    Priority,
    Status,
    Remarks
FROM dbo.MaterialRequests
WHERE MaterialRequestId = @MaterialRequestId
  AND CompanyId = @CompanyId
  AND IsDeleted = 0;";

            using var requestCommand = new SqlCommand(requestSql, connection);

            requestCommand.Parameters.Add("@MaterialRequestId", SqlDbType.BigInt).Value = materialRequestId;
            requestCommand.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;

            using var reader = await requestCommand.ExecuteReaderAsync();

            // Only the first row is read; the id and company filter are expected to match at most
            // one row.
            if (!await reader.ReadAsync())
            {
                return false;
            }

            RequestNo = reader["RequestNo"] == DBNull.Value
                ? string.Empty
                : reader["RequestNo"].ToString() ?? string.Empty;

            ProjectId = reader["ProjectId"] == DBNull.Value
                ? null
                : Convert.ToInt64(reader["ProjectId"]);

            ProjectSiteId = reader["ProjectSiteId"] == DBNull.Value
                ? null
                : Convert.ToInt64(reader["ProjectSiteId"]);

            RequestDate = Convert.ToDateTime(reader["RequestDate"]);

            RequiredDate = reader["RequiredDate"] == DBNull.Value
                ? null
                : Convert.ToDateTime(reader["RequiredDate"]);

            Priority = reader["Priority"]?.ToString() ?? "NORMAL";
            Status = reader["Status"]?.ToString() ?? "DRAFT";

            Remarks = reader["Remarks"] == DBNull.Value
                ? null
                : reader["Remarks"].ToString();

            // The header reader must be closed before the item command runs on the same
            // connection, since only one open reader per connection is allowed by default.
            await reader.CloseAsync();

            // Items are filtered only by request id; the header query above already confirmed that
            // the request belongs to the company.
            const string itemSql = @"
SELECT
    MaterialRequestItemId,
    ItemId,
    SKU,
    ItemName,
    Description,
    UnitOfMeasure,
    RequestedQuantity,
    RequiredDate,
    Remarks
FROM dbo.MaterialRequestItems
WHERE MaterialRequestId = @MaterialRequestId
  AND IsDeleted = 0
ORDER BY MaterialRequestItemId;";

            using var itemCommand = new SqlCommand(itemSql, connection);

            itemCommand.Parameters.Add("@MaterialRequestId", SqlDbType.BigInt).Value = materialRequestId;

            using var itemReader = await itemCommand.ExecuteReaderAsync();

            // Replaces any list bound earlier, so the page shows exactly the stored lines.
            Items = new List<MaterialItemVM>();

            while (await itemReader.ReadAsync())
            {
                Items.Add(new MaterialItemVM
                {
                    MaterialRequestItemId = Convert.ToInt64(itemReader["MaterialRequestItemId"]),
                    ItemId = itemReader["ItemId"] == DBNull.Value ? null : Convert.ToInt64(itemReader["ItemId"]),
                    SKU = itemReader["SKU"] == DBNull.Value ? null : itemReader["SKU"].ToString(),
                    ItemName = itemReader["ItemName"] == DBNull.Value ? string.Empty : itemReader["ItemName"].ToString()!,
                    Description = itemReader["Description"] == DBNull.Value ? null : itemReader["Description"].ToString(),
                    UnitOfMeasure = itemReader["UnitOfMeasure"] == DBNull.Value ? null : itemReader["UnitOfMeasure"].ToString(),
                    RequestedQuantity = itemReader["RequestedQuantity"] == DBNull.Value ? null : Convert.ToDecimal(itemReader["RequestedQuantity"]),
                    RequiredDate = itemReader["RequiredDate"] == DBNull.Value ? null : Convert.ToDateTime(itemReader["RequiredDate"]),
                    Remarks = itemReader["Remarks"] == DBNull.Value ? null : itemReader["Remarks"].ToString()
                });
            }

            return true;
        }

        /// <summary>
        /// Looks up the stored status for the bound MaterialRequestId; a missing row yields null,
        /// which counts as not approved and leaves the not-found case to the update step.
        /// </summary>
        private async Task<bool> IsRequestApproved(long companyId)
        {
            using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            using var command = new SqlCommand(@"
        SELECT Status
        FROM dbo.MaterialRequests
        WHERE MaterialRequestId = @MaterialRequestId
          AND CompanyId = @CompanyId
          AND IsDeleted = 0;", connection);

            command.Parameters.Add("@MaterialRequestId", SqlDbType.BigInt).Value = MaterialRequestId;
            command.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;

            var status = await command.ExecuteScalarAsync();

            return string.Equals(status?.ToString(), "APPROVED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the header, soft-deletes all current item lines and inserts the posted lines, all
        /// in one transaction so a failure part-way leaves the stored request unchanged.
        /// </summary>
        private async Task UpdateMaterialRequest(long companyId)
        {
            var userId = GetUserId();

            using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            using var transaction = await connection.BeginTransactionAsync();

            try
            {
                const string updateRequestSql = @"
UPDATE dbo.MaterialRequests
SET
       ProjectId = @ProjectId,
       ProjectSiteId = @ProjectSiteId,
    RequestDate = @RequestDate,
    RequiredDate = @RequiredDate,
    Priority = @Priority,
    Remarks = @Remarks,
    UpdatedAt = SYSUTCDATETIME(),
    UpdatedBy = @UpdatedBy
WHERE MaterialRequestId = @MaterialRequestId
  AND CompanyId = @CompanyId
  AND IsDeleted = 0;";

                // SqlClient requires every command on a connection with an open transaction to be
                // given that transaction, hence the cast and the argument on each command.
                using (var requestCommand = new SqlCommand(updateRequestSql, connection, (SqlTransaction)transaction))
                {
                    requestCommand.Parameters.Add("@MaterialRequestId", SqlDbType.BigInt).Value = MaterialRequestId;
                    requestCommand.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
                    requestCommand.Parameters.Add("@ProjectId", SqlDbType.BigInt).Value = ProjectId!.Value;
                    requestCommand.Parameters.Add("@ProjectSiteId", SqlDbType.BigInt).Value =
                        ProjectSiteId.HasValue ? ProjectSiteId.Value : DBNull.Value;
                    requestCommand.Parameters.Add("@RequestDate", SqlDbType.Date).Value = RequestDate.Date;
                    requestCommand.Parameters.Add("@RequiredDate", SqlDbType.Date).Value =
                        RequiredDate.HasValue ? RequiredDate.Value.Date : DBNull.Value;
                    // Trim and upper-casing store a consistent form; validation has already
                    // limited the value to LOW, NORMAL or HIGH.
                    requestCommand.Parameters.Add("@Priority", SqlDbType.NVarChar, 20).Value = Priority.Trim().ToUpperInvariant();
                    requestCommand.Parameters.Add("@Remarks", SqlDbType.NVarChar, 1000).Value =
                        string.IsNullOrWhiteSpace(Remarks) ? DBNull.Value : Remarks.Trim();
                    requestCommand.Parameters.Add("@UpdatedBy", SqlDbType.BigInt).Value = userId > 0 ? userId : DBNull.Value;

                    var updatedRows = await requestCommand.ExecuteNonQueryAsync();

                    // Throwing here rolls back the transaction and surfaces the message through
                    // the catch in OnPostAsync.
                    if (updatedRows == 0)
                        throw new InvalidOperationException("Material request was not found.");
                }

                // Marks every live line as deleted instead of removing it; the inserts below then
                // create new rows, so line ids change on every save.
                const string deleteItemsSql = @"
UPDATE dbo.MaterialRequestItems
SET
    IsDeleted = 1,
    UpdatedAt = SYSUTCDATETIME(),
    UpdatedBy = @UpdatedBy
WHERE MaterialRequestId = @MaterialRequestId
  AND IsDeleted = 0;";

                using (var deleteCommand = new SqlCommand(deleteItemsSql, connection, (SqlTransaction)transaction))
                {
                    deleteCommand.Parameters.Add("@MaterialRequestId", SqlDbType.BigInt).Value = MaterialRequestId;
                    deleteCommand.Parameters.Add("@UpdatedBy", SqlDbType.BigInt).Value = userId > 0 ? userId : DBNull.Value;

                    await deleteCommand.ExecuteNonQueryAsync();
                }

                // Each posted line is refreshed from the item master before insert, so the stored
                // SKU, name, description and unit come from dbo.Items rather than from the form
                // when a match exists.
                foreach (var item in Items)
                {
                    await LoadItemSnapshot(connection, (SqlTransaction)transaction, companyId, item);

                    const string insertItemSql = @"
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
);";

                    using var itemCommand = new SqlCommand(insertItemSql, connection, (SqlTransaction)transaction);

                    itemCommand.Parameters.Add("@MaterialRequestId", SqlDbType.BigInt).Value = MaterialRequestId;
                    itemCommand.Parameters.Add("@ItemId", SqlDbType.BigInt).Value = item.ItemId!.Value;
                    itemCommand.Parameters.Add("@SKU", SqlDbType.NVarChar, 80).Value =
                        string.IsNullOrWhiteSpace(item.SKU) ? DBNull.Value : item.SKU;
                    itemCommand.Parameters.Add("@ItemName", SqlDbType.NVarChar, 200).Value = item.ItemName ?? string.Empty;
                    itemCommand.Parameters.Add("@Description", SqlDbType.NVarChar, 1000).Value =
                        string.IsNullOrWhiteSpace(item.Description) ? DBNull.Value : item.Description;
                    itemCommand.Parameters.Add("@UnitOfMeasure", SqlDbType.NVarChar, 30).Value =
                        string.IsNullOrWhiteSpace(item.UnitOfMeasure) ? DBNull.Value : item.UnitOfMeasure;
                    // Precision 8 with scale 2 allows at most 999999.99, the same bound the
                    // validation enforces.
                    itemCommand.Parameters.Add("@RequestedQuantity", SqlDbType.Decimal).Value = item.RequestedQuantity!.Value;
                    itemCommand.Parameters["@RequestedQuantity"].Precision = 8;
                    itemCommand.Parameters["@RequestedQuantity"].Scale = 2;
                    itemCommand.Parameters.Add("@RequiredDate", SqlDbType.Date).Value =
                        item.RequiredDate.HasValue ? item.RequiredDate.Value.Date : DBNull.Value;
                    itemCommand.Parameters.Add("@Remarks", SqlDbType.NVarChar, 500).Value =
                        string.IsNullOrWhiteSpace(item.Remarks) ? DBNull.Value : item.Remarks;
                    itemCommand.Parameters.Add("@CreatedBy", SqlDbType.BigInt).Value = userId > 0 ? userId : DBNull.Value;

                    await itemCommand.ExecuteNonQueryAsync();
                }

                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Overwrites an item's descriptive fields with the company's current catalogue values,
        /// using the save transaction so it reads on the same connection.
        /// </summary>
        private async Task LoadItemSnapshot(
            SqlConnection connection,
            SqlTransaction transaction,
            long companyId,
            MaterialItemVM item)
        {
            const string sql = @"
SELECT TOP 1
    SKU,
    ItemName,
    Description,
    UnitOfMeasure
FROM dbo.Items
WHERE ItemId = @ItemId
  AND CompanyId = @CompanyId
  AND IsDeleted = 0;";

            using var command = new SqlCommand(sql, connection, transaction);

            command.Parameters.Add("@ItemId", SqlDbType.BigInt).Value = item.ItemId!.Value;
            command.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;

            using var reader = await command.ExecuteReaderAsync();

            // When the item is missing, deleted or owned by another company, the posted values are
            // kept as they are.
            if (await reader.ReadAsync())
            {
                // SKU is always replaced, becoming null when the catalogue has none; the other
                // fields keep their posted values when the catalogue column is null.
                item.SKU = reader["SKU"] == DBNull.Value ? null : reader["SKU"].ToString();
                item.ItemName = reader["ItemName"] == DBNull.Value ? item.ItemName : reader["ItemName"].ToString()!;
                item.Description = reader["Description"] == DBNull.Value ? item.Description : reader["Description"].ToString();
                item.UnitOfMeasure = reader["UnitOfMeasure"] == DBNull.Value ? item.UnitOfMeasure : reader["UnitOfMeasure"].ToString();
            }
        }

        /// <summary>
        /// Rebuilds all three option lists for a re-rendered form; does nothing for a company id of
        /// zero or less.
        /// </summary>
        private async Task LoadDropDowns(long companyId)
        {
            if (companyId <= 0)
                return;

            await LoadProjects(companyId);
            await LoadProjectSites(companyId, ProjectId);
            await LoadItems(companyId);
        }

        /// <summary>
        /// Each option's text joins code and name, so code "P01" with name "Tower" shows as "P01 -
        /// Tower"; the list is ordered by name.
        /// </summary>
        private async Task LoadProjects(long companyId)
        {
            ProjectOptions = new List<SelectListItem>();

            using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            const string sql = @"
SELECT
    ProjectId,
    ProjectCode,
    ProjectName
FROM dbo.Projects
WHERE CompanyId = @CompanyId
  AND IsDeleted = 0
ORDER BY ProjectName;";

            using var command = new SqlCommand(sql, connection);

            command.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;

            using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var id = Convert.ToInt64(reader["ProjectId"]);
                var code = reader["ProjectCode"]?.ToString() ?? string.Empty;
                var name = reader["ProjectName"]?.ToString() ?? string.Empty;

                ProjectOptions.Add(new SelectListItem
                {
                    Value = id.ToString(),
                    Text = $"{code} - {name}"
                });
            }
        }

        /// <summary>
        /// Lists sites for one project within the company; with a null project the equality test
        /// against NULL matches no row, so the list comes back empty.
        /// </summary>
        private async Task LoadProjectSites(long companyId, long? projectId)
        {
            ProjectSiteOptions = new List<SelectListItem>();

            using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            const string sql = @"
SELECT
    ProjectSiteId,
    SiteCode,
    SiteName
FROM dbo.ProjectSites
WHERE CompanyId = @CompanyId
  AND ProjectId = @ProjectId
  AND IsDeleted = 0
ORDER BY SiteName;";

            using var command = new SqlCommand(sql, connection);

            command.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
            command.Parameters.Add("@ProjectId", SqlDbType.BigInt).Value =
                projectId.HasValue ? projectId.Value : DBNull.Value;

            using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var id = Convert.ToInt64(reader["ProjectSiteId"]);
                var code = reader["SiteCode"]?.ToString() ?? string.Empty;
                var name = reader["SiteName"]?.ToString() ?? string.Empty;

                ProjectSiteOptions.Add(new SelectListItem
                {
                    Value = id.ToString(),
                    Text = $"{code} - {name}"
                });
            }
        }

        /// <summary>
        /// Builds the item catalogue for the form, carrying SKU, description and unit along with
        /// the id and name.
        /// </summary>
        private async Task LoadItems(long companyId)
        {
            ItemOptions = new List<ItemOptionVM>();

            using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();

            const string sql = @"
SELECT
    ItemId,
    SKU,
    ItemName,
    Description,
    UnitOfMeasure
FROM dbo.Items
WHERE CompanyId = @CompanyId
  AND IsDeleted = 0
ORDER BY ItemName;";

            using var command = new SqlCommand(sql, connection);

            command.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;

            using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var itemId = Convert.ToInt64(reader["ItemId"]);
                // A null column reads as DBNull, whose ToString is an empty string, so these
                // fields are never null.
                var sku = reader["SKU"]?.ToString() ?? string.Empty;
                var itemName = reader["ItemName"]?.ToString() ?? string.Empty;
                var description = reader["Description"]?.ToString() ?? string.Empty;
                var unit = reader["UnitOfMeasure"]?.ToString() ?? string.Empty;

                ItemOptions.Add(new ItemOptionVM
                {
                    ItemId = itemId,
                    SKU = sku,
                    ItemName = itemName,
                    Description = description,
                    UnitOfMeasure = unit
                });
            }
        }

        /// <summary>
        /// Accepts either claim spelling and returns 0 when both are absent or not numeric; callers
        /// treat zero or less as no company.
        /// </summary>
        private long GetCompanyId()
        {
            var claim = User.FindFirst("CompanyId")?.Value
                        ?? User.FindFirst("company_id")?.Value;

            return long.TryParse(claim, out var companyId) ? companyId : 0;
        }

        /// <summary>
        /// Tries two custom claim names, then the standard name-identifier claim, returning 0 when
        /// none parses as a number.
        /// </summary>
        private long GetUserId()
        {
            var claim = User.FindFirst("UserId")?.Value
                        ?? User.FindFirst("user_id")?.Value
                        ?? User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

            return long.TryParse(claim, out var userId) ? userId : 0;
        }

        /// <summary>
        /// Read-only catalogue entry for the item picker; all strings default to empty rather than
        /// null.
        /// </summary>
        public class ItemOptionVM
        {
            public long ItemId { get; set; }
            public string SKU { get; set; } = "";
            public string ItemName { get; set; } = "";
            public string Description { get; set; } = "";
            public string UnitOfMeasure { get; set; } = "";
        }

        /// <summary>
        /// One request line as bound from the form and as loaded from the database.
        /// </summary>
        public class MaterialItemVM
        {
            /// <summary>
            /// Round-trips through the form but is not used on save, because lines are always
            /// re-inserted.
            /// </summary>
            public long MaterialRequestItemId { get; set; }
            public long? ItemId { get; set; }
            public string? SKU { get; set; }
            public string ItemName { get; set; } = string.Empty;
            public string? Description { get; set; }
            public string? UnitOfMeasure { get; set; }
            public decimal? RequestedQuantity { get; set; }
            public DateTime? RequiredDate { get; set; }

            [StringLength(200)]
            public string? Remarks { get; set; }
        }
    }
}
