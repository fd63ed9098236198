/*
 * Keeps a per-machine authorization record on disk, encrypted with ASP.NET Core Data Protection,
 * and checks it offline. The record is stored in authorization.dat, in a folder under the common
 * application data directory that the constructor creates. SaveAsync and the private save both
 * serialize the whole LocalAuthorizationState to JSON, protect it and overwrite the file.
 * LoadAsync reverses this and turns a missing, empty, undecryptable or unparsable file into null.
 * ValidateAsync loads the record and runs ordered checks on installation, company, license,
 * subscription and clock. On success it stamps that company's LastSeenUtc and writes the record
 * back.
 */
using TalriVan.Models;
using Microsoft.AspNetCore.DataProtection;
using System.Text.Json;

namespace TalriVan.Services
{
    public class AuthorizationStateService
    {
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly IDataProtector _protector;
        private readonly string _authorizationFile;

        public AuthorizationStateService(
            IDataProtectionProvider dataProtectionProvider)
        {
            _dataProtectionProvider = dataProtectionProvider;

            // The protector uses a fixed purpose string, so data protected under another purpose
            // or key ring cannot be unprotected here, and LoadAsync then returns null.
            _protector =
                _dataProtectionProvider.CreateProtector(
                    "TalriVan.Authorization.v1");

            var folder =
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData),
                    "TalriVan");

            // CreateDirectory does nothing when the folder already exists, so constructing the
            // service repeatedly raises no error.
            Directory.CreateDirectory(folder);

            _authorizationFile =
                Path.Combine(folder, "authorization.dat");
        }

        public async Task SaveAsync(LocalAuthorizationState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            // A null list is replaced so the loop below and later lookups need no null checks; the
            // caller's object is changed in place.
            if (state.Companies == null)
            {
                state.Companies =
                    new List<CompanyAuthorizationState>();
            }

            var now = DateTime.UtcNow;

            // Every authorized company gets the same timestamp on save, while unauthorized ones
            // keep their old LastSeenUtc; this value is the baseline for the clock check in
            // ValidateAsync.
            foreach (var company in state.Companies)
            {
                if (company.IsAuthorized)
                {
                    company.LastSeenUtc = now;
                }
            }

            var json = JsonSerializer.Serialize(
                state,
                new JsonSerializerOptions
                {
                    WriteIndented = false
                });

            // The string overload of Protect returns text, so the file can be written and read
            // with the plain text file APIs.
            var protectedData =
                _protector.Protect(json);

            await File.WriteAllTextAsync(
                _authorizationFile,
                protectedData);
        }

        public async Task<LocalAuthorizationState?> LoadAsync()
        {
            try
            {
                // A missing file returns null rather than an error, and callers treat that like a
                // never-authorized installation.
                if (!File.Exists(_authorizationFile))
                {
                    return null;
                }

                var protectedData =
                    await File.ReadAllTextAsync(
                        _authorizationFile);

                if (string.IsNullOrWhiteSpace(protectedData))
                {
                    return null;
                }

                // Unprotect throws on altered data or a missing key, and the catch below turns
                // that into null as well.
                var unprotectedJson =
                    _protector.Unprotect(protectedData);

                if (string.IsNullOrWhiteSpace(unprotectedJson))
                {
                    return null;
                }

                var state =
                    JsonSerializer.Deserialize<LocalAuthorizationState>(
                        unprotectedJson);

                if (state == null)
                {
                    return null;
                }

                // Applies the same normalization as SaveAsync, so a loaded state always has a
                // non-null Companies list.
                if (state.Companies == null)
                {
                    state.Companies =
                        new List<CompanyAuthorizationState>();
                }

                return state;
            }
            catch
            {
                // Any failure, including I/O, decryption and JSON errors, yields null, so callers
                // cannot tell a corrupt file from a missing one.
                return null;
            }
        }

        /// <summary>
        /// Errors while deleting are swallowed, so the file may still exist afterwards; Exists can
        /// confirm this.
        /// </summary>
        public void Clear()
        {
            try
            {
                if (File.Exists(_authorizationFile))
                {
                    File.Delete(_authorizationFile);
                }
            }
            catch
            {
            }
        }

        public bool Exists()
        {
            return File.Exists(_authorizationFile);
        }

        /// <summary>
        /// Reason holds a fixed code such as "NOT_AUTHORIZED" or "CLOCK_ROLLBACK" for program
        /// logic, and Message holds text for people; State is set only on success.
        /// </summary>
        public class AuthorizationStateValidationResult
        {
            public bool Valid { get; set; }

            public string Reason { get; set; } = "";

            public string Message { get; set; } = "";

            public LocalAuthorizationState? State { get; set; }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure returns, so a record with both a wrong
        /// installation and an expired license reports INSTALLATION_MISMATCH.
        /// </summary>
        public async Task<AuthorizationStateValidationResult> ValidateAsync(
            string installationId,
            long companyId)
        {
            var state = await LoadAsync();

            if (state == null)
            {
                return new AuthorizationStateValidationResult
                {
                    Valid = false,
                    Reason = "NOT_AUTHORIZED",
                    Message = "This installation has not been authorized."
                };
            }

            if (string.IsNullOrWhiteSpace(state.InstallationId))
            {
                return new AuthorizationStateValidationResult
                {
                    Valid = false,
                    Reason = "INVALID_AUTHORIZATION",
                    Message = "Installation authorization is invalid."
                };
            }

            // Both sides are trimmed and case is ignored, so " ABC-1 " matches "abc-1".
            if (!string.Equals(
                    state.InstallationId.Trim(),
                    installationId.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return new AuthorizationStateValidationResult
                {
                    Valid = false,
                    Reason = "INSTALLATION_MISMATCH",
                    Message = "This authorization belongs to another installation."
                };
            }

            if (state.Companies == null ||
                state.Companies.Count == 0)
            {
                return new AuthorizationStateValidationResult
                {
                    Valid = false,
                    Reason = "NOT_AUTHORIZED",
                    Message = "No company authorization was found."
                };
            }

            // If several entries share the CompanyId, only the first one is checked.
            var company = state.Companies
                .FirstOrDefault(x =>
                    x.CompanyId == companyId);

            if (company == null)
            {
                return new AuthorizationStateValidationResult
                {
                    Valid = false,
                    Reason = "COMPANY_MISMATCH",
                    Message = "This installation is not authorized for this company."
                };
            }

            if (!company.IsAuthorized)
            {
                return new AuthorizationStateValidationResult
                {
                    Valid = false,
                    Reason = "NOT_AUTHORIZED",
                    Message = "This company is not authorized."
                };
            }

            // now is read once, so the license, subscription and clock checks all compare against
            // the same instant.
            var now = DateTime.UtcNow;

            if (!string.Equals(
                    company.LicenseStatus,
                    "ACTIVE",
                    StringComparison.OrdinalIgnoreCase))
            {
                return new AuthorizationStateValidationResult
                {
                    Valid = false,
                    Reason = "LICENSE_INVALID",
                    Message = "The Sylevo license is not active."
                };
            }

            if (!company.LicenseEndDate.HasValue)
            {
                return new AuthorizationStateValidationResult
                {
                    Valid = false,
                    Reason = "LICENSE_INVALID",
                    Message = "The Sylevo license expiry date is missing."
                };
            }

            // Expiry is exclusive: a license ending at 12:00 UTC already fails at exactly 12:00.
            if (now >= company.LicenseEndDate.Value)
            {
                return new AuthorizationStateValidationResult
                {
                    Valid = false,
                    Reason = "LICENSE_EXPIRED",
                    Message = "The Sylevo license has expired."
                };
            }

            // Standalone licenses skip the three subscription checks; any other LicenseType,
            // including null, needs an ACTIVE or TRIAL subscription with a future end date.
            var isStandalone =
                string.Equals(
                    company.LicenseType,
                    "STANDALONE",
                    StringComparison.OrdinalIgnoreCase);

            if (!isStandalone)
            {
                if (!string.Equals(
                        company.SubscriptionStatus,
                        "ACTIVE",
                        StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(
                        company.SubscriptionStatus,
                        "TRIAL",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return new AuthorizationStateValidationResult
                    {
                        Valid = false,
                        Reason = "SUBSCRIPTION_INVALID",
                        Message = "The Sylevo subscription is not active."
                    };
                }

                if (!company.SubscriptionEndDate.HasValue)
                {
                    return new AuthorizationStateValidationResult
                    {
                        Valid = false,
                        Reason = "SUBSCRIPTION_INVALID",
                        Message = "The subscription expiry date is missing."
                    };
                }

                if (now >= company.SubscriptionEndDate.Value)
                {
                    return new AuthorizationStateValidationResult
                    {
                        Valid = false,
                        Reason = "SUBSCRIPTION_EXPIRED",
                        Message = "The Sylevo subscription has expired."
                    };
                }
            }

            // Rejects a clock that is more than five minutes behind the last recorded visit, while
            // a default LastSeenUtc means no visit yet and skips the check. Example: with
            // LastSeenUtc at 10:00, a now of 09:56 passes, but 09:54 fails because it is earlier
            // than 09:55.
            if (company.LastSeenUtc != default &&
                now < company.LastSeenUtc.AddMinutes(-5))
            {
                return new AuthorizationStateValidationResult
                {
                    Valid = false,
                    Reason = "CLOCK_ROLLBACK",
                    Message = "The computer date/time appears to have been changed."
                };
            }

            // Only the matched company is stamped, unlike SaveAsync, which stamps every authorized
            // company.
            company.LastSeenUtc = now;

            try
            {
                // A failed write is ignored and the result stays valid; the next run then compares
                // against the older LastSeenUtc still on disk.
                await SaveWithoutChangingServerValidationAsync(state);
            }
            catch
            {
            }

            return new AuthorizationStateValidationResult
            {
                Valid = true,
                Reason = "AUTHORIZED",
                Message = "License and subscription are valid.",
                State = state
            };
        }

        /// <summary>
        /// Writes the state as it is and leaves LastSeenUtc values untouched, which keeps the
        /// single stamp set by ValidateAsync.
        /// </summary>
        private async Task SaveWithoutChangingServerValidationAsync(
            LocalAuthorizationState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            var json = JsonSerializer.Serialize(
                state,
                new JsonSerializerOptions
                {
                    WriteIndented = false
                });

            var protectedData = _protector.Protect(json);

            await File.WriteAllTextAsync(
                _authorizationFile,
                protectedData);
        }
    }
}
