-- Education: exam sittings, marks, hostel, library, transport.
-- Exams is in 100_Education.sql. Buildings are Categories named 'BUILDING%' and their floors are
-- Items; library books are Items of a 'LIBRARY%' category; vehicles are Items of category 'VEHICLE'.

CREATE TABLE ExamSchedule
(
    ExamScheduleId      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    ExamId              BIGINT NOT NULL,
    ClassId             BIGINT NOT NULL,
    SectionId           BIGINT NOT NULL,
    SubjectId           BIGINT NOT NULL,
    ExamDate            DATE NOT NULL,
    StartTime           TIME NOT NULL,
    EndTime             TIME NOT NULL,
    MaximumMarks        DECIMAL(18,2) NOT NULL,
    PassingMarks        DECIMAL(18,2) NOT NULL,
    RoomNo              NVARCHAR(50) NULL,
    InvigilatorStaffId  BIGINT NULL,
    Remarks             NVARCHAR(500) NULL,
    CreatedBy           BIGINT NULL,
    CreatedAt           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy           BIGINT NULL,
    UpdatedAt           DATETIME2 NULL
);
GO

CREATE TABLE MarksEntry
(
    MarksEntryId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId       BIGINT NOT NULL,
    ExamId          BIGINT NOT NULL,
    ExamScheduleId  BIGINT NOT NULL,
    StudentId       BIGINT NOT NULL,
    MarksObtained   DECIMAL(18,2) NULL,
    IsAbsent        BIT NOT NULL DEFAULT 0,
    Remarks         NVARCHAR(500) NULL,
    CreatedBy       BIGINT NULL,
    CreatedAt       DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy       BIGINT NULL,
    UpdatedAt       DATETIME2 NULL
);
GO

CREATE TABLE HostelAssignments
(
    StudentHostelId     BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    StudentId           BIGINT NOT NULL,
    BuildingCategoryId  BIGINT NULL,
    FloorItemId         BIGINT NULL,
    RoomNo              NVARCHAR(20) NULL,
    BedNo               NVARCHAR(20) NULL,
    MonthlyFee          DECIMAL(18,2) NOT NULL DEFAULT 0,
    EffectiveFrom       DATE NOT NULL,
    EffectiveTo         DATE NULL,
    Status              NVARCHAR(20) NOT NULL DEFAULT 'ACTIVE',
    Remarks             NVARCHAR(500) NULL,
    CreatedBy           BIGINT NULL,
    CreatedAt           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy           BIGINT NULL,
    UpdatedAt           DATETIME2 NULL
);
GO

CREATE SEQUENCE Seq_LIBRARY_COPY AS BIGINT START WITH 1 INCREMENT BY 1;
GO

CREATE TABLE LibraryBookCopies
(
    BookCopyId      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId       BIGINT NOT NULL,
    ItemId          BIGINT NOT NULL,
    CopyNumber      NVARCHAR(50) NOT NULL,
    Barcode         NVARCHAR(100) NULL,
    Shelf           NVARCHAR(50) NULL,
    Rack            NVARCHAR(50) NULL,
    PurchaseDate    DATE NULL,
    PurchasePrice   DECIMAL(18,2) NULL,
    Status          NVARCHAR(20) NOT NULL DEFAULT 'AVAILABLE',
    Remarks         NVARCHAR(500) NULL,
    CreatedBy       BIGINT NULL,
    CreatedAt       DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy       BIGINT NULL,
    UpdatedAt       DATETIME2 NULL
);
GO

CREATE TABLE LibraryIssues
(
    LibraryIssueId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId       BIGINT NOT NULL,
    BookCopyId      BIGINT NOT NULL,
    StudentId       BIGINT NULL,
    StaffId         BIGINT NULL,
    IssueDate       DATETIME2 NOT NULL,
    DueDate         DATE NULL,
    ReturnDate      DATETIME2 NULL,
    FineAmount      DECIMAL(18,2) NULL,
    Status          NVARCHAR(20) NULL,
    Remarks         NVARCHAR(500) NULL,
    CreatedBy       BIGINT NULL,
    CreatedAt       DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE TransportDrivers
(
    TransportDriverId   BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    TransportItemId     BIGINT NULL,
    DriverCode          NVARCHAR(50) NOT NULL,
    DriverName          NVARCHAR(150) NOT NULL,
    Phone               NVARCHAR(50) NULL,
    LicenseNo           NVARCHAR(50) NULL,
    LicenseExpiryDate   DATE NULL,
    RouteName           NVARCHAR(150) NULL,
    StopName            NVARCHAR(150) NULL,
    Status              NVARCHAR(20) NOT NULL DEFAULT 'ACTIVE',
    Remarks             NVARCHAR(500) NULL,
    CreatedBy           BIGINT NULL,
    CreatedAt           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy           BIGINT NULL,
    UpdatedAt           DATETIME2 NULL
);
GO

CREATE TABLE TransportAssignments
(
    StudentTransportId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    StudentId           BIGINT NOT NULL,
    TransportItemId     BIGINT NOT NULL,
    TransportDriverId   BIGINT NULL,
    MonthlyFee          DECIMAL(18,2) NOT NULL DEFAULT 0,
    EffectiveFrom       DATE NOT NULL,
    EffectiveTo         DATE NULL,
    Status              NVARCHAR(20) NOT NULL DEFAULT 'ACTIVE',
    Remarks             NVARCHAR(500) NULL,
    CreatedBy           BIGINT NULL,
    CreatedAt           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy           BIGINT NULL,
    UpdatedAt           DATETIME2 NULL
);
GO
