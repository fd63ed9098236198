-- Restaurant schema: the tables of a company's floor (RestaurantTables), the POS tickets of its dine-in,
-- take-away and delivery orders (POSHeaders, POSLines) and their dining orders (POSDiningOrders), and
-- the link from an invoice to its ticket (InvoiceHeaders.POSId). Menu items and categories are the
-- company's Items (IsFoodItem = 1) and Categories (020_MasterData.sql).

-- Status: Available / Occupied / Hold / Reserved / Cleaning.
CREATE TABLE RestaurantTables
(
    TableId       BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId     BIGINT NOT NULL,
    TableNumber   NVARCHAR(20) NOT NULL,
    Capacity      INT NOT NULL DEFAULT 1,
    FloorName     NVARCHAR(100) NULL,
    DisplayOrder  INT NOT NULL DEFAULT 0,
    Status        NVARCHAR(20) NOT NULL DEFAULT 'Available',
    IsActive      BIT NOT NULL DEFAULT 1,
    CreatedAt     DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

-- One ticket per order. TableId is 0 for take-away and delivery; OrderType DINEIN / TAKEAWAY / DELIVERY;
-- Status OPEN / HOLD / KITCHEN / COOKING / READY / SERVED / PAID / COMPLETED / CANCELLED.
CREATE TABLE POSHeaders
(
    POSId            BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId        BIGINT NOT NULL,
    POSNumber        NVARCHAR(50) NOT NULL,
    POSDate          DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CustomerId       BIGINT NULL,
    SubTotal         DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxAmount        DECIMAL(18,2) NOT NULL DEFAULT 0,
    DiscountAmount   DECIMAL(18,2) NOT NULL DEFAULT 0,
    DeliveryFee      DECIMAL(18,2) NOT NULL DEFAULT 0,
    GrandTotal       DECIMAL(18,2) NOT NULL DEFAULT 0,
    PaymentMethodId  INT NULL,
    AmountPaid       DECIMAL(18,2) NOT NULL DEFAULT 0,
    ChangeAmount     DECIMAL(18,2) NOT NULL DEFAULT 0,
    Status           NVARCHAR(20) NOT NULL DEFAULT 'OPEN',
    CreatedBy        BIGINT NULL,
    CreatedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    TableId          BIGINT NOT NULL DEFAULT 0,
    OrderType        NVARCHAR(20) NOT NULL DEFAULT 'DINEIN',
    DiningOrderId    BIGINT NULL
);
GO

CREATE TABLE POSLines
(
    POSLineId        BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    POSId            BIGINT NOT NULL,
    ItemId           BIGINT NOT NULL,
    Qty              DECIMAL(18,2) NOT NULL DEFAULT 1,
    UnitPrice        DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxPercent       DECIMAL(18,2) NOT NULL DEFAULT 0,
    DiscountPercent  DECIMAL(18,2) NOT NULL DEFAULT 0,
    LineTotal        DECIMAL(18,2) NOT NULL DEFAULT 0,
    Remarks          NVARCHAR(500) NULL,
    KitchenSent      BIT NOT NULL DEFAULT 0
);
GO

-- OrderStatus as POSHeaders.Status, plus CLOSED (a paid dine-in order).
CREATE TABLE POSDiningOrders
(
    DiningOrderId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId      BIGINT NOT NULL,
    POSId          BIGINT NOT NULL,
    TableId        BIGINT NOT NULL DEFAULT 0,
    GuestCount     INT NOT NULL DEFAULT 1,
    WaiterUserId   BIGINT NULL,
    ChefUserId     BIGINT NULL,
    OrderType      NVARCHAR(20) NOT NULL DEFAULT 'DINEIN',
    OrderStatus    NVARCHAR(20) NOT NULL DEFAULT 'OPEN',
    OpenedAt       DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    ClosedAt       DATETIME2 NULL
);
GO

-- The ticket an invoice was made from (RestaurantInvoiceService).
ALTER TABLE InvoiceHeaders ADD POSId BIGINT NULL;
GO
