/*
 * Sends HTML mail over SMTP, reading server, port, sender and login settings from the
 * EmailSettings section on every send. SendEmailAsync does the sending, and the verification and
 * reminder methods only supply a subject and body and delegate to it. Each send creates and
 * disposes its own client and message, so nothing is shared between calls.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Net.Mail;

namespace TalriVan.Services
{

    public class EmailService
    {

        private readonly IConfiguration _config;

        public EmailService(
            IConfiguration config
            )
        {

            _config = config;

        }

        public async Task SendEmailAsync(
            string toEmail,
            string subject,
            string body,
            byte[]? attachment = null,
            string? fileName = null
            )
        {

            var section =
                _config.GetSection("EmailSettings");

            string smtpServer =
                section["SmtpServer"]!;

            // int.Parse throws on a missing or non-numeric Port before any connection is
            // attempted.
            int port =
                int.Parse(section["Port"]!);

            string senderEmail =
                section["SenderEmail"]!;

            string senderName =
                section["SenderName"]!;

            string username =
                section["Username"]!;

            string password =
                section["Password"]!;

            // SSL is on and default credentials are off, so the configured username and password
            // are what the server receives.
            using var smtp =
                new SmtpClient(smtpServer, port)
                {

                    Credentials =
                        new NetworkCredential(
                            username,
                            password
                        ),

                    EnableSsl = true,

                    UseDefaultCredentials = false,

                    DeliveryMethod =
                        SmtpDeliveryMethod.Network

                };

            // IsBodyHtml is set, so every body passed in, reminder text included, is rendered as
            // HTML.
            using var message =
                new MailMessage
                {

                    From =
                        new MailAddress(
                            senderEmail,
                            senderName
                        ),

                    Subject = subject,

                    Body = body,

                    IsBodyHtml = true

                };

            // MailAddress throws on a null, empty or malformed toEmail before anything is sent.
            message.To.Add(
                new MailAddress(toEmail)
            );

            // The attachment is added only when both bytes and a file name are given. It is always
            // labelled as a PDF, whatever the bytes are.
            if (
                attachment != null &&
                attachment.Length > 0 &&
                !string.IsNullOrWhiteSpace(fileName)
            )
            {

                // The stream wraps the array and is disposed along with the message by its using.
                message.Attachments.Add(

                    new Attachment(

                        new MemoryStream(attachment),

                        fileName,

                        "application/pdf"

                    )

                );

            }

            try
            {

                await smtp.SendMailAsync(message);

            }
            catch (Exception ex)
            {

                // Any send failure reaches the caller as a plain Exception whose message starts
                // with this prefix.
                throw new Exception(
                    "Email sending failed: " + ex.Message
                );

            }

        }

        public async Task SendVerificationEmailAsync(
            string toEmail,
            string verifyUrl
            )
        {

            // Builds a fixed HTML body around the link and sends it with no attachment.
            string body = $@"
<div style='font-family:Arial;padding:20px;'>

    <h2>Welcome to Sylevo</h2>

    <p>
        Thank you for creating your account.
    </p>

    <p>
        Please verify your email address by clicking below:
    </p>

    <p>
        <a href='{verifyUrl}'
           style='background:#2563eb;
                  color:white;
                  padding:12px 20px;
                  text-decoration:none;
                  border-radius:6px;'>
            Verify Email
        </a>
    </p>

    <p>
        If you did not create this account,
        please ignore this email.
    </p>

</div>";

            await SendEmailAsync(
                toEmail,
                "Verify your Sylevo account",
                body
            );

        }

        /// <summary>
        /// Passes the body straight through, so it is sent as HTML with no attachment.
        /// </summary>
        public async Task SendReminderEmailAsync(
            string toEmail,
            string subject,
            string body
            )
        {

            await SendEmailAsync(
                toEmail,
                subject,
                body
            );

        }

    }

}
