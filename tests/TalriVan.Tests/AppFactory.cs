using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;

namespace TalriVan.Tests;

/// <summary>The program as it starts, on a test server.</summary>
public sealed class AppFactory : WebApplicationFactory<Program>
{
    /// <summary>A browser-like client: keeps cookies, does not follow redirects.</summary>
    public Browser NewBrowser() =>
        new(CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true }));
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFactory> { }

/// <summary>GETs pages and POSTs their forms with the page's antiforgery token.</summary>
public sealed class Browser(HttpClient client)
{
    public HttpClient Client { get; } = client;

    public async Task<string> GetPageAsync(string url)
    {
        var response = await Client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>GETs <paramref name="pageUrl"/>, then POSTs <paramref name="fields"/> with its token to
    /// <paramref name="postUrl"/> (the page itself by default).</summary>
    public async Task<HttpResponseMessage> PostFormAsync(string pageUrl, IDictionary<string, string> fields, string? postUrl = null)
    {
        var page = await GetPageAsync(pageUrl);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var form = new Dictionary<string, string>(fields) { ["__RequestVerificationToken"] = token };
        return await Client.PostAsync(postUrl ?? pageUrl, new FormUrlEncodedContent(form));
    }
}
