/*
 * Lets a signed-in user edit one project progress record and replace its line items. Every query
 * is limited to the company from GetCompanyId. On GET, the header row is loaded, and then the
 * project and site dropdowns are built from the loaded ProjectId. The ProjectSites handler returns
 * sites as JSON when the selected project changes. On POST, a single transaction updates the
 * header only when both the stored project and the newly chosen project belong to the company. It
 * then deletes every existing item and inserts the posted Items in order before committing and
 * redirecting to the index page.
 */
using System.Security.Claims;

using TalriVan.Data;
using TalriVan.Models;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Construction.ProjectProgress;

[Authorize]
public partial class EditModel : PageModel
{
    /// <summary>
    /// Supplies connections; each query method opens its own connection and disposes it with await
    /// using, so no connection is shared between methods.
    /// </summary>
    private readonly SqlConnectionFactory _dbFactory;

    public EditModel(
        SqlConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Bound on POST, typically from a hidden field, and it identifies the row the UPDATE targets;
    /// the UPDATE's company checks still decide whether that row may change.
    /// </summary>
    [BindProperty]
    public long ProjectProgressId { get; set; }

    [BindProperty]
    public long? ProjectId { get; set; }

    [BindProperty]
    public long? ProjectSiteId { get; set; }

    /// <summary>
    /// Keeps today's date only when LoadProgressAsync finds no row, because a found row always
    /// overwrites it.
    /// </summary>
    [BindProperty]
    public DateTime ProgressDate { get; set; } =
        DateTime.Today;

    [BindProperty]
    public decimal OverallProgressPercent { get; set; }

    [BindProperty]
    public string? Remarks { get; set; }

    /// <summary>
    /// The initial value remains in place only when no row is loaded.
    /// </summary>
    [BindProperty]
    public string Status { get; set; } = "DRAFT";

    /// <summary>
    /// The posted list becomes the complete set of stored items; its order sets the LineNo values
    /// written on POST.
    /// </summary>
    [BindProperty]
    public List<ProjectProgressItem> Items { get; set; } = [];

    /// <summary>
    /// Not bound, so its value does not come back with the form; only LoadProgressAsync sets it.
    /// </summary>
    public string ProgressNo { get; set; } = string.Empty;

    public List<SelectListItem> ProjectOptions { get; set; } = [];

    public List<SelectListItem> ProjectSiteOptions { get; set; } = [];

    /// <summary>
    /// Loading the record must come first, because LoadLookupsAsync reads ProjectId to decide which
    /// sites to list. If no row matches the id and company, the page still renders with default
    /// values.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(
        long id)
    {
        ProjectProgressId = id;

        await LoadProgressAsync();
        await LoadLookupsAsync();

        return Page();
    }

    /// <summary>
    /// Reached as the ProjectSites named handler. The EXISTS clause returns rows only when the
    /// project belongs to the caller's company, so a project from another company yields an empty
    /// JSON array instead of its sites. The ids are returned as strings to match the form values of
    /// SelectListItem.
    /// </summary>
    public async Task<JsonResult> OnGetProjectSitesAsync(
        long projectId)
    {
        const string sql = """
            SELECT
                SiteId AS [Value],
                SiteName AS [Text]
            FROM Sites
            WHERE ProjectId = @ProjectId
              AND IsActive = 1
              AND EXISTS
              (
                  SELECT 1
                  FROM Projects P
                  INNER JOIN Customers C
                      ON C.CustomerId = P.CustomerId
                  WHERE P.ProjectId = @ProjectId
                    AND C.CompanyId = @CompanyId
              )
            ORDER BY SiteName
            """;

        await using SqlConnection connection =
            await _dbFactory.CreateOpenConnectionAsync();

        await using SqlCommand command =
            new(sql, connection);

        command.Parameters.AddWithValue(
            "@ProjectId",
            projectId);

        command.Parameters.AddWithValue(
            "@CompanyId",
            GetCompanyId());

        await using SqlDataReader reader =
            await command.ExecuteReaderAsync();

        // Holds anonymous objects so they serialize with lowercase value and text keys, for
        // example {"value":"12","text":"Block A"}.
        var sites = new List<object>();

        while (await reader.ReadAsync())
        {
            sites.Add(new
            {
                value = reader["Value"].ToString(),
                text = reader["Text"].ToString()
            });
        }

        return new JsonResult(sites);
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // When binding or validation fails, only the dropdowns are reloaded before re-rendering,
        // and the posted field values are kept.
        if (!ModelState.IsValid)
        {
            await LoadLookupsAsync();

            return Page();
        }

        // This check also guarantees that ProjectId!.Value in AddProgressParameters cannot throw.
        // A value of 0 or less is treated the same as no selection.
        if (ProjectId is null || ProjectId <= 0)
        {
            ModelState.AddModelError(
                nameof(ProjectId),
                "Please select a project.");

            await LoadLookupsAsync();

            return Page();
        }

        await using SqlConnection connection =
            await _dbFactory.CreateOpenConnectionAsync();

        // The header update, the item delete and the item inserts succeed or fail together. If an
        // exception occurs before CommitAsync, disposing the uncommitted SqlTransaction rolls it
        // back.
        await using SqlTransaction transaction =
            (SqlTransaction)await connection.BeginTransactionAsync();

        // The first EXISTS checks the project currently stored on the row, and the second checks
        // the newly posted @ProjectId. Both must belong to @CompanyId, so a record cannot be
        // edited from another company or moved into a project that company does not own.
        await using SqlCommand updateCommand =
            new("""
                UPDATE PP
                SET
                    ProjectId = @ProjectId,
                    ProjectSiteId = @ProjectSiteId,
                    ProgressDate = @ProgressDate,
                    OverallProgressPercent = @OverallProgressPercent,
                    Remarks = @Remarks,
                    Status = @Status,
                    UpdatedBy = @UpdatedBy,
                    UpdatedDate = GETDATE()
                FROM dbo.ProjectProgress PP
                WHERE PP.ProjectProgressId = @ProjectProgressId
                  AND EXISTS
                  (
                      SELECT 1
                      FROM Projects P
                      INNER JOIN Customers C
                          ON C.CustomerId = P.CustomerId
                      WHERE P.ProjectId = PP.ProjectId
                        AND C.CompanyId = @CompanyId
                  )
                  AND EXISTS
                  (
                      SELECT 1
                      FROM Projects P
                      INNER JOIN Customers C
                          ON C.CustomerId = P.CustomerId
                      WHERE P.ProjectId = @ProjectId
                        AND C.CompanyId = @CompanyId
                  )
                """,
                connection,
                transaction);

        AddProgressParameters(
            updateCommand);

        updateCommand.Parameters.AddWithValue(
            "@ProjectProgressId",
            ProjectProgressId);

        // The same company id is used for both EXISTS checks in the UPDATE.
        var companyId = GetCompanyId();

        updateCommand.Parameters.AddWithValue(
            "@CompanyId",
            companyId);

        int updatedRows =
            await updateCommand.ExecuteNonQueryAsync();

        // Zero rows can mean the id does not exist, the record belongs to another company, or the
        // chosen project is outside the company. All of these roll back and return 404, leaving
        // the items untouched.
        if (updatedRows == 0)
        {
            await transaction.RollbackAsync();

            return NotFound();
        }

        // Items are fully replaced rather than merged, so any stored item missing from the posted
        // list is removed. An empty Items list leaves the record with no items.
        await using SqlCommand deleteCommand =
            new("""
                DELETE FROM dbo.ProjectProgressItems
                WHERE ProjectProgressId = @ProjectProgressId
                """,
                connection,
                transaction);

        deleteCommand.Parameters.AddWithValue(
            "@ProjectProgressId",
            ProjectProgressId);

        await deleteCommand.ExecuteNonQueryAsync();

        // Line numbers are rebuilt from the posted order, so three posted items always become 1, 2
        // and 3.
        long lineNo = 0;

        foreach (
            ProjectProgressItem item
            in Items)
        {
            // A new command is built for each item and disposed at the end of each iteration, so
            // parameters never carry over between items.
            await using SqlCommand itemCommand =
                new("""
                    INSERT INTO dbo.ProjectProgressItems
                    (
                        ProjectProgressId,
                        BOQLineId,
                        LineNo,
                        ActivityName,
                        Description,
                        UnitOfMeasure,
                        PlannedQuantity,
                        CompletedQuantity,
                        CumulativeQuantity,
                        ProgressPercent,
                        Status,
                        Remarks
                    )
                    VALUES
                    (
                        @ProjectProgressId,
                        @BOQLineId,
                        @LineNo,
                        @ActivityName,
                        @Description,
                        @UnitOfMeasure,
                        @PlannedQuantity,
                        @CompletedQuantity,
                        @CumulativeQuantity,
                        @ProgressPercent,
                        @Status,
                        @Remarks
                    )
                    """,
                    connection,
                    transaction);

            // The counter is incremented before it is bound, which makes the first item's LineNo 1
            // rather than 0.
            lineNo++;

            itemCommand.Parameters.AddWithValue(
                "@ProjectProgressId",
                ProjectProgressId);

            itemCommand.Parameters.AddWithValue(
                "@BOQLineId",
                item.BOQLineId);

            itemCommand.Parameters.AddWithValue(
                "@LineNo",
                lineNo);

            itemCommand.Parameters.AddWithValue(
                "@ActivityName",
                item.ActivityName);

            // A null Description is sent as DBNull so the column receives SQL NULL.
            itemCommand.Parameters.AddWithValue(
                "@Description",
                (object?)item.Description ?? DBNull.Value);

            itemCommand.Parameters.AddWithValue(
                "@UnitOfMeasure",
                item.UnitOfMeasure);

            itemCommand.Parameters.AddWithValue(
                "@PlannedQuantity",
                item.PlannedQuantity);

            itemCommand.Parameters.AddWithValue(
                "@CompletedQuantity",
                item.CompletedQuantity);

            itemCommand.Parameters.AddWithValue(
                "@CumulativeQuantity",
                item.CumulativeQuantity);

            itemCommand.Parameters.AddWithValue(
                "@ProgressPercent",
                item.ProgressPercent);

            itemCommand.Parameters.AddWithValue(
                "@Status",
                item.Status);

            itemCommand.Parameters.AddWithValue(
                "@Remarks",
                (object?)item.Remarks ?? DBNull.Value);

            await itemCommand.ExecuteNonQueryAsync();
        }

        // The commit runs only after every insert has succeeded. The Index redirect follows, so a
        // page refresh does not re-post the form.
        await transaction.CommitAsync();

        return RedirectToPage(
            "./Index");
    }

    /// <summary>
    /// The project list is filtered by company and by awarded projects. The site list is filled
    /// only when ProjectId has a value; otherwise it stays empty, for example on a first visit
    /// where no project is loaded.
    /// </summary>
    private async Task LoadLookupsAsync()
    {
        ProjectOptions =
            await GetProjectsAsync();

        ProjectSiteOptions =
            ProjectId is not null
                ? await GetProjectSitesAsync(ProjectId.Value)
                : [];
    }

    /// <summary>
    /// Reads at most one header row, filtered by id and company, into the bound properties. The
    /// items are not read here.
    /// </summary>
    private async Task LoadProgressAsync()
    {
        const string sql = """
            SELECT
                ProjectProgressId,
                ProgressNo,
                ProjectId,
                ProjectSiteId,
                ProgressDate,
                OverallProgressPercent,
                Remarks,
                Status
            FROM dbo.ProjectProgress PP
            WHERE PP.ProjectProgressId = @Id
              AND EXISTS
              (
                  SELECT 1
                  FROM Projects P
                  INNER JOIN Customers C
                      ON C.CustomerId = P.CustomerId
                  WHERE P.ProjectId = PP.ProjectId
                    AND C.CompanyId = @CompanyId
              );
            """;

        var companyId = GetCompanyId();

        await using SqlConnection connection =
            await _dbFactory.CreateOpenConnectionAsync();

        await using SqlCommand command =
            new(sql, connection);

        command.Parameters.AddWithValue(
            "@Id",
            ProjectProgressId);

        command.Parameters.AddWithValue(
            "@CompanyId",
            companyId);

        await using SqlDataReader reader =
            await command.ExecuteReaderAsync();

        // When no row matches, the method returns without changing anything, so the page shows
        // default values rather than a not-found response.
        if (!await reader.ReadAsync())
            return;

        ProgressNo =
            reader["ProgressNo"]
                .ToString() ?? string.Empty;

        // ProjectId and ProjectSiteId are nullable columns: DBNull maps to null, and any other
        // value is converted to long.
        ProjectId =
            reader["ProjectId"] == DBNull.Value
                ? null
                : Convert.ToInt64(
                    reader["ProjectId"]);

        ProjectSiteId =
            reader["ProjectSiteId"] == DBNull.Value
                ? null
                : Convert.ToInt64(
                    reader["ProjectSiteId"]);

        ProgressDate =
            Convert.ToDateTime(
                reader["ProgressDate"]);

        OverallProgressPercent =
            Convert.ToDecimal(
                reader["OverallProgressPercent"]);

        Remarks =
            reader["Remarks"] == DBNull.Value
                ? null
                : reader["Remarks"].ToString();

        Status =
            reader["Status"].ToString()
            ?? "DRAFT";

        await reader.CloseAsync();
    }

    /// <summary>
    /// Lists only awarded projects whose customer belongs to the company, newest RecordDate first.
    /// When two projects share a RecordDate, the higher ProjectId comes first.
    /// </summary>
    private async Task<List<SelectListItem>> GetProjectsAsync()
    {
        var list = new List<SelectListItem>();

        const string sql = """
            SELECT
                P.ProjectId,
                P.ProjectName
            FROM Projects P
            INNER JOIN Customers C
                ON C.CustomerId = P.CustomerId
            WHERE C.CompanyId = @CompanyId
              AND P.IsAwarded = 1
            ORDER BY P.RecordDate DESC, P.ProjectId DESC
            """;

        var companyId = GetCompanyId();

        await using var conn = await _dbFactory.CreateOpenConnectionAsync();
        await using var cmd = new SqlCommand(sql, conn);

        cmd.Parameters.AddWithValue("@CompanyId", companyId);

        await using var rdr = await cmd.ExecuteReaderAsync();

        while (await rdr.ReadAsync())
        {
            list.Add(new SelectListItem
            {
                Value = rdr["ProjectId"].ToString()!,
                Text = rdr["ProjectName"].ToString()!
            });
        }

        return list;
    }

    /// <summary>
    /// Lists active sites for the project, sorted by name. Unlike the ProjectSites handler, it has
    /// no company condition.
    /// </summary>
    private async Task<List<SelectListItem>> GetProjectSitesAsync(
        long projectId)
    {
        var list = new List<SelectListItem>();

        const string sql = """
            SELECT
                SiteId,
                SiteName
            FROM Sites
            WHERE ProjectId = @ProjectId
              AND IsActive = 1
            ORDER BY SiteName
            """;

        await using var conn = await _dbFactory.CreateOpenConnectionAsync();
        await using var cmd = new SqlCommand(sql, conn);

        cmd.Parameters.AddWithValue(
            "@ProjectId",
            projectId);

        await using var rdr = await cmd.ExecuteReaderAsync();

        while (await rdr.ReadAsync())
        {
            list.Add(new SelectListItem
            {
                Value = rdr["SiteId"].ToString()!,
                Text = rdr["SiteName"].ToString()!
            });
        }

        return list;
    }

    /// <summary>
    /// Binds the header fields used by the UPDATE, turning null site and remarks values into
    /// DBNull. The caller must already have confirmed that ProjectId has a value.
    /// </summary>
    private void AddProgressParameters(
        SqlCommand command)
    {
        command.Parameters.AddWithValue(
            "@ProjectId",
            ProjectId!.Value);

        command.Parameters.AddWithValue(
            "@ProjectSiteId",
            (object?)ProjectSiteId ?? DBNull.Value);

        command.Parameters.AddWithValue(
            "@ProgressDate",
            ProgressDate);

        command.Parameters.AddWithValue(
            "@OverallProgressPercent",
            OverallProgressPercent);

        command.Parameters.AddWithValue(
            "@Remarks",
            (object?)Remarks ?? DBNull.Value);

        command.Parameters.AddWithValue(
            "@Status",
            Status);

        // UpdatedBy receives either the signed-in user's id or the fallback id, as decided by
        // GetUserIdOrSystem.
        command.Parameters.AddWithValue(
            "@UpdatedBy",
            GetUserIdOrSystem());
    }

    /// <summary>
    /// Falls back to "sa" when the user is not authenticated, has no NameIdentifier claim, or
    /// _dbFactory.UserExists rejects the id. If ForeignKeyReferencesUsersTable returns false for
    /// FK_PP_CreatedBy on dbo.ProjectProgress.CreatedByUserId, the claim id is returned without a
    /// further check. Otherwise the id is returned only when UserExistsInUsersTable confirms it;
    /// for example, an id accepted by UserExists but rejected there becomes "sa".
    /// </summary>
    private string GetUserIdOrSystem()
    {
        const string systemUserId =
            "sa";

        const string foreignKeyName =
            "FK_PP_CreatedBy";

        const string tableName =
            "dbo.ProjectProgress";

        const string columnName =
            "CreatedByUserId";

        if (User.Identity?.IsAuthenticated != true)
            return systemUserId;

        var userId =
            User.FindFirstValue(
                ClaimTypes.NameIdentifier);

        if (string.IsNullOrWhiteSpace(userId))
            return systemUserId;

        if (!_dbFactory.UserExists(userId))
            return systemUserId;

        if (!_dbFactory.ForeignKeyReferencesUsersTable(
                tableName,
                columnName,
                foreignKeyName))
        {
            return userId;
        }

        return _dbFactory.UserExistsInUsersTable(
            userId)
            ? userId
            : systemUserId;
    }
}
