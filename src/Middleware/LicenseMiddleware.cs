/*
 * Checks each authenticated request against a local installation license and a company
 * subscription before the rest of the pipeline runs. The path is lower-cased once and then tested
 * in order. Sign-out, activation, static assets and public pages pass straight through, and so do
 * anonymous users, SuperAdmin routes and system admins. For everyone else it reads the company id
 * from the claims and the installation id from a shared file, stores the installation id in
 * session, and asks AuthorizationStateService to validate the pair. A valid result continues down
 * the pipeline; any other result redirects to the subscription page or the activation page.
 */
using System.Security.Claims;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;

namespace TalriVan.Middleware
{
    public class LicenseMiddleware
    {
        private readonly RequestDelegate _next;

        public LicenseMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// The service is a method parameter rather than a constructor argument because ASP.NET
        /// Core resolves extra InvokeAsync parameters from the request's services on each call,
        /// while the middleware instance itself is created once.
        /// </summary>
        public async Task InvokeAsync(
            HttpContext context,
            AuthorizationStateService authorizationStateService)
        {
            // Lower-casing here makes every prefix test below case-insensitive, so mixed-case
            // redirect targets such as "/License/Activate" or "/Subscription" still match their
            // pass-through rules instead of being redirected again.
            string path = context.Request.Path.Value?.ToLowerInvariant() ?? "";

            // =====================================
            // Always allow logout
            // =====================================

            if (IsSignOutPath(path))
            {
                await _next(context);
                return;
            }

            // =====================================
            // Always allow activation page
            // =====================================

            if (path.StartsWith("/license/activate"))
            {
                await _next(context);

                return;
            }

            // =====================================
            // Allow static assets
            // =====================================

            if (path.StartsWith("/css/") ||
                path.StartsWith("/js/") ||
                path.StartsWith("/images/") ||
                path.StartsWith("/lib/") ||
                path.StartsWith("/favicon"))
            {
                await _next(context);

                return;
            }

            // =====================================
            // Allow login/public flow
            // =====================================

            if (path.StartsWith("/login") ||
                path.StartsWith("/signup") ||
                path.StartsWith("/verifyemail") ||
                path.StartsWith("/forgotpassword") ||
                path.StartsWith("/accessdenied") ||
                path.StartsWith("/error") ||
                path.StartsWith("/maintenance") ||
                path == "/subscription" ||
                path.StartsWith("/subscription/") ||
                path.StartsWith("/superadmin/adminlogin"))
            {
                // The exact match plus the "/subscription/" prefix lets "/subscription" and its
                // child paths through, while a path such as "/subscriptions" still goes on to the
                // checks below.
                await _next(context);
                return;
            }

            // =====================================
            // Skip if not logged in
            // =====================================

            if (context.User.Identity == null ||
                !context.User.Identity.IsAuthenticated)
            {
                // Anonymous requests are not license-checked here and continue unchanged.
                await _next(context);
                return;
            }

            // =====================================
            // Allow SuperAdmin routes
            // =====================================

            if (path.StartsWith("/superadmin"))
            {
                await _next(context);
                return;
            }

            // =====================================
            // Allow SystemAdmin
            // skip subscription/license
            // =====================================

            bool isSystemAdmin =
                context.User.FindFirst("IsSystemAdmin")?.Value == "1" ||
                context.Session.GetString("IsSystemAdmin") == "1";

            // The admin flag is accepted from either the "IsSystemAdmin" claim or the session
            // value; when it is set, the company lookup and license validation are both skipped.
            if (isSystemAdmin)
            {
                await _next(context);
                return;
            }

            // =====================================
            // Get CompanyId
            // =====================================

            string? companyIdString =
                context.User.FindFirst("CompanyId")?.Value;

            // A missing or non-numeric CompanyId claim sends the user to "/Subscription", which
            // the public-path rule above lets through.
            if (!long.TryParse(companyIdString, out long companyId))
            {
                context.Response.Redirect("/Subscription");
                return;
            }

            // =====================================
            // Get InstallationId
            // =====================================

            string installationPath =
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData),
                    "TalriVan",
                    "installation.id");

            // The id file sits under the machine-wide application data folder and is read on every
            // checked request; a missing file or one with only whitespace sends the user to
            // activation.
            if (!File.Exists(installationPath))
            {
                context.Response.Redirect("/License/Activate");
                return;
            }

            string installationId =
                File.ReadAllText(installationPath).Trim();

            if (string.IsNullOrWhiteSpace(installationId))
            {
                context.Response.Redirect("/License/Activate");
                return;
            }

            // Stored in session so that later code in the same session can read the installation
            // id without reading the file.
            context.Session.SetString(
                "InstallationId",
                installationId);

            // =====================================
            // Validate
            // =====================================

            var result =
                await authorizationStateService.ValidateAsync(
                    installationId,
                    companyId);

            if (result.Valid)
            {
                await _next(context);

                return;
            }

            // Subscription reasons go to the subscription page; license, authorization, mismatch
            // and clock-rollback reasons go to activation with expired=1.
            if (result.Reason == "SUBSCRIPTION_EXPIRED" ||
                result.Reason == "SUBSCRIPTION_INVALID")
            {
                context.Response.Redirect("/Subscription");
                return;
            }

            if (result.Reason is
                        "LICENSE_EXPIRED" or
                        "LICENSE_INVALID" or
                        "NOT_AUTHORIZED" or
                        "INSTALLATION_MISMATCH" or
                        "COMPANY_MISMATCH" or
                        "CLOCK_ROLLBACK")
            {
                context.Response.Redirect(
                    "/License/Activate?expired=1");

                return;
            }

            // Any other reason, including an unrecognised one, also ends on the activation page.
            context.Response.Redirect(
                "/License/Activate?expired=1");
        }

        /// <summary>
        /// Matches when the last path segment, after trailing slashes are removed, is one of the
        /// sign-out words, whatever folder precedes it. For "/account/logout/", trimming gives
        /// "/account/logout", LastIndexOf('/') returns 8, and slicing from 9 yields "logout", so
        /// the method returns true.
        /// </summary>
        private static bool IsSignOutPath(string path)
        {
            string trimmed = path.TrimEnd('/');
            string lastSegment = trimmed[(trimmed.LastIndexOf('/') + 1)..];

            return lastSegment is "logout" or "signout" or "sign-out";
        }
    }
}
