/*
 * Reads the MaintenanceEnd setting and shows it in the viewer's time zone, taken from the
 * session's TimeZoneId or UTC. The stored text is parsed, shifted to UTC and converted for
 * display. When no row exists, the text stays empty.
 */
#nullable disable

using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TalriVan.Pages;

public class MaintenanceModel : PageModel
{
    private readonly IConfiguration _config;

    public string MaintenanceEndText { get; set; } = "";

    public MaintenanceModel(IConfiguration config)
    {
        _config = config;
    }

    public async Task OnGetAsync()
    {
        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        var settings =
            await con.QueryAsync<(string, string)>(
                @"SELECT SettingKey, SettingValue
                  FROM SystemSettings
                  WHERE SettingKey = 'MaintenanceEnd'");

        // ToDictionary throws on duplicate keys, so two MaintenanceEnd rows would fail the page.
        var dict =
            settings.ToDictionary(
                x => x.Item1,
                x => x.Item2);

        if (dict.ContainsKey("MaintenanceEnd"))
        {
            // FindSystemTimeZoneById throws when the session's id is not known on this host.
            var timeZone =
                 TimeZoneInfo.FindSystemTimeZoneById(
                     HttpContext.Session.GetString("TimeZoneId") ?? "UTC");

            // MaintenanceEnd is Singapore wall-clock time (UTC+8), as MaintenanceAlerts writes it.
            var utcTime =
                DateTime.SpecifyKind(
                    DateTime.Parse(dict["MaintenanceEnd"]).AddHours(-8),
                    DateTimeKind.Utc);

            // For example, a stored 14:00 becomes 06:00 UTC and then 11:30 for a viewer whose zone
            // is UTC+5:30.
            var localTime =
                TimeZoneInfo.ConvertTimeFromUtc(
                    utcTime,
                    timeZone);

            // hh with tt gives a 12-hour clock, so that example shows as 11:30 AM.
            MaintenanceEndText =
                localTime.ToString("dd MMM yyyy hh:mm tt");
        }
    }
}
