/*
 * Contract for sending a text message to a phone number asynchronously.
 */
namespace TalriVan.Services
{
    public interface ISmsService
    {
        Task SendSmsAsync(string phoneNumber, string message);
    }
}
