/*
 * Razor page model for editing a raw material: GET loads the record by id into the bound
 * RawMaterial, and POST reloads the stored record and copies only the reorder level, description
 * and active flag onto it. It also stamps the modifying customer id and saves through the raw
 * material service. After saving, it writes a workflow log entry holding JSON snapshots of the
 * record before and after the change.
 */
using TalriVan.Account;
using TalriVan.Config;
using TalriVan.Data;
using TalriVan.Model;
using TalriVan.Model.Manufacturing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Security.Claims;
using System.Text.Json;

namespace TalriVan.Pages.Manufacturing.RawMaterials
{
    public class EditModel : PageModel
    {
        private readonly raw_material.Service Service;
        private readonly RawMaterialOptions Options;

        public workflow_log.Service WorkflowLogger { get; }

        public EditModel(raw_material.Service service,
             workflow_log.Service workflowLogger,
            RawMaterialOptions options)
        {
            Service = service;
            WorkflowLogger = workflowLogger;
            Options = options;
        }

        /// <summary>
        /// On POST, only RawMaterialId, ReorderLevel, Description and IsActive are read from this
        /// bound object.
        /// </summary>
        [BindProperty]
        public RawMaterial RawMaterial { get; set; } = null!;

        public string? ErrorMessage { get; set; }

        public async Task<IActionResult> OnGetAsync(long id)
        {
            try
            {
                RawMaterial =
                    await Service.GetAsync(id);

                return Page();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;

                return RedirectToPage("./Index");
            }
        }

        public async Task<IActionResult> OnPostAsync()
        {
            try
            {
                // customerId starts at 11 and is replaced by the CustomerId claim when present; a
                // non-numeric claim makes int.Parse throw, which redisplays the page with the
                // exception message.
                int customerId = 11;

                var customerIdClaim =
                    User.FindFirst("CustomerId");

                if (customerIdClaim != null)
                {
                    customerId =
                        int.Parse(customerIdClaim.Value);
                }

                // Starting from the stored record keeps every field the form does not edit at its
                // saved value.
                RawMaterial existing = await Service.GetAsync(RawMaterial.RawMaterialId);

                // The old snapshot must be taken before the assignments below, because they change
                // existing in place.
                string oldValue = JsonSerializer.Serialize(existing);

                existing.ReorderLevel = RawMaterial.ReorderLevel;
                existing.Description = RawMaterial.Description;
                existing.IsActive = RawMaterial.IsActive;
                existing.ModifiedByCustomerId = customerId;

                await Service.UpdateAsync(existing);

                // Serialized after UpdateAsync, so the new snapshot shows the object as it was
                // passed to the save.
                string newValue = JsonSerializer.Serialize(existing);

                WorkflowLogger.WriteLog(
                  workflow_log.Module.RAW_MATERIAL,
                  RawMaterial.RawMaterialId.ToString(),
                  RawMaterial.RawMaterialId,
                  workflow_log.TransactionTypes.UPDATED.ToString(),
                  oldValue,
                  newValue,
                  customerId);

                TempData["SuccessMessage"] =
                    "Raw Material Updated Successfully";
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;

                return Page();
            }

            // Reached only when nothing threw; TempData carries the success message across the
            // redirect.
            return RedirectToPage("./Index");
        }
    }
}
