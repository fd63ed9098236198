/*
 * Holds one supplier of a company with contact, tax, address, terms, currency, notes, status, a
 * soft-delete flag and audit fields. It has no Table or Key attribute, so EF maps it by convention
 * to the Suppliers table with SupplierId as the key. CountryName is left out of the EF model and
 * is filled only by queries.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A supplier of a company (table Suppliers); CountryCode holds the country code.</summary>
public class Supplier
{
    public long SupplierId { get; set; }
    public long CompanyId { get; set; }
    public string SupplierCode { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public string? ContactPerson { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Website { get; set; }
    public string? TaxNumber { get; set; }
    public string? BillingAddress { get; set; }
    public string? ShippingAddress { get; set; }
    public string? City { get; set; }
    public string? CountryCode { get; set; }
    public string? PostalCode { get; set; }
    public string? PaymentTerms { get; set; }
    /// <summary>
    /// Null means no limit was recorded, which is a different value from a limit of zero.
    /// </summary>
    public decimal? CreditLimit { get; set; }
    public string? CurrencyCode { get; set; }
    public string? Status { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// A separate flag from Status, and the context sets no query filter on it.
    /// </summary>
    public bool IsDeleted { get; set; }
    public long? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public long? UpdatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Read from the joined Countries row.
    [NotMapped] public string? CountryName { get; set; }
}
