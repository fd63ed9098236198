/*
 * A hosted loop that resolves the reminder service in a new scope on each run and logs any
 * failure, so a failed run does not end the loop.
 */
namespace TalriVan.Services;

/// <summary>Runs the subscription reminder batch when the program starts and then once a day.</summary>
public class SubscriptionReminderBatch(IServiceScopeFactory scopes, ILogger<SubscriptionReminderBatch> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromDays(1));
        // The do-while runs the batch once at start-up, before waiting a day for the first tick.
        do
        {
            try
            {
                using var scope = scopes.CreateScope();
                await scope.ServiceProvider.GetRequiredService<SubscriptionReminderService>().ProcessSubscriptionRemindersAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Subscription reminder batch failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
