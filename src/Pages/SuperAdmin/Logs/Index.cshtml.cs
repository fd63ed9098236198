/*
 * Backs a paged, filterable view of system log rows. OnGetAsync builds one WHERE clause from
 * whichever query-string filters are set, uses it first to count the matching logs and work out
 * the page count, then to fetch one page of rows with company name and user email joined in. It
 * then loads every company and up to 500 users, ordered by name and email.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.SuperAdmin.Logs
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;

        public int TotalLogs { get; set; }

        public List<SystemLogView> Logs { get; set; } = new();

        public List<CompanyVM> Companies { get; set; } = new();

        public List<UserVM> Users { get; set; } = new();


        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        public int PageSize { get; set; } = 50;
        public IndexModel(IConfiguration config)
        {
            _config = config;
        }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? LogLevel { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? CompanyId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? UserId { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? DateFrom { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? DateTo { get; set; }

        public int TotalPages { get; set; }

        public async Task OnGetAsync()
        {
            using var con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            // Starting from "1=1" lets each filter append " AND ..." without tracking whether it
            // is the first condition; with no filters set it matches every row.
            string where = "WHERE 1=1";

            // Only fixed SQL text is appended here; the filter values themselves travel as Dapper
            // parameters.
            if (!string.IsNullOrWhiteSpace(Search))
            {
                where += " AND l.Message LIKE @Search";
            }

            if (!string.IsNullOrWhiteSpace(LogLevel))
            {
                where += " AND l.LogLevel = @LogLevel";
            }

            if (CompanyId != null)
            {
                where += " AND l.CompanyId = @CompanyId";
            }

            if (UserId != null)
            {
                where += " AND l.UserId = @UserId";
            }

            // DateFrom is cut to midnight, so any time of day on that date is ignored.
            if (DateFrom != null)
            {
                where += " AND l.CreatedAt >= @DateFromUtc";
            }

            // DateTo becomes midnight of the following day with an exclusive bound, so a DateTo of
            // 15:30 still includes the whole of that day.
            if (DateTo != null)
            {
                where += " AND l.CreatedAt < @DateToUtc";
            }

            // Search is wrapped in % for a substring match; parameters whose condition was not
            // added are sent but never referenced.
            TotalLogs = await con.ExecuteScalarAsync<int>(
                $@"
SELECT COUNT(*)
FROM SystemLogs l
{where}
",
                new
                {
                    Search = $"%{Search}%",
                    LogLevel,
                    CompanyId,
                    UserId,
                    DateFromUtc = DateFrom?.Date,
                    DateToUtc = DateTo?.Date.AddDays(1)
                });

            // For example, 120 matches at 50 per page give 2.4, rounded up to 3 pages; zero
            // matches give 0 pages.
            TotalPages = (int)Math.Ceiling(
                TotalLogs / (double)PageSize);

            // Only values below 1 are clamped; a page beyond TotalPages simply returns no rows.
            if (PageNumber < 1)
            {
                PageNumber = 1;
            }

            // Page 3 gives offset 100, so rows 101 to 150 are fetched.
            int offset = (PageNumber - 1) * PageSize;

            // Ordering by SystemLogId after CreatedAt keeps page boundaries stable when timestamps
            // tie; the LEFT JOINs keep logs that have no company or user.
            var logs = await con.QueryAsync<SystemLogView>(
                $@"

SELECT
    l.SystemLogId,
    l.LogLevel,
    l.Message,
    l.RequestPath,
    l.IpAddress,
    l.CreatedAt,
    c.CompanyName,
    u.Email AS UserEmail
FROM SystemLogs l
LEFT JOIN Companies c ON l.CompanyId = c.CompanyId
LEFT JOIN Users u ON l.UserId = u.UserId
{where}
ORDER BY l.CreatedAt DESC, l.SystemLogId DESC
OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY

",
                new
                {
                    Search = $"%{Search}%",
                    LogLevel,
                    CompanyId,
                    UserId,
                    DateFromUtc = DateFrom?.Date,
                    DateToUtc = DateTo?.Date.AddDays(1),
                    Offset = offset,
                    PageSize
                });

            Logs = logs.ToList();

            var companies = await con.QueryAsync<CompanyVM>(@"

SELECT CompanyId, CompanyName
FROM Companies
ORDER BY CompanyName

");

            Companies = companies.ToList();

            var users = await con.QueryAsync<UserVM>(@"

SELECT TOP 500 UserId, Email
FROM Users
ORDER BY Email

");

            Users = users.ToList();
        }
    }

    /// <summary>
    /// Dapper maps columns by name, which is why the query aliases u.Email as UserEmail.
    /// </summary>
    public class SystemLogView
    {
        public long SystemLogId { get; set; }

        public string LogLevel { get; set; } = "";

        public string Message { get; set; } = "";

        public string RequestPath { get; set; } = "";

        public string IpAddress { get; set; } = "";

        public string CompanyName { get; set; } = "";

        public string UserEmail { get; set; } = "";

        public DateTime CreatedAt { get; set; }
    }

    public class CompanyVM
    {
        public long CompanyId { get; set; }
        public string CompanyName { get; set; } = "";
    }

    public class UserVM
    {
        public long UserId { get; set; }
        public string Email { get; set; } = "";
    }
}
