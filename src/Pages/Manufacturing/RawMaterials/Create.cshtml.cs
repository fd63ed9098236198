/*
 * Registers an existing item as a raw material for the company stored in the session. GET and
 * every redisplay fill Items through LoadItemsAsync with the items that have no raw-material row
 * for that company yet. POST checks the input, then runs one SQL transaction that confirms the
 * item exists, rejects a second registration of the same item for the company, draws the next code
 * from a database sequence and inserts the row. It commits, then redirects to the list with a
 * TempData message. Failures are logged and shown on the same page through ErrorMessage.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Manufacturing.RawMaterials;

public class CreateModel : PageModel
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<CreateModel> _logger;

    public CreateModel(IConfiguration configuration, ILogger<CreateModel> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Bound from the posted form on POST; on GET it stays a fresh instance with zero ItemId and
    /// ReorderLevel.
    /// </summary>
    [BindProperty]
    public RawMaterialInput Input { get; set; } = new();

    /// <summary>
    /// Dropdown source; it is not bound from the post, so every path that returns Page() after a
    /// POST reloads it first.
    /// </summary>
    public List<ItemOption> Items { get; set; } = new();

    public string? ErrorMessage { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        try
        {
            var companyId = GetCompanyId();

            if (!companyId.HasValue)
            {
                ErrorMessage = "Company information could not be determined.";
                return Page();
            }

            await LoadItemsAsync(companyId.Value);

            return Page();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading Raw Material Create page");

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
                ErrorMessage = "Company information could not be determined.";

                // Passes 0 so the dropdown is still filled; the NOT EXISTS filter is then checked
                // against CompanyId 0.
                await LoadItemsAsync(0);

                return Page();
            }

            // An unselected dropdown binds as 0, which this check catches; both custom errors are
            // added before the single IsValid check so they appear together with any binding
            // errors.
            if (Input.ItemId <= 0)
            {
                ModelState.AddModelError(
                    "Input.ItemId",
                    "Please select an Item.");
            }

            if (Input.ReorderLevel < 0)
            {
                ModelState.AddModelError(
                    "Input.ReorderLevel",
                    "Reorder Level cannot be negative.");
            }

            if (!ModelState.IsValid)
            {
                await LoadItemsAsync(companyId.Value);

                return Page();
            }

            await using var con = new SqlConnection(
                _configuration.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            // The existence check, duplicate check, sequence draw and insert each receive this
            // transaction; SqlClient refuses to run a command on a connection with a pending local
            // transaction unless the command is enlisted in it.
            await using var transaction =
                await con.BeginTransactionAsync();

            try
            {
                int itemCount = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM dbo.Items
WHERE ItemId = @ItemId;
",
                    new
                    {
                        ItemId = Input.ItemId
                    },
                    transaction);

                if (itemCount == 0)
                {
                    ModelState.AddModelError(
                        "Input.ItemId",
                        "Selected Item does not exist.");

                    // Rolled back explicitly because this early return skips both the commit and
                    // the catch below.
                    await transaction.RollbackAsync();

                    await LoadItemsAsync(companyId.Value);

                    return Page();
                }

                // One raw material per item per company: any existing row for the pair stops the
                // insert.
                int duplicateCount = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM dbo.RawMaterials
WHERE CompanyId = @CompanyId
  AND ItemId = @ItemId;
",
                    new
                    {
                        CompanyId = companyId.Value,
                        ItemId = Input.ItemId
                    },
                    transaction);

                if (duplicateCount > 0)
                {
                    ModelState.AddModelError(
                        "Input.ItemId",
                        "This Item is already registered as a Raw Material.");

                    await transaction.RollbackAsync();

                    await LoadItemsAsync(companyId.Value);

                    return Page();
                }

                // SQL Server sequence values are not handed back on rollback, so a rollback after
                // this point leaves a gap in the codes.
                long nextSequence = await con.ExecuteScalarAsync<long>(@"
SELECT NEXT VALUE FOR dbo.Seq_RawMaterialCode;
",
                    transaction: transaction);

                // D8 pads to at least eight digits: sequence 42 gives RM-00000042, while 123456789
                // gives RM-123456789.
                string rawMaterialCode = $"RM-{nextSequence:D8}";

                // Falls back to System when there is no user or the name is null or whitespace.
                var createdBy = User?.Identity?.Name;

                if (string.IsNullOrWhiteSpace(createdBy))
                {
                    createdBy = "System";
                }

                // IsActive is fixed at 1 and CreatedDate comes from the database clock; a null or
                // whitespace Description is stored as NULL, otherwise it is trimmed.
                await con.ExecuteAsync(@"
INSERT INTO dbo.RawMaterials
(
    CompanyId,
    RawMaterialCode,
    ItemId,
    Description,
    ReorderLevel,
    IsActive,
    CreatedBy,
    CreatedDate
)
VALUES
(
    @CompanyId,
    @RawMaterialCode,
    @ItemId,
    @Description,
    @ReorderLevel,
    1,
    @CreatedBy,
    SYSDATETIME()
);
",
                    new
                    {
                        CompanyId = companyId.Value,

                        RawMaterialCode = rawMaterialCode,

                        ItemId = Input.ItemId,

                        Description =
                            string.IsNullOrWhiteSpace(Input.Description)
                                ? null
                                : Input.Description.Trim(),

                        ReorderLevel = Input.ReorderLevel,

                        CreatedBy = createdBy
                    },
                    transaction);

                await transaction.CommitAsync();

                // TempData survives the redirect so the Index page can show the message once.
                TempData["SuccessMessage"] =
                    $"Raw Material {rawMaterialCode} created successfully.";

                return RedirectToPage("./Index");
            }
            catch
            {
                // Any failure after the transaction started is rolled back here and rethrown, so
                // the outer handlers choose the message by exception type.
                await transaction.RollbackAsync();

                throw;
            }
        }
        catch (SqlException sqlEx)
        {
            _logger.LogError(
                sqlEx,
                "SQL error creating Raw Material");

            ErrorMessage =
                "RAW MATERIALS SQL ERROR: " +
                sqlEx.Message;

            // The try block's companyId is out of scope here, so the session is read again; the
            // dropdown is reloaded only when a company is present.
            var companyId = GetCompanyId();

            if (companyId.HasValue)
            {
                await LoadItemsAsync(companyId.Value);
            }

            return Page();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating Raw Material");

            ErrorMessage =
                "Error creating Raw Material: " +
                ex.Message;

            var companyId = GetCompanyId();

            if (companyId.HasValue)
            {
                await LoadItemsAsync(companyId.Value);
            }

            return Page();
        }
    }

    /// <summary>
    /// Opens its own connection, separate from any POST transaction, and replaces Items with every
    /// item that has no raw-material row for the given company, ordered by name. Dapper maps
    /// ItemId, ItemName and SKU onto ItemOption by column name.
    /// </summary>
    private async Task LoadItemsAsync(int companyId)
    {
        await using var con = new SqlConnection(
            _configuration.GetConnectionString("B2BDB"));

        const string sql = @"
SELECT
    i.ItemId,
    i.ItemName,
    i.SKU

FROM dbo.Items i

WHERE NOT EXISTS
(
    SELECT 1
    FROM dbo.RawMaterials rm
    WHERE rm.CompanyId = @CompanyId
      AND rm.ItemId = i.ItemId
)

ORDER BY
    i.ItemName;
";

        var items = await con.QueryAsync<ItemOption>(
            sql,
            new
            {
                CompanyId = companyId
            });

        Items = items.ToList();
    }

    /// <summary>
    /// Returns null when the session has no CompanyId, which every handler treats as a page-level
    /// error.
    /// </summary>
    private int? GetCompanyId()
    {
        return HttpContext.Session.GetInt32("CompanyId");
    }

    /// <summary>
    /// Posted form values; all validation happens by hand in OnPostAsync.
    /// </summary>
    public class RawMaterialInput
    {
        public long ItemId { get; set; }

        public string? Description { get; set; }

        public decimal ReorderLevel { get; set; }
    }

    public class ItemOption
    {
        public long ItemId { get; set; }

        public string ItemName { get; set; } =
            string.Empty;

        public string? SKU { get; set; }
    }
}
