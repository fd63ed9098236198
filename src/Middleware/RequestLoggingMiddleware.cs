/*
 * Writes one row to SystemLogs for each request that is not static, with the level, message, path,
 * company, user, client IP, user agent and elapsed time. The rest of the pipeline runs inside a
 * try block, and the response status or a thrown exception sets the level and message. The finally
 * block writes the row even when the exception is rethrown. Failures while writing the log are
 * swallowed, so they don't change the response.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using System.Diagnostics;

namespace TalriVan.Middleware
{
    public class RequestLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IConfiguration _config;

        public RequestLoggingMiddleware(
            RequestDelegate next,
            IConfiguration config)
        {
            _next = next;
            _config = config;
        }

        public async Task Invoke(
            HttpContext context)
        {
            // skip static files
            string path = context.Request.Path.Value?.ToLower() ?? "";

            // Prefix and substring tests together decide what counts as static. The substring test
            // also skips a path such as "/api/data.json", because it contains ".js".
            if (path.StartsWith("/css") ||
                path.StartsWith("/js") ||
                path.StartsWith("/images") ||
                path.StartsWith("/lib") ||
                path.StartsWith("/favicon") ||
                path.Contains(".css") ||
                path.Contains(".js") ||
                path.Contains(".png") ||
                path.Contains(".jpg") ||
                path.Contains(".svg"))
            {
                await _next(context);
                return;
            }

            // Started after the static check, so the duration covers only the downstream pipeline
            // of logged requests.
            Stopwatch stopwatch = Stopwatch.StartNew();

            string? level = "INFO";
            // Defaults to the method, path and query, for example "GET /Orders?page=2"; a status
            // summary replaces it for 4xx and 5xx responses.
            string? message =
                $"{context.Request.Method} {context.Request.Path}{context.Request.QueryString}";

            string? exception = null;
            string? stackTrace = null;

            try
            {
                await _next(context);

                // The status is read after the downstream pipeline has finished, so it reflects
                // what downstream code set.
                if (context.Response.StatusCode >= 400 &&
                    context.Response.StatusCode < 500)
                {
                    level = "WARN";
                    message =
                        $"Client error {context.Response.StatusCode}";
                }

                if (context.Response.StatusCode >= 500)
                {
                    level = "ERROR";
                    message =
                        $"Server error {context.Response.StatusCode}";
                }
            }
            catch (Exception ex)
            {
                // The outer exception message goes into Message; only the inner exception's
                // message, if there is one, goes into the Exception column.
                level = "ERROR";
                message = ex.Message;

                exception =
                    ex.InnerException?.Message;

                stackTrace =
                    ex.StackTrace;

                // Rethrowing keeps the exception visible to outer middleware, and the finally
                // block still writes the row.
                throw;
            }
            finally
            {
                stopwatch.Stop();

                try
                {
                    // Session values are tried first, with claims as the fallback; any exception
                    // raised here, for example when session is unavailable, is caught by the empty
                    // catch below.
                    long? companyId =
                        context.Session?.GetInt32("CompanyId");

                    long? userId =
                        context.Session?.GetInt32("UserId");

                    if (companyId == null)
                    {
                        string? companyClaim =
                            context.User?.FindFirst("CompanyId")?.Value;

                        if (long.TryParse(companyClaim, out long c))
                        {
                            companyId = c;
                        }
                    }

                    if (userId == null)
                    {
                        // This URI is the standard name-identifier claim type, the value of
                        // ClaimTypes.NameIdentifier.
                        string? userClaim =
                            context.User?.FindFirst(
                                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

                        if (long.TryParse(userClaim, out long u))
                        {
                            userId = u;
                        }
                    }

                    // The first X-Forwarded-For value is preferred, and the socket's remote
                    // address is used only when that header is absent.
                    string? ip =
                        context.Request.Headers["X-Forwarded-For"].FirstOrDefault();

                    if (ip == null)
                    {
                        ip =
                            context.Connection.RemoteIpAddress?.ToString();
                    }

                    using SqlConnection con =
                        new(_config.GetConnectionString("B2BDB"));

                    // Dapper binds the SQL parameters by name from the anonymous object's
                    // properties. Path is rebuilt from the request rather than taken from the
                    // lower-cased copy, so its original casing is kept.
                    await con.ExecuteAsync(@"
INSERT INTO SystemLogs
(
    LogLevel,
    Message,
    Exception,
    StackTrace,
    RequestPath,
    CompanyId,
    UserId,
    IpAddress,
    UserAgent,
    DurationMs
)
VALUES
(
    @Level,
    @Message,
    @Exception,
    @StackTrace,
    @Path,
    @CompanyId,
    @UserId,
    @Ip,
    @Agent,
    @Duration
)", new
                    {
                        Level = level,
                        Message = message,
                        Exception = exception,
                        StackTrace = stackTrace,

                        Path =
                            context.Request.Path + context.Request.QueryString,

                        CompanyId = companyId,
                        UserId = userId,

                        Ip = ip,

                        Agent =
                            context.Request.Headers["User-Agent"].ToString(),

                        Duration = stopwatch.ElapsedMilliseconds

                    });
                }
                catch
                {
                    // logging failure should never crash request
                }
            }
        }
    }
}
