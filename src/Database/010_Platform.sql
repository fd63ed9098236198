-- Platform schema (companies, users, auth, logs, settings, roles/permissions, subscriptions, billing, licences) and its reference rows.

CREATE TABLE Countries (
    CountryId INT IDENTITY(1,1) PRIMARY KEY,
    CountryCode NVARCHAR(10) NOT NULL UNIQUE,
    CountryName NVARCHAR(100) NOT NULL,
    PhoneCode NVARCHAR(10) NULL,
    TimeZoneId NVARCHAR(100) NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE Currencies (
    CurrencyId INT IDENTITY(1,1) PRIMARY KEY,
    CurrencyCode NVARCHAR(10) NOT NULL,
    CurrencyName NVARCHAR(100) NULL,
    Symbol NVARCHAR(10) NULL,
    CountryCode NVARCHAR(10) NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE Companies (
    CompanyId BIGINT IDENTITY(1,1) PRIMARY KEY,
    CompanyCode NVARCHAR(20) NULL UNIQUE,
    CompanyName NVARCHAR(200) NOT NULL,
    UEN NVARCHAR(30) NULL,
    Country NVARCHAR(100) NULL,
    AddressLine1 NVARCHAR(200) NULL,
    AddressLine2 NVARCHAR(200) NULL,
    Pincode NVARCHAR(20) NULL,
    Email NVARCHAR(200) NULL,
    Phone NVARCHAR(30) NULL,
    Website NVARCHAR(200) NULL,
    Industry NVARCHAR(50) NULL,
    BusinessType NVARCHAR(30) NULL,
    TimeZoneId NVARCHAR(100) NULL,
    LogoPath NVARCHAR(500) NULL,
    Status NVARCHAR(20) NOT NULL DEFAULT 'ACTIVE',
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    UpdatedAt DATETIME2 NULL
);

CREATE TABLE Users (
    UserId BIGINT IDENTITY(1,1) PRIMARY KEY,
    CompanyId BIGINT NOT NULL,
    FullName NVARCHAR(100) NULL,
    Email NVARCHAR(200) NOT NULL UNIQUE,
    Phone NVARCHAR(30) NULL,
    Designation NVARCHAR(50) NULL,
    PasswordHash NVARCHAR(500) NULL,
    Status NVARCHAR(20) NOT NULL DEFAULT 'PENDING',
    Role NVARCHAR(50) NULL,
    UserType NVARCHAR(20) NULL,
    IsSystemAdmin INT NOT NULL DEFAULT 0,
    IsEmailVerified BIT NOT NULL DEFAULT 0,
    IsPhoneVerified BIT NOT NULL DEFAULT 0,
    EmailVerificationToken NVARCHAR(100) NULL,
    EmailVerificationExpiry DATETIME2 NULL,
    EmailVerifiedAt DATETIME2 NULL,
    FailedLoginAttempts INT NOT NULL DEFAULT 0,
    LockedUntil DATETIME2 NULL,
    LastLoginAt DATETIME2 NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    UpdatedAt DATETIME2 NULL
);

CREATE TABLE PhoneVerificationOtps (
    PhoneVerificationOtpId BIGINT IDENTITY(1,1) PRIMARY KEY,
    UserId BIGINT NOT NULL,
    OtpHash NVARCHAR(128) NOT NULL,
    ExpiresAt DATETIME2 NOT NULL,
    Attempts INT NOT NULL DEFAULT 0,
    IsUsed BIT NOT NULL DEFAULT 0,
    VerifiedAt DATETIME2 NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE()
);

CREATE TABLE SystemLogs (
    SystemLogId BIGINT IDENTITY(1,1) PRIMARY KEY,
    LogLevel NVARCHAR(20) NOT NULL,
    Message NVARCHAR(MAX) NULL,
    Exception NVARCHAR(MAX) NULL,
    StackTrace NVARCHAR(MAX) NULL,
    Source NVARCHAR(500) NULL,
    RequestPath NVARCHAR(2000) NULL,
    CompanyId BIGINT NULL,
    UserId BIGINT NULL,
    IpAddress NVARCHAR(100) NULL,
    UserAgent NVARCHAR(1000) NULL,
    DurationMs BIGINT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE()
);

CREATE TABLE AuditLogs (
    AuditLogId BIGINT IDENTITY(1,1) PRIMARY KEY,
    CompanyId BIGINT NULL,
    ActorUserId BIGINT NULL,
    Action NVARCHAR(200) NULL,
    EntityType NVARCHAR(100) NULL,
    EntityId BIGINT NULL,
    DetailsJson NVARCHAR(MAX) NULL,
    IpAddress NVARCHAR(100) NULL,
    UserAgent NVARCHAR(1000) NULL,
    RequestPath NVARCHAR(2000) NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE()
);

CREATE TABLE SystemSettings (
    SettingId INT IDENTITY(1,1) PRIMARY KEY,
    SettingKey NVARCHAR(100) NOT NULL UNIQUE,
    SettingValue NVARCHAR(500) NULL
);

CREATE TABLE Notifications (
    NotificationId BIGINT IDENTITY(1,1) PRIMARY KEY,
    CompanyId BIGINT NULL,
    UserId BIGINT NULL,
    Channel NVARCHAR(20) NULL,
    Title NVARCHAR(200) NULL,
    Message NVARCHAR(MAX) NULL,
    Status NVARCHAR(20) NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    SentAt DATETIME2 NULL
);

CREATE TABLE CompanyERPSettings (
    CompanyERPSettingId INT IDENTITY(1,1) PRIMARY KEY,
    CompanyId BIGINT NOT NULL UNIQUE,
    EnableWarehouse BIT NOT NULL DEFAULT 0,
    EnableLowStockAlerts BIT NOT NULL DEFAULT 0,
    DefaultLowStockLevel INT NOT NULL DEFAULT 0,
    EnableBulkPricing BIT NOT NULL DEFAULT 0,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    UpdatedAt DATETIME2 NULL
);

CREATE TABLE Roles (
    RoleId INT IDENTITY(1,1) PRIMARY KEY,
    RoleName NVARCHAR(50) NOT NULL,
    BusinessType NVARCHAR(30) NOT NULL,
    CONSTRAINT UQ_Roles_BusinessType_RoleName UNIQUE (BusinessType, RoleName)
);

CREATE TABLE Permissions (
    PermissionId INT IDENTITY(1,1) PRIMARY KEY,
    PermKey NVARCHAR(100) NOT NULL UNIQUE
);

CREATE TABLE RolePermissions (
    RolePermissionId INT IDENTITY(1,1) PRIMARY KEY,
    RoleId INT NOT NULL,
    PermissionId INT NOT NULL,
    CONSTRAINT UQ_RolePermissions UNIQUE (RoleId, PermissionId)
);

CREATE TABLE SubscriptionPlans (
    PlanId INT IDENTITY(1,1) PRIMARY KEY,
    PlanName NVARCHAR(100) NOT NULL,
    PlanLevel INT NOT NULL DEFAULT 1,
    BillingCycle NVARCHAR(20) NOT NULL DEFAULT 'MONTHLY',
    MaxUsers INT NOT NULL DEFAULT 0,
    MaxCustomers INT NULL,
    MaxItems INT NULL,
    MaxOrdersPerMonth INT NULL,
    EmployeeLimit INT NULL,
    BusinessType NVARCHAR(30) NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE()
);

CREATE TABLE PlanPrices (
    PlanPriceId INT IDENTITY(1,1) PRIMARY KEY,
    PlanId INT NOT NULL,
    CountryCode NVARCHAR(10) NOT NULL,
    Currency NVARCHAR(10) NOT NULL,
    Price DECIMAL(18,2) NOT NULL DEFAULT 0,
    IsActive BIT NOT NULL DEFAULT 1,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    UpdatedAt DATETIME2 NULL,
    CONSTRAINT UQ_PlanPrices_Plan_Country UNIQUE (PlanId, CountryCode)
);

CREATE TABLE CompanySubscriptions (
    SubscriptionId BIGINT IDENTITY(1,1) PRIMARY KEY,
    CompanyId BIGINT NOT NULL,
    PlanId INT NOT NULL,
    SubscriptionStatus NVARCHAR(20) NOT NULL,
    StartDate DATETIME2 NULL,
    EndDate DATETIME2 NULL,
    TrialStartDate DATETIME2 NULL,
    TrialEndDate DATETIME2 NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    UpdatedAt DATETIME2 NULL
);

CREATE TABLE BillingInvoices (
    BillingInvoiceId BIGINT IDENTITY(1,1) PRIMARY KEY,
    CompanyId BIGINT NOT NULL,
    SubscriptionId BIGINT NULL,
    InvoiceNumber NVARCHAR(30) NOT NULL UNIQUE,
    Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
    Currency NVARCHAR(10) NULL,
    Status NVARCHAR(20) NOT NULL DEFAULT 'PENDING',
    InvoiceDate DATETIME2 NULL,
    DueDate DATETIME2 NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE()
);

CREATE TABLE Payments (
    PaymentId BIGINT IDENTITY(1,1) PRIMARY KEY,
    CompanyId BIGINT NOT NULL,
    SubscriptionId BIGINT NULL,
    TransactionId NVARCHAR(30) NOT NULL UNIQUE,
    Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
    Currency NVARCHAR(10) NULL,
    PaymentMethod NVARCHAR(30) NULL,
    PaymentStatus NVARCHAR(20) NOT NULL,
    PaymentDate DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    PaymentNumber NVARCHAR(30) NOT NULL UNIQUE,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE()
);

CREATE TABLE PaymentMethods (
    PaymentMethodId INT IDENTITY(1,1) PRIMARY KEY,
    MethodCode NVARCHAR(30) NOT NULL UNIQUE,
    MethodName NVARCHAR(100) NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE CountryPaymentMethods (
    CountryPaymentMethodId INT IDENTITY(1,1) PRIMARY KEY,
    CountryCode NVARCHAR(10) NOT NULL,
    PaymentMethodId INT NOT NULL,
    DisplayOrder INT NOT NULL DEFAULT 0,
    CONSTRAINT UQ_CountryPaymentMethods UNIQUE (CountryCode, PaymentMethodId)
);

CREATE TABLE Banks (
    BankId INT IDENTITY(1,1) PRIMARY KEY,
    BankName NVARCHAR(150) NOT NULL,
    CountryCode NVARCHAR(10) NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE Licenses (
    LicenseId BIGINT IDENTITY(1,1) PRIMARY KEY,
    LicenseKeyHash NVARCHAR(128) NOT NULL UNIQUE,
    CompanyId BIGINT NULL,
    SubscriptionId BIGINT NULL,
    LicenseType NVARCHAR(30) NOT NULL,
    PlanType NVARCHAR(30) NOT NULL,
    Status NVARCHAR(20) NOT NULL,
    StartDate DATETIME2 NULL,
    EndDate DATETIME2 NULL,
    GraceEndDate DATETIME2 NULL,
    MaxActivations INT NOT NULL DEFAULT 1,
    CustomerName NVARCHAR(200) NULL,
    CustomerPhone NVARCHAR(30) NULL,
    CustomerEmail NVARCHAR(200) NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    UpdatedAt DATETIME2 NULL
);

CREATE TABLE LicenseActivations (
    ActivationId BIGINT IDENTITY(1,1) PRIMARY KEY,
    LicenseId BIGINT NOT NULL,
    CompanyId BIGINT NOT NULL,
    InstallationId NVARCHAR(100) NOT NULL,
    MachineName NVARCHAR(200) NULL,
    Status NVARCHAR(20) NOT NULL,
    ActivatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    LastValidatedAt DATETIME2 NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    UpdatedAt DATETIME2 NULL
);

CREATE TABLE LicenseEvents (
    LicenseEventId BIGINT IDENTITY(1,1) PRIMARY KEY,
    LicenseId BIGINT NOT NULL,
    InstallationId NVARCHAR(100) NULL,
    EventType NVARCHAR(50) NOT NULL,
    EventDate DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    Details NVARCHAR(MAX) NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE()
);

CREATE TABLE ReminderLogs (
    ReminderLogId BIGINT IDENTITY(1,1) PRIMARY KEY,
    EntityId BIGINT NOT NULL,
    EntityType NVARCHAR(50) NOT NULL,
    ReminderType NVARCHAR(50) NOT NULL,
    SentDate DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
    EmailTo NVARCHAR(200) NULL,
    IsSuccess BIT NOT NULL DEFAULT 0,
    Status NVARCHAR(20) NULL,
    ErrorMessage NVARCHAR(MAX) NULL
);
GO

CREATE SEQUENCE Seq_BillingInvoices START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE Seq_PAYMENT_TXN START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE Seq_PAYMENT_NUMBER START WITH 1 INCREMENT BY 1;
GO

-- Reference rows ------------------------------------------------------------------------------

INSERT INTO Countries (CountryCode, CountryName, PhoneCode, TimeZoneId, IsActive) VALUES
('SG', 'Singapore', '+65', 'Asia/Singapore', 1),
('MY', 'Malaysia', '+60', 'Asia/Kuala_Lumpur', 1),
('IN', 'India', '+91', 'Asia/Kolkata', 1),
('US', 'United States', '+1', 'America/New_York', 1),
('GB', 'United Kingdom', '+44', 'Europe/London', 1),
('AU', 'Australia', '+61', 'Australia/Sydney', 1),
('AE', 'United Arab Emirates', '+971', 'Asia/Dubai', 1),
('ID', 'Indonesia', '+62', 'Asia/Jakarta', 1),
('PH', 'Philippines', '+63', 'Asia/Manila', 1),
('TH', 'Thailand', '+66', 'Asia/Bangkok', 1);

INSERT INTO Currencies (CurrencyCode, CurrencyName, Symbol, CountryCode, IsActive) VALUES
('SGD', 'Singapore Dollar', 'S$', 'SG', 1),
('MYR', 'Malaysian Ringgit', 'RM', 'MY', 1),
('INR', 'Indian Rupee', N'₹', 'IN', 1),
('USD', 'US Dollar', '$', 'US', 1),
('GBP', 'Pound Sterling', N'£', 'GB', 1),
('AUD', 'Australian Dollar', 'A$', 'AU', 1),
('AED', 'UAE Dirham', 'AED', 'AE', 1),
('IDR', 'Indonesian Rupiah', 'Rp', 'ID', 1),
('PHP', 'Philippine Peso', N'₱', 'PH', 1),
('THB', 'Thai Baht', N'฿', 'TH', 1);

INSERT INTO SystemSettings (SettingKey, SettingValue) VALUES
('MaintenanceMode', '0'),
('MaintenanceStart', '2000-01-01 00:00:00'),
('MaintenanceEnd', '2000-01-01 00:00:00');

-- One free trial (PlanLevel 1, 60 days by code) and two paid plans (PlanLevel 2) per business type.
INSERT INTO SubscriptionPlans (PlanName, PlanLevel, BillingCycle, MaxUsers, MaxCustomers, MaxItems, MaxOrdersPerMonth, EmployeeLimit, BusinessType, IsActive) VALUES
('Free Trial', 1, 'MONTHLY', 3, 50, 100, 100, 3, 'B2B', 1),
('Standard Monthly', 2, 'MONTHLY', 10, 1000, 5000, 2000, 10, 'B2B', 1),
('Standard Yearly', 2, 'YEARLY', 10, 1000, 5000, 2000, 10, 'B2B', 1),
('Free Trial', 1, 'MONTHLY', 3, 50, 100, 100, 3, 'RETAIL', 1),
('Standard Monthly', 2, 'MONTHLY', 10, 1000, 5000, 2000, 10, 'RETAIL', 1),
('Standard Yearly', 2, 'YEARLY', 10, 1000, 5000, 2000, 10, 'RETAIL', 1),
('Free Trial', 1, 'MONTHLY', 3, 50, 100, 100, 3, 'WHOLESALER', 1),
('Standard Monthly', 2, 'MONTHLY', 10, 1000, 5000, 2000, 10, 'WHOLESALER', 1),
('Standard Yearly', 2, 'YEARLY', 10, 1000, 5000, 2000, 10, 'WHOLESALER', 1),
('Free Trial', 1, 'MONTHLY', 3, 50, 100, 100, 3, 'RESTAURANT', 1),
('Standard Monthly', 2, 'MONTHLY', 10, 1000, 5000, 2000, 10, 'RESTAURANT', 1),
('Standard Yearly', 2, 'YEARLY', 10, 1000, 5000, 2000, 10, 'RESTAURANT', 1),
('Free Trial', 1, 'MONTHLY', 3, 50, 100, 100, 3, 'TRADING', 1),
('Standard Monthly', 2, 'MONTHLY', 10, 1000, 5000, 2000, 10, 'TRADING', 1),
('Standard Yearly', 2, 'YEARLY', 10, 1000, 5000, 2000, 10, 'TRADING', 1),
('Free Trial', 1, 'MONTHLY', 3, 50, 100, 100, 3, 'SERVICES', 1),
('Standard Monthly', 2, 'MONTHLY', 10, 1000, 5000, 2000, 10, 'SERVICES', 1),
('Standard Yearly', 2, 'YEARLY', 10, 1000, 5000, 2000, 10, 'SERVICES', 1),
('Free Trial', 1, 'MONTHLY', 3, 50, 100, 100, 3, 'MANUFACTURING', 1),
('Standard Monthly', 2, 'MONTHLY', 10, 1000, 5000, 2000, 10, 'MANUFACTURING', 1),
('Standard Yearly', 2, 'YEARLY', 10, 1000, 5000, 2000, 10, 'MANUFACTURING', 1),
('Free Trial', 1, 'MONTHLY', 3, 50, 100, 100, 3, 'CONSTRUCTION', 1),
('Standard Monthly', 2, 'MONTHLY', 10, 1000, 5000, 2000, 10, 'CONSTRUCTION', 1),
('Standard Yearly', 2, 'YEARLY', 10, 1000, 5000, 2000, 10, 'CONSTRUCTION', 1),
('Free Trial', 1, 'MONTHLY', 3, 50, 100, 100, 3, 'HEALTHCARE', 1),
('Standard Monthly', 2, 'MONTHLY', 10, 1000, 5000, 2000, 10, 'HEALTHCARE', 1),
('Standard Yearly', 2, 'YEARLY', 10, 1000, 5000, 2000, 10, 'HEALTHCARE', 1),
('Free Trial', 1, 'MONTHLY', 3, 50, 100, 100, 3, 'EDUCATION', 1),
('Standard Monthly', 2, 'MONTHLY', 10, 1000, 5000, 2000, 10, 'EDUCATION', 1),
('Standard Yearly', 2, 'YEARLY', 10, 1000, 5000, 2000, 10, 'EDUCATION', 1);
GO

-- Prices per country in its currency: trial 0, monthly, yearly (= 10 months).
INSERT INTO PlanPrices (PlanId, CountryCode, Currency, Price, IsActive)
SELECT PlanId, 'SG', 'SGD', CASE WHEN PlanLevel = 1 THEN 0 WHEN BillingCycle = 'YEARLY' THEN 490 ELSE 49 END, 1 FROM SubscriptionPlans;
INSERT INTO PlanPrices (PlanId, CountryCode, Currency, Price, IsActive)
SELECT PlanId, 'MY', 'MYR', CASE WHEN PlanLevel = 1 THEN 0 WHEN BillingCycle = 'YEARLY' THEN 1490 ELSE 149 END, 1 FROM SubscriptionPlans;
INSERT INTO PlanPrices (PlanId, CountryCode, Currency, Price, IsActive)
SELECT PlanId, 'IN', 'INR', CASE WHEN PlanLevel = 1 THEN 0 WHEN BillingCycle = 'YEARLY' THEN 29990 ELSE 2999 END, 1 FROM SubscriptionPlans;
INSERT INTO PlanPrices (PlanId, CountryCode, Currency, Price, IsActive)
SELECT PlanId, 'US', 'USD', CASE WHEN PlanLevel = 1 THEN 0 WHEN BillingCycle = 'YEARLY' THEN 390 ELSE 39 END, 1 FROM SubscriptionPlans;
INSERT INTO PlanPrices (PlanId, CountryCode, Currency, Price, IsActive)
SELECT PlanId, 'GB', 'GBP', CASE WHEN PlanLevel = 1 THEN 0 WHEN BillingCycle = 'YEARLY' THEN 320 ELSE 32 END, 1 FROM SubscriptionPlans;
INSERT INTO PlanPrices (PlanId, CountryCode, Currency, Price, IsActive)
SELECT PlanId, 'AU', 'AUD', CASE WHEN PlanLevel = 1 THEN 0 WHEN BillingCycle = 'YEARLY' THEN 590 ELSE 59 END, 1 FROM SubscriptionPlans;
INSERT INTO PlanPrices (PlanId, CountryCode, Currency, Price, IsActive)
SELECT PlanId, 'AE', 'AED', CASE WHEN PlanLevel = 1 THEN 0 WHEN BillingCycle = 'YEARLY' THEN 1490 ELSE 149 END, 1 FROM SubscriptionPlans;
INSERT INTO PlanPrices (PlanId, CountryCode, Currency, Price, IsActive)
SELECT PlanId, 'ID', 'IDR', CASE WHEN PlanLevel = 1 THEN 0 WHEN BillingCycle = 'YEARLY' THEN 5490000 ELSE 549000 END, 1 FROM SubscriptionPlans;
INSERT INTO PlanPrices (PlanId, CountryCode, Currency, Price, IsActive)
SELECT PlanId, 'PH', 'PHP', CASE WHEN PlanLevel = 1 THEN 0 WHEN BillingCycle = 'YEARLY' THEN 19990 ELSE 1999 END, 1 FROM SubscriptionPlans;
INSERT INTO PlanPrices (PlanId, CountryCode, Currency, Price, IsActive)
SELECT PlanId, 'TH', 'THB', CASE WHEN PlanLevel = 1 THEN 0 WHEN BillingCycle = 'YEARLY' THEN 12990 ELSE 1299 END, 1 FROM SubscriptionPlans;
GO

-- MethodCode is what Checkout/PayInvoice post; MethodName is what the POS/Restaurant code reads ('Cash', 'Credit/Debit Card', 'PayNow').
INSERT INTO PaymentMethods (MethodCode, MethodName, IsActive) VALUES
('CASH', 'Cash', 1),
('CARD', 'Credit/Debit Card', 1),
('PAYNOW', 'PayNow', 1),
('NETBANKING', 'Net Banking', 1),
('UPI', 'UPI', 1),
('QR', 'Scan & Pay', 1),
('WALLET', 'Mobile Wallet', 1);
GO

-- Methods offered at subscription checkout, per country.
INSERT INTO CountryPaymentMethods (CountryCode, PaymentMethodId, DisplayOrder)
SELECT c.CountryCode, pm.PaymentMethodId, 1 FROM Countries c CROSS JOIN PaymentMethods pm WHERE pm.MethodCode = 'CARD';
INSERT INTO CountryPaymentMethods (CountryCode, PaymentMethodId, DisplayOrder)
SELECT c.CountryCode, pm.PaymentMethodId, 2 FROM Countries c CROSS JOIN PaymentMethods pm WHERE pm.MethodCode = 'NETBANKING' AND c.CountryCode IN ('SG', 'MY', 'IN', 'ID', 'PH', 'TH');
INSERT INTO CountryPaymentMethods (CountryCode, PaymentMethodId, DisplayOrder)
SELECT c.CountryCode, pm.PaymentMethodId, 3 FROM Countries c CROSS JOIN PaymentMethods pm WHERE pm.MethodCode = 'UPI' AND c.CountryCode = 'IN';
INSERT INTO CountryPaymentMethods (CountryCode, PaymentMethodId, DisplayOrder)
SELECT c.CountryCode, pm.PaymentMethodId, 4 FROM Countries c CROSS JOIN PaymentMethods pm WHERE pm.MethodCode = 'QR' AND c.CountryCode IN ('SG', 'MY', 'ID', 'TH');
INSERT INTO CountryPaymentMethods (CountryCode, PaymentMethodId, DisplayOrder)
SELECT c.CountryCode, pm.PaymentMethodId, 5 FROM Countries c CROSS JOIN PaymentMethods pm WHERE pm.MethodCode = 'WALLET' AND c.CountryCode IN ('MY', 'IN', 'ID', 'PH');

INSERT INTO Banks (BankName, CountryCode, IsActive) VALUES
('DBS Bank', 'SG', 1), ('OCBC Bank', 'SG', 1), ('UOB', 'SG', 1),
('Maybank', 'MY', 1), ('CIMB Bank', 'MY', 1), ('Public Bank', 'MY', 1),
('State Bank of India', 'IN', 1), ('HDFC Bank', 'IN', 1), ('ICICI Bank', 'IN', 1), ('Axis Bank', 'IN', 1),
('Bank Central Asia', 'ID', 1), ('Bank Mandiri', 'ID', 1), ('Bank Rakyat Indonesia', 'ID', 1),
('BDO Unibank', 'PH', 1), ('Bank of the Philippine Islands', 'PH', 1), ('Metrobank', 'PH', 1),
('Bangkok Bank', 'TH', 1), ('Kasikornbank', 'TH', 1), ('Siam Commercial Bank', 'TH', 1);
GO

-- Roles per business type: the ones the code names whose landing page (Login redirect) exists. ADMIN passes every permission in code.
INSERT INTO Roles (RoleName, BusinessType) VALUES
('ADMIN', 'B2B'), ('SALES', 'B2B'), ('FINANCE', 'B2B'), ('PURCHASE', 'B2B'), ('INVENTORY', 'B2B'),
('ADMIN', 'TRADING'), ('SALES', 'TRADING'), ('FINANCE', 'TRADING'), ('PURCHASE', 'TRADING'), ('INVENTORY', 'TRADING'),
('ADMIN', 'RETAIL'),
('ADMIN', 'WHOLESALER'), ('CASHIER', 'WHOLESALER'),
('ADMIN', 'RESTAURANT'), ('MANAGER', 'RESTAURANT'), ('WAITER', 'RESTAURANT'), ('CHEF', 'RESTAURANT'), ('CASHIER', 'RESTAURANT'),
('ADMIN', 'SERVICES'), ('TECHNICIAN', 'SERVICES'),
('ADMIN', 'MANUFACTURING'),
('ADMIN', 'CONSTRUCTION'),
('ADMIN', 'HEALTHCARE'),
('ADMIN', 'EDUCATION');

-- Every permission key that PermissionService.HasPermission is called with anywhere in src.
INSERT INTO Permissions (PermKey) VALUES
('ADMISSIONS_APPROVE'), ('ADMISSIONS_CREATE'), ('ADMISSIONS_DELETE'), ('ADMISSIONS_EDIT'), ('ADMISSIONS_SUBMIT'), ('ADMISSIONS_VIEW'),
('ADMISSION_CREATE'), ('ADMISSION_EDIT'), ('ADMISSION_VIEW'),
('APPOINTMENT_CREATE'), ('APPOINTMENT_EDIT'), ('APPOINTMENT_VIEW'),
('ATTENDANCE_CREATE'), ('ATTENDANCE_REPORT'), ('ATTENDANCE_VIEW'),
('BOM_MANAGE'), ('BOM_VIEW'), ('BOQ_CREATE'), ('BOQ_EDIT'), ('BOQ_VIEW'),
('BUSINESSPERIODS_MANAGE'), ('BUSINESSPERIODS_VIEW'), ('CATEGORIES_MANAGE'), ('CATEGORIES_VIEW'),
('CLASSES_MANAGE'), ('CLASSES_VIEW'), ('CLASSSUBJECTS_MANAGE'), ('CLASSSUBJECTS_VIEW'),
('CONSTRUCTION_EDIT'), ('CONSTRUCTION_STOCK_OUT'),
('CONSULTATION_CREATE'), ('CONSULTATION_EDIT'), ('CONSULTATION_VIEW'),
('CUSTOMERS_MANAGE'), ('CUSTOMERS_VIEW'), ('DASHBOARD_VIEW'),
('DISCHARGE_CREATE'), ('DISCHARGE_VIEW'), ('DOCTORS_CREATE'), ('DOCTORS_EDIT'), ('DOCTORS_VIEW'),
('EXAM_CREATE'), ('EXAM_EDIT'), ('EXAM_SCHEDULE'), ('EXAM_VIEW'),
('FEES_CREATE'), ('FEES_EDIT'), ('FEES_GENERATE'), ('FEES_VIEW'), ('FEE_INVOICE_VIEW'),
('FINISHED_GOODS_STOCK_VIEW'), ('GOODSRECEIPTS_CREATE'), ('GOODSRECEIPTS_VIEW'),
('INVENTORY_EDIT'), ('INVENTORY_STOCK_OUT'), ('INVENTORY_VIEW'), ('ITEMS_MANAGE'), ('ITEMS_VIEW'),
('JOB_SCHEDULE_MANAGE'), ('LABRESULT_CREATE'), ('LABRESULT_EDIT'), ('LABRESULT_VIEW'),
('LIBRARY_CREATE'), ('LIBRARY_VIEW'), ('MACHINES_MANAGE'), ('MACHINES_VIEW'), ('MARKS_ENTRY'),
('MASTERS_CREATE'), ('MASTERS_EDIT'), ('MASTERS_VIEW'), ('MATERIAL_CONSUMPTION_CREATE'), ('MEDICAL_RECORD_VIEW'),
('ORDERS_CREATE'), ('ORDERS_EDIT'), ('ORDERS_VIEW'),
('PATIENT_CREATE'), ('PATIENT_EDIT'), ('PATIENT_VIEW'), ('PAYMENTS_MANAGE'), ('PAYMENTS_VIEW'),
('PRESCRIPTION_CREATE'), ('PRESCRIPTION_EDIT'), ('PRESCRIPTION_VIEW'),
('PRODUCTION_ORDERS_CREATE'), ('PRODUCTION_PLANNING_CREATE'), ('PRODUCTION_PLANNING_VIEW'),
('PROJECT_CREATE'), ('PROJECT_EDIT'), ('PROJECT_PROGRESS_APPROVE'), ('PROJECT_VIEW'),
('PURCHASES_CREATE'), ('PURCHASES_EDIT'), ('PURCHASES_VIEW'),
('QUOTES_CREATE'), ('QUOTES_EDIT'), ('QUOTES_SEND'), ('QUOTES_VIEW'),
('REPORTS_VIEW'), ('RESTAURANT_INVOICES_VIEW'), ('RESULT_PROCESS'), ('RESULT_PUBLISH'), ('RESULT_VIEW'),
('RFQ_CREATE'), ('RFQ_EDIT'), ('RFQ_EMAIL'), ('RFQ_VIEW'),
('RS_ADMIN_DASHBOARD_VIEW'), ('RT_ADMIN_DASHBOARD_VIEW'),
('SECTIONS_MANAGE'), ('SECTIONS_VIEW'), ('SERVICE_REQUESTS_CREATE'), ('SERVICE_REQUESTS_EDIT'), ('SERVICE_REQUESTS_VIEW'),
('STAFF_EDIT'), ('STUDENTS_EDIT'), ('STUDENTS_VIEW'), ('STUDENT_VIEW'), ('SUBJECTS_MANAGE'), ('SUBJECTS_VIEW'),
('SUBSCRIPTION_CHANGE'), ('SUBSCRIPTION_VIEW'),
('SUPPLIERS_CREATE'), ('SUPPLIERS_DELETE'), ('SUPPLIERS_EDIT'), ('SUPPLIERS_VIEW'),
('USERS_MANAGE'), ('USERS_VIEW'), ('WAREHOUSES_MANAGE'), ('WAREHOUSES_VIEW'),
('WHOLESALE_ORDERS_CREATE'), ('WHOLESALE_ORDERS_DELIVER'), ('WHOLESALE_ORDERS_VIEW'),
('WORK_ORDERS_CREATE'), ('WORK_ORDERS_MANAGE'), ('WORK_ORDERS_VIEW');
GO

-- Non-admin roles: only the permission their Login landing page checks (ADMIN passes every check in code).
INSERT INTO RolePermissions (RoleId, PermissionId)
SELECT r.RoleId, p.PermissionId FROM Roles r CROSS JOIN Permissions p
WHERE r.RoleName <> 'ADMIN'
AND ((r.BusinessType IN ('B2B', 'TRADING') AND p.PermKey = 'DASHBOARD_VIEW')
  OR (r.BusinessType = 'RESTAURANT' AND p.PermKey = 'RS_ADMIN_DASHBOARD_VIEW'));
GO
