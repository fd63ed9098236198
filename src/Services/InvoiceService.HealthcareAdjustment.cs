/*
 * Applies a change in a patient's charge to one open, order-less invoice of that patient's
 * customer, all in one transaction. The patient is resolved to a customer within the company, both
 * amounts are clamped at zero and rounded, and their difference is added to the newest such
 * invoice, whose balance and payment status are then recomputed. It returns false when no customer
 * or open invoice is found, and true when the difference is zero or the update runs; any exception
 * rolls back and is rethrown.
 */
using TalriVan.Models;
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services;

public partial class InvoiceService
{
    public async Task<bool> AdjustHealthcareInvoiceAsync(
        long companyId,
        long patientId,
        decimal oldAmount,
        decimal newAmount,
        long? userId = null)
    {
        using var con = new SqlConnection(_cs);
        await con.OpenAsync();
        using var transaction = con.BeginTransaction();

        try
        {
            var customerId = await con.ExecuteScalarAsync<long?>(@"
SELECT CustomerId
FROM Patients
WHERE
    PatientId = @PatientId
    AND CompanyId = @CompanyId;
", new
            {
                PatientId = patientId,
                CompanyId = companyId
            }, transaction);

            // A missing or non-positive customer ends the call with false; the commit only closes
            // the read-only transaction.
            if (!customerId.HasValue || customerId.Value <= 0)
            {
                await transaction.CommitAsync();
                return false;
            }

            // Negative inputs count as zero, so old -5 and new 10 give a difference of 10, not 15.
            oldAmount = Math.Round(Math.Max(oldAmount, 0m), 2);
            newAmount = Math.Round(Math.Max(newAmount, 0m), 2);

            var difference = Math.Round(newAmount - oldAmount, 2);

            // A zero difference reports success without checking that any open invoice exists.
            if (difference == 0m)
            {
                await transaction.CommitAsync();
                return true;
            }

            // Lock and pick the most recent open healthcare invoice for this customer.
            var candidate = await con.QueryFirstOrDefaultAsync<dynamic>(@"
SELECT TOP 1
    InvoiceId,
    GrandTotal,
    PaidAmount,
    BalanceAmount,
    PaymentStatus
FROM InvoiceHeaders WITH (UPDLOCK, HOLDLOCK)
WHERE
    CompanyId = @CompanyId
    AND CustomerId = @CustomerId
    AND OrderId IS NULL
    AND PaymentStatus IN ('UNPAID', 'PARTIAL')
ORDER BY InvoiceId DESC;
", new
            {
                CompanyId = companyId,
                CustomerId = customerId.Value
            }, transaction);

            if (candidate == null)
            {
                await transaction.CommitAsync();
                return false;
            }

            var currentGrandTotal = Convert.ToDecimal(candidate.GrandTotal);
            var currentPaidAmount = Convert.ToDecimal(candidate.PaidAmount);

            // With total 100 and paid 40, a difference of -30 gives total 70, balance 30 and
            // PARTIAL; a difference of -70 gives 30, which is below the paid 40 and throws.
            var newGrandTotal = Math.Round(currentGrandTotal + difference, 2);
            if (newGrandTotal < 0m) newGrandTotal = 0m;

            if (newGrandTotal < currentPaidAmount)
                throw new InvalidOperationException("The healthcare invoice cannot be reduced below the amount already paid.");

            var newBalanceAmount = Math.Round(newGrandTotal - currentPaidAmount, 2);
            if (newBalanceAmount < 0m) newBalanceAmount = 0m;

            string newPaymentStatus;
            // The zero-total check comes first, so an emptied invoice with nothing paid becomes
            // PAID, not UNPAID.
            if (newGrandTotal <= 0m)
                newPaymentStatus = "PAID";
            else if (currentPaidAmount <= 0m)
                newPaymentStatus = "UNPAID";
            else if (newBalanceAmount <= 0m)
                newPaymentStatus = "PAID";
            else
                newPaymentStatus = "PARTIAL";

            // PaidAmount is left as read; only the total, balance and status change.
            await con.ExecuteAsync(@"
UPDATE InvoiceHeaders
SET
    GrandTotal = @GrandTotal,
    BalanceAmount = @BalanceAmount,
    PaymentStatus = @PaymentStatus,
    UpdatedAt = SYSUTCDATETIME()
WHERE
    InvoiceId = @InvoiceId
    AND CompanyId = @CompanyId;
", new
            {
                InvoiceId = (long)candidate.InvoiceId,
                CompanyId = companyId,
                GrandTotal = newGrandTotal,
                BalanceAmount = newBalanceAmount,
                PaymentStatus = newPaymentStatus
            }, transaction);

            // The UPDLOCK and HOLDLOCK taken by the select last until this commit, so the row
            // cannot change between the read and the update.
            await transaction.CommitAsync();
            return true;
        }
        catch
        {
            // A failing rollback is ignored so that the original exception is the one rethrown.
            try { await transaction.RollbackAsync(); } catch { }
            throw;
        }
    }
}
