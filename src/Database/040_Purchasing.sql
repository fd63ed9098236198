-- Purchasing, inventory, warehouses (and the construction projects, sites and material
-- requests that purchasing and stock issues read; the construction pages write the same tables).

CREATE SEQUENCE Seq_WarehouseCode AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_PONumber AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_GRNNumber AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_StockIssueNumber AS BIGINT START WITH 1 INCREMENT BY 1;
GO

-- Warehouses of a company; codes WH-00000001 from Seq_WarehouseCode. Deactivating sets IsActive = 0.
CREATE TABLE Warehouses
(
    WarehouseId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId      BIGINT NOT NULL,
    WarehouseCode  NVARCHAR(50) NOT NULL,
    WarehouseName  NVARCHAR(100) NOT NULL,
    Location       NVARCHAR(500) NULL,
    IsDefault      BIT NOT NULL DEFAULT 0,
    IsActive       BIT NOT NULL DEFAULT 1,
    CreatedBy      BIGINT NULL,
    CreatedAt      DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy      BIGINT NULL,
    UpdatedAt      DATETIME2 NULL
);
GO

-- Construction projects and their sites.
CREATE TABLE Projects
(
    ProjectId         BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    CustomerId        BIGINT NULL,
    ProjectCode       NVARCHAR(50) NOT NULL,
    ProjectName       NVARCHAR(200) NOT NULL,
    ProjectType       NVARCHAR(50) NULL,
    Description       NVARCHAR(1000) NULL,
    StartDate         DATETIME2 NULL,
    EndDate           DATETIME2 NULL,
    Status            NVARCHAR(30) NULL,
    ProjectManagerId  BIGINT NULL,
    Address           NVARCHAR(500) NULL,
    City              NVARCHAR(100) NULL,
    State             NVARCHAR(100) NULL,
    PostalCode        NVARCHAR(20) NULL,
    CountryCode       NVARCHAR(10) NULL,
    CurrencyCode      NVARCHAR(10) NULL,
    TimeZoneId        NVARCHAR(100) NULL,
    EstimatedValue    DECIMAL(18,2) NULL,
    Notes             NVARCHAR(1000) NULL,
    IsActive          BIT NOT NULL DEFAULT 1,
    IsDeleted         BIT NOT NULL DEFAULT 0,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy         BIGINT NULL,
    UpdatedAt         DATETIME2 NULL,
    UpdatedBy         BIGINT NULL
);
GO

CREATE TABLE ProjectSites
(
    ProjectSiteId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId      BIGINT NOT NULL,
    ProjectId      BIGINT NOT NULL,
    SiteCode       NVARCHAR(50) NOT NULL,
    SiteName       NVARCHAR(200) NOT NULL,
    Address        NVARCHAR(500) NULL,
    PostalCode     NVARCHAR(20) NULL,
    City           NVARCHAR(100) NULL,
    State          NVARCHAR(100) NULL,
    CountryCode    NVARCHAR(10) NULL,
    ContactPerson  NVARCHAR(200) NULL,
    ContactPhone   NVARCHAR(50) NULL,
    ContactEmail   NVARCHAR(200) NULL,
    StartDate      DATETIME2 NULL,
    EndDate        DATETIME2 NULL,
    Status         NVARCHAR(30) NULL,
    Description    NVARCHAR(1000) NULL,
    Notes          NVARCHAR(1000) NULL,
    IsActive       BIT NOT NULL DEFAULT 1,
    IsDeleted      BIT NOT NULL DEFAULT 0,
    CreatedAt      DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy      BIGINT NULL,
    UpdatedAt      DATETIME2 NULL,
    UpdatedBy      BIGINT NULL
);
GO

-- Material requests of a project (DRAFT, SUBMITTED, PO_CREATED ...) and their items.
CREATE TABLE MaterialRequests
(
    MaterialRequestId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId          BIGINT NOT NULL,
    ProjectId          BIGINT NOT NULL,
    ProjectSiteId      BIGINT NULL,
    RequestNo          NVARCHAR(50) NOT NULL,
    RequestDate        DATETIME2 NOT NULL,
    RequiredDate       DATETIME2 NULL,
    Priority           NVARCHAR(20) NOT NULL DEFAULT 'NORMAL',
    Status             NVARCHAR(30) NOT NULL DEFAULT 'DRAFT',
    RequestedBy        BIGINT NULL,
    Remarks            NVARCHAR(1000) NULL,
    ApprovedBy         BIGINT NULL,
    ApprovedAt         DATETIME2 NULL,
    IsDeleted          BIT NOT NULL DEFAULT 0,
    CreatedAt          DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy          BIGINT NULL,
    UpdatedAt          DATETIME2 NULL,
    UpdatedBy          BIGINT NULL
);
GO

CREATE TABLE MaterialRequestItems
(
    MaterialRequestItemId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MaterialRequestId      BIGINT NOT NULL,
    ItemId                 BIGINT NOT NULL,
    SKU                    NVARCHAR(50) NULL,
    ItemName               NVARCHAR(200) NULL,
    Description            NVARCHAR(500) NULL,
    UnitOfMeasure          NVARCHAR(20) NULL,
    RequestedQuantity      DECIMAL(18,2) NOT NULL DEFAULT 0,
    RequiredDate           DATETIME2 NULL,
    Remarks                NVARCHAR(500) NULL,
    IsDeleted              BIT NOT NULL DEFAULT 0,
    CreatedAt              DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy              BIGINT NULL,
    UpdatedAt              DATETIME2 NULL,
    UpdatedBy              BIGINT NULL
);
GO

-- Purchase orders: numbers PO-000000001 from Seq_PONumber; DRAFT -> SUBMITTED -> PARTIAL_RECEIVED -> RECEIVED.
CREATE TABLE PurchaseOrderHeaders
(
    PurchaseOrderId       BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId             BIGINT NOT NULL,
    SupplierId            BIGINT NOT NULL,
    MaterialRequestId     BIGINT NULL,
    ProjectId             BIGINT NULL,
    PONumber              NVARCHAR(30) NOT NULL,
    PODate                DATETIME2 NOT NULL,
    ExpectedDeliveryDate  DATETIME2 NULL,
    Status                NVARCHAR(30) NOT NULL DEFAULT 'DRAFT',
    Currency              NVARCHAR(10) NOT NULL DEFAULT '',
    Remarks               NVARCHAR(500) NULL,
    Subtotal              DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxAmount             DECIMAL(18,2) NOT NULL DEFAULT 0,
    GrandTotal            DECIMAL(18,2) NOT NULL DEFAULT 0,
    CreatedBy             BIGINT NOT NULL DEFAULT 0,
    CreatedAt             DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE PurchaseOrderLines
(
    PurchaseOrderLineId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PurchaseOrderId      BIGINT NOT NULL,
    ItemId               BIGINT NOT NULL,
    Quantity             DECIMAL(18,2) NOT NULL,
    ReceivedQty          DECIMAL(18,2) NOT NULL DEFAULT 0,
    UnitPrice            DECIMAL(18,2) NOT NULL,
    LineTotal            DECIMAL(18,2) NOT NULL DEFAULT 0
);
GO

-- Goods receipts (and RETAIL stock-ins without a purchase order): GRN-000000001 from Seq_GRNNumber.
CREATE TABLE GoodsReceiptHeaders
(
    GRNId            BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId        BIGINT NOT NULL,
    PurchaseOrderId  BIGINT NULL,
    WarehouseId      BIGINT NOT NULL,
    GRNNumber        NVARCHAR(30) NOT NULL,
    ReceivedDate     DATETIME2 NOT NULL,
    ReceivedBy       BIGINT NOT NULL,
    Remarks          NVARCHAR(500) NULL,
    CreatedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE GoodsReceiptLines
(
    GRNLineId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    GRNId        BIGINT NOT NULL,
    ItemId       BIGINT NOT NULL,
    ReceivedQty  DECIMAL(18,2) NOT NULL
);
GO

-- Stock of an item in a warehouse.
CREATE TABLE InventoryStocks
(
    InventoryStockId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    WarehouseId       BIGINT NOT NULL,
    ItemId            BIGINT NOT NULL,
    AvailableQty      DECIMAL(18,2) NOT NULL DEFAULT 0,
    ReservedQty       DECIMAL(18,2) NOT NULL DEFAULT 0,
    ReorderLevel      DECIMAL(18,2) NOT NULL DEFAULT 0,
    IsActive          BIT NOT NULL DEFAULT 1,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

-- Stock movements written by stock issues (STOCK_OUT), deliveries and production.
CREATE TABLE InventoryTransactions
(
    TransactionId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ItemId           BIGINT NOT NULL,
    WarehouseId      BIGINT NULL,
    TransactionType  NVARCHAR(30) NOT NULL,
    Quantity         DECIMAL(18,2) NULL,
    ReferenceType    NVARCHAR(30) NULL,
    ReferenceId      BIGINT NULL,
    Amount           DECIMAL(18,2) NULL,
    Remarks          NVARCHAR(500) NULL,
    CreatedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE InventoryAdjustments
(
    AdjustmentId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId       BIGINT NOT NULL,
    WarehouseId     BIGINT NOT NULL,
    ItemId          BIGINT NOT NULL,
    AdjustmentType  NVARCHAR(20) NOT NULL,
    Quantity        DECIMAL(18,2) NOT NULL,
    Remarks         NVARCHAR(500) NULL,
    CreatedAt       DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

-- Transfers warehouse -> warehouse (TransferType WAREHOUSE) or warehouse -> project site (SITE).
CREATE TABLE InventoryTransfers
(
    TransferId       BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId        BIGINT NOT NULL,
    FromWarehouseId  BIGINT NOT NULL,
    ToWarehouseId    BIGINT NULL,
    ToSiteId         BIGINT NULL,
    ItemId           BIGINT NOT NULL,
    Quantity         DECIMAL(18,2) NOT NULL,
    TransferType     NVARCHAR(20) NOT NULL,
    Remarks          NVARCHAR(500) NULL,
    CreatedBy        BIGINT NULL,
    CreatedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

-- Stock of an item at a project site.
CREATE TABLE SiteInventories
(
    SiteInventoryId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId        BIGINT NOT NULL,
    ProjectSiteId    BIGINT NOT NULL,
    ItemId           BIGINT NOT NULL,
    AvailableQty     DECIMAL(18,2) NOT NULL DEFAULT 0,
    ReservedQty      DECIMAL(18,2) NOT NULL DEFAULT 0,
    ReorderLevel     DECIMAL(18,2) NOT NULL DEFAULT 0,
    IsActive         BIT NOT NULL DEFAULT 1,
    CreatedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

-- Opening stock held in bins (read by Inventory/History).
CREATE TABLE BinInventories
(
    BinInId      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId    BIGINT NOT NULL,
    WarehouseId  BIGINT NOT NULL,
    ItemId       BIGINT NOT NULL,
    CreatedDate  DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CurrentQty   DECIMAL(18,2) NOT NULL DEFAULT 0
);
GO

-- Stock issues (SO-00000001 from Seq_StockIssueNumber) to a student, staff, department, other or a
-- project site (IssuedToType 'Project Site', IssuedToId = ProjectSiteId).
CREATE TABLE StockIssueHeaders
(
    StockIssueId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId     BIGINT NOT NULL,
    IssueNumber   NVARCHAR(30) NOT NULL,
    IssueDate     DATETIME2 NOT NULL,
    WarehouseId   BIGINT NOT NULL,
    IssuedToType  NVARCHAR(30) NULL,
    IssuedToId    BIGINT NULL,
    IssuedToName  NVARCHAR(200) NULL,
    Reason        NVARCHAR(100) NULL,
    Remarks       NVARCHAR(500) NULL,
    Status        NVARCHAR(20) NOT NULL DEFAULT 'POSTED',
    CreatedBy     BIGINT NULL,
    CreatedAt     DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE StockIssueLines
(
    StockIssueLineId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    StockIssueId      BIGINT NOT NULL,
    ItemId            BIGINT NOT NULL,
    Quantity          DECIMAL(18,2) NOT NULL,
    Remarks           NVARCHAR(500) NULL,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

-- Stock issues to a student read the student's roll number and status (the Students table of
-- 030_Sales.sql lacks them).
ALTER TABLE Students ADD RollNo NVARCHAR(50) NULL;
GO
ALTER TABLE Students ADD Status NVARCHAR(20) NOT NULL DEFAULT 'Active';
GO

-- The company's movements of a warehouse and item (both optional) between @FromDate and before @ToDate
-- (Inventory/History passes the day after the chosen end date): receipts, adjustments, transfers
-- and stock transactions. Qty is signed (in > 0, out < 0) for the page's running balance.
CREATE PROCEDURE SP_GetInventoryHistory
    @CompanyId   BIGINT,
    @WarehouseId BIGINT = NULL,
    @ItemId      BIGINT = NULL,
    @FromDate    DATETIME2 = NULL,
    @ToDate      DATETIME2 = NULL
AS
BEGIN
    SET NOCOUNT ON;

    SELECT M.Id, M.Date, M.WarehouseId, W.WarehouseName, M.ItemId, I.ItemName,
           M.TransactionType, M.TransactionType AS Type,
           CASE WHEN M.Qty > 0 THEN M.Qty ELSE 0 END AS QtyIn,
           CASE WHEN M.Qty < 0 THEN -M.Qty ELSE 0 END AS QtyOut,
           M.Qty, M.ReferenceNo, M.ReferenceNo AS Reference,
           ISNULL(U.FullName, '') AS UserName, ISNULL(M.Remarks, '') AS Remarks
    FROM
    (
        SELECT L.GRNLineId AS Id, H.ReceivedDate AS Date, H.WarehouseId, L.ItemId,
               'GOODS RECEIPT' AS TransactionType, L.ReceivedQty AS Qty,
               H.GRNNumber AS ReferenceNo, H.ReceivedBy AS UserId, H.Remarks
        FROM GoodsReceiptLines L
        INNER JOIN GoodsReceiptHeaders H ON H.GRNId = L.GRNId

        UNION ALL

        SELECT A.AdjustmentId, A.CreatedAt, A.WarehouseId, A.ItemId,
               'ADJUSTMENT ' + A.AdjustmentType,
               CASE WHEN A.AdjustmentType = 'INCREASE' THEN A.Quantity ELSE -A.Quantity END,
               'ADJ-' + CAST(A.AdjustmentId AS VARCHAR(20)), NULL, A.Remarks
        FROM InventoryAdjustments A

        UNION ALL

        SELECT T.TransferId, T.CreatedAt, T.FromWarehouseId, T.ItemId,
               'TRANSFER OUT', -T.Quantity,
               'TR-' + CAST(T.TransferId AS VARCHAR(20)), T.CreatedBy, T.Remarks
        FROM InventoryTransfers T

        UNION ALL

        SELECT T.TransferId, T.CreatedAt, T.ToWarehouseId, T.ItemId,
               'TRANSFER IN', T.Quantity,
               'TR-' + CAST(T.TransferId AS VARCHAR(20)), T.CreatedBy, T.Remarks
        FROM InventoryTransfers T
        WHERE T.ToWarehouseId IS NOT NULL

        UNION ALL

        SELECT X.TransactionId, X.CreatedAt, X.WarehouseId, X.ItemId,
               X.TransactionType,
               CASE WHEN X.TransactionType IN ('IN', 'PRODUCTION') THEN ISNULL(X.Quantity, 0)
                    ELSE -ISNULL(X.Quantity, 0) END,
               ISNULL(SI.IssueNumber, ISNULL(X.ReferenceType, '')), SI.CreatedBy, SI.Reason
        FROM InventoryTransactions X
        LEFT JOIN StockIssueHeaders SI
            ON X.ReferenceType = 'STOCK_ISSUE' AND SI.StockIssueId = X.ReferenceId
    ) M
    INNER JOIN Warehouses W ON W.WarehouseId = M.WarehouseId
    INNER JOIN Items I ON I.ItemId = M.ItemId
    LEFT JOIN Users U ON U.UserId = M.UserId
    WHERE W.CompanyId = @CompanyId
      AND (@WarehouseId IS NULL OR M.WarehouseId = @WarehouseId)
      AND (@ItemId IS NULL OR M.ItemId = @ItemId)
      AND (@FromDate IS NULL OR M.Date >= @FromDate)
      AND (@ToDate IS NULL OR M.Date < @ToDate)
    ORDER BY M.Date, M.Id;
END
GO
