/*
 * Serves an authenticated page that adds one row to the Education.BusinessPeriodClassSubjects
 * table, linking a business period, class and subject. GET and any failed-validation POST fill
 * three dropdowns from active business periods, classes and subjects through LoadDropdowns. A
 * valid POST first asks the database for its current time, but only if some active business period
 * covers that moment. It then inserts the bound form values with that time as CreatedAt and
 * redirects to the Index page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Education.ClassSubjects
{
    [Authorize]
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Set only in OnPostAsync and used only as CreatedAt; it stays null when no active period
        /// contains the server's current time.
        /// </summary>
        private DateTime? _businessDateToday;

        public CreateModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        [BindProperty]
        public long? BusinessPeriodId { get; set; }

        [BindProperty]
        public long? ClassId { get; set; }

        [BindProperty]
        public long? SubjectId { get; set; }

        [BindProperty]
        public bool IsMandatory { get; set; }

        [BindProperty]
        public int DisplayOrder { get; set; }

        [BindProperty]
        public string Status { get; set; } = null!;

        /// <summary>
        /// These lists are not bound, so after a post they are empty until LoadDropdowns runs
        /// again.
        /// </summary>
        public List<SelectListItem> BusinessPeriods { get; set; } = new();

        public List<SelectListItem> Classes { get; set; } = new();

        public List<SelectListItem> Subjects { get; set; } = new();

        public async Task OnGetAsync()
        {
            await LoadDropdowns();
            // Defaults for a fresh form: display order 1 and status Active.
            DisplayOrder = 1;
            Status = "Active";
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (!ModelState.IsValid)
            {
                // The dropdown lists are not posted back, so the page must refill them before it
                // redisplays.
                await LoadDropdowns();
                return Page();
            }

            await using var conn = AppDbConnectionHelper.CreateOpenConnection(_configuration);

            // Every matching row returns the same GETDATE() value, so taking the first row is
            // enough. With no matching period the result is null, and the insert below stores NULL
            // in CreatedAt.
            _businessDateToday = await conn.QueryFirstOrDefaultAsync<DateTime?>(
                @"SELECT
	         GETDATE()
            FROM [Education].[BusinessPeriods]
            WHERE GETDATE() BETWEEN [BusinessPeriodStartDate]
	          AND [BusinessPeriodEndDate]
                AND [Status] = 'Active'");

            const string sql = @"
INSERT INTO [Education].[BusinessPeriodClassSubjects]
(
    [BusinessPeriodId],
    [ClassId],
    [SubjectId],
    [IsMandatory],
    [DisplayOrder],
    [Status],
    [CreatedAt],
    [CreatedBy]
)
VALUES
(
    @BusinessPeriodId,
    @ClassId,
    @SubjectId,
    @IsMandatory,
    @DisplayOrder,
    @Status,
    @CreatedAt,
    @CreatedBy
);";

            await using var cmd = new SqlCommand(sql, conn);

            // Unselected ids are sent as DBNull, because a null value would not be passed as SQL
            // NULL.
            cmd.Parameters.AddWithValue(
                "@BusinessPeriodId", (object?)BusinessPeriodId ?? DBNull.Value);

            cmd.Parameters.AddWithValue(
                "@ClassId", (object?)ClassId ?? DBNull.Value);

            cmd.Parameters.AddWithValue(
                "@SubjectId", (object?)SubjectId ?? DBNull.Value);

            cmd.Parameters.AddWithValue(
                "@IsMandatory", IsMandatory);

            cmd.Parameters.AddWithValue(
                "@DisplayOrder", DisplayOrder);

            cmd.Parameters.AddWithValue(
                "@Status", Status);

            cmd.Parameters.AddWithValue(
                "@CreatedAt", (object?)_businessDateToday ?? DBNull.Value);

            // If there is no identity name, for example an anonymous principal, "System" is
            // recorded instead.
            cmd.Parameters.AddWithValue(
                "@CreatedBy", User?.Identity?.Name ?? "System");

            await cmd.ExecuteNonQueryAsync();

            AppLogger.Info("Class subject mapping uploaded.");

            // Redirecting after a successful insert stops a browser refresh from posting the same
            // row again.
            return RedirectToPage("./Index");
        }

        private async Task LoadDropdowns()
        {
            await using var conn = AppDbConnectionHelper.CreateOpenConnection(_configuration);

            // Each label joins the year and term with " - ", so year 2024 with TermName "Term 1"
            // becomes "2024 - Term 1". The id becomes the option value.
            BusinessPeriods = (await conn.RunSqlRawAsync<(long Id, string Text)>(@"
			SELECT
				BusinessPeriodId,
				CAST([Year] AS varchar(10))
				 + ' - '
				 + TermName
				 AS TermName
			FROM Education.BusinessPeriods
			WHERE Status = 'Active'" , reader => (reader.GetInt64(0), reader.GetString(1))))
                .Select(x => new SelectListItem(x.Text, x.Id.ToString()))
                .ToList();

            // Classes and subjects use the same id/name-to-SelectListItem mapping. Each reader
            // callback reads column 0 as a 64-bit integer and column 1 as a string.
            Classes = (await conn.RunSqlRawAsync<(long Id, string Text)>(@"
			SELECT
				ClassId,
				ClassName
			FROM Education.Classes
			WHERE Status = 'Active'", reader => (reader.GetInt64(0), reader.GetString(1))))
                .Select(x => new SelectListItem(x.Text, x.Id.ToString()))
                .ToList();

            Subjects = (await conn.RunSqlRawAsync<(long Id, string Text)>(@"
			SELECT
				SubjectId,
				SubjectName
			FROM Education.Subjects
			WHERE Status = 'Active'", reader => (reader.GetInt64(0), reader.GetString(1))))
                .Select(x => new SelectListItem(x.Text, x.Id.ToString()))
                .ToList();
        }
    }
}
