-- Master data: customers, items, categories, suppliers, customer-specific and
-- quantity-tier prices, and the sequences their codes are drawn from.
-- These tables are shared with the later modules, so they carry every column that any file in
-- src reads or writes on them. Countries, Currencies, Companies, Users, CompanyERPSettings and the
-- role/permission tables are part of 010_Platform.sql.

CREATE SEQUENCE SeqCustomerCode AS BIGINT START WITH 1 INCREMENT BY 1;
GO

CREATE SEQUENCE Seq_CategoryCode AS INT START WITH 1 INCREMENT BY 1;
GO

CREATE SEQUENCE Seq_ITEM AS BIGINT START WITH 1 INCREMENT BY 1;
GO

CREATE SEQUENCE SeqSupplierCode AS BIGINT START WITH 1 INCREMENT BY 1;
GO

-- Customers of a company. CustomerCategory is 'CUSTOMER' for the customer list and 'PAYER' for
-- healthcare payers; Country holds a country code.
CREATE TABLE Customers
(
    CustomerId        BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    CustomerCode      NVARCHAR(50) NOT NULL,
    CustomerName      NVARCHAR(200) NOT NULL,
    CustomerType      NVARCHAR(50) NULL,
    CustomerCategory  NVARCHAR(20) NOT NULL DEFAULT 'CUSTOMER',
    ContactPerson     NVARCHAR(200) NULL,
    UEN               NVARCHAR(50) NULL,
    Email             NVARCHAR(200) NULL,
    Phone             NVARCHAR(50) NULL,
    BillingAddress    NVARCHAR(500) NULL,
    ShippingAddress   NVARCHAR(500) NULL,
    City              NVARCHAR(100) NULL,
    Country           NVARCHAR(100) NULL,
    PostalCode        NVARCHAR(20) NULL,
    Currency          NVARCHAR(10) NULL,
    PaymentTerms      NVARCHAR(50) NULL,
    CreditLimit       DECIMAL(18,2) NULL,
    Status            NVARCHAR(20) NOT NULL DEFAULT 'ACTIVE',
    IsDeleted         BIT NOT NULL DEFAULT 0,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy         BIGINT NULL,
    UpdatedAt         DATETIME2 NULL,
    UpdatedBy         BIGINT NULL
);
GO

CREATE TABLE Categories
(
    CategoryId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId     BIGINT NOT NULL,
    CategoryCode  NVARCHAR(50) NOT NULL,
    CategoryName  NVARCHAR(100) NOT NULL,
    Description   NVARCHAR(500) NULL,
    IsActive      BIT NOT NULL DEFAULT 1,
    CreatedAt     DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy     BIGINT NULL,
    UpdatedAt     DATETIME2 NULL,
    UpdatedBy     BIGINT NULL
);
GO

-- Items of a company's catalogue. ImageUrl is the web path of the uploaded picture
-- (/uploads/items/{companyId}/{itemId}/{file}).
CREATE TABLE Items
(
    ItemId           BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId        BIGINT NOT NULL,
    CategoryId       BIGINT NULL,
    ItemType         NVARCHAR(30) NOT NULL DEFAULT 'PRODUCT',
    SKU              NVARCHAR(50) NOT NULL,
    Barcode          NVARCHAR(50) NULL,
    ItemName         NVARCHAR(200) NOT NULL,
    Description      NVARCHAR(500) NULL,
    UnitOfMeasure    NVARCHAR(20) NOT NULL DEFAULT 'EA',
    DefaultPrice     DECIMAL(18,2) NOT NULL DEFAULT 0,
    CostPrice        DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxPercent       DECIMAL(18,2) NOT NULL DEFAULT 0,
    DiscountPercent  DECIMAL(18,2) NOT NULL DEFAULT 0,
    StockQty         DECIMAL(18,2) NOT NULL DEFAULT 0,
    ReOrderLevel     DECIMAL(18,2) NOT NULL DEFAULT 0,
    IsQuickItem      BIT NOT NULL DEFAULT 0,
    IsFoodItem       BIT NOT NULL DEFAULT 0,
    KitchenCategory  NVARCHAR(100) NULL,
    ImageUrl         NVARCHAR(500) NULL,
    IsActive         BIT NOT NULL DEFAULT 1,
    IsDeleted        BIT NOT NULL DEFAULT 0,
    CreatedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy        BIGINT NULL,
    UpdatedAt        DATETIME2 NULL,
    UpdatedBy        BIGINT NULL
);
GO

-- Suppliers of a company; CountryCode and CurrencyCode hold codes. Deleting sets IsDeleted = 1.
CREATE TABLE Suppliers
(
    SupplierId       BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId        BIGINT NOT NULL,
    SupplierCode     NVARCHAR(50) NOT NULL,
    SupplierName     NVARCHAR(200) NOT NULL,
    ContactPerson    NVARCHAR(200) NULL,
    Email            NVARCHAR(200) NULL,
    Phone            NVARCHAR(50) NULL,
    Website          NVARCHAR(200) NULL,
    TaxNumber        NVARCHAR(50) NULL,
    BillingAddress   NVARCHAR(500) NULL,
    ShippingAddress  NVARCHAR(500) NULL,
    City             NVARCHAR(100) NULL,
    CountryCode      NVARCHAR(10) NULL,
    PostalCode       NVARCHAR(20) NULL,
    PaymentTerms     NVARCHAR(50) NULL,
    CreditLimit      DECIMAL(18,2) NULL,
    CurrencyCode     NVARCHAR(10) NULL,
    Status           NVARCHAR(20) NOT NULL DEFAULT 'ACTIVE',
    Notes            NVARCHAR(1000) NULL,
    IsDeleted        BIT NOT NULL DEFAULT 0,
    CreatedBy        BIGINT NULL,
    CreatedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy        BIGINT NULL,
    UpdatedAt        DATETIME2 NULL
);
GO

-- One current price per company, customer and item.
CREATE TABLE CustomerItemPrices
(
    CustomerItemPriceId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId            BIGINT NOT NULL,
    CustomerId           BIGINT NOT NULL,
    ItemId               BIGINT NOT NULL,
    UnitPrice            DECIMAL(18,2) NOT NULL,
    EffectiveFrom        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    Status               NVARCHAR(20) NOT NULL DEFAULT 'ACTIVE',
    CreatedBy            BIGINT NULL,
    CreatedAt            DATETIME2 NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy            BIGINT NULL,
    UpdatedAt            DATETIME2 NULL
);
GO

-- Earlier prices: a copy of the CustomerItemPrices row taken before each change, with EffectiveTo.
CREATE TABLE CustomerItemPrices_AUD
(
    CustomerItemPriceAudId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CustomerItemPriceId     BIGINT NOT NULL,
    CompanyId               BIGINT NOT NULL,
    CustomerId              BIGINT NOT NULL,
    ItemId                  BIGINT NOT NULL,
    UnitPrice               DECIMAL(18,2) NOT NULL,
    EffectiveFrom           DATETIME2 NOT NULL,
    EffectiveTo             DATETIME2 NULL,
    Status                  NVARCHAR(20) NULL,
    CreatedBy               BIGINT NULL,
    CreatedAt               DATETIME2 NULL,
    UpdatedBy               BIGINT NULL,
    UpdatedAt               DATETIME2 NULL
);
GO

-- Quantity tiers: MaxQuantity NULL means no upper limit; removing a tier sets Status = 'INACTIVE'.
CREATE TABLE CustomerItemBulkPrices
(
    CustomerItemBulkPriceId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId                BIGINT NOT NULL,
    CustomerId               BIGINT NOT NULL,
    ItemId                   BIGINT NOT NULL,
    MinQuantity              DECIMAL(18,2) NOT NULL,
    MaxQuantity              DECIMAL(18,2) NULL,
    UnitPrice                DECIMAL(18,2) NOT NULL,
    EffectiveFrom            DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    Status                   NVARCHAR(20) NOT NULL DEFAULT 'ACTIVE',
    CreatedBy                BIGINT NULL,
    CreatedAt                DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy                BIGINT NULL,
    UpdatedAt                DATETIME2 NULL
);
GO
