/*
 * Asks a remote authorization server whether a company and installation pair holds a valid
 * subscription by posting the two IDs as JSON and reading a result object back. The server address
 * comes from the "AuthorizationServer:BaseUrl" configuration key. ValidateAsync does not throw
 * when that address is missing, when the status is not a success, when the body is empty or when
 * an exception occurs. In each of those cases it returns a result with Success and
 * SubscriptionValid both false and a message naming the case.
 */
using System.Net.Http.Json;

namespace TalriVan.Services
{
    public class AuthorizationService
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;

        public AuthorizationService(
            HttpClient httpClient,
            IConfiguration configuration)
        {
            _httpClient = httpClient;
            _configuration = configuration;
        }

        /// <summary>
        /// Every failure path builds its own result, so callers can check Success and
        /// SubscriptionValid without catching exceptions; only a parsed server reply can carry true
        /// values.
        /// </summary>
        public async Task<AuthorizationResult> ValidateAsync(
            long companyId,
            string installationId)
        {
            var baseUrl =
                _configuration["AuthorizationServer:BaseUrl"];

            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return new AuthorizationResult
                {
                    Success = false,
                    SubscriptionValid = false,
                    Message = "Authorization server is not configured."
                };
            }

            try
            {
                var request = new AuthorizationRequest
                {
                    CompanyId = companyId,
                    InstallationId = installationId
                };

                // TrimEnd keeps exactly one slash between base and route, so a base of "x/" and a
                // base of "x" both post to "x/api/authorization/validate".
                var response = await _httpClient.PostAsJsonAsync(
                    $"{baseUrl.TrimEnd('/')}/api/authorization/validate",
                    request);

                if (!response.IsSuccessStatusCode)
                {
                    return new AuthorizationResult
                    {
                        Success = false,
                        SubscriptionValid = false,
                        Message = "Subscription validation failed."
                    };
                }

                var result = await response.Content
                    .ReadFromJsonAsync<AuthorizationResult>();

                // A body that deserializes to null, such as the JSON literal null, falls back to a
                // failure result instead of being returned.
                return result ?? new AuthorizationResult
                {
                    Success = false,
                    SubscriptionValid = false,
                    Message = "Invalid authorization response."
                };
            }
            catch
            {
                // The bare catch covers network errors, timeouts and malformed JSON alike, and
                // reports all of them as the server being unavailable.
                return new AuthorizationResult
                {
                    Success = false,
                    SubscriptionValid = false,
                    Message = "Sylevo authorization server is unavailable."
                };
            }
        }

        public class AuthorizationRequest
        {
            public long CompanyId { get; set; }

            public string InstallationId { get; set; } = "";
        }

        /// <summary>
        /// Mirrors the server's JSON reply; SubscriptionEndDate stays null in every locally built
        /// failure result.
        /// </summary>
        public class AuthorizationResult
        {
            public bool Success { get; set; }

            public bool SubscriptionValid { get; set; }

            public DateTime? SubscriptionEndDate { get; set; }

            public string Message { get; set; } = "";
        }
    }
}
