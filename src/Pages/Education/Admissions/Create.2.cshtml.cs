/*
 * Handles the student-creation page: GET does nothing extra, while POST adjusts the posted contact
 * number and then hands creation to shared base-class logic with fixed success and failure
 * messages.
 */
using TalriVan.Helpers;
using TalriVan.Pages.Education.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Education.Admissions;

public class CreateModel : EducationPageModel
{
    public void OnGet()
    {
    }

    public IActionResult OnPost()
    {
        // Runs before HandleCreateCore, so the create step sees the adjusted contact number.
        ApplyMobileNormalizationFromRequest("Input.ContactNumber");

        // BuildCreateAction gets an empty list here.
        return HandleCreateCore(
            BuildCreateAction(new List<string>()),
            "Student created successfully.",
            "Failed to create student.");
    }
}
