/*
 * Razor page model for editing one finished-good record. GET loads the record by id and copies its
 * fields into the bound DTO for the form. POST checks model state, reloads the stored record, and
 * validates the posted quantities against that record's planned quantity. It then passes the
 * editable fields and the current user id to the service, logs the edit, and redirects to Index.
 * An InvalidOperationException from either step keeps the user on the page with its message.
 */
using TalriVan.Domain.Interfaces.Manufacturing;
using TalriVan.Pages.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Security.Claims;

namespace TalriVan.Pages.Manufacturing.FinishedGoods
{
    public class EditModel : BasePageModel
    {
        private readonly IFinishedGoodService _service;
        private readonly IFinishedGoodListService _listService;

        public EditModel(IFinishedGoodService service, IFinishedGoodListService listService)
        {
            _service = service;
            _listService = listService;
        }

        /// <summary>
        /// Bound from the form on POST only. GET fills it so the form renders with current values.
        /// </summary>
        [BindProperty]
        public FinishedGoodDto FinishedGood { get; set; } = default!;

        public string? ErrorMessage { get; set; }

        public async Task<IActionResult> OnGetAsync(long id)
        {
            var entity = await _service.GetFinishedGoodByIdAsync(id);
            if (entity == null) return NotFound();

            // Copies read-only details for display too, but POST sends only Status, quantities,
            // ReceiptDate and Description to the update.
            FinishedGood = new FinishedGoodDto
            {
                FinishedGoodId = entity.FinishedGoodId,
                FinishedGoodCode = entity.FinishedGoodCode,
                Status = entity.Status,
                WorkOrderId = entity.WorkOrderId,
                WorkOrderCode = entity.WorkOrderCode,
                ProductItemId = entity.ProductItemId,
                ProductName = entity.ProductName,
                ProductSKU = entity.ProductSKU,
                PlannedQuantity = entity.PlannedQuantity,
                UOM = entity.UOM,
                ProducedQuantity = entity.ProducedQuantity,
                RejectedQuantity = entity.RejectedQuantity,
                ReceiptDate = entity.ReceiptDate,
                Description = entity.Description,
            };

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (!ModelState.IsValid)
            {
                ErrorMessage = "Please correct the errors in the form.";
                return Page();
            }

            var existing = await _service.GetFinishedGoodByIdAsync(FinishedGood.FinishedGoodId);
            if (existing == null) return NotFound();

            // Planned quantity comes from the stored record, so a posted PlannedQuantity never
            // changes the limit.
            var planned = existing.PlannedQuantity;
            // With planned 100, produced 70 and rejected 40 each pass alone, but their sum of 110
            // fails. Produced 60 with rejected 40 passes.
            if (FinishedGood.ProducedQuantity < 0 ||
                FinishedGood.RejectedQuantity < 0 ||
                FinishedGood.ProducedQuantity > planned ||
                FinishedGood.RejectedQuantity > planned ||
                FinishedGood.ProducedQuantity + FinishedGood.RejectedQuantity > planned)
            {
                ErrorMessage = "Produced and rejected quantities must not be negative and together must not exceed the planned quantity.";
                return Page();
            }

            try
            {
                await _service.UpdateFinishedGoodAsync(
                    FinishedGood.FinishedGoodId,
                    FinishedGood.Status,
                    FinishedGood.ProducedQuantity,
                    FinishedGood.RejectedQuantity,
                    FinishedGood.ReceiptDate,
                    FinishedGood.Description,
                    GetCurrentUserId()
                );
                // Runs only after the update returns without throwing. The message uses the posted
                // code and values.
                UserActivityLogger.LogActivity(
                    GetCurrentUserId(),
                    UserActivityLogger.ActivityTypes.Edit,
                    UserActivityLogger.EntityTypes.FinishedGood,
                    $"Updated finished good {FinishedGood.FinishedGoodCode} — Status: {FinishedGood.Status}, Produced: {FinishedGood.ProducedQuantity}, Rejected: {FinishedGood.RejectedQuantity}."
                );
            }
            catch (InvalidOperationException ex)
            {
                ErrorMessage = ex.Message;
                return Page();
            }

            // Redirecting after a successful post keeps a browser refresh from resubmitting the
            // form.
            return RedirectToPage("Index");
        }
    }
}
