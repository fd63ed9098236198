/*
 * Sends subscription expiry reminder emails to companies and records every attempt in the reminder
 * log. A single async method loads active subscriptions that have an end date, then looks up each
 * one's company and plan. It works out how many whole days are left and, from the plan name,
 * whether a reminder is due today. Reminders already logged as successful are skipped. It then
 * builds an HTML email, sends it, and saves a ReminderLog row marked as a success or a failure.
 * The ReminderLogs table is the state shared between runs, and it is what stops a delivered
 * reminder from being sent again.
 */
using TalriVan.Data;
using TalriVan.Models;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Services;

public class SubscriptionReminderService
{
    private readonly ApplicationDbContext _context;
    private readonly EmailService _emailService;
    public SubscriptionReminderService(
    ApplicationDbContext context,
    EmailService emailService)
    {
        _context = context;
        _emailService = emailService;
    }

    /// <summary>
    /// Each subscription gets at most one email per call, because only one reminder type is chosen
    /// for it.
    /// </summary>
    public async Task ProcessSubscriptionRemindersAsync()
    {
        // The time of day is dropped so that the subtraction below counts calendar days in UTC.
        var today = DateTime.UtcNow.Date;

        // ToListAsync reads every match into memory, so the reader is closed before the
        // per-subscription queries below run on the same context.
        var subscriptions =
            await _context.CompanySubscriptions
            .Where(x =>
                x.SubscriptionStatus == "ACTIVE" &&
                x.EndDate != null)
            .ToListAsync();

        foreach (var subscription in subscriptions)
        {
            var company =
                await _context.Companies
                .FirstOrDefaultAsync(c =>
                    c.CompanyId == subscription.CompanyId);

            // A company that is missing or has no email address is skipped without writing a log
            // row, so it is checked again on every run.
            if (company == null ||
                string.IsNullOrWhiteSpace(company.Email))
                continue;

            var plan =
                await _context.SubscriptionPlans
                .FirstOrDefaultAsync(p =>
                    p.PlanId == subscription.PlanId);

            if (plan == null)
                continue;

            // EndDate.Value cannot be null here, because the query above excluded null end dates.
            var expiryDate =
                subscription.EndDate.Value.Date;

            // Both values are midnight dates, so Days is a whole number; for example, an expiry on
            // the 10th seen on the 3rd gives 7. The value turns negative once the end date has
            // passed.
            var remainingDays =
                (expiryDate - today).Days;

            // An empty value means no reminder is due today; such subscriptions are skipped
            // further down.
            var reminderType = "";

            // Upper-casing makes the plan-name match case-insensitive. The branches are tested in
            // order, so a name containing both MONTH and YEAR is treated as monthly. A name
            // matching none of the three can only reach the EXPIRED case.
            var planName =
                plan.PlanName.ToUpper();

            // ============================================================
            // MONTHLY PLAN
            // ============================================================

            if (planName.Contains("MONTH"))
            {
                // Only exact day counts trigger a reminder, so a run that misses day 3 does not
                // send that reminder on a later day.
                if (remainingDays == 7)
                    reminderType = "EXPIRY_7";

                else if (remainingDays == 3)
                    reminderType = "EXPIRY_3";

                else if (remainingDays == 1)
                    reminderType = "EXPIRY_1";
            }

            // ============================================================
            // YEARLY PLAN
            // ============================================================

            else if (planName.Contains("YEAR"))
            {
                // Yearly plans use the 30, 15, 7 and 1 day marks; EXPIRY_7 and EXPIRY_1 share
                // their names with the monthly reminders.
                if (remainingDays == 30)
                    reminderType = "EXPIRY_30";

                else if (remainingDays == 15)
                    reminderType = "EXPIRY_15";

                else if (remainingDays == 7)
                    reminderType = "EXPIRY_7";

                else if (remainingDays == 1)
                    reminderType = "EXPIRY_1";
            }

            // ============================================================
            // TRIAL PLAN
            // ============================================================

            else if (planName.Contains("TRIAL"))
            {
                // Trial plans have a single reminder, three days before the end.
                if (remainingDays == 3)
                    reminderType = "TRIAL_EXPIRY_3";
            }

            // ============================================================
            // EXPIRED
            // ============================================================

            if (remainingDays < 0)
                reminderType = "EXPIRED";

            // ============================================================
            // DUPLICATE PROTECTION
            // ============================================================

            if (string.IsNullOrWhiteSpace(reminderType))
                continue;

            // Only successful log rows count here. A failed attempt is retried on a later run
            // while the same type is still due. EXPIRED applies on every day after the end date,
            // so this check limits it to one successful email per subscription.
            var alreadySent =
                await _context.ReminderLogs
                .AnyAsync(x =>
                    x.EntityId == subscription.SubscriptionId &&
                    x.EntityType == "SUBSCRIPTION" &&
                    x.ReminderType == reminderType &&
                    x.IsSuccess == true);

            if (alreadySent)
                continue;

            // ============================================================
            // SUBJECT
            // ============================================================

            string subject = "";

            // The subject follows the chosen type; any other type falls through to the day-count
            // subject.
            if (reminderType == "EXPIRED")
            {
                subject =
                    "Your Subscription Has Expired";
            }
            else if (reminderType == "TRIAL_EXPIRY_3")
            {
                subject =
                    "Your Trial Plan Expires Soon";
            }
            else
            {
                // This uses the real remaining days; for example, EXPIRY_7 becomes "Your
                // Subscription Expires in 7 Day(s)".
                subject =
                    $"Your Subscription Expires in {remainingDays} Day(s)";
            }

            // ============================================================
            // EMAIL BODY
            // ============================================================

            var remainingText =
                reminderType == "EXPIRED"
                ? "Expired"
                : remainingDays.ToString();

            // The date shown is the UTC expiry date, and the days-remaining field reads "Expired"
            // for expired subscriptions.
            var body = $@"
<div style='font-family:Arial;padding:20px;'>

    <h2>Subscription Reminder</h2>

    <p>
        Dear {company.CompanyName},
    </p>

    <p>
        Your subscription plan
        <b>{plan.PlanName}</b>
        will expire on
        <b>{expiryDate:dd MMM yyyy}</b>.
    </p>

    <p>
        Plan Type:
        <b>{plan.PlanName}</b>
    </p>

    <p>
        Days Remaining:
        <b>{remainingText}</b>
    </p>

    <p>
        Please renew your subscription
        to avoid service interruption.
    </p>

    <br/>

    <p>
        Best regards,<br/>
        Sylevo Admin
    </p>

</div>";

            // ============================================================
            // SEND EMAIL
            // ============================================================

            try
            {
                // If sending throws, no success row is added and the catch block records a failure
                // instead.
                await _emailService
                    .SendReminderEmailAsync(
                        company.Email,
                        subject,
                        body);

                _context.ReminderLogs.Add(
                    new ReminderLog
                    {
                        EntityId =
                            subscription.SubscriptionId,

                        EntityType =
                            "SUBSCRIPTION",

                        ReminderType =
                            reminderType,

                        SentDate =
                            DateTime.UtcNow,

                        EmailTo =
                            company.Email,

                        IsSuccess = true,

                        Status = "SUCCESS"
                    });

                // Saving right after each send keeps earlier log rows if a later subscription
                // fails.
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // Catching the exception lets the loop go on with the next subscription; the full
                // exception text is also stored in the failed row.
                Console.WriteLine(ex.ToString());

                _context.ReminderLogs.Add(
                    new ReminderLog
                    {
                        EntityId =
                            subscription.SubscriptionId,

                        EntityType =
                            "SUBSCRIPTION",

                        ReminderType =
                            reminderType,

                        SentDate =
                            DateTime.UtcNow,

                        EmailTo =
                            company.Email,

                        IsSuccess = false,

                        Status = "FAILED",

                        ErrorMessage =
                            ex.ToString()
                    });

                // A FAILED row does not block later runs, since the duplicate check only counts
                // rows with IsSuccess set.
                await _context.SaveChangesAsync();
            }
        }
    }
}
