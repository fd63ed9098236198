/*
 * Makes the licensing, subscription, purchasing, inventory and construction entities available to
 * EF Core as query sets over one database. Every set is an expression-bodied property that calls
 * Set<T>(), so the context keeps no fields of its own. Table names, keys and foreign keys come
 * from attributes and naming conventions on the model classes, because this class overrides no
 * model configuration. It reads the same tables as the Dapper SQL, so a change to a column affects
 * both paths.
 */
using Microsoft.EntityFrameworkCore;
using TalriVan.Models;

namespace TalriVan.Data;

/// <summary>EF Core over the same tables that the Dapper SQL uses.</summary>
public class ApplicationDbContext : DbContext
{
    /// <summary>
    /// The provider, connection and other behaviour come entirely from the options passed in.
    /// </summary>
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options) { }

    /// <summary>
    /// Set&lt;T&gt;() returns the set that the context caches for that type, so reading these
    /// properties again and again creates nothing new.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<License> Licenses => Set<License>();
    public DbSet<LicenseActivation> LicenseActivations => Set<LicenseActivation>();
    public DbSet<LicenseEvent> LicenseEvents => Set<LicenseEvent>();
    public DbSet<CompanySubscription> CompanySubscriptions => Set<CompanySubscription>();
    public DbSet<SubscriptionPlan> SubscriptionPlans => Set<SubscriptionPlan>();
    public DbSet<ReminderLog> ReminderLogs => Set<ReminderLog>();
    // Purchasing, inventory, warehouses (and the construction requests and sites they read).
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<Item> Items => Set<Item>();
    public DbSet<Warehouse> Warehouses => Set<Warehouse>();
    public DbSet<PurchaseOrderHeader> PurchaseOrderHeaders => Set<PurchaseOrderHeader>();
    public DbSet<PurchaseOrderLine> PurchaseOrderLines => Set<PurchaseOrderLine>();
    /// <summary>
    /// Receipt headers and lines are separate sets. GoodsReceiptHeader.Lines links them through
    /// GRNId, so a header's lines load only when they are included or queried.
    /// </summary>
    public DbSet<GoodsReceiptHeader> GoodsReceiptHeaders => Set<GoodsReceiptHeader>();
    public DbSet<GoodsReceiptLine> GoodsReceiptLines => Set<GoodsReceiptLine>();
    /// <summary>
    /// Warehouse stock lives in InventoryStocks and project-site stock in SiteInventories. An
    /// item's stock is therefore split by the kind of location.
    /// </summary>
    public DbSet<InventoryStock> InventoryStocks => Set<InventoryStock>();
    public DbSet<InventoryAdjustment> InventoryAdjustments => Set<InventoryAdjustment>();
    public DbSet<InventoryTransfer> InventoryTransfers => Set<InventoryTransfer>();
    public DbSet<SiteInventory> SiteInventories => Set<SiteInventory>();
    public DbSet<BinInventory> BinInventories => Set<BinInventory>();
    public DbSet<MaterialRequest> MaterialRequests => Set<MaterialRequest>();
    public DbSet<MaterialRequestItem> MaterialRequestItems => Set<MaterialRequestItem>();
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<ProjectSite> ProjectSites => Set<ProjectSite>();
}
