/*
 * Manages user accounts in SQL Server through Dapper: case-insensitive email lookups, password
 * checks with ASP.NET Core Identity's PasswordHasher, self-registration of a company with its
 * first user, phone OTP storage, and a failed-login counter with a temporary lock. Each method
 * opens its own SqlConnection from the connection string read at construction, so calls share only
 * that string and the hasher. Registration runs its uniqueness checks and both inserts in one
 * transaction; the other methods issue independent statements.
 */
using TalriVan.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.SqlClient;
using Dapper;

namespace TalriVan.Services
{
    public class UserService
    {
        private readonly string _cs;
        private readonly PasswordHasher<User> _passwordHasher;

        public UserService(IConfiguration config)
        {
            _cs = config.GetConnectionString("B2BDB")!;

            // GetConnectionString returns null for an absent key and the null-forgiving operator
            // only silences the compiler, so this check is what makes a missing or blank value
            // fail at construction instead of at the first query.
            if (string.IsNullOrWhiteSpace(_cs))
            {
                throw new Exception("Database connection string 'B2BDB' is not configured.");
            }
            _passwordHasher = new PasswordHasher<User>();
        }

        /// <summary>
        /// Loads the user joined to its company, so Dapper maps company status, business type, name
        /// and time zone onto the User by column name, then verifies the password. Returns null
        /// both for an unknown email and for a wrong password.
        /// </summary>
        public async Task<User?> Authenticate(string email, string password)
        {
            using var con = new SqlConnection(_cs);

            var sql = @"
SELECT
    u.*,
c.Status AS CompanyStatus,
     c.BusinessType,
    c.CompanyName,
    c.TimeZoneId
FROM Users u
INNER JOIN Companies c
    ON u.CompanyId = c.CompanyId
WHERE LOWER(u.Email) = LOWER(@Email)";

            var user = await con.QueryFirstOrDefaultAsync<User>(
                sql,
                new { Email = email }
            );

            if (user == null)
                return null;
            
            // A null stored hash is passed as an empty string. Only Success returns the user; any
            // other result, SuccessRehashNeeded included, returns null.
            var result = _passwordHasher.VerifyHashedPassword(
                user,
                user.PasswordHash ?? "",
                password);

            if (result == PasswordVerificationResult.Success)
                return user;

            return null;
        }

        public async Task<bool> EmailExists(string email)
        {
            using var con = new SqlConnection(_cs);

            var sql = @"
            SELECT COUNT(1)
            FROM Users
            WHERE LOWER(Email) = LOWER(@Email)";

            var count = await con.ExecuteScalarAsync<int>(
                sql,
                new { Email = email });

            return count > 0;
        }

        /// <summary>
        /// Creates a company and its first user together and returns the new UserId. Email, company
        /// name, UEN (only when supplied) and phone are checked in that order; the first duplicate
        /// throws an Exception naming the field, the catch rolls back and rethrows it.
        /// </summary>
        public async Task<long> RegisterUser(RegisterVM model, string verifyToken)
        {
            using var con = new SqlConnection(_cs);
            // BeginTransaction needs an open connection, and every command below passes the
            // transaction because SqlClient rejects unenlisted commands while a transaction is
            // pending.
            await con.OpenAsync();


            using var transaction = con.BeginTransaction();

            try
            {
                var emailExists = await con.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(1)
      FROM Users
      WHERE LOWER(Email) = LOWER(@Email)",
                    new { Email = model.Email },
                    transaction);

                if (emailExists > 0)
                {
                    throw new Exception("Email already exists");
                }

                // Runs of whitespace are collapsed here, and the SQL then trims, lowercases and
                // removes every space on both sides, so " Acme  Trading " and "acmetrading" count
                // as the same name.
                var normalizedCompanyName =
                    System.Text.RegularExpressions.Regex
                        .Replace(model.CompanyName.Trim(), @"\s+", " ");

                var companyNameExists = await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(1)
FROM Companies
WHERE
REPLACE(
    LOWER(LTRIM(RTRIM(CompanyName))),
    ' ',
    ''
)
=
REPLACE(
    LOWER(LTRIM(RTRIM(@CompanyName))),
    ' ',
    ''
)",
                    new { CompanyName = normalizedCompanyName },
                    transaction);

                if (companyNameExists > 0)
                {
                    throw new Exception("Company name already exists");
                }

                if (!string.IsNullOrWhiteSpace(model.UEN))
                {
                    var uenExists = await con.ExecuteScalarAsync<int>(
                        @"SELECT COUNT(1)
          FROM Companies
          WHERE LOWER(UEN) = LOWER(@UEN)",
                        new { UEN = model.UEN },
                        transaction);

                    if (uenExists > 0)
                    {
                        throw new Exception("UEN already exists");
                    }
                }

                // Built like the phone stored on the user: "+65" and "91234567" give "+65
                // 91234567"; with an empty code the trim leaves only the number.
                var fullPhone =
                    (model.PhoneCountryCode + " " + model.Phone).Trim();

                var phoneExists = await con.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(1)
      FROM Users
      WHERE Phone = @Phone",
                    new { Phone = fullPhone },
                    transaction);

                if (phoneExists > 0)
                {
                    throw new Exception("Phone number already exists");
                }

                // "CMP-" followed by the first six hex characters of a new GUID, uppercased.
                var companyCode =
                    "CMP-" + Guid.NewGuid().ToString("N")[..6].ToUpper();

                // Reads the time zone of the Countries row for the submitted country code; no
                // matching row or a null value leaves UTC.
                var timeZoneId = await con.ExecuteScalarAsync<string?>(
                    @"SELECT TimeZoneId
      FROM Countries
      WHERE CountryCode = @CountryCode",
                    new { CountryCode = model.Country },
                    transaction);

                // fallback if missing
                timeZoneId ??= "UTC";


                // The company starts ACTIVE with database UTC timestamps; SCOPE_IDENTITY returns
                // the identity this insert created, cast to bigint to suit
                // ExecuteScalarAsync<long>.
                var companySql = @"
INSERT INTO Companies
(
    CompanyCode,
    CompanyName,
    UEN,
    Country,
    AddressLine1,
    AddressLine2,
    Pincode,
    Email,
    Phone,
    Industry,
BusinessType,
TimeZoneId,
    Status,
    CreatedAt,
    UpdatedAt
)
VALUES
(
    @CompanyCode,
    @CompanyName,
    @UEN,
    @Country,
    @AddressLine1,
    @AddressLine2,
    @Pincode,
    @Email,
    @Phone,
    @Industry,
@BusinessType,
@TimeZoneId,
    'ACTIVE',
    GETUTCDATE(),
    GETUTCDATE()
);

SELECT CAST(SCOPE_IDENTITY() as bigint);
";

                var companyId = await con.ExecuteScalarAsync<long>(companySql,
                    new
                    {
                        CompanyCode = companyCode,
                        CompanyName = model.CompanyName,
                        UEN = model.UEN,
                        Country = model.Country,
                        AddressLine1 = model.AddressLine1,
                        AddressLine2 = model.AddressLine2,
                        Pincode = model.Pincode,
                        Email = model.Email,
                        Phone = string.IsNullOrWhiteSpace(model.PhoneCountryCode) ? model.Phone : (model.PhoneCountryCode + " " + model.Phone).Trim(),
                        Industry = model.Industry,
                        BusinessType = model.BusinessType,
                        TimeZoneId = timeZoneId
                    }, transaction);


                var user = new User();

                var passwordHash = _passwordHasher.HashPassword(user, model.Password);

                // The registrant becomes a PENDING, unverified ADMIN of type BUYER, and the email
                // verification token expires 24 hours after the database's current UTC time.
                var userSql = @"
INSERT INTO Users
(
    CompanyId,
    FullName,
    Email,
    Phone,
    Designation,
    PasswordHash,
    Status,
    CreatedAt,
    UpdatedAt,
    Role,
    UserType,
    IsSystemAdmin,
    IsEmailVerified,
    IsPhoneVerified,
    EmailVerificationToken,
    EmailVerificationExpiry,
    EmailVerifiedAt
)
VALUES
(
    @CompanyId,
    @FullName,
    @Email,
    @Phone,
    @Designation,
    @PasswordHash,
    'PENDING',
    GETUTCDATE(),
    GETUTCDATE(),
    'ADMIN',
    'BUYER',
    0,
    0,
    0,
    @VerifyToken,
    DATEADD(HOUR, 24, GETUTCDATE()),
    NULL
);

SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
";

                var userId = await con.ExecuteScalarAsync<long>(
                    userSql,
    new
    {
        CompanyId = companyId,
        FullName = model.FullName,
        Email = model.Email,
        Phone = (model.PhoneCountryCode + " " + model.Phone).Trim(),
        Designation = model.Designation,
        PasswordHash = passwordHash,
        VerifyToken = verifyToken
    },
    transaction);

                // Reached only when both inserts succeed; a throw before it goes to the catch,
                // whose rollback also removes the company row.
                transaction.Commit();

                return userId;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }


        /// <summary>
        /// Stores a hashed phone OTP valid for 5 minutes with zero attempts; the first statement
        /// marks all of the user's unused OTPs as used, so only the new one is left unused.
        /// </summary>
        public async Task CreatePhoneVerificationOtpAsync(long userId, string otpHash)
        {
            using var con = new SqlConnection(_cs);

            // expire previous unused OTPs
            await con.ExecuteAsync(@"
UPDATE PhoneVerificationOtps
SET IsUsed = 1
WHERE UserId = @UserId
  AND IsUsed = 0",
                new { UserId = userId });

            // insert new OTP
            await con.ExecuteAsync(@"
INSERT INTO PhoneVerificationOtps
(
    UserId,
    OtpHash,
    ExpiresAt,
    Attempts,
    IsUsed,
    CreatedAt
)
VALUES
(
    @UserId,
    @OtpHash,
    DATEADD(MINUTE, 5, GETUTCDATE()),
    0,
    0,
    GETUTCDATE()
)",
                new
                {
                    UserId = userId,
                    OtpHash = otpHash
                });
        }


        /// <summary>
        /// Returns the first case-insensitive email match or null, without the company columns
        /// Authenticate adds.
        /// </summary>
        public async Task<User?> GetByEmail(string email)
        {
            using var con = new SqlConnection(_cs);

            return await con.QueryFirstOrDefaultAsync<User>(
                @"SELECT *
          FROM Users
          WHERE LOWER(Email) = LOWER(@Email)",
                new { Email = email });
        }

        /// <summary>
        /// Unknown emails return without writing. Both SET expressions read the pre-update
        /// FailedLoginAttempts, with null counted as 0: a stored 4 becomes 5 and LockedUntil is set
        /// 15 minutes ahead on the application's UTC clock, while a stored 2 becomes 3 and
        /// LockedUntil is cleared to NULL.
        /// </summary>
        public async Task RecordFailedLogin(string email)
        {
            using var con = new SqlConnection(_cs);

            var user = await con.QueryFirstOrDefaultAsync<User>(
                @"SELECT *
          FROM Users
          WHERE LOWER(Email) = LOWER(@Email)",
                new { Email = email });

            if (user == null)
                return;

            // lock after 5 failed attempts
            await con.ExecuteAsync(
                @"
        UPDATE Users
        SET FailedLoginAttempts = ISNULL(FailedLoginAttempts, 0) + 1,
            LockedUntil = CASE WHEN ISNULL(FailedLoginAttempts, 0) + 1 >= 5
                               THEN @LockedUntil ELSE NULL END
        WHERE UserId = @UserId",
                new
                {
                    LockedUntil = DateTime.UtcNow.AddMinutes(15),
                    UserId = user.UserId
                });
        }

        /// <summary>
        /// Zeroes the counter, clears the lock and stamps LastLoginAt with the database UTC time.
        /// </summary>
        public async Task ResetFailedLogin(long userId)
        {
            using var con = new SqlConnection(_cs);

            await con.ExecuteAsync(
                @"
    UPDATE Users
    SET FailedLoginAttempts = 0,
        LockedUntil = NULL,
        LastLoginAt = GETUTCDATE()
    WHERE UserId = @UserId",
                new { UserId = userId });
        }
    }

}
