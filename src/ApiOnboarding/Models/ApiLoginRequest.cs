/*
 * Carries the username and password of a login request; model validation requires both.
 */
using System.ComponentModel.DataAnnotations;

namespace TalriVan.ApiOnboarding.Models
{
    public class ApiLoginRequest
    {
        [Required]
        public string Username { get; set; } = null!;

        [Required]
        public string Password { get; set; } = null!;
    }
}
