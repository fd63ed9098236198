/*
 * Implements the SMS interface by writing the target number and message text to the console.
 */
using Microsoft.Extensions.Configuration;

namespace TalriVan.Services;

public class SmsService : ISmsService
{
    private readonly IConfiguration _configuration;

    public SmsService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public async Task SendSmsAsync(string phoneNumber, string message)
    {
        // Dummy SMS logging (no actual sending)
        Console.WriteLine("SMS TO: " + phoneNumber);
        Console.WriteLine("MESSAGE: " + message);

        // Returns an already completed task, so callers can await the method.
        await Task.CompletedTask;
    }
}
