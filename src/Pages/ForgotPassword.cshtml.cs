/*
 * Handles a password-reset request. On post, it checks the entered address and turns the trimmed,
 * lower-cased address into a protected token that is valid for one hour. It builds a link under
 * the configured base URL and mails that link over SMTP using settings from configuration. Success
 * or error text goes into TempData, and the same page is shown again.
 */
#nullable disable

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Net;
using System.Net.Mail;

namespace TalriVan.Pages;

[AllowAnonymous]
public class ForgotPasswordModel : PageModel
{
    private readonly IConfiguration _config;
    private readonly IDataProtectionProvider _dataProtectionProvider;

    public ForgotPasswordModel(IConfiguration config, IDataProtectionProvider dataProtectionProvider)
    {
        _config = config;
        _dataProtectionProvider = dataProtectionProvider;
    }

    [BindProperty]
    public string Email { get; set; } = "";

    public void OnGet()
    {
    }

    public IActionResult OnPost()
    {
        // Blank or whitespace-only input stops here, before any token or mail is made.
        if (string.IsNullOrWhiteSpace(Email))
        {
            TempData["Error"] = "Please enter your email.";
            return Page();
        }

        try
        {
            var baseUrl = _config["AppSettings:BaseUrl"];

            var token = _dataProtectionProvider.CreateProtector("ResetPassword").ToTimeLimitedDataProtector()
                .Protect(Email.Trim().ToLower(), TimeSpan.FromHours(1));

            // Escaping keeps token characters such as '+' or '/' from breaking the query string.
            var resetLink = baseUrl + "/ResetPassword?token=" + Uri.EscapeDataString(token);

            var smtpServer = _config["EmailSettings:SmtpServer"];
            // A missing Port setting converts to 0, and a non-numeric one throws into the catch.
            var port = Convert.ToInt32(_config["EmailSettings:Port"]);
            var senderEmail = _config["EmailSettings:SenderEmail"];
            var senderName = _config["EmailSettings:SenderName"];
            var password = _config["EmailSettings:Password"];

            MailMessage mail = new MailMessage();

         mail.From = new MailAddress(senderEmail, senderName);
            // The recipient is added as typed, not trimmed like the token payload.
            mail.To.Add(Email);

            mail.Subject = "Reset Your Password";

            mail.Body =
"Hello,\r\n\r\n" +

"Click the link below to reset your password:\r\n\r\n" +

resetLink + "\r\n\r\n" +

"If you did not request this,\r\n" +
"please ignore this email.\r\n\r\n" +

"Sylevo Solutions";

            mail.IsBodyHtml = false;

            using SmtpClient smtp = new SmtpClient(smtpServer);
            smtp.Port = port;
            smtp.Credentials =
                new NetworkCredential(senderEmail, password);

            smtp.EnableSsl = true;

            smtp.Send(mail);

            TempData["Message"] =
                "Password reset link sent successfully.";
        }
        catch (Exception ex)
        {
            // Any failure while building or sending shows the exception message on the page
            // instead of propagating.
            TempData["Error"] =
                "Email sending failed: " + ex.Message;
        }

        return Page();
    }
}
