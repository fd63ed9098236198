/*
 * Backs a page that binds a license key to this machine and the signed-in company. Both handlers
 * first send system admins (session flag "1") to the dashboard, then read or create a persistent
 * installation ID. GET asks AuthorizationStateService to load and validate the stored local state,
 * and sets IsActivated, the dates and the messages for display. POST normalizes the key and posts
 * it, with the installation ID, machine name and CompanyId claim, to the configured license
 * server. It then checks the reply, merges it into the local state and re-validates before
 * reporting success; on success both paths put the installation ID in session.
 */
using TalriVan.Services;
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.License
{
    public class ActivateModel : PageModel
    {
        private readonly IConfiguration _configuration;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly AuthorizationStateService _authorizationStateService;

        public ActivateModel(
            IConfiguration configuration,
            IDataProtectionProvider dataProtectionProvider,
            AuthorizationStateService authorizationStateService)
        {
            _configuration = configuration;
            _dataProtectionProvider = dataProtectionProvider;
            _authorizationStateService = authorizationStateService;
        }

        /// <summary>
        /// Only LicenseKey is bound from the posted form; the other properties have private setters
        /// and are filled by the handlers for the view.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "License Key is required.")]
        public string LicenseKey { get; set; } = "";

        /// <summary>
        /// Filled by GetInstallationId at the start of both handlers;
        /// LoadExistingAuthorizationAsync and SaveAuthorizationAsync read it, so it must be set
        /// before either runs.
        /// </summary>
        public string InstallationId { get; private set; } = "";

        public bool IsActivated { get; private set; }

        public string? SuccessMessage { get; private set; }

        public string? ErrorMessage { get; private set; }

        public DateTime? LicenseStartDate { get; private set; }

        public DateTime? LicenseEndDate { get; private set; }

        public async Task<IActionResult> OnGet()
        {
            // The admin check runs before the installation file or the license server is touched,
            // so admins never see or change activation here.
            if (HttpContext.Session.GetString("IsSystemAdmin") == "1")
            {
                return RedirectToPage("/Dashboard");
            }

            InstallationId = GetInstallationId();

            // Sets IsActivated, the dates and the messages from stored state; it compares against
            // the InstallationId set on the line above.
            await LoadExistingAuthorizationAsync();

            if (!IsActivated)
            {
                // The expired=1 query flag only matters when the stored state is not valid; an
                // active installation ignores it. It keeps any more specific error already set by
                // the load, such as the subscription-expired text, and only fills the generic
                // expired message when none was set.
                var expired = Request.Query["expired"];

                if (expired == "1")
                {
                    SuccessMessage = null;

                    if (string.IsNullOrWhiteSpace(ErrorMessage))
                    {
                        ErrorMessage = "Your Sylevo license has expired. Please enter a new license key to continue.";
                    }
                }
            }

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (HttpContext.Session.GetString("IsSystemAdmin") == "1")
            {
                return RedirectToPage("/Dashboard");
            }

            InstallationId = GetInstallationId();
            // Normalizes before checking, so " abcd-1234 " and "ABCD-1234" are sent identically; a
            // null binding becomes empty and fails the explicit check below.
            LicenseKey = (LicenseKey ?? "").Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(LicenseKey))
            {
                ModelState.AddModelError("LicenseKey", "License Key is required.");
            }

            if (!ModelState.IsValid)
            {
                return Page();
            }

            var machineName = Environment.MachineName;
            // LicenseServer:BaseUrl must be set; a missing or blank value stops the request before
            // any network call.
            var baseUrl = _configuration["LicenseServer:BaseUrl"];

            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                ErrorMessage = "License server is not configured.";
                return Page();
            }

            try
            {
                using var httpClient = new HttpClient
                {
                    BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/")
                };

                // The company comes from the signed-in user's CompanyId claim, not from the form;
                // a missing or non-numeric claim stops activation before the server is called.
                var companyIdValue = User.FindFirst("CompanyId")?.Value;

                if (!long.TryParse(companyIdValue, out var loggedInCompanyId))
                {
                    ErrorMessage = "Company information could not be determined.";
                    return Page();
                }

                var request = new LicenseActivationRequest
                {
                    LicenseKey = LicenseKey,
                    InstallationId = InstallationId,
                    MachineName = machineName,
                    CompanyId = loggedInCompanyId
                };

                // Posts the request as JSON; a non-success status shows the raw response body as
                // the error, or a generic text when the body is blank.
                var response = await httpClient.PostAsJsonAsync("api/license/activate", request);

                if (!response.IsSuccessStatusCode)
                {
                    var errorText = await response.Content.ReadAsStringAsync();

                    ErrorMessage = string.IsNullOrWhiteSpace(errorText)
                        ? "License activation failed."
                        : errorText;

                    return Page();
                }

                // A success status can still carry a refusal, so the body's Success flag, a
                // positive CompanyId and a CompanyId equal to the claim are all required before
                // anything is saved. For example, a claim of 12 with a reply CompanyId of 15 shows
                // the mismatch message and leaves local state untouched.
                var result =
                    await response.Content.ReadFromJsonAsync<LicenseActivationResponse>();

                if (result == null)
                {
                    ErrorMessage = "Invalid response from license server.";
                    return Page();
                }

                if (!result.Success)
                {
                    ErrorMessage = result.Message ?? "License activation failed.";
                    return Page();
                }

                if (result.CompanyId <= 0)
                {
                    ErrorMessage = "The license server returned an invalid Company ID.";
                    return Page();
                }

                if (result.CompanyId != loggedInCompanyId)
                {
                    ErrorMessage =
                        $"Company mismatch. Logged-in Company ID: {loggedInCompanyId}, " +
                        $"License Company ID: {result.CompanyId}. " +
                        $"Please activate a license for the correct company.";

                    return Page();
                }

                LicenseStartDate = result.StartDate;
                LicenseEndDate = result.EndDate;

                // The state is written before validation, so if ValidateAsync then fails, the
                // saved state already holds the new license data while the page reports failure.
                await SaveAuthorizationAsync(result);

                var validationResult =
                    await _authorizationStateService.ValidateAsync(
                        InstallationId,
                        loggedInCompanyId);

                if (!validationResult.Valid)
                {
                    IsActivated = false;
                    SuccessMessage = null;

                    ErrorMessage =
                        "License activation was received, but local authorization validation failed. " +
                        $"Reason: {validationResult.Reason}. {validationResult.Message}";

                    return Page();
                }

                // The installation ID goes into session only after local validation has passed.
                HttpContext.Session.SetString(
                    "InstallationId",
                    InstallationId);

                IsActivated = true;

                SuccessMessage =
                    "This installation has been successfully activated.";

                SuccessMessage =
                    "This installation has been successfully activated.";

                return Page();
            }
            catch (HttpRequestException)
            {
                ErrorMessage =
                    "Unable to connect to the Sylevo license server. " +
                    "Please check your internet connection and try again.";

                return Page();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);

                ErrorMessage =
                    "An unexpected error occurred during activation.";

                return Page();
            }
        }

        /// <summary>
        /// Returns a per-machine ID kept in a file under the common application data folder, so
        /// every request and user on the machine gets the same value. An existing file's trimmed,
        /// non-blank content wins; a missing, empty or whitespace-only file gets a new GUID written
        /// over it.
        /// </summary>
        private string GetInstallationId()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData),
                "TalriVan");

            // CreateDirectory leaves an existing folder as is, so calling it on each request
            // changes nothing once the folder exists.
            Directory.CreateDirectory(folder);

            var file = Path.Combine(folder, "installation.id");

            // ✅ If already exists, return it
            if (System.IO.File.Exists(file))
            {
                var existing = System.IO.File.ReadAllText(file).Trim();

                if (!string.IsNullOrWhiteSpace(existing))
                {
                    return existing;
                }
            }

            // ✅ Only generate if it doesn't exist
            var installationId = Guid.NewGuid().ToString();

            System.IO.File.WriteAllText(file, installationId);

            return installationId;
        }

        /// <summary>
        /// Merges the server reply into the stored authorization state rather than replacing it:
        /// entries for other companies are kept, and the entry for result.CompanyId is found or
        /// added and then overwritten field by field.
        /// </summary>
        private async Task SaveAuthorizationAsync(
            LicenseActivationResponse result)
        {
            // With no stored state, a new one starts with this installation ID and an empty
            // company list.
            var state =
                await _authorizationStateService.LoadAsync()
                ??
                new Models.LocalAuthorizationState
                {
                    InstallationId = InstallationId,
                    Companies =
                        new List<Models.CompanyAuthorizationState>()
                };

            // Also set on loaded state, so a stored installation ID that differs is replaced with
            // this machine's.
            state.InstallationId = InstallationId;

            // Covers stored state whose Companies list is null, so the lookup and Add below have a
            // list to work on.
            state.Companies ??=
                new List<Models.CompanyAuthorizationState>();

            var company =
                state.Companies.FirstOrDefault(x =>
                    x.CompanyId == result.CompanyId);

            if (company == null)
            {
                company =
                    new Models.CompanyAuthorizationState
                    {
                        CompanyId = result.CompanyId
                    };

                state.Companies.Add(company);
            }

            company.CompanyId = result.CompanyId;

            company.SubscriptionId =
                result.SubscriptionId;

            company.LicenseId =
                result.LicenseId;

            // Null strings from the server are stored as empty strings; nullable dates and the
            // subscription ID are copied as given.
            company.LicenseType =
                result.LicenseType ?? "";

            company.LicensePlanType =
                result.PlanType ?? "";

            company.LicenseStatus =
                result.Status ?? "";

            company.LicenseStartDate =
                result.StartDate;

            company.LicenseEndDate =
                result.EndDate;

            company.SubscriptionStatus =
                result.SubscriptionStatus ?? "";

            company.SubscriptionStartDate =
                result.SubscriptionStartDate;

            company.SubscriptionEndDate =
                result.SubscriptionEndDate;

            company.ServerValidatedAt =
                result.ServerValidatedAt;

            // LastSeenUtc is this machine's clock, unlike ServerValidatedAt, which comes from the
            // server reply.
            company.LastSeenUtc = DateTime.UtcNow;

            // Marks the company authorized; whether that holds is decided by ValidateAsync, which
            // OnPostAsync calls right after this method returns.
            company.IsAuthorized = true;

            await _authorizationStateService.SaveAsync(state);
        }

        /// <summary>
        /// Sets page state from stored authorization without contacting the license server. It
        /// reports not activated when there is no state, when the stored installation ID differs
        /// from this machine's (compared case-insensitively), when the CompanyId claim is missing,
        /// when ValidateAsync fails, or when the company has no entry. Any exception sets
        /// IsActivated false and leaves any message already set unchanged.
        /// </summary>
        private async Task LoadExistingAuthorizationAsync()
        {
            try
            {
                var authorization = await _authorizationStateService.LoadAsync();

                if (authorization == null)
                {
                    IsActivated = false;
                    return;
                }

                if (!string.Equals(
                        authorization.InstallationId,
                        InstallationId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    IsActivated = false;
                    return;
                }

                var loggedInCompanyIdValue = User.FindFirst("CompanyId")?.Value;

                if (!long.TryParse(
                        loggedInCompanyIdValue,
                        out var loggedInCompanyId))
                {
                    IsActivated = false;
                    ErrorMessage = "Company information could not be determined.";
                    return;
                }

                var validationResult =
                    await _authorizationStateService.ValidateAsync(
                        InstallationId,
                        loggedInCompanyId);

                if (!validationResult.Valid)
                {
                    IsActivated = false;
                    SuccessMessage = null;

                    // Known reason codes get fixed texts; any other reason shows the service's own
                    // message.
                    if (validationResult.Reason == "SUBSCRIPTION_EXPIRED")
                    {
                        ErrorMessage =
                            "Your Sylevo subscription has expired. Please renew your subscription to continue.";

                        return;
                    }

                    if (validationResult.Reason == "LICENSE_EXPIRED")
                    {
                        ErrorMessage =
                            "Your Sylevo license has expired. Please enter a new license key to continue.";

                        return;
                    }

                    if (validationResult.Reason == "COMPANY_MISMATCH")
                    {
                        ErrorMessage =
                            "This installation is authorized for another company. Please activate a valid Sylevo license.";

                        return;
                    }

                    ErrorMessage = validationResult.Message;
                    return;
                }

                // Checked after ValidateAsync passes because the displayed dates come from this
                // company's entry; a null Companies list makes FirstOrDefault throw, and the catch
                // then reports not activated.
                var company = authorization.Companies.FirstOrDefault(x =>
                    x.CompanyId == loggedInCompanyId);

                if (company == null)
                {
                    IsActivated = false;
                    ErrorMessage = "This company is not authorized on this installation.";
                    return;
                }

                HttpContext.Session.SetString("InstallationId", InstallationId);

                IsActivated = true;
                LicenseStartDate = company.LicenseStartDate;
                LicenseEndDate = company.LicenseEndDate;

                SuccessMessage = "This installation is already activated.";
            }
            catch
            {
                IsActivated = false;
            }
        }

        /// <summary>
        /// Body posted to api/license/activate; PostAsJsonAsync uses web serializer defaults, so
        /// properties go out camelCase, as licenseKey, installationId, machineName and companyId.
        /// </summary>
        public class LicenseActivationRequest
        {
            public string LicenseKey { get; set; } = "";
            public string InstallationId { get; set; } = "";
            public string MachineName { get; set; }
            public long CompanyId { get; set; }
        }

        /// <summary>
        /// Reply from the activation endpoint, read with web defaults, so property names match
        /// case-insensitively. Missing fields keep their defaults: CompanyId 0 fails the positive
        /// check in OnPostAsync, and a missing ServerValidatedAt is stored as DateTime.MinValue.
        /// </summary>
        public class LicenseActivationResponse
        {
            public bool Success { get; set; }
            public string Message { get; set; }

            // Company identity
            public long CompanyId { get; set; }

            // Subscription
            public long? SubscriptionId { get; set; }
            public string SubscriptionStatus { get; set; }
            public DateTime? SubscriptionStartDate { get; set; }
            public DateTime? SubscriptionEndDate { get; set; }

            // Installation/license
            public long LicenseId { get; set; }
            public string LicenseType { get; set; }
            public string PlanType { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public string Status { get; set; }

            // Security timestamp
            public DateTime ServerValidatedAt { get; set; }
        }
    }
}
