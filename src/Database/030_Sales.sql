-- Sales documents: RFQs and their attachments, quotes, orders, invoices, customer
-- payments, sales returns, taxes, and the sequences their numbers are drawn from.
-- InvoiceService and the invoice list join rows of other modules (patients, student fees,
-- admissions, service requests, work orders, job schedules, progress billings, POS returns): those
-- tables are made here with the columns this module reads and writes; their own modules add the
-- rest with ALTER TABLE ... ADD.

CREATE SEQUENCE Seq_RFQ AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_QUOTE AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_ORDER AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_INVOICE AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_PAYMENT AS BIGINT START WITH 1 INCREMENT BY 1;
GO

-- Taxes by country: Orders/Create matches CountryCode, Quotes/Create matches Country (the name).
CREATE TABLE Taxes
(
    TaxId        BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TaxName      NVARCHAR(100) NOT NULL,
    TaxPercent   DECIMAL(18,2) NOT NULL DEFAULT 0,
    CountryCode  NVARCHAR(10) NULL,
    Country      NVARCHAR(100) NULL,
    StartDate    DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    EndDate      DATETIME2 NULL,
    IsActive     BIT NOT NULL DEFAULT 1
);
GO

CREATE TABLE RFQ
(
    RFQId                 BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    RFQNumber             NVARCHAR(50) NOT NULL,
    CompanyId             BIGINT NOT NULL,
    CustomerId            BIGINT NOT NULL,
    RFQDate               DATETIME2 NOT NULL,
    ExpectedDeliveryDate  DATETIME2 NULL,
    Status                NVARCHAR(20) NOT NULL DEFAULT 'OPEN',
    Remarks               NVARCHAR(1000) NULL,
    IsDeleted             BIT NOT NULL DEFAULT 0,
    CreatedAt             DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy             BIGINT NULL,
    UpdatedAt             DATETIME2 NULL,
    UpdatedBy             BIGINT NULL
);
GO

CREATE TABLE RFQItems
(
    RFQItemId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    RFQId        BIGINT NOT NULL,
    LineNumber   INT NOT NULL,
    ItemId       BIGINT NOT NULL,
    Quantity     DECIMAL(18,2) NOT NULL,
    Unit         NVARCHAR(50) NULL,
    Description  NVARCHAR(500) NULL,
    Remarks      NVARCHAR(500) NULL
);
GO

-- Files attached to a record (EntityType 'RFQ', EntityId = RFQId); FileUrl is the web path.
CREATE TABLE Attachments
(
    AttachmentId      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    EntityType        NVARCHAR(50) NOT NULL,
    EntityId          BIGINT NOT NULL,
    FileName          NVARCHAR(260) NOT NULL,
    FileUrl           NVARCHAR(500) NOT NULL,
    UploadedByUserId  BIGINT NULL,
    UploadedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE QuoteHeaders
(
    QuoteId                 BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    QuoteNumber             NVARCHAR(50) NOT NULL,
    RFQId                   BIGINT NULL,
    CompanyId               BIGINT NOT NULL,
    CustomerId              BIGINT NOT NULL,
    Status                  NVARCHAR(30) NOT NULL DEFAULT 'DRAFT',
    QuoteDate               DATETIME2 NOT NULL,
    ExpiryDate              DATETIME2 NOT NULL,
    Currency                NVARCHAR(10) NULL,
    TaxId                   BIGINT NULL,
    TaxPercent              DECIMAL(18,2) NOT NULL DEFAULT 0,
    Subtotal                DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxAmount               DECIMAL(18,2) NOT NULL DEFAULT 0,
    GrandTotal              DECIMAL(18,2) NOT NULL DEFAULT 0,
    PaymentTerms            NVARCHAR(50) NULL,
    DeliveryTerms           NVARCHAR(200) NULL,
    Remarks                 NVARCHAR(1000) NULL,
    PublicToken             NVARCHAR(100) NULL,
    CustomerResponseStatus  NVARCHAR(30) NULL,
    CustomerRemarks         NVARCHAR(1000) NULL,
    CustomerRespondedAt     DATETIME2 NULL,
    CreatedBy               BIGINT NULL,
    CreatedAt               DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedAt               DATETIME2 NULL
);
GO

CREATE TABLE QuoteLines
(
    QuoteLineId      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    QuoteId          BIGINT NOT NULL,
    ItemId           BIGINT NOT NULL,
    Quantity         DECIMAL(18,2) NOT NULL,
    UnitPrice        DECIMAL(18,2) NOT NULL DEFAULT 0,
    DiscountPercent  DECIMAL(18,2) NULL DEFAULT 0
);
GO

CREATE TABLE OrderHeaders
(
    OrderId               BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    OrderNumber           NVARCHAR(50) NOT NULL,
    OrderDate             DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    Status                NVARCHAR(20) NOT NULL DEFAULT 'NEW',
    QuoteId               BIGINT NULL,
    SourceQuoteNumber     NVARCHAR(50) NULL,
    CompanyId             BIGINT NOT NULL,
    CustomerId            BIGINT NOT NULL,
    Subtotal              DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxId                 BIGINT NULL,
    TaxPercent            DECIMAL(18,2) NULL DEFAULT 0,
    TaxAmount             DECIMAL(18,2) NOT NULL DEFAULT 0,
    DeliveryAmount        DECIMAL(18,2) NULL DEFAULT 0,
    GrandTotal            DECIMAL(18,2) NOT NULL DEFAULT 0,
    Currency              NVARCHAR(10) NULL,
    ExpectedDeliveryDate  DATETIME2 NULL,
    PaymentStatus         NVARCHAR(20) NULL DEFAULT 'UNPAID',
    PaymentTerms          NVARCHAR(50) NULL,
    DeliveryTerms         NVARCHAR(200) NULL,
    CustomerPO            NVARCHAR(100) NULL,
    ShippingAddress       NVARCHAR(500) NULL,
    SalesPerson           NVARCHAR(200) NULL,
    Notes                 NVARCHAR(1000) NULL,
    Remarks               NVARCHAR(1000) NULL,
    CreatedAt             DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedAt             DATETIME2 NULL
);
GO

CREATE TABLE OrderLines
(
    OrderLineId      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    OrderId          BIGINT NOT NULL,
    ItemId           BIGINT NOT NULL,
    Quantity         DECIMAL(18,2) NOT NULL,
    UnitPrice        DECIMAL(18,2) NOT NULL DEFAULT 0,
    DiscountPercent  DECIMAL(18,2) NULL DEFAULT 0,
    LineTotal        DECIMAL(18,2) NULL
);
GO

CREATE TABLE InvoiceHeaders
(
    InvoiceId       BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    OrderId         BIGINT NULL,
    InvoiceNumber   NVARCHAR(50) NOT NULL,
    InvoiceDate     DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    DeliveryTerms   NVARCHAR(200) NULL,
    DueDate         DATETIME2 NULL,
    Status          NVARCHAR(20) NOT NULL DEFAULT 'DRAFT',
    Currency        NVARCHAR(10) NULL,
    Subtotal        DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxAmount       DECIMAL(18,2) NOT NULL DEFAULT 0,
    TaxPercent      DECIMAL(18,2) NOT NULL DEFAULT 0,
    DiscountAmount  DECIMAL(18,2) NULL DEFAULT 0,
    DeliveryAmount  DECIMAL(18,2) NULL DEFAULT 0,
    GrandTotal      DECIMAL(18,2) NOT NULL DEFAULT 0,
    PaidAmount      DECIMAL(18,2) NULL DEFAULT 0,
    BalanceAmount   DECIMAL(18,2) NULL DEFAULT 0,
    PaymentStatus   NVARCHAR(20) NULL DEFAULT 'UNPAID',
    PaymentDate     DATETIME2 NULL,
    CompanyId       BIGINT NOT NULL,
    CustomerId      BIGINT NULL,
    CreatedAt       DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedAt       DATETIME2 NULL
);
GO

-- ItemCode holds the ItemId of the line's item.
CREATE TABLE InvoiceLines
(
    InvoiceLineId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    InvoiceId        BIGINT NOT NULL,
    LineNumber       INT NOT NULL,
    ItemCode         BIGINT NULL,
    Description      NVARCHAR(500) NULL,
    Qty              DECIMAL(18,2) NOT NULL,
    UnitPrice        DECIMAL(18,2) NOT NULL DEFAULT 0,
    DiscountPercent  DECIMAL(18,2) NULL DEFAULT 0,
    LineTotal        DECIMAL(18,2) NOT NULL DEFAULT 0,
    ReturnedQty      DECIMAL(18,2) NOT NULL DEFAULT 0
);
GO

CREATE TABLE CustomerPayments
(
    CustomerPaymentId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId          BIGINT NOT NULL,
    CustomerId         BIGINT NOT NULL,
    PaymentNumber      NVARCHAR(50) NOT NULL,
    PaymentDate        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    Amount             DECIMAL(18,2) NOT NULL,
    Currency           NVARCHAR(10) NULL,
    PaymentMethod      NVARCHAR(50) NULL,
    ReferenceNumber    NVARCHAR(100) NULL,
    Status             NVARCHAR(20) NOT NULL DEFAULT 'COMPLETED',
    CreatedBy          BIGINT NULL,
    CreatedAt          DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE CustomerPaymentAllocations
(
    CustomerPaymentAllocationId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CustomerPaymentId            BIGINT NOT NULL,
    InvoiceId                    BIGINT NOT NULL,
    AllocatedAmount              DECIMAL(18,2) NOT NULL
);
GO

-- Returns against POS invoices (written by the POS module; listed here).
CREATE TABLE POSReturnHeaders
(
    ReturnId      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ReturnNumber  NVARCHAR(50) NOT NULL,
    ReturnDate    DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    InvoiceId     BIGINT NOT NULL,
    CompanyId     BIGINT NOT NULL,
    GrandTotal    DECIMAL(18,2) NOT NULL DEFAULT 0
);
GO

CREATE TABLE POSReturnLines
(
    ReturnLineId     BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ReturnId         BIGINT NOT NULL,
    ItemId           BIGINT NOT NULL,
    Qty              DECIMAL(18,2) NOT NULL,
    UnitPrice        DECIMAL(18,2) NOT NULL DEFAULT 0,
    DiscountPercent  DECIMAL(18,2) NULL DEFAULT 0,
    TaxPercent       DECIMAL(18,2) NULL DEFAULT 0,
    TaxAmount        DECIMAL(18,2) NULL DEFAULT 0,
    LineTotal        DECIMAL(18,2) NOT NULL DEFAULT 0
);
GO

-- Rows of other modules that invoices link to (see the top of this file).
CREATE TABLE Patients
(
    PatientId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId    BIGINT NOT NULL,
    CustomerId   BIGINT NULL,
    PatientCode  NVARCHAR(50) NULL,
    FirstName    NVARCHAR(100) NULL,
    LastName     NVARCHAR(100) NULL
);
GO

CREATE TABLE Admissions
(
    AdmissionId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId    BIGINT NOT NULL,
    AdmissionNo  NVARCHAR(50) NULL,
    FirstName    NVARCHAR(100) NULL,
    MiddleName   NVARCHAR(100) NULL,
    LastName     NVARCHAR(100) NULL
);
GO

CREATE TABLE Students
(
    StudentId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId    BIGINT NOT NULL,
    CustomerId   BIGINT NULL,
    StudentNo    NVARCHAR(50) NULL,
    AdmissionId  BIGINT NULL
);
GO

CREATE TABLE StudentFeeInvoices
(
    StudentFeeInvoiceId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId            BIGINT NOT NULL,
    StudentId            BIGINT NOT NULL,
    BusinessPeriodId     BIGINT NULL,
    FeeCategoryId        BIGINT NULL,
    Amount               DECIMAL(18,2) NOT NULL DEFAULT 0,
    DueDate              DATETIME2 NULL,
    PaidAmount           DECIMAL(18,2) NULL DEFAULT 0,
    BalanceAmount        DECIMAL(18,2) NULL DEFAULT 0,
    PaymentStatus        NVARCHAR(20) NULL DEFAULT 'UNPAID',
    InvoiceId            BIGINT NULL
);
GO

CREATE TABLE ServiceRequests
(
    ServiceRequestId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    ServiceRequestCode  NVARCHAR(50) NULL,
    IsDeleted           BIT NOT NULL DEFAULT 0
);
GO

CREATE TABLE WorkOrders
(
    WorkOrderId       BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    ServiceRequestId  BIGINT NULL,
    WorkOrderCode     NVARCHAR(50) NULL,
    IsDeleted         BIT NOT NULL DEFAULT 0
);
GO

CREATE TABLE JobSchedules
(
    JobScheduleId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId        BIGINT NOT NULL,
    JobScheduleCode  NVARCHAR(50) NULL,
    WorkOrderId      BIGINT NULL,
    CustomerId       BIGINT NULL,
    ItemId           BIGINT NULL,
    Status           NVARCHAR(30) NULL,
    InvoiceId        BIGINT NULL,
    IsDeleted        BIT NOT NULL DEFAULT 0,
    UpdatedAt        DATETIME2 NULL
);
GO

CREATE TABLE ProgressBillingHeaders
(
    ProgressBillingId     BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId             BIGINT NOT NULL,
    CustomerId            BIGINT NULL,
    BillingNo             NVARCHAR(50) NULL,
    BillingDate           DATETIME2 NULL,
    CurrencyCode          NVARCHAR(10) NULL,
    CurrentBillingAmount  DECIMAL(18,2) NULL DEFAULT 0,
    RetentionPercent      DECIMAL(18,2) NULL DEFAULT 0,
    RetentionAmount       DECIMAL(18,2) NULL DEFAULT 0,
    TaxPercent            DECIMAL(18,2) NULL DEFAULT 0,
    TaxAmount             DECIMAL(18,2) NULL DEFAULT 0,
    Subtotal              DECIMAL(18,2) NULL DEFAULT 0,
    GrandTotal            DECIMAL(18,2) NULL DEFAULT 0,
    InvoiceId             BIGINT NULL,
    Status                NVARCHAR(30) NULL,
    IsDeleted             BIT NOT NULL DEFAULT 0
);
GO
