/*
 * Holds one customer of a company with addresses, terms, credit limit, status and audit ids. The
 * four NotMapped names are display values that EF never writes. They are null unless a query joins
 * Countries, Currencies or Users.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A customer or payer of a company (table Customers); Country holds the country code.</summary>
public class Customer
{
    /// <summary>
    /// Both ids are non-nullable and start at zero. A new object needs CompanyId set before it is
    /// saved.
    /// </summary>
    public long CustomerId { get; set; }
    public long CompanyId { get; set; }
    public string CustomerCode { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string? CustomerType { get; set; }
    public string? ContactPerson { get; set; }
    public string? UEN { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? BillingAddress { get; set; }
    public string? ShippingAddress { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? PostalCode { get; set; }
    public string? Currency { get; set; }
    public string? PaymentTerms { get; set; }
    /// <summary>
    /// Null means no limit was recorded, which is a different value from a limit of zero.
    /// </summary>
    public decimal? CreditLimit { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// CreatedAt is non-nullable, so an unset value stays DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public long? CreatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public long? UpdatedBy { get; set; }

    // Read from joined rows (Countries, Currencies, Users).
    [NotMapped] public string? CountryName { get; set; }
    [NotMapped] public string? CurrencyName { get; set; }
    [NotMapped] public string? CreatedByName { get; set; }
    [NotMapped] public string? UpdatedByName { get; set; }
}
