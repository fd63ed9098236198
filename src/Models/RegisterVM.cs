/*
 * Carries the sign-up form's values for a new company and its first admin. Every field is a string
 * that starts empty. Password and ConfirmPassword are plain strings, and this class neither
 * compares nor hashes them.
 */
namespace TalriVan.Models;

/// <summary>The sign-up form: a company and its first admin.</summary>
public class RegisterVM
{
    public string CustomerType { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string UEN { get; set; } = "";
    public string Country { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Industry { get; set; } = "";
    public string BusinessType { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>
    /// Held apart from Phone, so the full number exists only where the two are combined.
    /// </summary>
    public string PhoneCountryCode { get; set; } = "";
    public string Password { get; set; } = "";
    public string ConfirmPassword { get; set; } = "";
    public string Designation { get; set; } = "";
    public string AddressLine1 { get; set; } = "";
    public string AddressLine2 { get; set; } = "";
    public string Pincode { get; set; } = "";
}
