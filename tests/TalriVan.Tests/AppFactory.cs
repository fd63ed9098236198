using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using SqlServerStandIn;
using SqlServerStandIn.Engine;
using StandInServers;

namespace TalriVan.Tests;

/// <summary>The program as it starts, on a test server, with its stand-ins started in-process on
/// free loopback ports and a fresh data folder holding the database made from src/Database.</summary>
public sealed class AppFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Computed once per test run; the database scripts and the mail certificate are both read from
    /// under this folder.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    private readonly TdsServer _sql;
    private readonly MailStandIn _mail;
    private readonly WebApplication _http;

    public string ConnectionString { get; }
    public string MailFolder => _mail.Folder;

    public AppFactory()
    {
        // A GUID-named temp folder per factory keeps the SQLite files and the mail files of
        // separate runs apart.
        var data = Path.Combine(Path.GetTempPath(), "talrivan-tests", Guid.NewGuid().ToString("N"));
        _sql = new TdsServer(new SqliteEngine(Path.Combine(data, "sql"), Path.Combine(Root, "src", "Database")));
        // Started with 0, and the port the server reports afterwards goes into the connection
        // string, so the string can only be built after Start.
        _sql.Start(0);
        ConnectionString = $"Server=127.0.0.1,{_sql.Port};Database=TalriVan;User Id=sa;Password=standin;Encrypt=False;TrustServerCertificate=True";
        // The certificate comes from the repository's data/cert folder, not from the temp folder.
        _mail = new MailStandIn(FreePort(), Path.Combine(data, "mail"), MailStandIn.LoadCertificate(Path.Combine(Root, "data", "cert")));
        _mail.Start();
        _http = HttpStandIns.Build(FreePort());
        // A constructor cannot await, so this blocks until the host is listening; ConfigureWebHost
        // reads _http.Urls and needs the bound address.
        _http.StartAsync().GetAwaiter().GetResult();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        var http = _http.Urls.First();
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:B2BDB"] = ConnectionString,
            ["ConnectionStrings:DefaultConnection"] = ConnectionString,
            ["EmailSettings:Port"] = _mail.Port.ToString(),
            ["LicenseServer:BaseUrl"] = http + "/",
            ["AuthorizationServer:BaseUrl"] = http,
            ["AISettings:BaseUrl"] = http,
        }));
    }

    /// <summary>A browser-like client: keeps cookies, does not follow redirects.</summary>
    public Browser NewBrowser() =>
        new(CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true }));

    public async Task<T?> ScalarAsync<T>(string sql, object? parameters = null)
    {
        await using var connection = new SqlConnection(ConnectionString);
        return await Dapper.SqlMapper.ExecuteScalarAsync<T>(connection, sql, parameters);
    }

    public async Task<int> ExecuteAsync(string sql, object? parameters = null)
    {
        await using var connection = new SqlConnection(ConnectionString);
        return await Dapper.SqlMapper.ExecuteAsync(connection, sql, parameters);
    }

    /// <summary>The newest message that the mail stand-in received for <paramref name="to"/> and whose
    /// subject contains <paramref name="subject"/>; waits for it, since some mails are sent in the background.</summary>
    public async Task<MimeKit.MimeMessage> MailToAsync(string to, string subject = "")
    {
        // Tries 0 to 300 with a 100 ms pause after each miss, so it waits about 30 seconds in all
        // before it throws.
        for (var tries = 0; ; tries++)
        {
            // Files are taken in descending name order, and each one is parsed only until the
            // first match. An empty subject matches any mail, because Contains("") is true.
            var mail = Directory.GetFiles(MailFolder, "*.eml").OrderByDescending(f => f).Select(f => MimeKit.MimeMessage.Load(f))
                .FirstOrDefault(m => m.To.Mailboxes.Any(a => a.Address.Equals(to, StringComparison.OrdinalIgnoreCase))
                    && m.Subject.Contains(subject, StringComparison.OrdinalIgnoreCase));
            if (mail != null || tries == 300) return mail ?? throw new InvalidOperationException($"no mail to {to}");
            await Task.Delay(100);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        _http.StopAsync().GetAwaiter().GetResult();
        _mail.Stop();
        _sql.Stop();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Climbs one parent at a time until it finds a folder that holds src/TalriVan.csproj.
    /// </summary>
    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "src", "TalriVan.csproj")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);
}

/// <summary>
/// xUnit creates a single AppFactory for all classes marked [Collection("app")] and does not run
/// those classes in parallel with each other.
/// </summary>
[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFactory> { }

/// <summary>GETs pages and POSTs their forms with the page's antiforgery token.</summary>
public sealed class Browser(HttpClient client)
{
    /// <summary>
    /// Exposed for raw requests whose status is not 200, such as an export that redirects.
    /// </summary>
    public HttpClient Client { get; } = client;

    /// <summary>
    /// Redirects are not followed, so a 302 fails this assertion; use FollowAsync for those.
    /// </summary>
    public async Task<string> GetPageAsync(string url)
    {
        var response = await Client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// A duplicate key makes ToDictionary throw.
    /// </summary>
    public static Dictionary<string, string> Form(params (string Key, string Value)[] fields) =>
        fields.ToDictionary(f => f.Key, f => f.Value);

    /// <summary>GETs the page that <paramref name="response"/> redirects to.</summary>
    public async Task<string> FollowAsync(HttpResponseMessage response)
    {
        // Only 302 is accepted. The Location value is used as given, relative to the client's base
        // address.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return await GetPageAsync(response.Headers.Location!.OriginalString);
    }

    /// <summary>GETs <paramref name="pageUrl"/>, then POSTs <paramref name="fields"/> with its token to
    /// <paramref name="postUrl"/> (the page itself by default).</summary>
    public async Task<HttpResponseMessage> PostFormAsync(string pageUrl, IDictionary<string, string> fields, string? postUrl = null)
    {
        var page = await GetPageAsync(pageUrl);
        // Finds the first hidden antiforgery input whose attributes appear in exactly this order;
        // the token cookie that pairs with it is kept by the client's cookie handling.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // Copies the caller's fields so their dictionary is left unchanged; setting the token last
        // overrides any token the caller supplied.
        var form = new Dictionary<string, string>(fields) { ["__RequestVerificationToken"] = token };
        // The token comes from pageUrl, but the post may go to a handler URL such as
        // "...?handler=Submit".
        return await Client.PostAsync(postUrl ?? pageUrl, new FormUrlEncodedContent(form));
    }

    /// <summary>As <see cref="PostFormAsync"/>, as multipart/form-data with <paramref name="files"/> (field, file name, bytes).</summary>
    public async Task<HttpResponseMessage> PostMultipartAsync(string pageUrl, IDictionary<string, string> fields,
        params (string Field, string FileName, byte[] Bytes)[] files)
    {
        var page = await GetPageAsync(pageUrl);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // The token is added as the first multipart field.
        var form = new MultipartFormDataContent { { new StringContent(token), "__RequestVerificationToken" } };
        foreach (var (key, value) in fields) form.Add(new StringContent(value), key);
        foreach (var (field, fileName, bytes) in files) form.Add(new ByteArrayContent(bytes), field, fileName);
        // Unlike PostFormAsync, this always posts back to pageUrl.
        return await Client.PostAsync(pageUrl, form);
    }
}
