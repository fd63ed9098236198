-- Education: business periods, classes, sections, subjects, class subjects,
-- admissions, students, attendance, staff, fee structures and student fee lines, and the
-- sequences their codes are drawn from. Admissions, Students and StudentFeeInvoices are made in
-- 030_Sales.sql with the columns invoicing reads; the rest of their columns are added here.
-- Exams is read by the education dashboard; it is made here with the columns the exam pages
-- read and write.

CREATE SEQUENCE Seq_ClassCode AS BIGINT START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE Seq_SectionCode AS BIGINT START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE Seq_SubjectCode AS BIGINT START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE Seq_AdmissionNo AS BIGINT START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE Seq_StudentNo AS BIGINT START WITH 1 INCREMENT BY 1;
CREATE SEQUENCE Seq_StaffNo AS BIGINT START WITH 1 INCREMENT BY 1;
GO

-- Academic years/terms of a company. No page creates one: an installation inserts its periods.
CREATE TABLE BusinessPeriods
(
    BusinessPeriodId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    PeriodCode        NVARCHAR(50) NOT NULL,
    PeriodName        NVARCHAR(50) NOT NULL,
    PeriodType        NVARCHAR(20) NOT NULL DEFAULT 'Academic',
    StartDate         DATE NOT NULL,
    EndDate           DATE NOT NULL,
    IsCurrent         BIT NOT NULL DEFAULT 0,
    Status            NVARCHAR(20) NOT NULL DEFAULT 'Active',
    Remarks           NVARCHAR(100) NULL,
    CreatedBy         BIGINT NOT NULL DEFAULT 0,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy         BIGINT NULL,
    UpdatedAt         DATETIME2 NULL
);
GO

CREATE TABLE Classes
(
    ClassId           BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    ClassCode         NVARCHAR(20) NOT NULL,
    BusinessPeriodId  BIGINT NOT NULL,
    ClassName         NVARCHAR(50) NOT NULL,
    ShortName         NVARCHAR(20) NULL,
    DisplayOrder      INT NOT NULL DEFAULT 1,
    Status            NVARCHAR(20) NOT NULL DEFAULT 'Active',
    Remarks           NVARCHAR(100) NULL,
    CreatedBy         BIGINT NULL,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy         BIGINT NULL,
    UpdatedAt         DATETIME2 NULL
);
GO

CREATE TABLE Sections
(
    SectionId         BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    BusinessPeriodId  BIGINT NOT NULL,
    ClassId           BIGINT NOT NULL,
    SectionCode       NVARCHAR(20) NOT NULL,
    SectionName       NVARCHAR(50) NOT NULL,
    DisplayOrder      INT NOT NULL DEFAULT 1,
    Capacity          INT NULL,
    Status            NVARCHAR(20) NOT NULL DEFAULT 'Active',
    Remarks           NVARCHAR(100) NULL,
    CreatedBy         BIGINT NULL,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy         BIGINT NULL,
    UpdatedAt         DATETIME2 NULL
);
GO

CREATE TABLE Subjects
(
    SubjectId         BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    SubjectCode       NVARCHAR(20) NOT NULL,
    SubjectName       NVARCHAR(100) NOT NULL,
    ShortName         NVARCHAR(20) NULL,
    IsOptional        BIT NOT NULL DEFAULT 0,
    DisplayOrder      INT NOT NULL DEFAULT 1,
    Status            NVARCHAR(20) NOT NULL DEFAULT 'Active',
    Remarks           NVARCHAR(100) NULL,
    CreatedBy         BIGINT NULL,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy         BIGINT NULL,
    UpdatedAt         DATETIME2 NULL
);
GO

CREATE TABLE ClassSubjects
(
    ClassSubjectId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    BusinessPeriodId  BIGINT NOT NULL,
    ClassId           BIGINT NOT NULL,
    SubjectId         BIGINT NOT NULL,
    IsMandatory       BIT NOT NULL DEFAULT 1,
    DisplayOrder      INT NOT NULL DEFAULT 1,
    Status            NVARCHAR(20) NOT NULL DEFAULT 'Active',
    CreatedBy         BIGINT NULL,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy         BIGINT NULL,
    UpdatedAt         DATETIME2 NULL
);
GO

-- Admissions: Draft -> Submitted -> Approved/Rejected; documents are web paths under /uploads/admissions.
ALTER TABLE Admissions ADD
    AdmissionDate                 DATE NULL,
    BusinessPeriodId              BIGINT NULL,
    ClassId                       BIGINT NULL,
    SectionId                     BIGINT NULL,
    RollNo                        NVARCHAR(20) NULL,
    Gender                        NVARCHAR(20) NULL,
    DateOfBirth                   DATE NULL,
    BloodGroup                    NVARCHAR(10) NULL,
    Nationality                   NVARCHAR(100) NULL,
    Religion                      NVARCHAR(50) NULL,
    Caste                         NVARCHAR(50) NULL,
    StudentMobile                 NVARCHAR(20) NULL,
    StudentEmail                  NVARCHAR(100) NULL,
    AadhaarNo                     NVARCHAR(20) NULL,
    BirthCertificateNo            NVARCHAR(50) NULL,
    FatherName                    NVARCHAR(50) NULL,
    FatherMobile                  NVARCHAR(20) NULL,
    FatherEmail                   NVARCHAR(100) NULL,
    FatherOccupation              NVARCHAR(20) NULL,
    MotherName                    NVARCHAR(50) NULL,
    MotherMobile                  NVARCHAR(20) NULL,
    MotherEmail                   NVARCHAR(100) NULL,
    MotherOccupation              NVARCHAR(20) NULL,
    GuardianName                  NVARCHAR(50) NULL,
    GuardianMobile                NVARCHAR(20) NULL,
    GuardianRelationship          NVARCHAR(50) NULL,
    GuardianEmail                 NVARCHAR(100) NULL,
    GuardianOccupation            NVARCHAR(50) NULL,
    AddressLine1                  NVARCHAR(100) NULL,
    AddressLine2                  NVARCHAR(100) NULL,
    City                          NVARCHAR(50) NULL,
    State                         NVARCHAR(50) NULL,
    Country                       NVARCHAR(100) NULL,
    PostalCode                    NVARCHAR(20) NULL,
    PreviousSchoolName            NVARCHAR(100) NULL,
    PreviousSchoolAddress         NVARCHAR(100) NULL,
    PreviousSchoolBoard           NVARCHAR(50) NULL,
    PreviousClass                 NVARCHAR(20) NULL,
    TransferCertificateNo         NVARCHAR(50) NULL,
    ReasonForLeaving              NVARCHAR(100) NULL,
    Allergies                     NVARCHAR(100) NULL,
    MedicalConditions             NVARCHAR(100) NULL,
    DoctorName                    NVARCHAR(50) NULL,
    DoctorPhone                   NVARCHAR(20) NULL,
    EmergencyContactName          NVARCHAR(50) NULL,
    EmergencyContactPhone         NVARCHAR(20) NULL,
    PhotoUrl                      NVARCHAR(500) NULL,
    BirthCertificateUrl           NVARCHAR(500) NULL,
    TransferCertificateUrl        NVARCHAR(500) NULL,
    AadhaarUrl                    NVARCHAR(500) NULL,
    PassportUrl                   NVARCHAR(500) NULL,
    BirthCertificateSubmitted     BIT NOT NULL DEFAULT 0,
    TransferCertificateSubmitted  BIT NOT NULL DEFAULT 0,
    PhotoSubmitted                BIT NOT NULL DEFAULT 0,
    AadhaarSubmitted              BIT NOT NULL DEFAULT 0,
    PassportSubmitted             BIT NOT NULL DEFAULT 0,
    Remarks                       NVARCHAR(500) NULL,
    Status                        NVARCHAR(20) NOT NULL DEFAULT 'Draft',
    CreatedBy                     BIGINT NOT NULL DEFAULT 0,
    CreatedAt                     DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy                     BIGINT NULL,
    UpdatedAt                     DATETIME2 NULL;
GO

-- RollNo and Status come from 040_Purchasing.sql.
ALTER TABLE Students ADD
    BusinessPeriodId  BIGINT NULL,
    ClassId           BIGINT NULL,
    SectionId         BIGINT NULL,
    AdmissionDate     DATE NULL,
    JoiningDate       DATE NULL,
    CreatedBy         BIGINT NULL,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy         BIGINT NULL,
    UpdatedAt         DATETIME2 NULL;
GO

-- One row per person and day; AttendanceType 'Student' rows hold the StudentId in ReferenceId.
CREATE TABLE Attendance
(
    AttendanceId      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    AttendanceType    NVARCHAR(20) NOT NULL,
    ReferenceId       BIGINT NOT NULL,
    BusinessPeriodId  BIGINT NULL,
    AttendanceDate    DATE NOT NULL,
    ClassId           BIGINT NULL,
    SectionId         BIGINT NULL,
    Status            NVARCHAR(20) NOT NULL DEFAULT 'Present',
    InTime            TIME NULL,
    OutTime           TIME NULL,
    Remarks           NVARCHAR(200) NULL,
    CreatedBy         BIGINT NULL,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy         BIGINT NULL,
    UpdatedAt         DATETIME2 NULL
);
GO

-- Staff profile of a company user; documents are web paths under /uploads/staff.
CREATE TABLE Staff
(
    StaffId                      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId                    BIGINT NOT NULL,
    UserId                       BIGINT NOT NULL,
    StaffNo                      NVARCHAR(20) NOT NULL,
    JoiningDate                  DATE NULL,
    EmployeeCode                 NVARCHAR(10) NULL,
    Status                       NVARCHAR(20) NULL DEFAULT 'Active',
    DateOfBirth                  DATE NULL,
    Gender                       NVARCHAR(20) NULL,
    BloodGroup                   NVARCHAR(10) NULL,
    MaritalStatus                NVARCHAR(20) NULL,
    AddressLine1                 NVARCHAR(100) NULL,
    AddressLine2                 NVARCHAR(100) NULL,
    City                         NVARCHAR(50) NULL,
    State                        NVARCHAR(50) NULL,
    Country                      NVARCHAR(100) NULL,
    PostalCode                   NVARCHAR(20) NULL,
    EmergencyContactName         NVARCHAR(50) NULL,
    EmergencyContactPhone        NVARCHAR(20) NULL,
    Qualification                NVARCHAR(20) NULL,
    ExperienceYears              INT NOT NULL DEFAULT 0,
    Salary                       DECIMAL(18,2) NOT NULL DEFAULT 0,
    BankName                     NVARCHAR(50) NULL,
    AccountNumber                NVARCHAR(50) NULL,
    IFSC                         NVARCHAR(20) NULL,
    PhotoPath                    NVARCHAR(500) NULL,
    AadhaarUrl                   NVARCHAR(500) NULL,
    PassportUrl                  NVARCHAR(500) NULL,
    QualificationCertificateUrl  NVARCHAR(500) NULL,
    ExperienceCertificateUrl     NVARCHAR(500) NULL,
    BankDocumentUrl              NVARCHAR(500) NULL,
    CreatedBy                    BIGINT NULL,
    CreatedAt                    DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy                    BIGINT NULL,
    UpdatedAt                    DATETIME2 NULL
);
GO

-- Fee per period, class and fee category (Categories row; its active items are invoiced).
CREATE TABLE FeeStructures
(
    FeeStructureId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId         BIGINT NOT NULL,
    BusinessPeriodId  BIGINT NOT NULL,
    ClassId           BIGINT NOT NULL,
    FeeCategoryId     BIGINT NOT NULL,
    Amount            DECIMAL(18,2) NOT NULL DEFAULT 0,
    DueDay            TINYINT NULL,
    LateFeeType       NVARCHAR(20) NULL,
    LateFeeValue      DECIMAL(18,2) NULL,
    IsActive          BIT NOT NULL DEFAULT 1,
    Remarks           NVARCHAR(200) NULL,
    CreatedBy         BIGINT NULL,
    CreatedAt         DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy         BIGINT NULL,
    UpdatedAt         DATETIME2 NULL
);
GO

ALTER TABLE StudentFeeInvoices ADD
    FeeStructureId  BIGINT NULL,
    LateFeeType     NVARCHAR(20) NULL,
    LateFeeValue    DECIMAL(18,2) NULL,
    Status          NVARCHAR(20) NULL DEFAULT 'Pending',
    Remarks         NVARCHAR(200) NULL,
    GeneratedBy     BIGINT NULL,
    GeneratedAt     DATETIME2 NULL,
    CreatedBy       BIGINT NULL,
    CreatedAt       DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME();
GO

-- Exams of a period: Draft -> Scheduled -> In Progress -> Completed (or Cancelled); one name per period.
CREATE TABLE Exams
(
    ExamId             BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId          BIGINT NOT NULL,
    BusinessPeriodId   BIGINT NOT NULL,
    ExamTypeItemId     BIGINT NOT NULL,
    ExamName           NVARCHAR(100) NOT NULL,
    Description        NVARCHAR(500) NULL,
    StartDate          DATE NOT NULL,
    EndDate            DATE NOT NULL,
    ResultDate         DATE NULL,
    PublishResult      BIT NOT NULL DEFAULT 0,
    Status             NVARCHAR(20) NOT NULL DEFAULT 'Draft',
    QuestionPaperName  NVARCHAR(260) NULL,
    QuestionPaperPath  NVARCHAR(500) NULL,
    Remarks            NVARCHAR(500) NULL,
    CreatedBy          BIGINT NULL,
    CreatedAt          DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy          BIGINT NULL,
    UpdatedAt          DATETIME2 NULL,
    CONSTRAINT UQ_Exams_Period_Name UNIQUE (CompanyId, BusinessPeriodId, ExamName)
);
GO
