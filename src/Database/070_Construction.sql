-- Construction: bills of quantities, project progress, progress billing.
-- Projects, ProjectSites, MaterialRequests and MaterialRequestItems are in 040_Purchasing.sql;
-- ProgressBillingHeaders was begun in 030_Sales.sql (the invoice side): its other columns are added here.

-- BOQ numbers BOQ-000000001, material requests MR-000000001, progress PPR-000000001, sites SIT-00000001.
CREATE SEQUENCE Seq_BOQ AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_MaterialRequestNo AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_ProjectProgressNo AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_ProjectSiteCode AS BIGINT START WITH 1 INCREMENT BY 1;
GO

-- Bills of quantities of a project (DRAFT ... APPROVED) and their lines.
CREATE TABLE BOQHeaders
(
    BOQId         BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId     BIGINT NOT NULL,
    ProjectId     BIGINT NOT NULL,
    BOQNumber     NVARCHAR(50) NOT NULL,
    BOQDate       DATETIME2 NOT NULL,
    VersionNo     INT NOT NULL DEFAULT 1,
    Status        NVARCHAR(30) NOT NULL DEFAULT 'DRAFT',
    Description   NVARCHAR(1000) NULL,
    CurrencyCode  NVARCHAR(10) NULL,
    Subtotal      DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxAmount     DECIMAL(18,2) NOT NULL DEFAULT 0,
    GrandTotal    DECIMAL(18,2) NOT NULL DEFAULT 0,
    Notes         NVARCHAR(1000) NULL,
    IsActive      BIT NOT NULL DEFAULT 1,
    IsDeleted     BIT NOT NULL DEFAULT 0,
    CreatedBy     BIGINT NULL,
    CreatedAt     DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy     BIGINT NULL,
    UpdatedAt     DATETIME2 NULL
);
GO

-- Amount, TaxAmount and LineTotal are read and never written: computed from quantity, rate and tax.
CREATE TABLE BOQLines
(
    BOQLineId      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BOQId          BIGINT NOT NULL,
    ItemId         BIGINT NULL,
    LineNumber     INT NOT NULL,
    SectionName    NVARCHAR(200) NULL,
    ItemCode       NVARCHAR(50) NULL,
    Description    NVARCHAR(1000) NULL,
    UnitOfMeasure  NVARCHAR(20) NULL,
    Quantity       DECIMAL(18,2) NOT NULL DEFAULT 0,
    UnitRate       DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxPercent     DECIMAL(18,2) NOT NULL DEFAULT 0,
    Amount         AS (Quantity * UnitRate),
    TaxAmount      AS (Quantity * UnitRate * TaxPercent / 100),
    LineTotal      AS (Quantity * UnitRate + Quantity * UnitRate * TaxPercent / 100),
    Notes          NVARCHAR(1000) NULL,
    CreatedBy      BIGINT NULL,
    CreatedAt      DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy      BIGINT NULL,
    UpdatedAt      DATETIME2 NULL
);
GO

-- Progress reports of a project site against its BOQ lines (DRAFT, SUBMITTED, APPROVED, REJECTED, COMPLETED).
CREATE TABLE ProjectProgress
(
    ProjectProgressId       BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId               BIGINT NOT NULL,
    ProjectId               BIGINT NOT NULL,
    ProjectSiteId           BIGINT NULL,
    ProgressNo              NVARCHAR(50) NOT NULL,
    ProgressDate            DATE NOT NULL,
    OverallProgressPercent  DECIMAL(5,2) NOT NULL DEFAULT 0,
    Status                  NVARCHAR(30) NOT NULL DEFAULT 'DRAFT',
    Remarks                 NVARCHAR(1000) NULL,
    CreatedAt               DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy               BIGINT NULL,
    UpdatedAt               DATETIME2 NULL,
    UpdatedBy               BIGINT NULL,
    IsDeleted               BIT NOT NULL DEFAULT 0
);
GO

CREATE TABLE ProjectProgressItems
(
    ProjectProgressItemId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProjectProgressId      BIGINT NOT NULL,
    BOQLineId              BIGINT NULL,
    ActivityName           NVARCHAR(500) NULL,
    Description            NVARCHAR(1000) NULL,
    UnitOfMeasure          NVARCHAR(20) NULL,
    PlannedQuantity        DECIMAL(18,2) NOT NULL DEFAULT 0,
    CompletedQuantity      DECIMAL(18,2) NOT NULL DEFAULT 0,
    CumulativeQuantity     DECIMAL(18,2) NOT NULL DEFAULT 0,
    ProgressPercent        DECIMAL(5,2) NOT NULL DEFAULT 0,
    Status                 NVARCHAR(30) NULL,
    Remarks                NVARCHAR(1000) NULL,
    CreatedAt              DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy              BIGINT NULL,
    UpdatedAt              DATETIME2 NULL,
    UpdatedBy              BIGINT NULL,
    IsDeleted              BIT NOT NULL DEFAULT 0
);
GO

CREATE TABLE ProjectProgressHistory
(
    ProjectProgressHistoryId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProjectProgressId         BIGINT NOT NULL,
    CompanyId                 BIGINT NOT NULL,
    ProjectId                 BIGINT NULL,
    ProjectSiteId             BIGINT NULL,
    ProgressNo                NVARCHAR(50) NULL,
    ProgressDate              DATE NULL,
    OverallProgress           DECIMAL(5,2) NULL,
    Status                    NVARCHAR(30) NULL,
    Remarks                   NVARCHAR(1000) NULL,
    ChangedAt                 DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    ChangedBy                 BIGINT NULL
);
GO

-- Progress claims (PB-yyyyMMdd-0001): the columns 030_Sales.sql's table lacks.
ALTER TABLE ProgressBillingHeaders ADD
    ProjectId               BIGINT NULL,
    ProjectSiteId           BIGINT NULL,
    BOQId                   BIGINT NULL,
    ProjectProgressId       BIGINT NULL,
    PeriodFrom              DATETIME2 NULL,
    PeriodTo                DATETIME2 NULL,
    Description             NVARCHAR(1000) NULL,
    PreviousBilledAmount    DECIMAL(18,2) NULL DEFAULT 0,
    CumulativeBilledAmount  DECIMAL(18,2) NULL DEFAULT 0,
    BalanceContractAmount   DECIMAL(18,2) NULL DEFAULT 0,
    CreatedBy               BIGINT NULL,
    CreatedAt               DATETIME2 NULL DEFAULT SYSUTCDATETIME();
GO

CREATE TABLE ProgressBillingLines
(
    ProgressBillingLineId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProgressBillingId      BIGINT NOT NULL,
    BOQLineId              BIGINT NULL,
    ProjectProgressItemId  BIGINT NULL,
    ItemId                 BIGINT NULL,
    LineNumber             INT NOT NULL DEFAULT 0,
    Description            NVARCHAR(1000) NULL,
    UnitOfMeasure          NVARCHAR(20) NULL,
    ContractQuantity       DECIMAL(18,2) NOT NULL DEFAULT 0,
    ContractRate           DECIMAL(18,2) NOT NULL DEFAULT 0,
    ContractAmount         DECIMAL(18,2) NOT NULL DEFAULT 0,
    PreviousQuantity       DECIMAL(18,2) NOT NULL DEFAULT 0,
    CurrentQuantity        DECIMAL(18,2) NOT NULL DEFAULT 0,
    CumulativeQuantity     DECIMAL(18,2) NOT NULL DEFAULT 0,
    PreviousAmount         DECIMAL(18,2) NOT NULL DEFAULT 0,
    CurrentAmount          DECIMAL(18,2) NOT NULL DEFAULT 0,
    CumulativeAmount       DECIMAL(18,2) NOT NULL DEFAULT 0,
    PercentageCompleted    DECIMAL(18,2) NOT NULL DEFAULT 0,
    Remarks                NVARCHAR(1000) NULL,
    CreatedAt              DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO
