/*
 * Two required fields bound from the login form; both default to empty strings.
 */
using System.ComponentModel.DataAnnotations;

namespace TalriVan.ViewModels;

/// <summary>The login form.</summary>
public class LoginVM
{
    [Required] public string Email { get; set; } = "";
    [Required] public string Password { get; set; } = "";
}
