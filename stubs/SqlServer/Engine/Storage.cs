// Stand-in for SQL Server on this machine (not SQL Server): how SQL Server values are stored in SQLite.
// The engine (translation, interpreter), the T-SQL built-in functions (TsqlFunctions) and the
// conversion of results for the TDS front end all keep to these formats.
//   INT, BIGINT, SMALLINT, TINYINT, BIT          INTEGER (BIT 0/1)
//   DECIMAL(p,s), NUMERIC, MONEY, FLOAT, REAL    REAL or INTEGER (NUMERIC affinity); decimal arithmetic runs
//                                                through the dec UDFs in System.Decimal, so that no binary
//                                                residue is left; results are converted back with the scale
//   DATETIME, DATETIME2, SMALLDATETIME, DATE     TEXT "yyyy-MM-dd HH:mm:ss.fffffff" (DATE at midnight), so that
//                                                text order is time order and DATE compares with DATETIME
//   TIME                                         TEXT "HH:mm:ss.fffffff"
//   DATETIMEOFFSET                               TEXT "yyyy-MM-dd HH:mm:ss.fffffff+hh:mm"
//   UNIQUEIDENTIFIER                             TEXT, upper case "XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX"
//   (N)(VAR)CHAR, (N)TEXT, XML                   TEXT, compared with the case-insensitive collation TSQL
//   (VAR)BINARY, IMAGE                           BLOB
using System.Globalization;

namespace SqlServerStandIn.Engine;

public static class Storage
{
    public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
    public const string TimeFormat = "hh\\:mm\\:ss\\.fffffff";
    public const string DateTimeOffsetFormat = "yyyy-MM-dd HH:mm:ss.fffffffzzz";
    public const string Collation = "TSQL";

    public static string FromDateTime(DateTime value) => value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
    public static string FromTime(TimeSpan value) => value.ToString(TimeFormat, CultureInfo.InvariantCulture);
    public static string FromDateTimeOffset(DateTimeOffset value) => value.ToString(DateTimeOffsetFormat, CultureInfo.InvariantCulture);
    public static string FromGuid(Guid value) => value.ToString("D").ToUpperInvariant();
}
