/*
 * Creates a patient record from a posted form, limited to billing customers the session user can
 * access. GET pre-selects a customer from the user's clinic profile and fills the dropdowns. POST
 * rebuilds the same customer list from the session, validates the bound Patient, and checks the
 * chosen customer against that list. It then assigns a generated patient number, saves the patient
 * and redirects to Edit with the new id. The session "UserName" value drives both the customer
 * list and CreatedBy.
 */
using TalriVan.Models;
using TalriVan.Services;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc.Rendering;

using System.Data;

namespace TalriVan.Pages.Healthcare.Patients;

/// <summary>
/// Create Patient PageModel.
/// Handles:
/// - Creating a new patient record.
/// - Generating unique PatientNumber.
/// - Validating required fields.
/// - Redirect to Edit page after successful creation.
/// </summary>
public partial class CreateModel : PageModel
{
    [BindProperty]
    public Patient Patient { get; set; } = new();

    /// <summary>
    /// Billing customer dropdown items.
    /// </summary>
    public List<SelectListItem> Customers { get; set; } = new();

    /// <summary>
    /// Country dropdown items.
    /// </summary>
    public List<SelectListItem> Countries { get; set; } = new();
    /// <summary>
    /// Builds the customer options from the session user's accessible customers, keyed by the
    /// customer id as a string; the country list is fixed.
    /// </summary>
    public void LoadDropdowns()
    {
        var currentUser =
            HttpContext.Session.GetString("UserName");

        // With no user in session, both lists stay as they were, so on POST every customer fails
        // the access check.
        if (string.IsNullOrWhiteSpace(currentUser))
            return;

        var customers =
            _settingsService.GetAccessibleCustomers(currentUser);

        Customers = customers
            .Select(c => new SelectListItem
            {
                Value = c.Id.ToString(),
                Text = c.Name
            })
            .ToList();

        Countries  = new List<SelectListItem>
        {

            new SelectListItem
            {
                Value = "IN",
                Text = "INDIA"
            },

            new SelectListItem
            {
                Value = "DE",
                Text = "GERMANY",
            },
            new SelectListItem
            {
                Value = "FR",
                Text = "FRANCE",
            },
            new SelectListItem
            {
                Value = "PT",
                Text = "PORTUGAL",
            },
            new SelectListItem
            {
                Value = "NL",
                Text = "NETHERLANDS",
            },
            new SelectListItem
            {
                Value = "IT",
                Text = "ITALY",
            },
            new SelectListItem
            {
                Value = "ES",
                Text = "SPAIN",
            },
            new SelectListItem
            {
                Value = "US",
                Text = "USA",
            }
        };
    }
    public void OnGet()
    {
        var userName =
            HttpContext.Session.GetString("UserName");

        var profile =
            _settingsService.GetClinicProfileByUser(userName);

        // Only a positive profile id pre-selects the billing customer; otherwise CustomerId keeps
        // its default.
        if (profile.ProfileId > 0)
        {
            Patient.CustomerId = profile.ProfileId;
        }
        LoadDropdowns();
    }

    public IActionResult OnPostAsync()
    {
        // Must run before IsAccessibleCustomer, which checks against the Customers list filled
        // here.
        LoadDropdowns();

        // Set before validation so the validated model already carries the creator.
        Patient.CreatedBy =
            HttpContext.Session.GetString("UserName");
        // Clear inherited model validation errors only
        // This does NOT remove client-side jQuery validation.
        ModelState.Clear();

        // Validate the patient model
        if (!TryValidateModel(Patient, nameof(Patient)))
        {

            LoadDropdowns();

            return Page();
        }

        // Billing customer must be one the user can access
        if (!IsAccessibleCustomer(Patient.CustomerId.ToString()))
        {
            ModelState.AddModelError(
                "Patient.CustomerId",
                "Please select a valid billing customer.");

            return Page();
        }


        // =====================================================
        // GENERATE PATIENT NUMBER
        // =====================================================

        Patient.PatientNumber =
            _patientService.GeneratePatientNumber();

        // The id returned by the save becomes the route value for the Edit redirect.
        int newPatientId =
            _patientService.AddPatient(Patient);

        // TempData keeps this message across the redirect so Edit can show it.
        TempData["Success"] =
            "Patient created successfully.";

        return RedirectToPage(
            "./Edit",
            new
            {
                id = newPatientId
            });
    }

    /// <summary>
    /// Returns false for null or empty input and for any id not among the loaded options.
    /// </summary>
    private bool IsAccessibleCustomer(string? customerId)
    {
        return !string.IsNullOrEmpty(customerId)
            && Customers.Any(c => c.Value == customerId);
    }

    private IActionResult RedirectToEditUnused(int newPatientId)
    {

       

        return RedirectToPage(
            "./Edit",
            new
            {
                id = newPatientId
            });
    }
}
