using System.ComponentModel.DataAnnotations;

namespace TalriVan.ApiOnboarding.Models
{
    /// <summary>
    /// Machine API input model
    /// </summary>
    public class ApiMachineDto
    {

        // =====================================================
        // REQUIRED FIELDS
        // =====================================================

        /// <summary>
        /// Unique machine code
        /// Example:
        /// M12345
        /// </summary>
        [Required(ErrorMessage = "Machine code is required")]
        [StringLength(
            50,
            ErrorMessage = "Machine code cannot exceed 50 characters")]
        public string machineCode { get; set; } = null!;


        /// <summary>
        /// Machine name
        /// Example:
        /// CNC LATHE
        /// </summary>
        [Required(ErrorMessage = "Machine name is required")]
        [StringLength(
            200,
            ErrorMessage = "Machine name cannot exceed 200 characters")]
        public string machineName { get; set; } = null!;


        // =====================================================
        // OPTIONAL FIELDS
        // =====================================================

        /// <summary>
        /// Machine type
        /// Example:
        /// CNC
        /// MANUAL
        /// HYDRAULIC
        /// </summary>
        [StringLength(
            100,
            ErrorMessage = "Machine type cannot exceed 100 characters")]
        public string? machineType { get; set; }


        /// <summary>
        /// Physical location of machine
        /// Example:
        /// BANGALORE
        /// </summary>
        [StringLength(
            200,
            ErrorMessage = "Location cannot exceed 200 characters")]
        public string? location { get; set; }


        /// <summary>
        /// Production line
        /// Example:
        /// LINE-1
        /// </summary>
        [StringLength(
            100,
            ErrorMessage = "Production line cannot exceed 100 characters")]
        public string? productionLine { get; set; }


        /// <summary>
        /// Machine capacity
        /// Example:
        /// 100
        /// </summary>
        [Range(
            0,
            int.MaxValue,
            ErrorMessage = "Capacity must be greater than or equal to 0")]
        public int? capacity { get; set; }


        /// <summary>
        /// Capacity unit
        /// Example:
        /// UNITS
        /// KG
        /// HOURS
        /// </summary>
        [StringLength(
            50,
            ErrorMessage = "Capacity UOM cannot exceed 50 characters")]
        public string? capacityUOM { get; set; }


        /// <summary>
        /// Active flag
        /// </summary>
        public bool? isActive { get; set; }
    }
}
