/*
 * Rebuilds a SQL Server schema and seeds it with sample data in one run. Raw SQL first drops and
 * recreates the tenant, customer, machine, master and user-assignment tables, sent in GO-separated
 * batches. The code then builds hashed-password users, replaces every existing Identity user with
 * them, and stages document types, customers, tenants and machines for a single final save. Order
 * matters: the raw SQL must finish before the inserts, which target the freshly created tables.
 * The deletion of old users is saved before the new ones are added. String codes tie users to
 * customers, machines and tenants, and three fixed user IDs tie customers to their primary user
 * and approver.
 */
using System.Text.RegularExpressions;
using TorvaRelPortal.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

// The connection string comes from the DefaultConnection environment variable when it is set.
// Otherwise it falls back to a local named SQL Server instance using Windows integrated
// authentication and the TorvaRelPortal database.
var connectionString =
Environment.GetEnvironmentVariable("DefaultConnection")
?? "Server=localhost\\SQLDEV;Database=TorvaRelPortal;Trusted_Connection=True;TrustServerCertificate=True;";

// The context is configured by hand rather than through dependency injection, so only what is set
// on this builder applies: the SQL Server provider and the connection string.
var optionsBuilder =
    new DbContextOptionsBuilder<ApplicationDbContext>();

optionsBuilder.UseSqlServer(connectionString);

// One context serves the raw SQL, the user deletion and the final inserts; using var disposes it
// when the top-level program ends.
using var context =
    new ApplicationDbContext(optionsBuilder.Options);

// ----------------------------
// SQL RESET (UPDATED)
// ----------------------------
var sql = @"

-- OLD TABLES
DROP TABLE IF EXISTS [dbo].[Lupcs];
DROP TABLE IF EXISTS [dbo].[Machines];
CREATE TABLE [dbo].[Machines] ([Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY, [MachineCode] NVARCHAR(50) NOT NULL, [MachineName] NVARCHAR(200) NOT NULL, [Location] NVARCHAR(200) NULL, [MachineType] NVARCHAR(50) NULL, [ProductionLine] NVARCHAR(50) NULL, [Capacity] DECIMAL(18,2) NOT NULL, [CapacityUOM] NVARCHAR(20) NULL, [IsActive] BIT NOT NULL DEFAULT ((1)), [CustomerId] NVARCHAR(10) NOT NULL);
DROP TABLE IF EXISTS [dbo].[Customers];
DROP TABLE IF EXISTS [dbo].[UserTenantAssignments];
DROP TABLE IF EXISTS [dbo].[UserProfiles];
DROP TABLE IF EXISTS [dbo].[Tenants];

-- OLD MASTER TABLES BEFORE REBUILD
IF OBJECT_ID('dbo.Process_Categories','U') IS NOT NULL 
    DROP TABLE dbo.Process_Categories;

IF OBJECT_ID('dbo.Base_Categories','U') IS NOT NULL 
    DROP TABLE dbo.Base_Categories;

IF OBJECT_ID('dbo.Unit_Of_Measures','U') IS NOT NULL 
    DROP TABLE dbo.Unit_Of_Measures;

-- ----------------------------
-- Tenants
-- ----------------------------
CREATE TABLE [dbo].[Tenants]
(
    [Id] INT IDENTITY(1,1) NOT NULL,

    [TenantCode] NVARCHAR(50) NOT NULL,
    [TenantName] NVARCHAR(200) NOT NULL,

    [ContactNumber] NVARCHAR(20) NOT NULL,
    [WhatsAppNumber] NVARCHAR(20) NULL,
    [Address] NVARCHAR(500) NULL,

    [ContactPersonName] NVARCHAR(200) NOT NULL,

    [PrimaryColor] NVARCHAR(50) NULL,
    [SecondaryColor] NVARCHAR(50) NULL,
    [ThemeName] NVARCHAR(100) NULL,

    [HomeBackgroundColor] NVARCHAR(50) NULL,
    [HomeHeaderColor] NVARCHAR(50) NULL,

    [FooterText] NVARCHAR(1000) NULL,

    [ContactInfo] NVARCHAR(1000) NULL,
    [DefaultCurrency] NVARCHAR(10) NULL,

    [SecurityStamp] NVARCHAR(50) NOT NULL
        DEFAULT (CONVERT(NVARCHAR(50),NEWID())),

    [Logo] VARBINARY(MAX) NULL,
    [LogoContentType] NVARCHAR(100) NULL,
    [LogoFileName] NVARCHAR(255) NULL,

    [GstNumber] NVARCHAR(50) NULL,

    [IsActive] BIT NOT NULL
        DEFAULT ((1)),

    [CreatedDate] DATETIME NOT NULL,
    [LastModifiedDate] DATETIME NULL

    CONSTRAINT [PK_Tenants]
    PRIMARY KEY CLUSTERED ([Id] ASC)
);

-- ----------------------------
-- Customers
-- ----------------------------
CREATE TABLE [dbo].[Customers]
(
    [Id] INT IDENTITY(1,1) NOT NULL,

    [CustomerId] NVARCHAR(10) NOT NULL,
    [CustomerName] NVARCHAR(200) NOT NULL,

    [Address] NVARCHAR(500) NULL,
    [ContactNo] NVARCHAR(20) NULL,

    [PrimaryUserId] NVARCHAR(450) NULL,

    [IsSelfManaged] BIT NOT NULL
        DEFAULT ((1)),

    [ApprovalStatus] INT NOT NULL
        DEFAULT ((0)),

    [ApprovalNotes] NVARCHAR(2000) NULL,

    [ApprovedBy] NVARCHAR(100) NULL,
    [ApprovedDate] DATETIME NULL,

    [IsMapped] BIT NOT NULL
        DEFAULT ((0)),

    [TransactionCount] INT NOT NULL
        DEFAULT ((0)),

    [LastTransactionDate] DATETIME NULL,

    [IsActive] BIT NOT NULL
        DEFAULT ((1)),

    [CreatedDate] DATETIME NOT NULL

    CONSTRAINT [PK_Customers]
    PRIMARY KEY CLUSTERED ([Id] ASC)
);

-- ============================================================
-- MASTER : BASE CATEGORIES
-- ============================================================

CREATE TABLE [dbo].[Base_Categories]
(
    [Id] INT IDENTITY(1,1) NOT NULL,

    [CategoryName] NVARCHAR(100) NOT NULL,
    [Description] NVARCHAR(500) NULL,

    [IsActive] BIT NOT NULL
        DEFAULT ((1)),

    [CreatedDate] DATETIME NOT NULL
        DEFAULT (GETUTCDATE()),

    PRIMARY KEY CLUSTERED ([Id] ASC)
);


-- ============================================================
-- MASTER : PROCESS CATEGORIES
-- ============================================================

CREATE TABLE [dbo].[Process_Categories]
(
    [Id] INT IDENTITY(1,1) NOT NULL,

    [CategoryCode] NVARCHAR(20) NOT NULL,

    [CategoryName] NVARCHAR(100) NOT NULL,
    [Description] NVARCHAR(500) NULL,

    [IsActive] BIT NOT NULL
        DEFAULT ((1)),

    [CreatedDate] DATETIME NOT NULL
        DEFAULT (GETUTCDATE()),

    PRIMARY KEY CLUSTERED ([Id] ASC)
);


-- ============================================================
-- MASTER : UNIT OF MEASURE
-- ============================================================

CREATE TABLE [dbo].[Unit_Of_Measures]
(
    [Id] INT IDENTITY(1,1) NOT NULL,

    [UOM_ID] NVARCHAR(10) NOT NULL,
    [UOM_Name] NVARCHAR(100) NOT NULL,

    [FactorToBase] DECIMAL(18,6) NOT NULL,

    [IsActive] BIT NOT NULL
        DEFAULT ((1)),

    [CreatedDate] DATETIME NOT NULL
        DEFAULT (GETUTCDATE()),

    [ModifiedDate] DATETIME NULL,

    PRIMARY KEY CLUSTERED ([Id] ASC)
);


-- ============================================================
-- INDEXES
-- ============================================================

GO

CREATE UNIQUE INDEX [ux_BaseCategory_Name]
ON [dbo].[Base_Categories]
(
    [CategoryName] ASC
);

GO

CREATE UNIQUE INDEX [ux_ProcessCategory_Code]
ON [dbo].[Process_Categories]
(
    [CategoryCode] ASC
);

GO

CREATE UNIQUE INDEX [ux_UnitOfMeasure_ID]
ON [dbo].[Unit_Of_Measures]
(
    [UOM_ID] ASC
);

GO

-- ============================================================
-- USER PROFILES (MULTI-COMPANY SUPPORT)
-- ============================================================

CREATE TABLE [dbo].[UserProfiles]
(
    [Id] INT IDENTITY(1,1) NOT NULL,

    [UserId] NVARCHAR(450) NOT NULL,

    [FullName] NVARCHAR(200) NULL,
    [MobileNo] NVARCHAR(20) NULL,
    [Email] NVARCHAR(200) NULL,

    [IsActive] BIT NOT NULL
        DEFAULT ((1)),

    [IsEmailVerified] BIT NOT NULL
        DEFAULT ((0)),

    [IsPhoneVerified] BIT NOT NULL
        DEFAULT ((0)),

    [CreatedDate] DATETIME NOT NULL,
    [LastLoginDate] DATETIME NULL

    CONSTRAINT [PK_UserProfiles]
    PRIMARY KEY CLUSTERED ([Id] ASC)
);


-- ============================================================
-- USER TENANT ASSIGNMENTS
-- ============================================================

CREATE TABLE [dbo].[UserTenantAssignments]
(
    [Id] INT IDENTITY(1,1) NOT NULL,

    [UserId] NVARCHAR(450) NOT NULL,

    [TenantId] INT NOT NULL,

    [CustomerId] NVARCHAR(10) NOT NULL,

    [Role] NVARCHAR(20) NOT NULL
        DEFAULT ('CUSTOMER'),
        -- Values : CUSTOMER / ADMIN / OPERATOR

    [IsPrimary] BIT NOT NULL
        DEFAULT ((0)),

    [IsActive] BIT NOT NULL
        DEFAULT ((1)),

    [CreatedDate] DATETIME NOT NULL

    CONSTRAINT [PK_UserTenantAssignments]
    PRIMARY KEY CLUSTERED ([Id] ASC)
);

GO


-- ============================================================
-- REPLACE OLD USERCOMPANY WITH USERTENANTASSIGNMENT
-- ============================================================

-- OLD USER COMPANY TABLE
IF OBJECT_ID('dbo.UserCompanyAssignments','U') IS NOT NULL
    DROP TABLE dbo.UserCompanyAssignments;

-- OLD CUSTOMER INDEXES
IF EXISTS(
    SELECT *
    FROM sys.indexes
    WHERE name='ix_Customers_TenantId_IsActive'
)
DROP INDEX ix_Customers_TenantId_IsActive
ON dbo.Customers;

IF EXISTS(
    SELECT *
    FROM sys.indexes
    WHERE name='UIX_Customers_CustomerCode_Active'
)
DROP INDEX UIX_Customers_CustomerCode_Active
ON dbo.Customers;


-- DROP OLD COLUMNS
IF EXISTS(
SELECT *
FROM sys.columns
WHERE object_id=OBJECT_ID('dbo.Customers')
AND name='TenantId')
BEGIN

ALTER TABLE dbo.Customers
DROP COLUMN [TenantId];

END

IF EXISTS(
SELECT *
FROM sys.columns
WHERE object_id=OBJECT_ID('dbo.Customers')
AND name='TenantCode')
BEGIN

ALTER TABLE dbo.Customers
DROP COLUMN [TenantCode];

END

IF EXISTS(
SELECT *
FROM sys.columns
WHERE object_id=OBJECT_ID('dbo.Customers')
AND name='CustomerCode')
BEGIN

ALTER TABLE dbo.Customers
DROP COLUMN [CustomerCode];

END

IF NOT EXISTS(
    SELECT *
    FROM sys.indexes
    WHERE name='UIX_Customers_CustomerId_Active'
)
BEGIN

CREATE UNIQUE NONCLUSTERED INDEX UIX_Customers_CustomerId_Active
ON dbo.Customers(CustomerId)
WHERE IsActive=1;

END
GO
IF EXISTS(
    SELECT * FROM sys.indexes
    WHERE name='ux_Customers_TenantCode_CustomerCode'
)
DROP INDEX ux_Customers_TenantCode_CustomerCode
ON dbo.Customers;
GO
;";

// GO is a batch separator understood by client tools, not a T-SQL statement, so the script is
// split on lines holding only GO. Each piece is sent as its own command, in order, so later
// batches see the tables that earlier ones created. Multiline makes ^ and $ match at each line,
// and IgnoreCase also accepts go. No transaction is opened here, so if a batch throws, the batches
// before it stay applied and the rest of the program does not run.
foreach (var batch in Regex.Split(
    sql,
    @"^\s*GO\s*$",
    RegexOptions.Multiline | RegexOptions.IgnoreCase))
{
    // Skips segments holding nothing but whitespace and semicolons. The text after the final GO is
    // a newline and a lone semicolon: Trim reduces it to ";" and Trim(';') to an empty string, so
    // it is skipped rather than sent to the server as an empty command.
    if (string.IsNullOrWhiteSpace(batch.Trim().Trim(';')))
    {
        continue;
    }

    await context.Database.ExecuteSqlRawAsync(batch);
}

// ----------------------------
// PASSWORD HASHER
// ----------------------------
var hasher =
    new PasswordHasher<ApplicationUser>();

// The three fixed user IDs are referenced again below. moderatorId and opsId become the
// PrimaryUserId of COM001 and COM002, and moderatorId is also ApprovedBy on COM002. Keeping them
// constant lets those references stay valid across runs.
const string moderatorId =
    "11111111-1111-1111-1111-111111111111";

const string opsId =
    "22222222-2222-2222-2222-222222222222";

const string customerId =
    "33333333-3333-3333-3333-333333333333";

// ----------------------------
// USERS
// ----------------------------
var users = new List<ApplicationUser>
{
    new()
    {
        // NormalizedUserName is set by hand to the upper-case form of UserName. The users are
        // inserted directly through the context rather than through a user manager that would fill
        // it in.
        Id = moderatorId,
        UserName = "moderator",
        NormalizedUserName = "MODERATOR",

        PasswordHash =
            hasher.HashPassword(null!, "<moderator-password>"),

        UserRole = "Moderator",
        LoginType = "USER_PASSWORD",

        CustomerId = "COM001",
        VendorId = "SUP001",

        IsActive = true
    },

    new()
    {
        Id = opsId,
        UserName = "ops",
        NormalizedUserName = "OPS",

        PasswordHash =
            hasher.HashPassword(null!, "<ops-password>"),

        UserRole = "Ops",
        LoginType = "OTP_ONLY",

        CustomerId = "COM002",
        VendorId = "SUP002",

        IsActive = true
    },

    new()
    {
        Id = customerId,
        UserName = "customer",
        NormalizedUserName = "CUSTOMER",

        PasswordHash =
            hasher.HashPassword(null!, "<customer-password>"),

        UserRole = "Customer",
        LoginType = "USER_PASSWORD",

        CustomerId = "COM001",
        VendorId = "SUP002",

        IsActive = true
    }
};

// Enumerable.Range(4,27) yields i from 4 to 30, adding 27 generated users named user4 to user30
// after the three fixed ones, for 30 in total. The parity of i picks all three alternating fields
// together: i = 4 gives OTP_ONLY, COM001 and SUP002, while i = 5 gives USER_PASSWORD, COM002 and
// SUP001. Their IDs are new GUIDs in the N format, 32 hex digits without hyphens, so they differ
// on every run.
users.AddRange(
    Enumerable.Range(4,27)
    .Select(i => new ApplicationUser
    {
        Id = Guid.NewGuid().ToString("N"),

        UserName = $"user{i}",
        NormalizedUserName =
            $"USER{i}",

        PasswordHash =
            hasher.HashPassword(
                null!,
                $"<user{i}-password>"),

        UserRole = "Customer",

        LoginType =
            i % 2 == 0
                ? "OTP_ONLY"
                : "USER_PASSWORD",

        CustomerId =
            i % 2 == 0
                ? "COM001"
                : "COM002",

        VendorId =
            i % 2 == 0
                ? "SUP002"
                : "SUP001",

        IsActive = true
    })
);

// Enumerating context.Users loads every existing user, so all of them are marked for deletion, not
// only those this program creates.
context.Users.RemoveRange(context.Users);
// Saving right away commits the deletion before the new users are attached. The change tracker
// therefore never holds a deleted entity and an added entity with the same fixed ID.
await context.SaveChangesAsync();

// From here rows are only staged, and nothing reaches the database until the final
// SaveChangesAsync. The sets are linked by string codes rather than keys. A user's CustomerId
// matches Customer.CustomerId and Machine.CustomerId (COM001, COM002), and a user's VendorId
// matches Tenant.TenantCode (SUP001, SUP002). The recreated tables declare no foreign keys, so a
// mistyped code is not rejected on insert.
context.Users.AddRange(users);

// ----------------------------
// DOCUMENT TYPES
// ----------------------------
context.DocumentTypes.AddRange(
    new DocumentType
    {
        Name = "PAN"
    },
    new DocumentType
    {
        Name = "GST"
    },
    new DocumentType
    {
        Name = "TIN"
    }
);

// ----------------------------
// CUSTOMERS
// (COMPANY IS MAIN TABLE NOW)
// ----------------------------
context.Customers.AddRange(

    new Customer
    {
        CustomerId = "COM001",
        CustomerName = "ACME Corp",

        Address = "Chennai, TN",
        ContactNo = "9876543010",

        PrimaryUserId = moderatorId,

        IsSelfManaged = true,

        ApprovalStatus = 0,

        IsActive = true,
        CreatedDate = DateTime.UtcNow
    },

    new Customer
    {
        CustomerId = "COM002",
        CustomerName = "TestCo",

        Address = "Bangalore, KA",
        ContactNo = "9876543011",

        PrimaryUserId = opsId,

        IsSelfManaged = false,

        ApprovalStatus = 1,

        ApprovedBy = moderatorId,
        ApprovedDate = DateTime.UtcNow,

        IsActive = true,
        CreatedDate = DateTime.UtcNow
    }
);

// ----------------------------
// VENDOR SUPPLIERS
// CustomerId = Customer.CustomerId
// ----------------------------
context.Tenants.AddRange(

    new Tenant
    {
        TenantCode = "SUP001",

        TenantName = "BrasaRen Supplier",

        ContactNumber = "9876543001",
        WhatsAppNumber = "9876543001",

        Address = "Chennai, TN",

        ContactPersonName = "Moderator",

        ContactInfo = "NA",

        DefaultCurrency = "INR",

        ThemeName = "CLASSIC_B2B",

        GstNumber = "33CONTRACTOR001",

        IsActive = true,
        CreatedDate = DateTime.UtcNow
    },

    new Tenant
    {
        TenantCode = "SUP002",

        TenantName = "Dummy Supplier",

        ContactNumber = "9876543002",
        WhatsAppNumber = "9876543002",

        Address = "Chennai, TN",

        ContactPersonName = "VendorAdmin",

        ContactInfo = "NA",

        DefaultCurrency = "INR",

        ThemeName = "CLASSIC_B2B",

        GstNumber = "33CONTRACTOR001",

        IsActive = true,
        CreatedDate = DateTime.UtcNow
    }
);

// ----------------------------
// MACHINES
// COMPANY = CustomerId
// ----------------------------
context.Machines.AddRange(

    new Machine
    {
        MachineCode = "MC001",
        MachineName = "CNC LATHE",
        Location = "CHENNAI LINE-1",

        MachineType = "CNC",

        ProductionLine = "LINE-1",

        Capacity = 500,
        CapacityUOM = "TONS",

        IsActive = true,

        CustomerId = "COM001"
    },

    new Machine
    {
        MachineCode = "MC002",
        MachineName = "LASER CUTTER",
        Location = "TAMBARAM",

        MachineType = "LASER",

        ProductionLine = "LINE-2",

        Capacity = 30,
        CapacityUOM = "TONS",

        IsActive = true,

        CustomerId = "COM002"
    }
);

// One save writes the new users, document types, customers, tenants and machines. EF Core runs
// these inserts in a single transaction by default, so a failure leaves none of them stored. The
// schema reset and the earlier user deletion have already been committed by then.
await context.SaveChangesAsync();
