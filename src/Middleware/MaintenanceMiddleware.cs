/*
 * Decides on each request whether the site is in maintenance and redirects blocked requests to
 * "/Maintenance". Apart from the maintenance page and the admin alerts API, every request loads
 * three maintenance settings from SystemSettings. It then applies the SuperAdmin access rules and
 * checks the mode and whether the current time lies inside the configured window. Mode 1 blocks
 * everyone during the window, and mode 2 lets only authenticated sessions with an admin flag
 * through. Missing, blank or unparsable schedule settings leave the site open.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Middleware
{
    public class MaintenanceMiddleware
    {
        private readonly RequestDelegate _next;
        /// <summary>
        /// Used only to get the "B2BDB" connection string, on each request that reaches the
        /// settings query.
        /// </summary>
        private readonly IConfiguration _config;

        public MaintenanceMiddleware(
            RequestDelegate next,
            IConfiguration config)
        {
            _next = next;
            _config = config;
        }

        public async Task InvokeAsync(
            HttpContext context)
        {
            // =========================
            // Always allow maintenance page
            // =========================

            string path =
                context.Request.Path.Value ?? "";

            // The path is not lower-cased here, so prefix checks without a comparison argument are case-sensitive.
            if (path.StartsWith("/Maintenance"))
            {
                await _next(context);
                return;
            }

            // =========================
            // Always allow maintenance alerts API
            // =========================

            if (path.StartsWith(
                "/SuperAdmin/MaintenanceAlerts") &&
                context.User.Identity?.IsAuthenticated == true &&
                context.Session.GetString("IsSystemAdmin") == "1")
            {
                // Passes before the maintenance checks below, so an admin session can end
                // maintenance; anyone else falls through to the admin check below.
                await _next(context);
                return;
            }

            // The rows are collected into a dictionary keyed by SettingKey, so ToDictionary throws
            // if a key is stored twice, and a key with no row is later read as null.
            string connectionString =
                _config.GetConnectionString(
                    "B2BDB")!;

            using SqlConnection con =
                new(connectionString);

            // =========================
            // Get SystemSettings once
            // =========================

            var settings =
                (await con.QueryAsync<
                    (string SettingKey, string SettingValue)>
                (@"
SELECT
    SettingKey,
    SettingValue
FROM SystemSettings
WHERE SettingKey IN
(
    'MaintenanceMode',
    'MaintenanceStart',
    'MaintenanceEnd'
)
"))
                .ToDictionary(
                    x => x.SettingKey,
                    x => x.SettingValue);

            // =========================
            // Maintenance mode
            // 0 = OFF
            // 1 = Force Go To Maintenance
            // 2 = Login Only
            // =========================

            string mode =
                settings.GetValueOrDefault(
                    "MaintenanceMode")
                ?? "0";

            // =========================
            // SuperAdmin Login Route
            // =========================

            if (path.StartsWith(
                "/SuperAdmin/AdminLogin"))
            {
                // This branch returns before the SuperAdmin guard below, which would otherwise
                // send a visitor who is not signed in to "/Login" instead of to the login page.
                if (mode == "2")
                {
                    await _next(context);
                    return;
                }

                context.Response.Redirect(
                    "/Maintenance");

                return;
            }

            // =========================
            // SuperAdmin protection
            // =========================

            if (path.StartsWith("/SuperAdmin", StringComparison.OrdinalIgnoreCase))
            {
                // The guard applies in every mode, including 0, and uses a case-insensitive
                // prefix, unlike the checks above. Visitors who are not signed in go to "/Login",
                // and signed-in users without "1" go to "/Dashboard".
                if (context.User.Identity?.IsAuthenticated
                    != true)
                {
                    context.Response.Redirect("/Login");
                    return;
                }

                string? isAdmin =
                    context.Session.GetString(
                        "IsSystemAdmin");

                if (isAdmin != "1")
                {
                    context.Response.Redirect("/Dashboard");
                    return;
                }
            }

            // =========================
            // If maintenance OFF
            // =========================

            if (mode == "0")
            {
                // Mode 0, or a missing MaintenanceMode row, continues without consulting the
                // schedule.
                await _next(context);
                return;
            }

            // =========================
            // Check schedule
            // =========================

            string? start =
                settings.GetValueOrDefault(
                    "MaintenanceStart");

            string? end =
                settings.GetValueOrDefault(
                    "MaintenanceEnd");

            // Without both bounds there is no window, so even modes 1 and 2 let the request
            // through.
            if (string.IsNullOrWhiteSpace(start) ||
                string.IsNullOrWhiteSpace(end))
            {
                await _next(context);
                return;
            }

            // DateTime.TryParse uses the current culture, so the stored text must be in a form
            // that culture accepts; a failed parse also leaves the site open.
            if (!DateTime.TryParse(start, out DateTime startTime) ||
                !DateTime.TryParse(end, out DateTime endTime))
            {
                await _next(context);
                return;
            }

            // The current UTC time is shifted forward eight hours and compared directly with the
            // parsed values, so the stored start and end are treated as times in that offset.
            DateTime now =
                DateTime.UtcNow.AddHours(8);

            // Both bounds are inclusive, so a request exactly at the start or the end time counts
            // as inside the window.
            bool inMaintenance =
                now >= startTime &&
                now <= endTime;

            if (!inMaintenance)
            {
                await _next(context);
                return;
            }

            // =========================
            // Force Maintenance Mode
            // =========================

            if (mode == "1")
            {
                // During the window, mode 1 blocks every request that got past the two early
                // pass-throughs, including requests from signed-in admins.
                context.Response.Redirect(
                    "/Maintenance");

                return;
            }

            // =========================
            // Login Only Mode
            // =========================

            if (mode == "2")
            {
                // Mode 2 admits authenticated sessions whose IsSystemAdmin value is "1" or "2".
                // SuperAdmin pages still need "1" because of the guard above, so "2" reaches only
                // other pages.
                if (
                    context.User.Identity?.IsAuthenticated
                    == true)
                {
                    string? isAdmin =
                        context.Session.GetString(
                            "IsSystemAdmin");

                    // SuperAdmin
                    if (isAdmin == "1")
                    {
                        await _next(context);
                        return;
                    }

                    // Admin
                    if (isAdmin == "2")
                    {
                        await _next(context);
                        return;
                    }
                }

                // Everyone else
                context.Response.Redirect(
                    "/Maintenance");

                return;
            }

            // =========================
            // Safety fallback
            // =========================

            context.Response.Redirect(
                "/Maintenance");
        }
    }
}
