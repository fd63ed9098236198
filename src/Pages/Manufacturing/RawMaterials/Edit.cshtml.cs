/*
 * Edits the description, reorder level and active flag of one raw material belonging to the
 * session's company. GET loads the full row, joined to its item, into the bound RawMaterial
 * through LoadRawMaterialAsync and returns 404 when no row matches both the ID and the company.
 * POST validates the range and length, re-reads the row scoped to the company, then updates only
 * the editable columns plus modification stamps. It then redirects to the list with a TempData
 * message. Whenever POST redisplays the page, LoadReadOnlyInformationAsync copies the stored code
 * and item details back into RawMaterial and keeps the posted editable values.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Manufacturing.RawMaterials;

public class EditModel : PageModel
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<EditModel> _logger;

    public EditModel(
        IConfiguration configuration,
        ILogger<EditModel> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Serves both directions: GET fills it from the database and POST binds it from the form.
    /// Saving reads only RawMaterialId, Description, ReorderLevel and IsActive from it.
    /// </summary>
    [BindProperty]
    public RawMaterialEditModel RawMaterial { get; set; }
        = new();

    public string? ErrorMessage { get; set; }

    public string? SuccessMessage { get; set; }

    public async Task<IActionResult> OnGetAsync(
        long id)
    {
        try
        {
            var companyId = GetCompanyId();

            if (!companyId.HasValue)
            {
                ErrorMessage =
                    "Company information could not be determined.";

                return Page();
            }

            // IDs of zero or below are rejected before any query runs.
            if (id <= 0)
            {
                ErrorMessage = "Invalid Raw Material ID.";

                return Page();
            }

            var found =
                await LoadRawMaterialAsync(
                    companyId.Value,
                    id);

            // A missing row and a row owned by another company both end here, because the query
            // filters on both.
            if (!found)
            {
                return NotFound();
            }

            return Page();
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error loading Raw Material for edit. RawMaterialId: {RawMaterialId}",
                id);

            ErrorMessage =
                "RAW MATERIALS SQL ERROR: " +
                ex.Message;

            return Page();
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        try
        {
            var companyId = GetCompanyId();

            if (!companyId.HasValue)
            {
                ErrorMessage =
                    "Company information could not be determined.";

                return Page();
            }

            // The ID arrives with the posted form, so it is checked again here.
            if (RawMaterial.RawMaterialId <= 0)
            {
                ErrorMessage = "Invalid Raw Material ID.";

                return Page();
            }

            // Inclusive bounds: 0 and 99999.99 pass, while -0.01 and 100000.00 fail.
            if (RawMaterial.ReorderLevel < 0
                || RawMaterial.ReorderLevel > 99999.99m)
            {
                ModelState.AddModelError(
                    "RawMaterial.ReorderLevel",
                    "Reorder Level must be between 0.00 and 99999.99.");
            }

            // Length is measured before trimming, so 98 characters followed by three spaces are
            // rejected even though 98 would be stored. Null and whitespace-only values skip the
            // check and are saved as NULL.
            if (!string.IsNullOrWhiteSpace(
                    RawMaterial.Description)
                && RawMaterial.Description.Length > 100)
            {
                ModelState.AddModelError(
                    "RawMaterial.Description",
                    "Description cannot exceed 100 characters.");
            }

            if (!ModelState.IsValid)
            {
                // Refills the display-only fields from the database so the redisplayed form shows
                // the stored code and item rather than whatever arrived with the post.
                await LoadReadOnlyInformationAsync(
                    companyId.Value,
                    RawMaterial.RawMaterialId);

                return Page();
            }

            await using var con = new SqlConnection(
                _configuration.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            // Company-scoped lookup: posting an ID that belongs to another company yields 404
            // instead of an update.
            const string verifySql = @"
SELECT
    RawMaterialId,
    CompanyId,
    RawMaterialCode,
    ItemId
FROM dbo.RawMaterials
WHERE RawMaterialId = @RawMaterialId
  AND CompanyId = @CompanyId;
";

            // Also supplies the RawMaterialCode used in the success message.
            var existing =
                await con.QueryFirstOrDefaultAsync<ExistingRawMaterial>(
                    verifySql,
                    new
                    {
                        RawMaterialId = RawMaterial.RawMaterialId,
                        CompanyId = companyId.Value
                    });

            if (existing == null)
            {
                return NotFound();
            }

            // ItemId and RawMaterialCode are not in the SET list, so the item and code chosen at
            // creation stay fixed.
            const string updateSql = @"
UPDATE dbo.RawMaterials

SET
    Description = @Description,
    ReorderLevel = @ReorderLevel,
    IsActive = @IsActive,
    ModifiedBy = @ModifiedBy,
    ModifiedDate = SYSDATETIME()

WHERE RawMaterialId = @RawMaterialId
  AND CompanyId = @CompanyId;
";

            var modifiedBy = User?.Identity?.Name;

            if (string.IsNullOrWhiteSpace(modifiedBy))
            {
                modifiedBy = "System";
            }

            // RawMaterial.IsActive in the anonymous object takes the property name IsActive, which
            // matches @IsActive.
            int rowsAffected =
                await con.ExecuteAsync(
                    updateSql,
                    new
                    {
                        RawMaterialId =
                            RawMaterial.RawMaterialId,

                        CompanyId =
                            companyId.Value,

                        Description =
                            string.IsNullOrWhiteSpace(
                                RawMaterial.Description)
                                ? null
                                : RawMaterial.Description.Trim(),

                        ReorderLevel =
                            RawMaterial.ReorderLevel,

                        RawMaterial.IsActive,

                        ModifiedBy =
                            modifiedBy
                    });

            // Zero rows means the row disappeared or changed company after the lookup, since the
            // two statements do not share a transaction.
            if (rowsAffected == 0)
            {
                ErrorMessage =
                    "Raw Material could not be updated.";

                await LoadReadOnlyInformationAsync(
                    companyId.Value,
                    RawMaterial.RawMaterialId);

                return Page();
            }

            // The code comes from the verified database row, not from the posted model.
            TempData["SuccessMessage"] =
                $"Raw Material {existing.RawMaterialCode} updated successfully.";

            return RedirectToPage("./Index");
        }
        catch (SqlException sqlEx)
        {
            _logger.LogError(
                sqlEx,
                "SQL error updating Raw Material. RawMaterialId: {RawMaterialId}",
                RawMaterial.RawMaterialId);

            ErrorMessage =
                "RAW MATERIALS SQL ERROR: " +
                sqlEx.Message;

            // Read again because the try block's variable is out of scope; the read-only fields
            // are reloaded only when the session still holds a company.
            var companyId = GetCompanyId();

            if (companyId.HasValue)
            {
                await LoadReadOnlyInformationAsync(
                    companyId.Value,
                    RawMaterial.RawMaterialId);
            }

            return Page();
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error updating Raw Material. RawMaterialId: {RawMaterialId}",
                RawMaterial.RawMaterialId);

            ErrorMessage =
                "Error updating Raw Material: " +
                ex.Message;

            var companyId = GetCompanyId();

            if (companyId.HasValue)
            {
                await LoadReadOnlyInformationAsync(
                    companyId.Value,
                    RawMaterial.RawMaterialId);
            }

            return Page();
        }
    }

    /// <summary>
    /// Replaces the whole RawMaterial with the joined row and reports whether one was found.
    /// Because of the INNER JOIN, a raw material whose item row is missing also counts as not
    /// found.
    /// </summary>
    private async Task<bool> LoadRawMaterialAsync(
        int companyId,
        long rawMaterialId)
    {
        await using var con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB"));

        const string sql = @"
SELECT
    rm.RawMaterialId,

    rm.RawMaterialCode,

    rm.ItemId,

    i.ItemName,

    i.SKU,

    rm.Description,

    rm.ReorderLevel,

    rm.IsActive

FROM dbo.RawMaterials rm

INNER JOIN dbo.Items i
    ON i.ItemId = rm.ItemId

WHERE rm.RawMaterialId = @RawMaterialId
  AND rm.CompanyId = @CompanyId;
";

        var model =
            await con.QueryFirstOrDefaultAsync<RawMaterialEditModel>(
                sql,
                new
                {
                    RawMaterialId = rawMaterialId,
                    CompanyId = companyId
                });

        if (model == null)
        {
            return false;
        }

        RawMaterial = model;

        return true;
    }

    /// <summary>
    /// Unlike LoadRawMaterialAsync, this overwrites only the code, item ID, item name and SKU. It
    /// leaves the posted Description, ReorderLevel and IsActive in place so the user's edits
    /// survive a redisplay. If no row matches, RawMaterial stays as posted.
    /// </summary>
    private async Task LoadReadOnlyInformationAsync(
        int companyId,
        long rawMaterialId)
    {
        await using var con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB"));

        const string sql = @"
SELECT
    rm.RawMaterialCode,

    rm.ItemId,

    i.ItemName,

    i.SKU

FROM dbo.RawMaterials rm

INNER JOIN dbo.Items i
    ON i.ItemId = rm.ItemId

WHERE rm.RawMaterialId = @RawMaterialId
  AND rm.CompanyId = @CompanyId;
";

        var data =
            await con.QueryFirstOrDefaultAsync<ReadOnlyInformation>(
                sql,
                new
                {
                    RawMaterialId = rawMaterialId,
                    CompanyId = companyId
                });

        if (data == null)
        {
            return;
        }

        RawMaterial.RawMaterialCode = data.RawMaterialCode;
        RawMaterial.ItemId = data.ItemId;
        RawMaterial.ItemName = data.ItemName;
        RawMaterial.SKU = data.SKU;
    }

    private int? GetCompanyId()
    {
        return HttpContext
            .Session
            .GetInt32("CompanyId");
    }

    /// <summary>
    /// Dapper maps the query columns onto these properties by name; ItemName and SKU come from the
    /// joined item.
    /// </summary>
    public class RawMaterialEditModel
    {
        public long RawMaterialId { get; set; }

        public string RawMaterialCode { get; set; } =
            string.Empty;

        public long ItemId { get; set; }

        public string ItemName { get; set; } =
            string.Empty;

        public string? SKU { get; set; }

        public string? Description { get; set; }

        public decimal ReorderLevel { get; set; }

        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Result shape of the company-scoped verify query in OnPostAsync.
    /// </summary>
    private class ExistingRawMaterial
    {
        public long RawMaterialId { get; set; }

        public int CompanyId { get; set; }

        public long ItemId { get; set; }

        public string RawMaterialCode { get; set; } =
            string.Empty;
    }

    private class ReadOnlyInformation
    {
        public string RawMaterialCode { get; set; } =
            string.Empty;

        public long ItemId { get; set; }

        public string ItemName { get; set; } =
            string.Empty;

        public string? SKU { get; set; }
    }
}
