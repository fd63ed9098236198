/*
 * Part of the work order edit page model: keeps a list of production order options, each pairing
 * an order's code with its product, optional line and BOM, requested quantity and unit.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TalriVan.Pages.Manufacturing.WorkOrders;

public partial class EditModel : PageModel
{
    #region Properties

    /// <summary>
    /// Initialised empty, so it is never null before being filled.
    /// </summary>
    public List<ProductionOrderOption>
        ProductionOrders
    { get; set; } =
            [];

    #endregion


    public class ProductionOrderOption
    {
        public int ProductionOrderId { get; set; }

        public string ProductionOrderCode { get; set; } = "";

        // PRODUCTION PRODUCT

        public long ProductItemId { get; set; }

        public string ProductCode { get; set; } = "";

        public string ProductName { get; set; } = "";

        public string? ProductSKU { get; set; }

        // PRODUCTION LINE

        public int? ProductionLineId { get; set; }

        public string? ProductionLineName { get; set; }

        // BOM

        public int? BOMId { get; set; }

        public string? BOMCode { get; set; }

        /// <summary>
        /// BOM fields are nullable, so an option may have no BOM.
        /// </summary>
        public string? BOMVersion { get; set; }

        // PLANNED QUANTITY

        public decimal RequestedQuantity { get; set; }

        // UOM

        public string UOM { get; set; } = "";

    }
}
