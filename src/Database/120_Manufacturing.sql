-- Manufacturing (BOMs, machines, production plans and orders, work orders, finished goods,
-- raw materials). Items, Categories, Warehouses, InventoryStocks and InventoryTransactions come from
-- 020/040; WorkOrders from 030/080 (the manufacturing columns are added here); Seq_WorkOrderCode from 080.

CREATE SEQUENCE Seq_BOMCode AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_MachineCode AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE dbo.ProductionOrderCodeSeq AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_ProductionPlanCode AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE dbo.Seq_RawMaterialCode AS BIGINT START WITH 1 INCREMENT BY 1;
GO

CREATE TABLE ProductionLines
(
    ProductionLineId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    ProductionLineName  NVARCHAR(100) NOT NULL,
    IsActive            BIT NOT NULL DEFAULT 1,
    IsDeleted           BIT NOT NULL DEFAULT 0
);
GO

CREATE TABLE BOMs
(
    BOMId          BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId      BIGINT NOT NULL,
    BOMCode        NVARCHAR(50) NOT NULL,
    ProductItemId  BIGINT NOT NULL,
    BOMVersion     NVARCHAR(20) NOT NULL DEFAULT '1.0',
    EffectiveFrom  DATETIME2 NULL,
    Description    NVARCHAR(500) NULL,
    IsActive       BIT NOT NULL DEFAULT 1,
    IsDeleted      BIT NOT NULL DEFAULT 0,
    CreatedAt      DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedAt      DATETIME2 NULL
);
GO

CREATE TABLE BOMItems
(
    BOMItemId        BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BOMId            BIGINT NOT NULL,
    ComponentItemId  BIGINT NOT NULL,
    Quantity         DECIMAL(18,4) NOT NULL DEFAULT 0,
    UOM              NVARCHAR(20) NULL,
    ScrapPercent     DECIMAL(18,2) NOT NULL DEFAULT 0,
    LineNumber       INT NOT NULL DEFAULT 1,
    CreatedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE Machines
(
    MachineId       BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId       BIGINT NOT NULL,
    MachineCode     NVARCHAR(50) NOT NULL,
    MachineName     NVARCHAR(200) NOT NULL,
    MachineType     NVARCHAR(100) NULL,
    ProductionLine  NVARCHAR(100) NULL,
    Capacity        DECIMAL(18,2) NULL,
    CapacityUOM     NVARCHAR(20) NULL,
    Description     NVARCHAR(500) NULL,
    IsActive        BIT NOT NULL DEFAULT 1,
    IsDeleted       BIT NOT NULL DEFAULT 0,
    CreatedAt       DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedAt       DATETIME2 NULL
);
GO

-- Status: Draft, Planned, Released, On Hold, Completed, Cancelled.
CREATE TABLE ProductionPlans
(
    ProductionPlanId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    ProductionPlanCode  NVARCHAR(50) NOT NULL,
    ProductItemId       BIGINT NOT NULL,
    ProductionLineId    BIGINT NULL,
    PlanDate            DATETIME2 NULL,
    PlannedQuantity     DECIMAL(18,2) NOT NULL DEFAULT 0,
    UOM                 NVARCHAR(20) NULL,
    BOMId               BIGINT NULL,
    Status              NVARCHAR(30) NOT NULL DEFAULT 'Draft',
    Description         NVARCHAR(500) NULL,
    IsActive            BIT NOT NULL DEFAULT 1,
    IsDeleted           BIT NOT NULL DEFAULT 0,
    CreatedAt           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy           BIGINT NULL,
    UpdatedAt           DATETIME2 NULL,
    UpdatedBy           BIGINT NULL
);
GO

-- Priority 1-3. Status as the form posts it (Draft, RELEASED, ...); Completed when its last work order is.
CREATE TABLE ProductionOrders
(
    ProductionOrderId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId            BIGINT NOT NULL,
    ProductionOrderCode  NVARCHAR(50) NOT NULL,
    ProductionPlanId     BIGINT NULL,
    ProductItemId        BIGINT NOT NULL,
    ProductionLineId     BIGINT NULL,
    WarehouseId          BIGINT NULL,
    BOMId                BIGINT NULL,
    OrderDate            DATETIME2 NULL,
    PlannedQuantity      DECIMAL(18,2) NOT NULL DEFAULT 0,
    UOM                  NVARCHAR(20) NULL,
    Status               NVARCHAR(30) NOT NULL DEFAULT 'Draft',
    Priority             INT NOT NULL DEFAULT 1,
    DueDate              DATETIME2 NULL,
    Description          NVARCHAR(500) NULL,
    IsActive             BIT NOT NULL DEFAULT 1,
    IsDeleted            BIT NOT NULL DEFAULT 0,
    CreatedAt            DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy            BIGINT NULL,
    UpdatedAt            DATETIME2 NULL
);
GO

-- Manufacturing work orders: operations of a production order (the same table as field services').
ALTER TABLE WorkOrders ADD
    ProductionOrderId  BIGINT NULL,
    ProductItemId      BIGINT NULL,
    ProductionLineId   BIGINT NULL,
    BOMId              BIGINT NULL,
    OperationSequence  INT NULL,
    OperationName      NVARCHAR(200) NULL,
    PlannedQuantity    DECIMAL(18,2) NULL,
    UOM                NVARCHAR(20) NULL,
    PlannedStartDate   DATETIME2 NULL,
    PlannedEndDate     DATETIME2 NULL,
    IsActive           BIT NOT NULL DEFAULT 1;
GO

-- Status: Draft, Received, Completed (posts stock), Rejected, Cancelled.
CREATE TABLE FinishedGoods
(
    FinishedGoodId     BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId          BIGINT NOT NULL,
    FinishedGoodCode   NVARCHAR(50) NOT NULL,
    WorkOrderId        BIGINT NOT NULL,
    ProductionOrderId  BIGINT NULL,
    ProductItemId      BIGINT NOT NULL,
    ProductionLineId   BIGINT NULL,
    ReceiptDate        DATETIME2 NULL,
    PlannedQuantity    DECIMAL(18,2) NOT NULL DEFAULT 0,
    ProducedQuantity   DECIMAL(18,2) NOT NULL DEFAULT 0,
    RejectedQuantity   DECIMAL(18,2) NOT NULL DEFAULT 0,
    UOM                NVARCHAR(20) NULL,
    Status             NVARCHAR(30) NOT NULL DEFAULT 'Draft',
    Description        NVARCHAR(500) NULL,
    IsActive           BIT NOT NULL DEFAULT 1,
    IsDeleted          BIT NOT NULL DEFAULT 0,
    CreatedAt          DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy          NVARCHAR(256) NULL,
    UpdatedAt          DATETIME2 NULL,
    UpdatedBy          NVARCHAR(256) NULL
);
GO

-- Finished-goods stock, keyed by warehouse code.
CREATE TABLE FinishedGoodsStock
(
    FinishedGoodsStockId  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId             BIGINT NOT NULL,
    WarehouseCode         NVARCHAR(50) NOT NULL,
    ItemId                BIGINT NOT NULL,
    AvailableQty          DECIMAL(18,2) NOT NULL DEFAULT 0,
    ReservedQty           DECIMAL(18,2) NOT NULL DEFAULT 0,
    ReorderLevel          DECIMAL(18,2) NOT NULL DEFAULT 0,
    IsActive              BIT NOT NULL DEFAULT 1,
    CreatedBy             NVARCHAR(256) NULL,
    CreatedDate           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    ModifiedBy            NVARCHAR(256) NULL,
    ModifiedDate          DATETIME2 NULL
);
GO

CREATE TABLE FinishedGoodsStockHistory
(
    FinishedGoodsStockHistoryId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId             BIGINT NOT NULL,
    FinishedGoodsStockId  INT NOT NULL,
    TransactionCode       NVARCHAR(50) NULL,
    WarehouseCode         NVARCHAR(50) NULL,
    ItemId                BIGINT NOT NULL,
    TransactionType       NVARCHAR(30) NULL,
    Quantity              DECIMAL(18,2) NOT NULL DEFAULT 0,
    BalanceQty            DECIMAL(18,2) NOT NULL DEFAULT 0,
    ReferenceType         NVARCHAR(50) NULL,
    ReferenceId           BIGINT NULL,
    Remarks               NVARCHAR(500) NULL,
    CreatedBy             NVARCHAR(256) NULL,
    CreatedDate           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE RawMaterials
(
    RawMaterialId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId        BIGINT NOT NULL,
    RawMaterialCode  NVARCHAR(50) NOT NULL,
    ItemId           BIGINT NOT NULL,
    Description      NVARCHAR(500) NULL,
    ReorderLevel     DECIMAL(18,2) NOT NULL DEFAULT 0,
    IsActive         BIT NOT NULL DEFAULT 1,
    CreatedBy        NVARCHAR(256) NULL,
    CreatedDate      DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
    ModifiedBy       NVARCHAR(256) NULL,
    ModifiedDate     DATETIME2 NULL
);
GO
