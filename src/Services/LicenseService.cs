/*
 * Issues standalone license keys and checks them against stored records, keeping only a SHA-256
 * hash of each key, so creation hands back the plain key once and every later lookup rehashes what
 * the client sends. ActivateLicenseAsync starts a pending license's term on first use and ties the
 * license to an installation and company through activation rows. ValidateInstallationAsync and
 * DeactivateInstallationAsync then work from those rows. State changes are saved on the shared
 * context before an event row is added, and AddEventAsync saves again.
 */
using System.Security.Cryptography;
using System.Text;
using TalriVan.Data;
using TalriVan.Models;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Services
{
    public class LicenseService
    {
        /// <summary>
        /// One context serves every method; entities it loads are tracked, so setting their
        /// properties and calling SaveChangesAsync is enough to update them.
        /// </summary>
        private readonly ApplicationDbContext _context;

        public LicenseService(ApplicationDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// 12 random bytes become 24 uppercase hex characters, cut as 0-5, 6-11, 12-17 and 18-23
        /// after the prefix. Any duration other than THREE_MONTH gets the yearly prefix, so callers
        /// must validate the duration first.
        /// </summary>
        private string GenerateLicenseKey(string duration)
        {
            var bytes = RandomNumberGenerator.GetBytes(12);
            var hex = Convert.ToHexString(bytes);

            var prefix = duration == "THREE_MONTH" ? "DVG-3M" : "DVG-1Y";

            return $"{prefix}-{hex[..6]}-{hex.Substring(6, 6)}-{hex.Substring(12, 6)}-{hex[18..]}";
        }

        /// <summary>
        /// Trims and upper-cases before hashing, so a key typed with stray spaces or lowercase
        /// letters still matches the stored hash. The result is 64 hex characters.
        /// </summary>
        private static string HashLicenseKey(string licenseKey)
        {
            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(licenseKey.Trim().ToUpperInvariant());
            var hash = sha.ComputeHash(bytes);
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Normalises and checks the duration, draws keys until the hash is unused, saves a PENDING
        /// license, then logs LICENSE_CREATED.
        /// </summary>
        public async Task<LicenseCreationResult> CreateStandaloneLicenseAsync(
            string duration,
            long? companyId,
            string? customerName,
            string? customerPhone,
            string? customerEmail)
        {
            // A null duration becomes empty and is rejected below; " yearly " normalises to YEARLY
            // and is accepted.
            duration = (duration ?? "").Trim().ToUpperInvariant();

            if (duration != "THREE_MONTH" && duration != "YEARLY")
            {
                throw new ArgumentException("License duration must be THREE_MONTH or YEARLY.");
            }

            string licenseKey;
            string licenseKeyHash;

            // Draws again while any stored license already has this hash; with 96 random bits a
            // clash is unlikely, so the loop normally runs once.
            do
            {
                licenseKey = GenerateLicenseKey(duration);
                licenseKeyHash = HashLicenseKey(licenseKey);
            }
            while (await _context.Licenses.AnyAsync(x => x.LicenseKeyHash == licenseKeyHash));

            var now = DateTime.UtcNow;

            // Blank or whitespace-only customer fields are stored as null, others trimmed.
            // MaxActivations of 1 is the limit later compared with this license's ACTIVE
            // activation rows.
            var license = new License
            {
                LicenseKeyHash = licenseKeyHash,

                CompanyId = companyId,

                // IMPORTANT:
                // Standalone licenses are not linked to Sales Management subscriptions.
                SubscriptionId = null,

                LicenseType = "STANDALONE",
                PlanType = duration,

                // IMPORTANT:
                // Duration starts when the license is activated, not when created.
                StartDate = null,
                EndDate = null,
                GraceEndDate = null,

                Status = "PENDING",
                MaxActivations = 1,

                CustomerName = string.IsNullOrWhiteSpace(customerName) ? null : customerName.Trim(),
                CustomerPhone = string.IsNullOrWhiteSpace(customerPhone) ? null : customerPhone.Trim(),
                CustomerEmail = string.IsNullOrWhiteSpace(customerEmail) ? null : customerEmail.Trim(),

                CreatedAt = now
            };

            _context.Licenses.Add(license);
            // The event below needs license.LicenseId, so the license is saved first.
            await _context.SaveChangesAsync();

            await AddEventAsync(
                license.LicenseId,
                null,
                "LICENSE_CREATED",
                $"Standalone {duration} license created."
            );

            // The plain key is returned only here; the license row keeps just its hash, so the key
            // cannot be read back later.
            return new LicenseCreationResult
            {
                License = license,
                LicenseKey = licenseKey
            };
        }

        /// <summary>
        /// Checks run in a fixed order: input, key lookup, license status, dates, then activation
        /// rows. Every outcome goes through BuildActivationResultAsync, so the caller also gets the
        /// company's latest subscription.
        /// </summary>
        public async Task<LicenseActivationResult> ActivateLicenseAsync(
            string licenseKey,
            string installationId,
            string machineName,
            long companyId)
        {
            // Missing input fails before any database read of licenses; companyId is still passed
            // so the result carries subscription data.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return await BuildActivationResultAsync(false, "License key is required.", null, companyId);
            }

            if (string.IsNullOrWhiteSpace(installationId))
            {
                return await BuildActivationResultAsync(false, "Installation ID is required.", null, companyId);
            }

            // Same normalisation as at creation, so a lowercase key with surrounding spaces finds
            // its license.
            var hash = HashLicenseKey(licenseKey);

            var license = await _context.Licenses
                .FirstOrDefaultAsync(x => x.LicenseKeyHash == hash);

            if (license == null)
            {
                return await BuildActivationResultAsync(false, "Invalid license key.", null, companyId);
            }

            // REVOKED and SUSPENDED stop activation before any date logic. Other statuses, EXPIRED
            // included, go on to the date check.
            if (license.Status == "REVOKED")
            {
                return await BuildActivationResultAsync(false, "This license has been revoked.", license, companyId);
            }

            if (license.Status == "SUSPENDED")
            {
                return await BuildActivationResultAsync(false, "This license is suspended.", license, companyId);
            }

            var now = DateTime.UtcNow;

            // First activation starts the term now: THREE_MONTH ends three months later, any other
            // plan one year later. AddMonths clamps the day, so a start on the 31st ends on the
            // last day of a shorter month.
            if (license.Status == "PENDING")
            {
                var start = DateTime.UtcNow;

                license.StartDate = start;
                license.EndDate = license.PlanType == "THREE_MONTH"
                    ? start.AddMonths(3)
                    : start.AddYears(1);

                license.Status = "ACTIVE";
                license.UpdatedAt = start;

                // Saved before the activation-row checks, so the license stays ACTIVE with dates
                // set even if a check below rejects this call.
                await _context.SaveChangesAsync();
            }
            else
            {
                // Any non-pending license needs both dates. One already marked EXPIRED hits the
                // next check again and is re-saved as EXPIRED with a new event.
                if (!license.StartDate.HasValue || !license.EndDate.HasValue)
                {
                    return await BuildActivationResultAsync(false, "License dates are not available.", license, companyId);
                }

                // The end is exclusive: at exactly EndDate the license already counts as expired.
                if (now >= license.EndDate.Value)
                {
                    license.Status = "EXPIRED";
                    license.UpdatedAt = now;

                    await _context.SaveChangesAsync();

                    await AddEventAsync(
                        license.LicenseId,
                        installationId,
                        "LICENSE_EXPIRED",
                        "License expired during activation."
                    );

                    return await BuildActivationResultAsync(
                        false,
                        "This license has expired. Please enter a new license key.",
                        license,
                        companyId
                    );
                }
            }

            // First, check if this company/license already has an ACTIVE installation.
            var activeCompanyActivation = await _context.LicenseActivations
                .FirstOrDefaultAsync(x =>
                    x.LicenseId == license.LicenseId &&
                    x.Status == "ACTIVE");

            // Any ACTIVE row for this license blocks other installations and companies. Only the
            // same installation and company pair is revalidated, refreshing its machine name and
            // timestamps.
            if (activeCompanyActivation != null)
            {
                if (activeCompanyActivation.InstallationId == installationId &&
                    activeCompanyActivation.CompanyId == companyId)
                {
                    activeCompanyActivation.LastValidatedAt = now;
                    activeCompanyActivation.MachineName = machineName;
                    activeCompanyActivation.UpdatedAt = now;

                    await _context.SaveChangesAsync();

                    await AddEventAsync(
                        license.LicenseId,
                        installationId,
                        "ACTIVATION_VALIDATED",
                        "Existing company installation validated."
                    );

                    return await BuildActivationResultAsync(true, "License validated successfully.", license, companyId);
                }

                return await BuildActivationResultAsync(
                    false,
                    "This license is already activated for another installation or company.",
                    license,
                    companyId
                );
            }

            // Second, handle same installation with INACTIVE old activation from expired license.
            var existingInstallationActivation = await _context.LicenseActivations
                .FirstOrDefaultAsync(x =>
                    x.InstallationId == installationId &&
                    x.CompanyId == companyId);

            // Matches on installation and company only, ignoring status and license, so the row
            // found may belong to this license or to another one.
            if (existingInstallationActivation != null)
            {
                // Same license: an ACTIVE row is revalidated, while a row in any other status,
                // such as REVOKED after deactivation, is switched back to ACTIVE in place instead
                // of adding a new row.
                if (existingInstallationActivation.LicenseId == license.LicenseId)
                {
                    if (existingInstallationActivation.Status == "ACTIVE")
                    {
                        existingInstallationActivation.LastValidatedAt = now;
                        existingInstallationActivation.MachineName = machineName;
                        existingInstallationActivation.UpdatedAt = now;

                        await _context.SaveChangesAsync();

                        await AddEventAsync(
                            license.LicenseId,
                            installationId,
                            "ACTIVATION_VALIDATED",
                            "Existing installation validated."
                        );

                        return await BuildActivationResultAsync(true, "License validated successfully.", license, companyId);
                    }

                    existingInstallationActivation.MachineName = machineName;
                    existingInstallationActivation.ActivatedAt = now;
                    existingInstallationActivation.LastValidatedAt = now;
                    existingInstallationActivation.Status = "ACTIVE";
                    existingInstallationActivation.UpdatedAt = now;

                    await _context.SaveChangesAsync();

                    await AddEventAsync(
                        license.LicenseId,
                        installationId,
                        "ACTIVATED",
                        "Existing activation reactivated."
                    );

                    return await BuildActivationResultAsync(true, "License activated successfully.", license, companyId);
                }

                // Renewed license: same installation/company, new license.
                // Move old demo/activation from old licenses.LicenseId to new licenses.LicenseId.

                var oldLicense = await _context.Licenses
                    .FirstOrDefaultAsync(x => x.LicenseId == existingInstallationActivation.LicenseId);

                // The row is repointed to the new license instead of adding another, so the
                // installation keeps a single row for this company across renewals.
                existingInstallationActivation.LicenseId = license.LicenseId;
                existingInstallationActivation.MachineName = machineName;
                existingInstallationActivation.ActivatedAt = now;
                existingInstallationActivation.LastValidatedAt = now;
                existingInstallationActivation.Status = "ACTIVE";
                existingInstallationActivation.UpdatedAt = now;

                await _context.SaveChangesAsync();

                await AddEventAsync(
                    license.LicenseId,
                    installationId,
                    "ACTIVATED",
                    "License renewal activated on existing installation."
                );

                return await BuildActivationResultAsync(true, "License activated successfully.", license, companyId);
            }

            // Reached only when this installation and company have no row yet.
            var existingActivationCount = await _context.LicenseActivations
                .CountAsync(x =>
                    x.LicenseId == license.LicenseId &&
                    x.Status == "ACTIVE");

            // Compares ACTIVE rows for this license with MaxActivations, which creation sets to 1.
            if (existingActivationCount >= license.MaxActivations)
            {
                return await BuildActivationResultAsync(
                    false,
                    "Maximum activation limit reached.",
                    license,
                    companyId
                );
            }

            var activation = new LicenseActivation
            {
                LicenseId = license.LicenseId,
                CompanyId = companyId,
                InstallationId = installationId,
                MachineName = machineName,
                ActivatedAt = now,
                LastValidatedAt = now,
                Status = "ACTIVE",
                CreatedAt = now
            };

            _context.LicenseActivations.Add(activation);
            await _context.SaveChangesAsync();

            await AddEventAsync(
                license.LicenseId,
                installationId,
                "ACTIVATED",
                "License activated successfully."
            );

            return await BuildActivationResultAsync(true, "License activated successfully.", license, companyId);
        }
        /// <summary>
        /// ServerValidatedAt records when the result is built, not when the checks ran. For a
        /// companyId above zero, it attaches the subscription with the highest SubscriptionId for
        /// that company. With zero, a negative ID or no subscription, the subscription fields stay
        /// null and SubscriptionStatus stays empty.
        /// </summary>
        private async Task<LicenseActivationResult> BuildActivationResultAsync(
            bool success,
            string message,
            License? license,
            long companyId)
        {
            var result = new LicenseActivationResult
            {
                Success = success,
                Message = message,
                License = license,
                CompanyId = companyId,
                ServerValidatedAt = DateTime.UtcNow
            };

            if (companyId > 0)
            {
                var subscription = await _context.CompanySubscriptions
                    .Where(x => x.CompanyId == companyId)
                    .OrderByDescending(x => x.SubscriptionId)
                    .FirstOrDefaultAsync();

                if (subscription != null)
                {
                    result.SubscriptionId = subscription.SubscriptionId;
                    // A null status becomes empty, the same as the default when no subscription
                    // exists.
                    result.SubscriptionStatus = subscription.SubscriptionStatus ?? "";
                    result.SubscriptionStartDate = subscription.StartDate;
                    result.SubscriptionEndDate = subscription.EndDate;
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the installation's ACTIVE row for this company, then checks the license's status
        /// and end date. The returned status is one of INVALID, NOT_ACTIVATED, REVOKED, SUSPENDED,
        /// EXPIRED or ACTIVE, and IsValid is true only for ACTIVE.
        /// </summary>
        public async Task<(bool IsValid, string Status, string Message)> ValidateInstallationAsync(
     string installationId,
     long companyId)
        {
            if (string.IsNullOrWhiteSpace(installationId))
            {
                return (false, "INVALID", "Installation ID is required.");
            }

            // Only an ACTIVE row counts, so a deactivated installation reports NOT_ACTIVATED.
            var activation = await _context.LicenseActivations
                .FirstOrDefaultAsync(x =>
                    x.InstallationId == installationId &&
                    x.CompanyId == companyId &&
                    x.Status == "ACTIVE");

            if (activation == null)
            {
                return (false, "NOT_ACTIVATED", "This installation is not activated.");
            }

            var license = await _context.Licenses
                .FirstOrDefaultAsync(x => x.LicenseId == activation.LicenseId);

            if (license == null)
            {
                return (false, "INVALID", "License record was not found.");
            }

            var now = DateTime.UtcNow;

            if (license.Status == "REVOKED")
            {
                return (false, "REVOKED", "License has been revoked.");
            }

            if (license.Status == "SUSPENDED")
            {
                return (false, "SUSPENDED", "License is suspended.");
            }

            // A license already marked EXPIRED passes these status checks; it reaches the date
            // check and is marked and logged again.
            if (license.Status == "PENDING")
            {
                return (false, "NOT_ACTIVATED", "This license has not been activated yet.");
            }

            if (!license.StartDate.HasValue || !license.EndDate.HasValue)
            {
                return (false, "INVALID", "License dates are missing.");
            }

            // On expiry the license becomes EXPIRED, but the activation row keeps Status ACTIVE
            // and only its UpdatedAt changes. A new key given to ActivateLicenseAsync for this
            // installation and company then repoints that row.
            if (now >= license.EndDate.Value)
            {
                license.Status = "EXPIRED";
                license.UpdatedAt = now;

                activation.UpdatedAt = now;

                await _context.SaveChangesAsync();

                await AddEventAsync(
                    license.LicenseId,
                    installationId,
                    "LICENSE_EXPIRED",
                    "License expired during validation."
                );

                return (false, "EXPIRED", "License has expired. Please enter a new license key.");
            }

            // Each successful check refreshes LastValidatedAt, so it holds the last time the
            // server confirmed this installation.
            activation.LastValidatedAt = now;
            activation.UpdatedAt = now;

            await _context.SaveChangesAsync();

            return (true, "ACTIVE", "License is active.");
        }

        /// <summary>
        /// Marks only the activation row REVOKED and leaves the license status as it is. Activating
        /// the same key again on this installation and company flips that row back to ACTIVE.
        /// </summary>
        public async Task<bool> DeactivateInstallationAsync(string installationId, long companyId)
        {
            if (string.IsNullOrWhiteSpace(installationId))
            {
                return false;
            }

            var activation = await _context.LicenseActivations
                .FirstOrDefaultAsync(x =>
                    x.InstallationId == installationId &&
                    x.CompanyId == companyId &&
                    x.Status == "ACTIVE");

            if (activation == null)
            {
                return false;
            }

            activation.Status = "REVOKED";
            activation.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync();

            await AddEventAsync(
                activation.LicenseId,
                installationId,
                "DEACTIVATED",
                "Installation deactivated."
            );

            return true;
        }

        /// <summary>
        /// Adds one event row and saves at once, so every event is a save of its own after the
        /// change it describes. A failure here comes after that change is already stored.
        /// </summary>
        private async Task AddEventAsync(long licenseId, string? installationId, string eventType, string? details)
        {
            _context.LicenseEvents.Add(new LicenseEvent
            {
                LicenseId = licenseId,
                InstallationId = installationId,
                EventType = eventType,
                EventDate = DateTime.UtcNow,
                Details = details,
                CreatedAt = DateTime.UtcNow
            });

            await _context.SaveChangesAsync();
        }
        /// <summary>
        /// License is null when input was missing or the key matched nothing. The subscription
        /// fields are set only when the company has a subscription.
        /// </summary>
        public class LicenseActivationResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = "";
            public License? License { get; set; }

            public long CompanyId { get; set; }

            public long? SubscriptionId { get; set; }
            public DateTime? SubscriptionStartDate { get; set; }
            public DateTime? SubscriptionEndDate { get; set; }
            public string SubscriptionStatus { get; set; } = "";

            public DateTime ServerValidatedAt { get; set; }
        }
        /// <summary>
        /// Pairs the saved entity, which holds only the hash, with its plain key.
        /// </summary>
        public class LicenseCreationResult
        {
            public License License { get; set; } = null!;
            public string LicenseKey { get; set; } = "";
        }
    }
}
