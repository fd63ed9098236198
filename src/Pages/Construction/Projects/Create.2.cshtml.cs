/*
 * Creates a construction project record for a signed-in user. GET shows a suggested number built
 * from company preferences. POST stamps client and user from the company context, binds only the
 * listed editable fields, issues a new number, saves, and redirects to the dashboard.
 */
using TalriVan.Data;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Construction.Projects;

[Authorize]
public class CreateModel : PageModel
{
    private readonly CompanyDbContext _context;
    private readonly IProjectNumberService _projectNumbers;
    private readonly ICompanyPreferenceService _preferences;
    private readonly ICompanyContext _companyContext;

    public CreateModel(
        CompanyDbContext context,
        IProjectNumberService projectNumbers,
        ICompanyPreferenceService preferences,
        ICompanyContext companyContext)
    {
        _context = context;
        _projectNumbers = projectNumbers;
        _preferences = preferences;
        _companyContext = companyContext;
    }

    [BindProperty]
    public Project Input { get; set; } = new();

    public async Task<IActionResult> OnGetAsync()
    {
        var fields = await _preferences.GetAsync();
        // Shown for display only; the post generates its own number, so the saved one can differ.
        Input.ProjectNumber = _projectNumbers.Next(fields);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // [BindProperty] has already bound every Project field from the post, so Input is reset and
        // ownership is set here from the company context, discarding anything posted.
        Input = new Project();
        Input.ClientId = _companyContext.ClientId;
        // Assumes a user id is present; the null-forgiving operator only silences the compiler
        // warning.
        Input.CreatedUserId = _companyContext.UserId!.Value;

        // Only these six properties are read from the form under the "Input" prefix, and their
        // validation errors land in ModelState.
        await TryUpdateModelAsync(
            Input,
            nameof(Input),
            p => p.Status,
            p => p.ProjectName,
            p => p.Description,
            p => p.StartDate,
            p => p.EndDate,
            p => p.Value);

        // Returning here leaves ProjectNumber unset, so the redisplayed form shows no number.
        if (!ModelState.IsValid)
            return Page();

        /*
         * Number generated server-side — never trust the form.
         */
        var fields = await _preferences.GetAsync();

        Input.ProjectNumber = _projectNumbers.Next(fields);

        _context.Projects.Add(Input);

        try
        {
            await _context.SaveChangesAsync();
        }
        catch (DbUpdateException ex) when (GuidClientInsertError.TryHandle(ex, this))
        {
            // Reached only when TryHandle accepts the error; any other DbUpdateException
            // propagates.
            return Page();
        }

        return RedirectToPage("/Home/Dashboard");
    }
}
