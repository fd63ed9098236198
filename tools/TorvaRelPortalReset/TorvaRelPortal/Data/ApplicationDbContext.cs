/*
 * Entity Framework Core context built on ASP.NET Core Identity's IdentityDbContext. It carries the
 * Identity tables for ApplicationUser alongside four read-only entity sets.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace TorvaRelPortal.Data;

/// <summary>The TorvaRelPortal database (Identity users and the tables the reset seeds).</summary>
public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
{
    /// <summary>
    /// The options, including the provider and connection, come from whoever constructs the
    /// context.
    /// </summary>
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options) { }

    /// <summary>
    /// Each set is a getter over Set&lt;T&gt;(), so the properties have no setters to assign.
    /// </summary>
    public DbSet<DocumentType> DocumentTypes => Set<DocumentType>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<Machine> Machines => Set<Machine>();
}
