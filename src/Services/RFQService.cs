/*
 * Writes and reads RFQ records with Dapper, opening a fresh SQL connection from the B2BDB
 * connection string in every method. CreateRFQHeader draws a number from a database sequence and
 * inserts the header as OPEN inside one transaction, returning the new identity. AddRFQLine
 * appends a line numbered after the highest existing one, and AddAttachment records a file
 * reference against a caller-named entity type and id. GetRFQHeader reads the header scoped to
 * company and excluding deleted rows. GetRFQLines reads the lines in line order, using the same
 * view models as the PDF service.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services;

public class RFQService
{
    private readonly string _cs;

    public RFQService(IConfiguration config)
    {
        _cs = config.GetConnectionString("B2BDB");
    }

    // =====================================================
    // CREATE RFQ HEADER
    // =====================================================

    public async Task<long> CreateRFQHeader(
        long companyId,
        long customerId,
        DateTime rfqDate,
        DateTime? expectedDeliveryDate,
        string remarks,
        int createdByUserId)
    {
        using var con = new SqlConnection(_cs);
        // The connection is opened explicitly because BeginTransaction needs an open connection.
        // Each command below passes trx, which SqlClient requires while a local transaction is
        // pending.
        await con.OpenAsync();

        using var trx = con.BeginTransaction();

        try
        {
            // Get next RFQ number
            var nextNumber = await con.ExecuteScalarAsync<int>(
                "SELECT NEXT VALUE FOR Seq_RFQ",
                transaction: trx
            );

            // The number is padded to nine digits, so sequence value 42 gives "RFQ-000000042".
            var rfqNumber = "RFQ-" + nextNumber.ToString("000000000");

            // Status starts as OPEN and CreatedAt uses the server's UTC clock. SCOPE_IDENTITY in
            // the same batch returns the RFQId just inserted, cast to BIGINT to fit the long
            // result.
            var sql = @"
INSERT INTO RFQ
(
    RFQNumber,
    CompanyId,
    CustomerId,
    RFQDate,
    ExpectedDeliveryDate,
    Status,
    CreatedAt,
    CreatedBy,
    Remarks,
    IsDeleted
)
VALUES
(
    @RFQNumber,
    @CompanyId,
    @CustomerId,
    @RFQDate,
    @ExpectedDeliveryDate,
    'OPEN',
    SYSUTCDATETIME(),
    @CreatedBy,
    @Remarks,
    0
);

SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
";

            var id = await con.ExecuteScalarAsync<long>(
                sql,
                new
                {
                    RFQNumber = rfqNumber,
                    CompanyId = companyId,
                    CustomerId = customerId,
                    RFQDate = rfqDate,
                    ExpectedDeliveryDate = expectedDeliveryDate,
                    Remarks = remarks,
                    CreatedBy = createdByUserId
                },
                transaction: trx);

            trx.Commit();
            return id;
        }
        catch
        {
            // Rollback undoes the insert, but a sequence value already drawn is not given back, so
            // RFQ numbers can have gaps.
            trx.Rollback();
            throw;
        }
    }

    // =====================================================
    // ADD RFQ LINE
    // =====================================================

    public async Task AddRFQLine(
        long rfqId,
        long itemId,
        decimal quantity,
        string? unit = null,
        string? description = null,
        string? remarks = null)
    {
        using var con = new SqlConnection(_cs);

        var sql = @"

DECLARE @LineNumber INT;

SELECT @LineNumber = ISNULL(MAX(LineNumber),0) + 1
FROM RFQItems
WHERE RFQId = @RFQId;

INSERT INTO RFQItems
(
    RFQId,
    LineNumber,
    ItemId,
    Quantity,
    Unit,
    Description,
    Remarks
)
VALUES
(
    @RFQId,
    @LineNumber,
    @ItemId,
    @Quantity,
    @Unit,
    @Description,
    @Remarks
);
";

        await con.ExecuteAsync(sql, new
        {
            RFQId = rfqId,
            ItemId = itemId,
            Quantity = quantity,
            Unit = unit,
            Description = description,
            Remarks = remarks
        });
    }

    // =====================================================
    // ATTACHMENTS
    // =====================================================

    public async Task AddAttachment(
        long companyId,
        string entityType,
        long entityId,
        string fileName,
        string fileUrl,
        int uploadedByUserId)
    {
        using var con = new SqlConnection(_cs);

        // EntityType and EntityId together name the owning record, and UploadedAt is stamped with
        // the server's UTC clock.
        var sql = @"
INSERT INTO Attachments
(
    CompanyId,
    EntityType,
    EntityId,
    FileName,
    FileUrl,
    UploadedByUserId,
    UploadedAt
)
VALUES
(
    @CompanyId,
    @EntityType,
    @EntityId,
    @FileName,
    @FileUrl,
    @UploadedByUserId,
    SYSUTCDATETIME()
);
";

        await con.ExecuteAsync(sql,
            new
            {
                CompanyId = companyId,
                EntityType = entityType,
                EntityId = entityId,
                FileName = fileName,
                FileUrl = fileUrl,
                UploadedByUserId = uploadedByUserId
            });
    }



    public async Task<RfqPdfHeaderVM> GetRFQHeader(long rfqId, long companyId)
    {
        using var con = new SqlConnection(_cs);

        var sql = @"

SELECT
r.RFQNumber,
r.Status,
r.RFQDate,
r.ExpectedDeliveryDate,
r.Remarks,

c.CustomerName,
c.ContactPerson,
c.Email,
c.Phone,
c.BillingAddress,
c.City,
c.Country,
c.PostalCode,

u.FullName AS CreatedBy

FROM RFQ r
JOIN Customers c ON r.CustomerId = c.CustomerId
LEFT JOIN Users u ON r.CreatedBy = u.UserId
WHERE r.RFQId = @rfqId
AND r.CompanyId = @companyId
AND r.IsDeleted = 0
";

        // QueryFirstAsync throws when no row matches, which includes a deleted RFQ or one
        // belonging to another company.
        return await con.QueryFirstAsync<RfqPdfHeaderVM>(
            sql,
            new { rfqId, companyId }
        );
    }

    public async Task<IEnumerable<RfqPdfLineVM>> GetRFQLines(long rfqId)
    {
        using var con = new SqlConnection(_cs);

        // Description and unit are taken from the RFQ line row rather than the item master. SKU is
        // not selected, so it stays at its default on the returned objects.
        var sql = @"

SELECT
i.ItemName,
l.Description,
l.Unit AS UnitOfMeasure,
l.Quantity,
l.Remarks

FROM RFQItems l
JOIN Items i ON l.ItemId = i.ItemId
WHERE l.RFQId = @rfqId
ORDER BY l.LineNumber
";

        return await con.QueryAsync<RfqPdfLineVM>(
            sql,
            new { rfqId }
        );
    }
}
