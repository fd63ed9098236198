namespace TalriVan.Tests;

[Collection("app")]
public class PlatformTests(AppFactory app)
{
    [Fact]
    public async Task Privacy_shows_the_platform_of_the_default_business_type()
    {
        var page = await app.NewBrowser().GetPageAsync("/Privacy");
        Assert.Contains("<strong>Sylevo B2B</strong>", page);
    }
}
