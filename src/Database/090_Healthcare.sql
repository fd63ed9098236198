-- Healthcare: patients, doctors, appointments, admissions, consultations, discharges,
-- prescriptions, lab results, surgeries and the medical-record timeline. Patients is made by
-- 030_Sales.sql with the columns invoicing reads; the rest of its columns are added here.
-- Departments, beds and billable services are Items; rooms, departments and lab tests are
-- Categories (made through the item and category pages).

CREATE SEQUENCE Seq_DoctorCode AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_AppointmentNo AS BIGINT START WITH 1 INCREMENT BY 1;
GO

ALTER TABLE Patients ADD
    Title                  NVARCHAR(20) NULL,
    MiddleName             NVARCHAR(100) NULL,
    PreferredName          NVARCHAR(100) NULL,
    Gender                 NVARCHAR(20) NULL,
    DateOfBirth            DATE NULL,
    BloodGroup             NVARCHAR(10) NULL,
    MaritalStatus          NVARCHAR(20) NULL,
    MobileNo               NVARCHAR(30) NULL,
    AlternateMobile        NVARCHAR(30) NULL,
    Email                  NVARCHAR(200) NULL,
    AddressLine1           NVARCHAR(300) NULL,
    City                   NVARCHAR(100) NULL,
    State                  NVARCHAR(100) NULL,
    Country                NVARCHAR(100) NULL,
    PostalCode             NVARCHAR(20) NULL,
    EmergencyContactName   NVARCHAR(200) NULL,
    EmergencyRelationship  NVARCHAR(50) NULL,
    EmergencyMobile        NVARCHAR(30) NULL,
    PolicyNumber           NVARCHAR(50) NULL,
    MemberId               NVARCHAR(50) NULL,
    HeightCm               DECIMAL(18,2) NULL,
    WeightKg               DECIMAL(18,2) NULL,
    Allergies              NVARCHAR(500) NULL,
    MedicalNotes           NVARCHAR(1000) NULL,
    NRIC                   NVARCHAR(30) NULL,
    PassportNo             NVARCHAR(30) NULL,
    IsActive               BIT NOT NULL DEFAULT 1,
    CreatedBy              BIGINT NULL,
    CreatedAt              DATETIME2 NULL,
    ModifiedBy             BIGINT NULL,
    ModifiedAt             DATETIME2 NULL;
GO

CREATE TABLE Doctors
(
    DoctorId           BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId          BIGINT NOT NULL,
    DoctorCode         NVARCHAR(30) NOT NULL,
    DoctorName         NVARCHAR(200) NOT NULL,
    Title              NVARCHAR(20) NULL,
    DepartmentId       BIGINT NULL,
    Specialization     NVARCHAR(200) NULL,
    Qualification      NVARCHAR(200) NULL,
    RegistrationNo     NVARCHAR(50) NULL,
    MedicalCouncil     NVARCHAR(200) NULL,
    Gender             NVARCHAR(20) NULL,
    DateOfBirth        DATE NULL,
    Mobile             NVARCHAR(30) NULL,
    Email              NVARCHAR(200) NULL,
    Address            NVARCHAR(500) NULL,
    City               NVARCHAR(100) NULL,
    Country            NVARCHAR(100) NULL,
    PostalCode         NVARCHAR(20) NULL,
    Nationality        NVARCHAR(100) NULL,
    Languages          NVARCHAR(200) NULL,
    EmergencyContact   NVARCHAR(100) NULL,
    ConsultationFee    DECIMAL(18,2) NOT NULL DEFAULT 0,
    FollowUpFee        DECIMAL(18,2) NOT NULL DEFAULT 0,
    YearsOfExperience  INT NULL,
    MonthsOfExperience INT NULL,
    JoiningDate        DATE NULL,
    EmploymentType     NVARCHAR(50) NULL,
    AvailableFrom      TIME NULL,
    AvailableTo        TIME NULL,
    IsAvailable        BIT NOT NULL DEFAULT 1,
    IsActive           BIT NOT NULL DEFAULT 1,
    Notes              NVARCHAR(1000) NULL,
    LicenseExpiryDate  DATE NULL,
    CreatedBy          BIGINT NULL,
    CreatedAt          DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy          BIGINT NULL,
    UpdatedAt          DATETIME2 NULL
);
GO

CREATE TABLE Appointments
(
    AppointmentId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId        BIGINT NOT NULL,
    AppointmentNo    NVARCHAR(30) NOT NULL,
    AppointmentDate  DATE NOT NULL,
    AppointmentTime  TIME NOT NULL,
    PatientId        BIGINT NOT NULL,
    DepartmentId     BIGINT NULL,
    DoctorId         BIGINT NOT NULL,
    CustomerId       BIGINT NULL,
    VisitType        NVARCHAR(30) NULL,
    AppointmentType  NVARCHAR(30) NULL,
    Priority         NVARCHAR(30) NULL,
    Status           NVARCHAR(30) NOT NULL DEFAULT 'Booked',
    TokenNo          INT NULL,
    Reason           NVARCHAR(500) NULL,
    Symptoms         NVARCHAR(500) NULL,
    Notes            NVARCHAR(1000) NULL,
    CreatedBy        BIGINT NULL,
    CreatedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy        BIGINT NULL,
    UpdatedAt        DATETIME2 NULL
);
GO

CREATE TABLE PatientAdmissions
(
    PatientAdmissionId     BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId              BIGINT NOT NULL,
    PatientAdmissionNo     NVARCHAR(30) NOT NULL,
    PatientId              BIGINT NOT NULL,
    DepartmentId           BIGINT NULL,
    DoctorId               BIGINT NULL,
    CustomerId             BIGINT NULL,
    PolicyNo               NVARCHAR(50) NULL,
    AttenderName           NVARCHAR(200) NULL,
    AttenderMobile         NVARCHAR(30) NULL,
    Relationship           NVARCHAR(50) NULL,
    AdmissionDate          DATE NOT NULL,
    AdmissionTime          TIME NULL,
    AdmissionType          NVARCHAR(30) NULL,
    VisitType              NVARCHAR(30) NULL,
    Priority               NVARCHAR(30) NULL,
    RoomId                 BIGINT NULL,
    BedId                  BIGINT NULL,
    ExpectedDischargeDate  DATE NULL,
    ActualDischargeDate    DATE NULL,
    AdmissionReason        NVARCHAR(500) NULL,
    InitialDiagnosis       NVARCHAR(500) NULL,
    Reason                 NVARCHAR(500) NULL,
    Diagnosis              NVARCHAR(500) NULL,
    Symptoms               NVARCHAR(500) NULL,
    Notes                  NVARCHAR(1000) NULL,
    DepositAmount          DECIMAL(18,2) NULL,
    Status                 NVARCHAR(30) NOT NULL DEFAULT 'Admitted',
    CreatedBy              BIGINT NULL,
    CreatedAt              DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy              BIGINT NULL,
    UpdatedAt              DATETIME2 NULL
);
GO

CREATE TABLE Consultations
(
    ConsultationId      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    PatientId           BIGINT NOT NULL,
    PatientAdmissionId  BIGINT NULL,
    DoctorId            BIGINT NOT NULL,
    ConsultationDate    DATE NOT NULL,
    ConsultationTime    TIME NOT NULL,
    ChiefComplaint      NVARCHAR(500) NULL,
    Symptoms            NVARCHAR(500) NULL,
    Examination         NVARCHAR(500) NULL,
    Diagnosis           NVARCHAR(500) NULL,
    TreatmentPlan       NVARCHAR(500) NULL,
    Advice              NVARCHAR(500) NULL,
    Notes               NVARCHAR(500) NULL,
    Status              NVARCHAR(30) NOT NULL DEFAULT 'Scheduled',
    CreatedBy           BIGINT NULL,
    CreatedAt           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy           BIGINT NULL,
    UpdatedAt           DATETIME2 NULL
);
GO

CREATE TABLE Discharges
(
    DischargeId           BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId             BIGINT NOT NULL,
    PatientAdmissionId    BIGINT NOT NULL,
    DischargeNo           NVARCHAR(30) NOT NULL,
    DischargeDate         DATE NOT NULL,
    DischargeTime         TIME NULL,
    Condition             NVARCHAR(100) NULL,
    FinalDiagnosis        NVARCHAR(1000) NULL,
    DischargeSummary      NVARCHAR(2000) NULL,
    FollowUpInstructions  NVARCHAR(1000) NULL,
    CreatedBy             BIGINT NULL,
    CreatedAt             DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE Prescriptions
(
    PrescriptionId      BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    PrescriptionNo      NVARCHAR(30) NOT NULL,
    PatientId           BIGINT NOT NULL,
    PatientAdmissionId  BIGINT NULL,
    DoctorId            BIGINT NOT NULL,
    PrescriptionDate    DATE NOT NULL,
    PrescriptionTime    TIME NULL,
    Diagnosis           NVARCHAR(1000) NULL,
    Status              NVARCHAR(30) NOT NULL DEFAULT 'Active',
    CreatedBy           BIGINT NULL,
    CreatedAt           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy           BIGINT NULL,
    UpdatedAt           DATETIME2 NULL
);
GO

CREATE TABLE PrescriptionDetails
(
    PrescriptionDetailId  BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PrescriptionId        BIGINT NOT NULL,
    ItemId                BIGINT NOT NULL,
    Dose                  NVARCHAR(100) NULL,
    Frequency             NVARCHAR(100) NULL,
    Duration              NVARCHAR(100) NULL,
    Quantity              DECIMAL(18,2) NOT NULL DEFAULT 0,
    CreatedBy             BIGINT NULL,
    CreatedAt             DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE LabResults
(
    LabResultId         BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    PatientId           BIGINT NOT NULL,
    PatientAdmissionId  BIGINT NULL,
    ItemId              BIGINT NOT NULL,
    DoctorId            BIGINT NULL,
    ResultDate          DATE NOT NULL,
    ResultTime          TIME NOT NULL,
    ResultValue         NVARCHAR(500) NULL,
    Unit                NVARCHAR(50) NULL,
    ResultStatus        NVARCHAR(30) NULL,
    ReferenceRange      NVARCHAR(200) NULL,
    Remarks             NVARCHAR(1000) NULL,
    CreatedBy           BIGINT NULL,
    CreatedAt           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE Surgeries
(
    SurgeryId           BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    SurgeryNo           NVARCHAR(40) NOT NULL,
    PatientId           BIGINT NOT NULL,
    PatientAdmissionId  BIGINT NULL,
    SurgeonId           BIGINT NULL,
    AnaesthetistId      BIGINT NULL,
    SurgeryDate         DATE NOT NULL,
    StartTime           TIME NULL,
    EndTime             TIME NULL,
    ProcedureName       NVARCHAR(200) NULL,
    Diagnosis           NVARCHAR(1000) NULL,
    AnaesthesiaType     NVARCHAR(100) NULL,
    OperationTheatre    NVARCHAR(100) NULL,
    PreOpNotes          NVARCHAR(2000) NULL,
    OperationNotes      NVARCHAR(2000) NULL,
    PostOpNotes         NVARCHAR(2000) NULL,
    Status              NVARCHAR(30) NOT NULL DEFAULT 'Scheduled',
    CreatedBy           BIGINT NULL,
    CreatedAt           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedBy           BIGINT NULL,
    UpdatedAt           DATETIME2 NULL
);
GO

CREATE TABLE MedicalRecords
(
    MedicalRecordId     BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId           BIGINT NOT NULL,
    PatientId           BIGINT NOT NULL,
    PatientAdmissionId  BIGINT NULL,
    ConsultationId      BIGINT NULL,
    PrescriptionId      BIGINT NULL,
    DischargeId         BIGINT NULL,
    DoctorId            BIGINT NULL,
    RecordDate          DATE NOT NULL,
    RecordTime          TIME NULL,
    RecordType          NVARCHAR(50) NOT NULL,
    Title               NVARCHAR(200) NULL,
    Description         NVARCHAR(2000) NULL,
    Diagnosis           NVARCHAR(1000) NULL,
    Treatment           NVARCHAR(1000) NULL,
    Advice              NVARCHAR(1000) NULL,
    CreatedBy           BIGINT NULL,
    CreatedAt           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO
