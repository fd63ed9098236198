-- POS, wholesale, retail and trading: held POS bills, the return number sequence, and the
-- columns that the POS API and the wholesale orders read and write on the sales tables of 030_Sales.sql.
-- Shared with the restaurant module: PaymentMethods (010_Platform.sql) and the POS returns.

CREATE SEQUENCE Seq_RETURN AS BIGINT START WITH 1 INCREMENT BY 1;
GO

-- Bills parked on the POS screen (CartJson = the cart lines as JSON); completing the sale sets COMPLETED.
CREATE TABLE POSHoldBills
(
    HoldBillId   BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId    BIGINT NOT NULL,
    CustomerId   BIGINT NULL,
    HoldNumber   NVARCHAR(50) NOT NULL,
    CartJson     NVARCHAR(MAX) NULL,
    TotalAmount  DECIMAL(18,2) NOT NULL DEFAULT 0,
    Status       NVARCHAR(20) NOT NULL DEFAULT 'HOLD',
    CreatedAt    DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

-- Order lines: the warehouse a wholesale line is reserved in, the POS line tax, and what was delivered.
ALTER TABLE OrderLines ADD WarehouseId BIGINT NULL;
GO
ALTER TABLE OrderLines ADD TaxPercent DECIMAL(18,2) NULL DEFAULT 0;
GO
ALTER TABLE OrderLines ADD TaxAmount DECIMAL(18,2) NULL DEFAULT 0;
GO
ALTER TABLE OrderLines ADD DeliveredQty DECIMAL(18,2) NOT NULL DEFAULT 0;
GO

-- POS returns: the customer, totals and cashier of a return, and the invoice line each return line comes from.
ALTER TABLE POSReturnHeaders ADD CustomerId BIGINT NULL;
GO
ALTER TABLE POSReturnHeaders ADD Subtotal DECIMAL(18,2) NOT NULL DEFAULT 0;
GO
ALTER TABLE POSReturnHeaders ADD TaxAmount DECIMAL(18,2) NOT NULL DEFAULT 0;
GO
ALTER TABLE POSReturnHeaders ADD CreatedBy BIGINT NULL;
GO
ALTER TABLE POSReturnLines ADD InvoiceLineId BIGINT NULL;
GO

-- Customer payments: the note the POS writes on the automatic payment of a walk-in sale.
ALTER TABLE CustomerPayments ADD Notes NVARCHAR(1000) NULL;
GO
