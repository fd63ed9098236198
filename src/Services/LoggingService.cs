/*
 * Writes audit and error rows straight to SQL Server with Dapper, opening a new connection per
 * call. Both methods take the client IP and request path from the current HTTP context when there
 * is one; outside a request those values are null. Timestamps come from the database's
 * GETUTCDATE(), not the application clock.
 */
using Microsoft.Data.SqlClient;
using Dapper;

namespace TalriVan.Services
{
    public class LoggingService
    {
        private readonly IConfiguration _config;
        private readonly IHttpContextAccessor _httpContext;

        public LoggingService(
            IConfiguration config,
            IHttpContextAccessor httpContext)
        {
            _config = config;
            _httpContext = httpContext;
        }

        /// <summary>
        /// Read on each access, so every call uses the connection string as configured at that
        /// moment.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB");


        // ACTIVITY / AUDIT LOG

        public async Task LogAudit(
            long companyId,
            long userId,
            string action,
            string entityType,
            long? entityId,
            string details)
        {
            using var con = new SqlConnection(Connection);

            // Each null-conditional step turns a missing context, connection or address into null
            // instead of an exception.
            var ip = _httpContext.HttpContext?
                .Connection?
                .RemoteIpAddress?
                .ToString();

            var path = _httpContext.HttpContext?
                .Request?
                .Path
                .ToString();

            // With a context but no User-Agent header, the empty header value gives an empty
            // string, not null.
            var ua = _httpContext.HttpContext?
                .Request?
                .Headers["User-Agent"]
                .ToString();

            string sql = @"

INSERT INTO AuditLogs
(
CompanyId,
ActorUserId,
Action,
EntityType,
EntityId,
DetailsJson,
IpAddress,
UserAgent,
RequestPath,
CreatedAt
)

VALUES
(
@CompanyId,
@UserId,
@Action,
@EntityType,
@EntityId,
@Details,
@IpAddress,
@UserAgent,
@RequestPath,
GETUTCDATE()
)
";

            // Property names match the @ parameters in the SQL; UserId fills the ActorUserId
            // column.
            await con.ExecuteAsync(sql, new
            {
                CompanyId = companyId,
                UserId = userId,
                Action = action,
                EntityType = entityType,
                EntityId = entityId,
                Details = details,

                IpAddress = ip,
                UserAgent = ua,
                RequestPath = path
            });
        }
        /// <summary>
        /// The level is fixed to ERROR, and the exception's message, stack trace and source go to
        /// separate columns. ex must not be null, since its members are read directly.
        /// </summary>
        public async Task LogError(
        string message,
        Exception ex,
        long? companyId,
        long? userId)
        {
            using var con = new SqlConnection(Connection);

            var ip = _httpContext.HttpContext?
                .Connection?
                .RemoteIpAddress?
                .ToString();

            var path = _httpContext.HttpContext?
                .Request?
                .Path
                .ToString();

            string sql = @"

INSERT INTO SystemLogs
(
LogLevel,
Message,
Exception,
StackTrace,
Source,
RequestPath,
CompanyId,
UserId,
IpAddress,
CreatedAt
)

VALUES
(
'ERROR',
@Message,
@Exception,
@StackTrace,
@Source,
@RequestPath,
@CompanyId,
@UserId,
@IpAddress,
GETUTCDATE()
)
";

            await con.ExecuteAsync(sql, new
            {
                Message = message,
                Exception = ex.Message,
                StackTrace = ex.StackTrace,
                Source = ex.Source,

                RequestPath = path,

                CompanyId = companyId,
                UserId = userId,

                IpAddress = ip
            });
        }
    }
}
