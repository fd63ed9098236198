-- Field services: service requests, work orders and job schedules. 030_Sales.sql made the
-- three tables with the columns the invoices read; the columns the field-services pages read and
-- write are added here. Technicians are the company's users (Users.Role = 'TECHNICIAN').

CREATE SEQUENCE Seq_ServiceRequestCode AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE Seq_WorkOrderCode AS BIGINT START WITH 1 INCREMENT BY 1;
GO
CREATE SEQUENCE dbo.Seq_JobSchedule AS BIGINT START WITH 1 INCREMENT BY 1;
GO

-- Status: NEW, CONVERTED (a work order was made from it), CANCELLED, COMPLETED.
ALTER TABLE ServiceRequests ADD
    CustomerId          BIGINT NULL,
    ItemId              BIGINT NULL,
    TechnicianId        BIGINT NULL,
    RequestDate         DATETIME2 NULL,
    Priority            NVARCHAR(20) NOT NULL DEFAULT 'MEDIUM',
    ProblemDescription  NVARCHAR(MAX) NULL,
    Status              NVARCHAR(20) NOT NULL DEFAULT 'NEW',
    CreatedAt           DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy           BIGINT NULL,
    UpdatedAt           DATETIME2 NULL,
    UpdatedBy           BIGINT NULL;
GO

-- Status: OPEN (the insert leaves it to this default), IN_PROGRESS, COMPLETED, CANCELLED.
ALTER TABLE WorkOrders ADD
    CustomerId     BIGINT NULL,
    ItemId         BIGINT NULL,
    TechnicianId   BIGINT NULL,
    WorkOrderDate  DATETIME2 NULL,
    Priority       NVARCHAR(20) NOT NULL DEFAULT 'MEDIUM',
    Description    NVARCHAR(MAX) NULL,
    Status         NVARCHAR(20) NOT NULL DEFAULT 'OPEN',
    CreatedAt      DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy      BIGINT NULL,
    UpdatedAt      DATETIME2 NULL,
    UpdatedBy      BIGINT NULL;
GO

-- ScheduledStart/End hold the company's local wall-clock time; ActualStart and CompletedAt are UTC.
-- Status: SCHEDULED, IN PROGRESS, COMPLETED, CANCELLED.
ALTER TABLE JobSchedules ADD
    TechnicianId     BIGINT NULL,
    ScheduledStart   DATETIME2 NULL,
    ScheduledEnd     DATETIME2 NULL,
    ActualStart      DATETIME2 NULL,
    CompletedAt      DATETIME2 NULL,
    Priority         NVARCHAR(20) NOT NULL DEFAULT 'MEDIUM',
    Description      NVARCHAR(MAX) NULL,
    CompletionNotes  NVARCHAR(MAX) NULL,
    CreatedAt        DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy        BIGINT NULL,
    UpdatedBy        BIGINT NULL;
GO
