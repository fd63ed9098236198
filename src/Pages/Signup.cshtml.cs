/*
 * Drives account signup. Both GET and every redisplay of the form load the active countries from
 * the database, together with each country's dialling prefix and a maximum digit count probed with
 * libphonenumber. POST validates the RegisterVM field by field and collects every error in
 * ModelState instead of stopping at the first. Only when all checks pass does it register the user
 * with a fresh email-verification token and create a hashed six-digit phone OTP. It then builds
 * the verification link from the base URL chosen by deployment mode, sends the email on a
 * background task without waiting, and redirects to phone verification with the new user id.
 */
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System;

namespace TalriVan.Pages;

public class SignupModel : PageModel
{
    private readonly UserService _userService;
    private readonly IConfiguration _configuration;
    private readonly EmailService _emailService;

    [BindProperty]
    public RegisterVM Input { get; set; } = new();

    /// <summary>
    /// LoadCountries rebuilds Countries, PhoneCodes and PhoneMaxLengths together, keyed by country
    /// code. Every non-placeholder country in Countries therefore has an entry in both
    /// dictionaries.
    /// </summary>
    public List<SelectListItem> Countries { get; set; } = new();

    /// <summary>
    /// PhoneCodes holds the PhoneCode column as text, or "" when it is null. PhoneMaxLengths holds
    /// the largest national digit count probed for that country.
    /// </summary>
    public Dictionary<string, string> PhoneCodes { get; set; } = new();
    public Dictionary<string, int> PhoneMaxLengths { get; set; } = new();
    /// <summary>
    /// OnPostAsync only checks that the industry value is non-empty. Its spellings differ from
    /// BusinessTypes, for example "WHOLESALE" here against "WHOLESALER" there; the business-type
    /// spellings match the cases the Privacy page switches on.
    /// </summary>
    public List<SelectListItem> Industries { get; set; } = new()
    {
        new SelectListItem { Value = "", Text = "Select Industry" },
        new SelectListItem { Value = "IT", Text = "IT Services" },
        new SelectListItem { Value = "TRADING", Text = "Trading" },
        new SelectListItem { Value = "WHOLESALE", Text = "Wholesale Distribution" },
        new SelectListItem { Value = "RETAIL", Text = "Retail" },
        new SelectListItem { Value = "RESTAURANT", Text = "Restaurant & Cafe" },
        new SelectListItem { Value = "SERVICES", Text = "Professional Services" },
        new SelectListItem { Value = "MANUFACTURING", Text = "Manufacturing" },
        new SelectListItem { Value = "CONSTRUCTION", Text = "Construction" },
        new SelectListItem { Value = "HEALTHCARE", Text = "Healthcare" },
        new SelectListItem { Value = "EDUCATION", Text = "Education" },
        new SelectListItem { Value = "FINANCE", Text = "Finance" },
        new SelectListItem { Value = "LOGISTICS", Text = "Logistics & Transportation" }
    };

    /// <summary>
    /// The first item has an empty value and acts as a placeholder. Choosing it posts "", which
    /// OnPostAsync rejects with "Business Type is required".
    /// </summary>
    public List<SelectListItem> BusinessTypes { get; set; } = new()
    {
        new SelectListItem { Value = "", Text = "Select Solution" },
        new SelectListItem { Value = "B2B", Text = "B2B Procurement" },
        new SelectListItem { Value = "RETAIL", Text = "Retail POS" },
        new SelectListItem { Value = "WHOLESALER", Text = "Wholesale" },
        new SelectListItem { Value = "RESTAURANT", Text = "Restaurant" },
        new SelectListItem { Value = "TRADING", Text = "Trading" },
        
        new SelectListItem { Value = "SERVICES", Text = "Service Management" },
        
          new SelectListItem { Value = "MANUFACTURING", Text = "Manufacturing" },
        new SelectListItem { Value = "CONSTRUCTION", Text = "Construction" },
         
        new SelectListItem { Value = "HEALTHCARE", Text = "Healthcare" },
        new SelectListItem { Value = "EDUCATION", Text = "Education" }
    };

    public SignupModel(UserService userService, IConfiguration configuration, EmailService emailService)
    {
        _userService = userService;
        _configuration = configuration;
        _emailService = emailService;
    }
    public void OnGet()
    {
        try
        {
            // Any failure is rethrown as a new exception whose message contains the full text of
            // the original. The original is not attached as InnerException.
            LoadCountries();
        }
        catch (Exception ex)
        {
            throw new Exception("SIGNUP ERROR => " + ex.ToString());
        }
    }


    /// <summary>
    /// This must run before every Page() result, because none of the three collections is bound
    /// from the form and they would be empty on redisplay. Clearing them first stops repeated calls
    /// in one request from adding duplicate entries.
    /// </summary>
    private void LoadCountries()
    {
        Countries.Clear();
        PhoneCodes.Clear();
        PhoneMaxLengths.Clear();

        var connectionString =
            _configuration.GetConnectionString("B2BDB");

        // Throws before any connection is opened when no "B2BDB" connection string is configured.
        if (string.IsNullOrEmpty(connectionString))
        {
            throw new Exception("Database connection string not found.");
        }

        var phoneUtil = PhoneNumbers.PhoneNumberUtil.GetInstance();

        using (var con = new Microsoft.Data.SqlClient.SqlConnection(connectionString))
        {
            // 'SG' sorts first and the rest follow alphabetically by name. Only rows with IsActive
            // = 1 are listed.
            string query = @"
            SELECT CountryCode, CountryName, PhoneCode
            FROM Countries
            WHERE IsActive = 1
            ORDER BY
                CASE
                    WHEN CountryCode = 'SG' THEN 0
                    ELSE 1
                END,
                CountryName";

            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(query, con))
            {
                con.Open();

                using (var reader = cmd.ExecuteReader())
                {
                    // The placeholder is added before any row is read, so it is always the first
                    // item even when the query returns nothing.
                    Countries.Add(new SelectListItem
                    {
                        Text = "Select Country",
                        Value = ""
                    });

                    while (reader.Read())
                    {
                        // A row with a blank country code is skipped entirely, so it appears in
                        // none of the three collections.
                        var countryCode = reader["CountryCode"]?.ToString();
                        if (string.IsNullOrWhiteSpace(countryCode))
                        {
                            continue;
                        }

                        Countries.Add(new SelectListItem
                        {
                            Value = countryCode,
                            Text =
                                reader["CountryName"]?.ToString() ??
                                countryCode
                        });

                        // The indexer overwrites on a duplicate country code instead of throwing.
                        // Countries would still receive two items for that code.
                        PhoneCodes[countryCode] =
                            reader["PhoneCode"]?.ToString() ?? "";

                        // For a region libphonenumber does not recognise this returns 0. Every
                        // candidate then fails or throws, which leaves maxDigits at 0.
                        var countryCallingCode =
                            phoneUtil.GetCountryCodeForRegion(countryCode);

                        var maxDigits = 0;
                        var phoneTypes = new[]
                        {
                            PhoneNumbers.PhoneNumberType.MOBILE,
                            PhoneNumbers.PhoneNumberType.FIXED_LINE
                        };

                        // Probes national-number lengths from 1 to 17 for both mobile and
                        // fixed-line numbers, keeping the largest length accepted as possible by
                        // either. For example, if lengths 7 and 8 pass for fixed line and 8 passes
                        // for mobile, the result is 8.
                        foreach (var phoneType in phoneTypes)
                        {
                            for (var digitCount = 1; digitCount <= 17; digitCount++)
                            {
                                // A NumberParseException means only that this length is not
                                // counted; probing continues with the next length.
                                try
                                {
                                    // Builds a number made of that many '1' digits after the
                                    // calling code. For example, calling code 1 with digitCount 3
                                    // gives "+1111".
                                    var candidateNumber = $"+{countryCallingCode}{new string('1', digitCount)}";
                                    var parsedCandidate =
                                        phoneUtil.Parse(candidateNumber, countryCode);

                                    if (phoneUtil.IsPossibleNumberForType(parsedCandidate, phoneType))
                                    {
                                        maxDigits = Math.Max(maxDigits, digitCount);
                                    }
                                }
                                catch (PhoneNumbers.NumberParseException)
                                {
                                }
                            }
                        }

                        // When no length was accepted, for example for an unknown region, 15 is
                        // stored so every listed country still has a limit.
                        if (maxDigits <= 0)
                        {
                            maxDigits = 15;
                        }

                        PhoneMaxLengths[countryCode] = maxDigits;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every section below runs, so one post can report several errors. Errors keyed "" show only
    /// in the summary, while "Input.X" keys attach to that field. Nothing touches the database
    /// until all checks pass.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        // -------------------------
        // CUSTOMER TYPE
        // -------------------------
        if (string.IsNullOrWhiteSpace(Input.CustomerType))
        {
            ModelState.AddModelError("", "Customer Type is required");
        }

        // -------------------------
        // COMPANY NAME / FULL NAME
        // -------------------------
        if (string.IsNullOrWhiteSpace(Input.CompanyName))
        {
            // Only a CustomerType of exactly "INDIVIDUAL" gets the full-name wording. Any other
            // value, null included, gets the company wording.
            if (Input.CustomerType == "INDIVIDUAL")
            {
                ModelState.AddModelError(
                    "",
                    "Full Name / Business Name is required"
                );
            }
            else
            {
                ModelState.AddModelError(
                    "",
                    "Company Name is required"
                );
            }
        }
        else if (Input.CompanyName.Length > 100)
        {
            ModelState.AddModelError(
                "Input.CompanyName",
                "Company Name cannot exceed 100 characters."
            );
        }

        // -------------------------
        // UEN
        // -------------------------
        if (Input.CustomerType == "COMPANY" &&
            string.IsNullOrWhiteSpace(Input.UEN))
        {
            // UEN is required only when CustomerType is exactly "COMPANY"; the comparison is
            // case-sensitive.
            ModelState.AddModelError(
                "",
                "UEN / Registration No is required"
            );
        }

        // -------------------------
        // COUNTRY
        // -------------------------
        if (string.IsNullOrWhiteSpace(Input.Country))
        {
            ModelState.AddModelError(
                "",
                "Country is required"
            );
        }

        // -------------------------
        // FULL NAME
        // -------------------------
        if (string.IsNullOrWhiteSpace(Input.FullName))
        {
            ModelState.AddModelError(
                "",
                "Full Name is required"
            );
        }
        else if (Input.FullName.Length > 100)
        {
            ModelState.AddModelError(
                "Input.FullName",
                "Full Name cannot exceed 100 characters."
            );
        }

        // -------------------------
        // EMAIL
        // -------------------------
        if (string.IsNullOrWhiteSpace(Input.Email))
        {
            ModelState.AddModelError(
                "Input.Email",
                "Email is required"
            );
        }
        else if (Input.Email.Length > 100)
        {
            ModelState.AddModelError(
                "Input.Email",
                "Email cannot exceed 100 characters."
            );
        }
        else if (!System.Text.RegularExpressions.Regex.IsMatch(
                    Input.Email,
                    @"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            ModelState.AddModelError(
                "Input.Email",
                "Enter valid email address"
            );
        }

        // -------------------------
        // INDUSTRY
        // -------------------------
        if (string.IsNullOrWhiteSpace(Input.Industry))
        {
            ModelState.AddModelError(
                "",
                "Industry is required"
            );
        }

        // -------------------------
        // BUSINESS TYPE
        // -------------------------
        if (string.IsNullOrWhiteSpace(Input.BusinessType))
        {
            ModelState.AddModelError(
                "",
                "Business Type is required"
            );
        }
        // -------------------------
        // PHONE
        // -------------------------
        if (string.IsNullOrWhiteSpace(Input.Phone))
        {
            ModelState.AddModelError(
                "Input.Phone",
                "Phone number is required"
            );
        }
        else if (string.IsNullOrWhiteSpace(Input.PhoneCountryCode))
        {
            ModelState.AddModelError(
                "Input.Phone",
                "Country code is required"
            );
        }
        else if (string.IsNullOrWhiteSpace(Input.Country))
        {
            ModelState.AddModelError(
                "Input.Phone",
                "Please select a country"
            );
        }
        else
        {
            // Reached only when the phone, the phone country code and the country are all present.
            // PhoneCountryCode is only required to be non-empty; parsing uses Input.Country as the
            // default region. A number typed without '+' is therefore read as national to that
            // country, while a number with '+' carries its own calling code.
            try
            {
                var phoneUtil =
                    PhoneNumbers.PhoneNumberUtil.GetInstance();

                var phone = phoneUtil.Parse(
                    Input.Phone,
                    Input.Country
                );

                // length/basic structure
                if (!phoneUtil.IsPossibleNumber(phone))
                {
                    ModelState.AddModelError(
                        "Input.Phone",
                        "Phone number length is not valid for the selected country."
                    );
                }
                // actual valid phone
                else if (!phoneUtil.IsValidNumber(phone))
                {
                    ModelState.AddModelError(
                        "Input.Phone",
                        "Please enter a valid phone number for the selected country."
                    );
                }
                // country mismatch
                else
                {
                    // A number entered with '+' and another country's calling code can pass both
                    // checks above. It is rejected here because its calling code differs from the
                    // selected country's.
                    var expectedCountryCode =
                        phoneUtil.GetCountryCodeForRegion(Input.Country);

                    if (phone.CountryCode != expectedCountryCode)
                    {
                        ModelState.AddModelError(
                            "Input.Phone",
                            "Phone number does not match the selected country."
                        );
                    }
                }
            }
            catch (PhoneNumbers.NumberParseException)
            {
                ModelState.AddModelError(
                    "Input.Phone",
                    "Please enter a valid phone number for the selected country."
                );
            }
        }
        // -------------------------
        // PASSWORD
        // -------------------------
        if (string.IsNullOrWhiteSpace(Input.Password))
        {
            ModelState.AddModelError(
                "",
                "Password is required"
            );
        }
        else
        {
            // Unlike ResetPassword, these checks neither trim the password nor stop at the first
            // failure. A five-character password therefore gets both the length error and the
            // character-class error, since the regex also needs eight characters.
            if (Input.Password.Length < 8)
            {
                ModelState.AddModelError(
                    "",
                    "Password must be at least 8 characters"
                );
            }

            if (Input.Password.Length > 100)
            {
                ModelState.AddModelError(
                    "Input.Password",
                    "Password cannot exceed 100 characters."
                );
            }

            if (!System.Text.RegularExpressions.Regex.IsMatch(
                Input.Password,
                @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[\W_]).{8,}$"))
            {
                ModelState.AddModelError(
                    "",
                    "Password must contain uppercase, lowercase, number and special character"
                );
            }
        }

        // -------------------------
        // CONFIRM PASSWORD
        // -------------------------
        if (!string.IsNullOrWhiteSpace(Input.ConfirmPassword) &&
            Input.ConfirmPassword.Length > 100)
        {
            ModelState.AddModelError(
                "Input.ConfirmPassword",
                "Confirm Password cannot exceed 100 characters."
            );
        }

        // The comparison is exact, so null and "" count as a mismatch. When both are empty, only
        // "Password is required" is added.
        if (Input.Password != Input.ConfirmPassword)
        {
            ModelState.AddModelError(
                "",
                "Passwords do not match"
            );
        }

        if (!string.IsNullOrWhiteSpace(Input.UEN) &&
            Input.UEN.Length > 30)
        {
            ModelState.AddModelError(
                "Input.UEN",
                "UEN / Registration No cannot exceed 30 characters"
            );
        }

        // -------------------------
        // DESIGNATION
        // -------------------------
        if (!string.IsNullOrWhiteSpace(Input.Designation) &&
            Input.Designation.Length > 50)
        {
            ModelState.AddModelError(
                "Input.Designation",
                "Designation cannot exceed 50 characters."
            );
        }

        // The countries are reloaded before redisplay so the dropdown and phone data are not
        // empty.
        if (!ModelState.IsValid)
        {
            LoadCountries();
            return Page();
        }
        // The GUID string becomes the email-verification token. The same string is escaped into
        // the link that VerifyEmail matches against EmailVerificationToken.
        var verifyToken =
            Guid.NewGuid().ToString();

        long userId;

        try
        {
            userId =
                await _userService.RegisterUser(
                    Input,
                    verifyToken
                );

            // A non-positive id from RegisterUser is treated as failure even though no exception
            // was thrown.
            if (userId <= 0)
            {
                LoadCountries();

                ModelState.AddModelError(
                    "",
                    "Registration failed"
                );

                return Page();
            }

            // The upper bound is exclusive, so the code falls between 100000 and 999999 and always
            // has six digits without a leading zero.
            var phoneOtp =
                RandomNumberGenerator
                    .GetInt32(100000, 1000000)
                    .ToString();

            // Only the uppercase 64-character SHA-256 hex of the code goes to the user service.
            // The plain code is kept in TempData for the next request.
            var phoneOtpHash = Convert.ToHexString(
                SHA256.HashData(
                    Encoding.UTF8.GetBytes(phoneOtp)
                )
            );

            await _userService.CreatePhoneVerificationOtpAsync(userId,phoneOtpHash);
            TempData["DevPhoneOtp"] = phoneOtp;
        }
        catch (Exception ex)
        {
            // Any exception from registration or OTP creation redisplays the form with the
            // exception message as a summary error. If the OTP step is what failed, the user row
            // from RegisterUser already exists.
            LoadCountries();

            ModelState.AddModelError(
                "",
                ex.Message
            );

            return Page();
        }

        // "Local" or "Cloud", matched case-insensitively, picks the base URL. Any other mode, or
        // an empty URL, throws here after the user has already been registered.
        var deploymentMode = _configuration["DeploymentMode"];

        string baseUrl;

        if (string.Equals(deploymentMode, "Local", StringComparison.OrdinalIgnoreCase))
        {
            baseUrl = _configuration["LocalAppUrl"] ?? "";
        }
        else if (string.Equals(deploymentMode, "Cloud", StringComparison.OrdinalIgnoreCase))
        {
            baseUrl = _configuration["AppSettings:BaseUrl"] ?? "";
        }
        else
        {
            throw new InvalidOperationException("Invalid DeploymentMode configuration.");
        }

        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("Verification URL is not configured.");
        }

        // Trimming '/' keeps a base that ends in a slash from producing a double slash before
        // "VerifyEmail".
        var verifyUrl =
            baseUrl.TrimEnd('/') +
            "/VerifyEmail?token=" +
            Uri.EscapeDataString(verifyToken);

        // Fire-and-forget: the redirect does not wait for the email, and failures are only written
        // to the console. The lambda reads Input.Email after the handler has returned.
        _ = Task.Run(async () =>
        {
            try
            {
                await _emailService
                    .SendVerificationEmailAsync(Input.Email, verifyUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine("EMAIL ERROR: " + ex.Message);
            }
        });

        TempData["SuccessMessage"] = "Account created successfully. Please verify your email and phone.";

        // The new userId is passed as a route value to /VerifyPhone.
        return RedirectToPage("/VerifyPhone",new
        {
            userId
        });
    }
}
