/*
 * Drives the construction pages through a browser, signed in as an operator of a CONSTRUCTION
 * company, and checks the results in the database. The chain of helpers builds the data in order:
 * a company with a customer and an item, then a project, a site, a BOQ and its first line, then
 * progress entries and billing claims. Each helper posts a form, expects a redirect, and reads the
 * new row's id back with a MAX or MIN query. Each test starts from its own new company, so counts
 * and lists only see that test's rows, even though every test shares the one app and database of
 * the "app" collection.
 */
using System.Net;
using System.Text.Json;

namespace TalriVan.Tests;

/// <summary>Construction projects, sites, BOQs, material requests, project progress, progress
/// billing and reports, each job tried as an operator of a construction company.</summary>
[Collection("app")]
public sealed class ConstructionTests(AppFactory app)
{
    /// <summary>
    /// The yyyy-MM-dd text that date fields post; it is read once, when the class is first used,
    /// and every test reuses it.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Customer and Item are the ids of the rows that CompanyAsync inserts; UserId is the
    /// operator's user id.
    /// </summary>
    private sealed record Company(Browser Browser, long Id, long UserId, long Customer, long Item);

    /// <summary>An operator of a construction company with a customer and an item (price 100, no own tax).</summary>
    private async Task<Company> CompanyAsync()
    {
        // A system-admin operator passes the licence and subscription checks, so these tests never
        // need a trial subscription.
        var (browser, account) = await Accounts.OperatorAsync(app, "CONSTRUCTION");
        var c = account.CompanyId;
        // The customer row is inserted with SQL, and OUTPUT INSERTED returns its new id in the
        // same statement. Codes and names are built from the company id, so rows from other tests
        // in the shared database never collide with them.
        var customer = await app.ScalarAsync<long>(
            "INSERT INTO Customers (CompanyId, CustomerCode, CustomerName) OUTPUT INSERTED.CustomerId VALUES (@c, @code, @name)",
            new { c, code = "C" + c, name = "Builder Client " + c });
        // The item's DefaultPrice of 100 and unit M3 are the numbers the BOQ, progress and billing
        // totals below are worked from.
        var item = await app.ScalarAsync<long>(
            "INSERT INTO Items (CompanyId, SKU, ItemName, UnitOfMeasure, DefaultPrice) OUTPUT INSERTED.ItemId VALUES (@c, @sku, @name, 'M3', 100)",
            new { c, sku = "CEM" + c, name = "Concrete " + c });
        return new Company(browser, c, account.UserId, customer, item);
    }

    private async Task<long> ProjectAsync(Company co, string name = "Tower")
    {
        // The project form binds under the "Project." prefix. Customer, status and start date are
        // all filled in, so the form should pass validation.
        var response = await co.Browser.PostFormAsync("/Construction/Projects/Create", Browser.Form(
            ("Project.CustomerId", co.Customer.ToString()), ("Project.ProjectName", name), ("Project.Status", "ACTIVE"),
            ("Project.StartDate", Today), ("Project.EstimatedValue", "50000")));
        // A redirect means the project was saved; any other status means the page came back, and
        // its body becomes the failure message.
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        // The new id is read back as the highest ProjectId with this company and name. Repeated
        // names within one test still resolve to the newest project.
        return await app.ScalarAsync<long>("SELECT MAX(ProjectId) FROM Projects WHERE CompanyId = @Id AND ProjectName = @name", new { co.Id, name });
    }

    private async Task<long> SiteAsync(Company co, long project, string name = "Block A")
    {
        // Posts a site with city and start date. The site-creation test leaves both out to show
        // that they are optional.
        var response = await co.Browser.PostFormAsync("/Construction/ProjectSites/Create", Browser.Form(
            ("ProjectSite.ProjectId", project.ToString()), ("ProjectSite.SiteName", name), ("ProjectSite.Status", "ACTIVE"),
            ("ProjectSite.City", "Singapore"), ("ProjectSite.StartDate", Today)));
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        // Returns the project's newest site, which is the one just created when one test creates
        // sites one after another.
        return await app.ScalarAsync<long>("SELECT MAX(ProjectSiteId) FROM ProjectSites WHERE ProjectId = @project", new { project });
    }

    /// <summary>A BOQ of the project: 10 of the item (at its price 100) with version <paramref name="version"/>.</summary>
    private async Task<long> BOQAsync(Company co, long project, string version = "1", string qty = "10")
    {
        // The BOQ form binds fields without a prefix, unlike the project and site forms. With the
        // default quantity, one line is 10 at 100, which comes to 1000 before any tax.
        var response = await co.Browser.PostFormAsync("/Construction/BOQ/Create", Browser.Form(
            ("ProjectId", project.ToString()), ("BOQDate", Today), ("VersionNo", version), ("Description", "Structure"),
            ("Lines[0].ItemId", co.Item.ToString()), ("Lines[0].Quantity", qty), ("Lines[0].UnitRate", "100"),
            ("Lines[0].UnitOfMeasure", "M3")));
        // A non-redirect status means the BOQ was not saved; the returned page body is the
        // message.
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        // The newest BOQ of the project is the one just posted.
        return await app.ScalarAsync<long>("SELECT MAX(BOQId) FROM BOQHeaders WHERE ProjectId = @project", new { project });
    }

    /// <summary>
    /// Returns the lowest line id of the BOQ, which is the single line that BOQAsync posts.
    /// </summary>
    private Task<long> BOQLineAsync(long boq) =>
        app.ScalarAsync<long>("SELECT MIN(BOQLineId) FROM BOQLines WHERE BOQId = @boq", new { boq });

    private async Task<long> ProgressAsync(Company co, long project, long site, long boqLine, string qty)
    {
        // Records completed quantity against one BOQ line for one site and today's date, as a
        // DRAFT entry whose item is IN_PROGRESS.
        var response = await co.Browser.PostFormAsync("/Construction/ProjectProgress/Create", Browser.Form(
            ("ProjectId", project.ToString()), ("ProjectSiteId", site.ToString()), ("ProgressDate", Today), ("Status", "DRAFT"),
            ("Items[0].BOQLineId", boqLine.ToString()), ("Items[0].CompletedQuantity", qty), ("Items[0].Status", "IN_PROGRESS")));
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        // After a save the page must redirect to the list with saved=1, the flag that makes the
        // list show its saved message.
        Assert.Equal("/Construction/ProjectProgress?saved=1", response.Headers.Location!.OriginalString);
        return await app.ScalarAsync<long>("SELECT MAX(ProjectProgressId) FROM ProjectProgress WHERE ProjectId = @project", new { project });
    }

    /// <summary>
    /// Sends only the entry id. The handler query in the last argument selects the Submit handler,
    /// which is how Razor Pages routes a POST to a named handler.
    /// </summary>
    private async Task<HttpResponseMessage> SubmitProgressAsync(Company co, long progress) =>
        await co.Browser.PostFormAsync($"/Construction/ProjectProgress/Edit/{progress}",
            Browser.Form(("ProjectProgressId", progress.ToString())), $"/Construction/ProjectProgress/Edit/{progress}?handler=Submit");

    /// <summary>
    /// Table and key are the table name and its id column, which are written into the SQL; only the
    /// id is a parameter. Callers compare the returned status with workflow states such as DRAFT,
    /// SUBMITTED or COMPLETED.
    /// </summary>
    private Task<string?> StatusAsync(string table, string key, long id) =>
        app.ScalarAsync<string>($"SELECT Status FROM {table} WHERE {key} = @id", new { id });

    // ---------- dashboard, projects ----------

    [Fact]
    public async Task The_dashboard_counts_the_companys_projects_and_shows_their_progress()
    {
        // A new company that has exactly one project must show a total of 1.
        var co = await CompanyAsync();
        await ProjectAsync(co, "Harbour Bridge");

        var page = await co.Browser.GetPageAsync("/Construction/Dashboard");

        // The match is on the exact markup of the counter element, so a change to that element's
        // class or id fails this assertion.
        Assert.Contains("<div class=\"fs-4\" id=\"total-projects\">1</div>", page);
        Assert.Contains("Harbour Bridge", page);
    }

    [Fact]
    public async Task A_project_is_created_with_a_code_and_the_list_finds_it()
    {
        var co = await CompanyAsync();
        // The project code is generated, not typed; only its PRJ- prefix is checked.
        var project = await ProjectAsync(co, "Riverside Mall");

        Assert.StartsWith("PRJ-", await app.ScalarAsync<string>("SELECT ProjectCode FROM Projects WHERE ProjectId = @project", new { project }));
        // The list is filtered by the Search query: a part of the name finds the project, and the
        // list also shows the customer's name.
        var list = await co.Browser.GetPageAsync("/Construction/Projects/Index?Search=Riverside");
        Assert.Contains("Riverside Mall", list);
        Assert.Contains("Builder Client", list);
        // An unrelated search term must drop the project from the list.
        Assert.DoesNotContain("Riverside Mall", await co.Browser.GetPageAsync("/Construction/Projects/Index?Search=Nothing"));
    }

    [Fact]
    public async Task A_project_without_a_customer_is_refused()
    {
        var co = await CompanyAsync();
        // The create page offers a customer field, yet the post below leaves it out.
        Assert.Contains("name=\"Project.CustomerId\"", await co.Browser.GetPageAsync("/Construction/Projects/Create"));

        // The form has a name, status and start date but no Project.CustomerId.
        var response = await co.Browser.PostFormAsync("/Construction/Projects/Create", Browser.Form(
            ("Project.ProjectName", "Orphan"), ("Project.Status", "ACTIVE"), ("Project.StartDate", Today)));

        // A 200 rather than a redirect means the page was shown again with errors, not saved.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // No project row exists for the company, which proves the refusal stored nothing.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Projects WHERE CompanyId = @Id", new { co.Id }));
    }

    [Fact]
    public async Task A_project_is_edited_and_the_list_says_so()
    {
        var co = await CompanyAsync();
        var project = await ProjectAsync(co, "Old Name");

        // The id is sent both in the query and in the form. Every required field is posted again
        // along with the new name and the ON_HOLD status.
        var response = await co.Browser.PostFormAsync($"/Construction/Projects/Edit?ProjectId={project}", Browser.Form(
            ("Project.ProjectId", project.ToString()), ("Project.ProjectName", "New Name"), ("Project.CustomerId", co.Customer.ToString()),
            ("Project.Status", "ON_HOLD"), ("Project.StartDate", Today)));

        // FollowAsync loads the page the redirect points to, where the update message is expected.
        var list = await co.Browser.FollowAsync(response);
        Assert.Contains("updated successfully", list);
        Assert.Equal("ON_HOLD", await StatusAsync("Projects", "ProjectId", project));
        Assert.Equal("New Name", await app.ScalarAsync<string>("SELECT ProjectName FROM Projects WHERE ProjectId = @project", new { project }));
    }

    // ---------- project sites ----------

    [Fact]
    public async Task A_site_is_created_with_the_companys_country_code_and_listed()
    {
        var co = await CompanyAsync();
        var project = await ProjectAsync(co);
        // Only the project, name and status are posted, to show that the site's city and start
        // date are optional.
        var response = await co.Browser.PostFormAsync("/Construction/ProjectSites/Create", Browser.Form(
            ("ProjectSite.ProjectId", project.ToString()), ("ProjectSite.SiteName", "East Wing"), ("ProjectSite.Status", "ACTIVE")));

        // The site list shown after the redirect must show the new site and a success alert.
        var list = await co.Browser.FollowAsync(response);

        Assert.Contains("East Wing", list);
        Assert.Contains("alert-success", list);
        var site = await app.ScalarAsync<long>("SELECT MAX(ProjectSiteId) FROM ProjectSites WHERE ProjectId = @project", new { project });
        // No country is posted, but the site's country code is SG: the company was signed up with
        // country SG, so the code comes from the company.
        Assert.Equal("SG", await app.ScalarAsync<string>("SELECT CountryCode FROM ProjectSites WHERE ProjectSiteId = @site", new { site }));
        // The site code is generated with the SIT- prefix.
        Assert.StartsWith("SIT-", await app.ScalarAsync<string>("SELECT SiteCode FROM ProjectSites WHERE ProjectSiteId = @site", new { site }));
        Assert.Contains("East Wing", await co.Browser.GetPageAsync("/Construction/ProjectSites/Index?Search=East"));
    }

    [Fact]
    public async Task A_site_is_edited()
    {
        var co = await CompanyAsync();
        // The project id is read back from the site row instead of being kept from the call
        // before.
        var site = await SiteAsync(co, await ProjectAsync(co));
        var project = await app.ScalarAsync<long>("SELECT ProjectId FROM ProjectSites WHERE ProjectSiteId = @site", new { site });

        // Posts the name unchanged and adds a contact person; the stored ContactPerson proves the
        // edit was saved.
        var response = await co.Browser.PostFormAsync($"/Construction/ProjectSites/Edit?ProjectSiteId={site}", Browser.Form(
            ("ProjectSite.ProjectSiteId", site.ToString()), ("ProjectSite.ProjectId", project.ToString()), ("ProjectSite.SiteName", "Block A"),
            ("ProjectSite.ContactPerson", "Mr Tan"), ("ProjectSite.Status", "ACTIVE")));

        Assert.Contains("alert-success", await co.Browser.FollowAsync(response));
        Assert.Equal("Mr Tan", await app.ScalarAsync<string>("SELECT ContactPerson FROM ProjectSites WHERE ProjectSiteId = @site", new { site }));
    }

    [Fact]
    public async Task A_site_is_soft_deleted_and_leaves_the_list()
    {
        var co = await CompanyAsync();
        var site = await SiteAsync(co, await ProjectAsync(co), "Doomed Site");

        // Deletion is the list page's Delete handler, which takes the site id from the form.
        var response = await co.Browser.PostFormAsync("/Construction/ProjectSites/Index",
            Browser.Form(("ProjectSiteId", site.ToString())), "/Construction/ProjectSites/Index?handler=Delete");

        var list = await co.Browser.FollowAsync(response);
        Assert.Contains("deleted successfully", list);
        // After the redirect the list must no longer name the site.
        Assert.DoesNotContain("Doomed Site", list);
        // The row still exists with IsDeleted set, so the delete is a soft delete.
        Assert.True(await app.ScalarAsync<bool>("SELECT IsDeleted FROM ProjectSites WHERE ProjectSiteId = @site", new { site }));
    }

    // ---------- BOQs ----------

    [Fact]
    public async Task A_BOQ_is_created_with_the_typed_version_its_lines_and_the_companys_tax()
    {
        var co = await CompanyAsync();
        // The company's country code is changed to TH so that the BOQ takes that country's tax.
        await app.ExecuteAsync("UPDATE Companies SET Country = 'TH' WHERE CompanyId = @Id", new { co.Id });
        // The tax row is keyed by the country's name, not its code. It is inserted only when
        // missing, because the database is shared and another run of this test may have added it
        // already.
        await app.ExecuteAsync("IF NOT EXISTS (SELECT 1 FROM Taxes WHERE Country = 'Thailand') INSERT INTO Taxes (TaxName, TaxPercent, Country, StartDate) VALUES ('VAT', 7, 'Thailand', '2020-01-01')");
        var project = await ProjectAsync(co);

        // Version 3 is typed in, and the BOQ must keep it rather than number the version itself.
        var boq = await BOQAsync(co, project, version: "3");

        Assert.Equal(3, await app.ScalarAsync<int>("SELECT VersionNo FROM BOQHeaders WHERE BOQId = @boq", new { boq }));
        Assert.Equal("DRAFT", await StatusAsync("BOQHeaders", "BOQId", boq));
        // The line carries the company's 7 percent VAT, although the item has no tax of its own.
        Assert.Equal(7m, await app.ScalarAsync<decimal>("SELECT TaxPercent FROM BOQLines WHERE BOQId = @boq", new { boq }));
        // 10 at 100 is 1000; 7 percent of that is 70, giving a grand total of 1070.
        Assert.Equal(1070m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM BOQHeaders WHERE BOQId = @boq", new { boq }));
        var list = await co.Browser.GetPageAsync("/Construction/BOQ/Index?Search=BOQ-");
        Assert.Contains("BOQ-", list);
        // The list shows the total with a thousands separator and two decimals.
        Assert.Contains("1,070.00", list);
    }

    /// <summary>
    /// The edit form binds the header under "BOQ." and the lines without a prefix. No UnitRate is
    /// posted, yet the edit test expects a subtotal of 2000, which is 20 at 100.
    /// </summary>
    private Dictionary<string, string> BOQEditForm(long boq, long project, long item, string qty) => Browser.Form(
        ("BOQ.BOQId", boq.ToString()), ("BOQ.ProjectId", project.ToString()), ("BOQ.BOQDate", Today), ("BOQ.VersionNo", "2"),
        ("BOQ.Status", "DRAFT"), ("BOQ.Description", "Revised"), ("Lines[0].ItemId", item.ToString()), ("Lines[0].Quantity", qty),
        ("Lines[0].LineNumber", "1"), ("Lines[0].Description", "Concrete"), ("Lines[0].UnitOfMeasure", "M3"));

    [Fact]
    public async Task A_draft_BOQ_is_edited_and_its_lines_replaced()
    {
        var co = await CompanyAsync();
        var project = await ProjectAsync(co);
        var boq = await BOQAsync(co, project);

        // The edit page must render the line quantity and version fields before anything is
        // posted.
        var form = await co.Browser.GetPageAsync($"/Construction/BOQ/Edit?BOQId={boq}");
        Assert.Contains("name=\"Lines[0].Quantity\"", form);
        Assert.Contains("name=\"BOQ.VersionNo\"", form);
        var response = await co.Browser.PostFormAsync($"/Construction/BOQ/Edit?BOQId={boq}", BOQEditForm(boq, project, co.Item, "20"));

        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        // Only the quantity is read back, so a single line with 20 shows that the old line was
        // replaced rather than kept next to a new one.
        Assert.Equal(20m, await app.ScalarAsync<decimal>("SELECT Quantity FROM BOQLines WHERE BOQId = @boq", new { boq }));
        Assert.Equal(2, await app.ScalarAsync<int>("SELECT VersionNo FROM BOQHeaders WHERE BOQId = @boq", new { boq }));
        // 20 at 100 makes a subtotal of 2000; Subtotal is before tax.
        Assert.Equal(2000m, await app.ScalarAsync<decimal>("SELECT Subtotal FROM BOQHeaders WHERE BOQId = @boq", new { boq }));
    }

    [Fact]
    public async Task An_approved_BOQ_is_not_changed_by_the_edit_page()
    {
        var co = await CompanyAsync();
        var project = await ProjectAsync(co);
        var boq = await BOQAsync(co, project);
        // The status is set straight in the database, because no approval step is exercised here.
        await app.ExecuteAsync("UPDATE BOQHeaders SET Status = 'APPROVED' WHERE BOQId = @boq", new { boq });

        // The edit page must tell the user that the BOQ is approved.
        Assert.Contains("approved", await co.Browser.GetPageAsync($"/Construction/BOQ/Edit?BOQId={boq}"));
        // The post asks for quantity 20, but the line keeps its quantity of 10, so an approved BOQ
        // ignores the edit.
        await co.Browser.PostFormAsync($"/Construction/BOQ/Edit?BOQId={boq}", BOQEditForm(boq, project, co.Item, "20"));

        Assert.Equal(10m, await app.ScalarAsync<decimal>("SELECT Quantity FROM BOQLines WHERE BOQId = @boq", new { boq }));
    }

    // ---------- material requests ----------

    private async Task<long> MaterialRequestAsync(Company co, long project, long site)
    {
        // One item at 12.5 checks that fractional quantities survive the round trip; the HIGH
        // priority is checked in the list.
        var response = await co.Browser.PostFormAsync("/Construction/MaterialRequests/Create", Browser.Form(
            ("ProjectId", project.ToString()), ("ProjectSiteId", site.ToString()), ("RequestDate", Today), ("Priority", "HIGH"),
            ("Items[0].ItemId", co.Item.ToString()), ("Items[0].RequestedQuantity", "12.5")));
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        // The newest request of the project is the one just posted.
        return await app.ScalarAsync<long>("SELECT MAX(MaterialRequestId) FROM MaterialRequests WHERE ProjectId = @project", new { project });
    }

    /// <summary>
    /// Posts only the request id. The handler query selects the Submit, Approve or other action,
    /// and both URLs carry the id.
    /// </summary>
    private Task<HttpResponseMessage> MaterialRequestActionAsync(Company co, long mr, string handler) =>
        co.Browser.PostFormAsync($"/Construction/MaterialRequests/Edit?materialRequestId={mr}",
            Browser.Form(("MaterialRequestId", mr.ToString())), $"/Construction/MaterialRequests/Edit?handler={handler}&materialRequestId={mr}");

    [Fact]
    public async Task A_material_request_is_created_as_a_draft_and_listed()
    {
        var co = await CompanyAsync();
        var project = await ProjectAsync(co);
        var site = await SiteAsync(co, project);

        var mr = await MaterialRequestAsync(co, project, site);

        // A new material request starts as DRAFT.
        Assert.Equal("DRAFT", await StatusAsync("MaterialRequests", "MaterialRequestId", mr));
        Assert.Equal(12.5m, await app.ScalarAsync<decimal>("SELECT RequestedQuantity FROM MaterialRequestItems WHERE MaterialRequestId = @mr", new { mr }));
        var list = await co.Browser.GetPageAsync("/Construction/MaterialRequests/Index?Search=MR-");
        // The list search on the MR- prefix finds the generated request number and shows its
        // priority.
        Assert.Contains("MR-", list);
        Assert.Contains("HIGH", list);
    }

    [Fact]
    public async Task A_material_request_is_edited_including_its_project()
    {
        var co = await CompanyAsync();
        var project = await ProjectAsync(co);
        // A second project exists so that the edit can move the request to it.
        var other = await ProjectAsync(co, "Second Tower");
        var mr = await MaterialRequestAsync(co, project, await SiteAsync(co, project));
        var form = await co.Browser.GetPageAsync($"/Construction/MaterialRequests/Edit?materialRequestId={mr}");
        // The edit form shows the stored quantity with two decimals, 12.50 rather than 12.5.
        Assert.Contains("name=\"Items[0].RequestedQuantity\" value=\"12.50\"", form);
        // The project choice on the form lists the company's other project.
        Assert.Contains("Second Tower", form);

        // The post changes the project, the priority and the quantity in one save.
        var response = await co.Browser.PostFormAsync($"/Construction/MaterialRequests/Edit?materialRequestId={mr}", Browser.Form(
            ("MaterialRequestId", mr.ToString()), ("ProjectId", other.ToString()), ("RequestDate", Today), ("Priority", "LOW"),
            ("Items[0].ItemId", co.Item.ToString()), ("Items[0].RequestedQuantity", "30")));

        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        Assert.Equal(other, await app.ScalarAsync<long>("SELECT ProjectId FROM MaterialRequests WHERE MaterialRequestId = @mr", new { mr }));
        Assert.Equal("LOW", await app.ScalarAsync<string>("SELECT Priority FROM MaterialRequests WHERE MaterialRequestId = @mr", new { mr }));
        // Only the item row not marked deleted is read, so the 30 comes from the edit and not from
        // the first item row.
        Assert.Equal(30m, await app.ScalarAsync<decimal>(
            "SELECT RequestedQuantity FROM MaterialRequestItems WHERE MaterialRequestId = @mr AND IsDeleted = 0", new { mr }));
    }

    [Fact]
    public async Task A_material_request_is_submitted_then_approved_and_the_list_says_so()
    {
        var co = await CompanyAsync();
        var project = await ProjectAsync(co);
        var mr = await MaterialRequestAsync(co, project, await SiteAsync(co, project));

        // Submit has to come first: an approval is accepted only once the request is SUBMITTED.
        Assert.Contains("submitted successfully", await co.Browser.FollowAsync(await MaterialRequestActionAsync(co, mr, "Submit")));
        Assert.Equal("SUBMITTED", await StatusAsync("MaterialRequests", "MaterialRequestId", mr));
        Assert.Contains("approved successfully", await co.Browser.FollowAsync(await MaterialRequestActionAsync(co, mr, "Approve")));
        Assert.Equal("APPROVED", await StatusAsync("MaterialRequests", "MaterialRequestId", mr));
    }

    [Fact]
    public async Task A_draft_material_request_cannot_be_approved()
    {
        var co = await CompanyAsync();
        var project = await ProjectAsync(co);
        var mr = await MaterialRequestAsync(co, project, await SiteAsync(co, project));

        // Approving a draft returns the page with this message, and the status stays DRAFT.
        Assert.Contains("Only a submitted material request can be approved", await co.Browser.FollowAsync(await MaterialRequestActionAsync(co, mr, "Approve")));
        Assert.Equal("DRAFT", await StatusAsync("MaterialRequests", "MaterialRequestId", mr));
    }

    [Fact]
    public async Task A_material_request_is_soft_deleted()
    {
        var co = await CompanyAsync();
        var project = await ProjectAsync(co);
        var mr = await MaterialRequestAsync(co, project, await SiteAsync(co, project));

        // The delete is posted with paging fields, and the id comes from the form; the row stays
        // with IsDeleted set.
        var response = await co.Browser.PostFormAsync("/Construction/MaterialRequests/Index",
            Browser.Form(("MaterialRequestId", mr.ToString()), ("PageNumber", "1"), ("PageSize", "10")), "/Construction/MaterialRequests/Index?handler=Delete");

        Assert.Contains("alert-success", await co.Browser.FollowAsync(response));
        Assert.True(await app.ScalarAsync<bool>("SELECT IsDeleted FROM MaterialRequests WHERE MaterialRequestId = @mr", new { mr }));
    }

    // ---------- project progress ----------

    private async Task<(Company Co, long Project, long Site, long BOQ, long Line)> ProgressSetupAsync()
    {
        var co = await CompanyAsync();
        var project = await ProjectAsync(co);
        var site = await SiteAsync(co, project);
        var boq = await BOQAsync(co, project);
        // Returns the company, project, site, BOQ and its first line, which is 10 at 100; the
        // progress and billing tests start from this.
        return (co, project, site, boq, await BOQLineAsync(boq));
    }

    [Fact]
    public async Task Progress_is_recorded_against_BOQ_lines_with_the_pages_lookups_and_listed()
    {
        var (co, project, site, _, line) = await ProgressSetupAsync();

        // The lookup handlers of the create page return JSON: sites carry their id as a string
        // value, and BOQ items carry boqLineId as a number.
        var sites = await co.Browser.GetPageAsync($"/Construction/ProjectProgress/Create?handler=ProjectSites&projectId={project}");
        Assert.Contains($"\"value\":\"{site}\"", sites);
        var lines = await co.Browser.GetPageAsync($"/Construction/ProjectProgress/Create?handler=ProjectBOQItems&projectId={project}");
        Assert.Contains($"\"boqLineId\":{line}", lines);

        // 4 completed out of the line's 10.
        var progress = await ProgressAsync(co, project, site, line, "4");

        // 4 of 10 is 40 percent of the project, because the BOQ has only the one line.
        Assert.Equal(40m, await app.ScalarAsync<decimal>("SELECT OverallProgressPercent FROM ProjectProgress WHERE ProjectProgressId = @progress", new { progress }));
        Assert.Equal("DRAFT", await StatusAsync("ProjectProgress", "ProjectProgressId", progress));
        var list = await co.Browser.GetPageAsync("/Construction/ProjectProgress/Index?SearchTerm=PPR-");
        Assert.Contains("PPR-", list);
        // The saved=1 flag that ProgressAsync's redirect carries makes the list show this banner.
        Assert.Contains("Project progress saved", await co.Browser.GetPageAsync("/Construction/ProjectProgress/Index?saved=1"));
    }

    [Fact]
    public async Task Progress_on_one_of_two_equal_BOQ_lines_is_half_the_project()
    {
        var (co, project, site, boq, line) = await ProgressSetupAsync();
        // A second line, also 10 at 100, is inserted straight into the BOQ, so the two lines are
        // equal in both quantity and value.
        await app.ExecuteAsync("INSERT INTO BOQLines (BOQId, LineNumber, Description, Quantity, UnitRate) VALUES (@boq, 2, 'Rebar', 10, 100)", new { boq });

        var progress = await ProgressAsync(co, project, site, line, "10");

        // The first line is fully done and the second not at all, so the project is 50 percent
        // done whether lines are weighted by quantity or by value.
        Assert.Equal(50m, await app.ScalarAsync<decimal>("SELECT OverallProgressPercent FROM ProjectProgress WHERE ProjectProgressId = @progress", new { progress }));
    }

    [Fact]
    public async Task A_second_progress_entry_for_the_same_site_and_day_is_refused()
    {
        var (co, project, site, _, line) = await ProgressSetupAsync();
        await ProgressAsync(co, project, site, line, "4");

        // A second entry for the same site and date is posted without a status.
        var response = await co.Browser.PostFormAsync("/Construction/ProjectProgress/Create", Browser.Form(
            ("ProjectId", project.ToString()), ("ProjectSiteId", site.ToString()), ("ProgressDate", Today),
            ("Items[0].BOQLineId", line.ToString()), ("Items[0].CompletedQuantity", "1")));

        // The page is shown again with 200 instead of a redirect, and only the first entry is
        // stored.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM ProjectProgress WHERE ProjectId = @project", new { project }));
    }

    [Fact]
    public async Task Progress_is_edited_on_its_page()
    {
        var (co, project, site, _, line) = await ProgressSetupAsync();
        var progress = await ProgressAsync(co, project, site, line, "4");
        // The existing item id is posted with the edit so that the item is updated in place.
        var item = await app.ScalarAsync<long>("SELECT ProjectProgressItemId FROM ProjectProgressItems WHERE ProjectProgressId = @progress", new { progress });
        var form = await co.Browser.GetPageAsync($"/Construction/ProjectProgress/Edit/{progress}");
        Assert.Contains("name=\"Items[0].CompletedQuantity\"", form);
        // The page has a script template for added rows, with the field name
        // Items[${index}].BOQLineId.
        Assert.Contains("name=\"Items[${index}].BOQLineId\"", form);

        // The edit page calls the create page's ProjectSites handler for its site lookup.
        Assert.Contains("/Construction/ProjectProgress/Create?handler=ProjectSites", form);
        var response = await co.Browser.PostFormAsync($"/Construction/ProjectProgress/Edit/{progress}", Browser.Form(
            ("ProjectProgressId", progress.ToString()), ("ProjectId", project.ToString()), ("ProjectSiteId", site.ToString()),
            ("ProgressDate", Today), ("Remarks", "Slab poured"), ("Items[0].ProjectProgressItemId", item.ToString()),
            ("Items[0].BOQLineId", line.ToString()), ("Items[0].CompletedQuantity", "6"), ("Items[0].Status", "IN_PROGRESS")));

        Assert.Contains("alert-success", await co.Browser.FollowAsync(response));
        // The quantity is raised from 4 to 6 of 10, so the overall progress is recomputed to 60
        // percent.
        Assert.Equal(60m, await app.ScalarAsync<decimal>("SELECT OverallProgressPercent FROM ProjectProgress WHERE ProjectProgressId = @progress", new { progress }));
        Assert.Equal("Slab poured", await app.ScalarAsync<string>("SELECT Remarks FROM ProjectProgress WHERE ProjectProgressId = @progress", new { progress }));
    }

    [Fact]
    public async Task Progress_is_submitted_from_its_edit_page()
    {
        var (co, project, site, _, line) = await ProgressSetupAsync();
        var progress = await ProgressAsync(co, project, site, line, "4");

        // The entry has to be submitted before the approve and reject tests below can act on it.
        Assert.Contains("alert-success", await co.Browser.FollowAsync(await SubmitProgressAsync(co, progress)));

        Assert.Equal("SUBMITTED", await StatusAsync("ProjectProgress", "ProjectProgressId", progress));
    }

    [Fact]
    public async Task Approving_progress_at_100_percent_completes_the_site_and_the_project()
    {
        var (co, project, site, _, line) = await ProgressSetupAsync();
        // 10 of 10 is 100 percent.
        var progress = await ProgressAsync(co, project, site, line, "10");
        await SubmitProgressAsync(co, progress);

        // The approval goes to the list page's Approve handler with the id in the query and an
        // empty form.
        var response = await co.Browser.PostFormAsync("/Construction/ProjectProgress/Index", Browser.Form(),
            $"/Construction/ProjectProgress/Index?handler=Approve&id={progress}");

        Assert.Contains("alert-success", await co.Browser.FollowAsync(response));
        // At 100 percent the approved entry becomes COMPLETED instead of APPROVED, and the site
        // and project become COMPLETED with it.
        Assert.Equal("COMPLETED", await StatusAsync("ProjectProgress", "ProjectProgressId", progress));
        Assert.Equal("COMPLETED", await StatusAsync("ProjectSites", "ProjectSiteId", site));
        Assert.Equal("COMPLETED", await StatusAsync("Projects", "ProjectId", project));
    }

    [Fact]
    public async Task Approving_partial_progress_leaves_the_site_open()
    {
        var (co, project, site, _, line) = await ProgressSetupAsync();
        // 5 of 10 is 50 percent, so the entry is APPROVED and the site stays ACTIVE.
        var progress = await ProgressAsync(co, project, site, line, "5");
        await SubmitProgressAsync(co, progress);

        await co.Browser.PostFormAsync("/Construction/ProjectProgress/Index", Browser.Form(), $"/Construction/ProjectProgress/Index?handler=Approve&id={progress}");

        Assert.Equal("APPROVED", await StatusAsync("ProjectProgress", "ProjectProgressId", progress));
        Assert.Equal("ACTIVE", await StatusAsync("ProjectSites", "ProjectSiteId", site));
    }

    [Fact]
    public async Task Submitted_progress_is_rejected_and_its_history_kept()
    {
        var (co, project, site, _, line) = await ProgressSetupAsync();
        var progress = await ProgressAsync(co, project, site, line, "4");
        await SubmitProgressAsync(co, progress);

        await co.Browser.PostFormAsync("/Construction/ProjectProgress/Index", Browser.Form(), $"/Construction/ProjectProgress/Index?handler=Reject&id={progress}");

        Assert.Equal("REJECTED", await StatusAsync("ProjectProgress", "ProjectProgressId", progress));
        // The History handler returns JSON with a success flag and a history array; both the
        // submit and the reject must appear in it.
        using var history = JsonDocument.Parse(await co.Browser.GetPageAsync($"/Construction/ProjectProgress/Index?handler=History&id={progress}"));
        Assert.True(history.RootElement.GetProperty("success").GetBoolean());
        var statuses = history.RootElement.GetProperty("history").EnumerateArray().Select(h => h.GetProperty("status").GetString()).ToList();
        Assert.Contains("SUBMITTED", statuses);
        Assert.Contains("REJECTED", statuses);
    }

    [Fact]
    public async Task Progress_is_soft_deleted()
    {
        var (co, project, site, _, line) = await ProgressSetupAsync();
        var progress = await ProgressAsync(co, project, site, line, "4");

        // The Delete handler takes the id from the query; the row stays with IsDeleted set.
        var response = await co.Browser.PostFormAsync("/Construction/ProjectProgress/Index", Browser.Form(), $"/Construction/ProjectProgress/Index?handler=Delete&id={progress}");

        Assert.Contains("alert-success", await co.Browser.FollowAsync(response));
        Assert.True(await app.ScalarAsync<bool>("SELECT IsDeleted FROM ProjectProgress WHERE ProjectProgressId = @progress", new { progress }));
    }

    // ---------- progress billing ----------

    private async Task<(Company Co, long Project, long BOQ, long Line, long Claim)> ClaimAsync() => await ClaimAsync(await ProgressSetupAsync());

    /// <summary>
    /// A claim for 4 of the line's contract 10 at 100, with nothing claimed before, 10 percent
    /// retention and 9 percent tax, in SGD.
    /// </summary>
    private async Task<(Company Co, long Project, long BOQ, long Line, long Claim)> ClaimAsync((Company, long, long, long, long) setup)
    {
        var (co, project, site, boq, line) = setup;
        var response = await co.Browser.PostFormAsync("/Construction/ProgressBilling/Create", Browser.Form(
            ("Billing.ProjectId", project.ToString()), ("Billing.CustomerId", co.Customer.ToString()), ("Billing.ProjectSiteId", site.ToString()),
            ("Billing.BOQId", boq.ToString()), ("Billing.BillingDate", Today), ("Billing.CurrencyCode", "SGD"),
            ("Billing.RetentionPercent", "10"), ("Billing.TaxPercent", "9"),
            ("Lines[0].BOQLineId", line.ToString()), ("Lines[0].ItemId", co.Item.ToString()), ("Lines[0].Description", "Concrete"),
            ("Lines[0].UnitOfMeasure", "M3"), ("Lines[0].ContractQuantity", "10"), ("Lines[0].ContractRate", "100"),
            ("Lines[0].PreviousQuantity", "0"), ("Lines[0].CurrentQuantity", "4")));
        // A non-redirect status means the claim was not saved; the returned body is the message.
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        var claim = await app.ScalarAsync<long>("SELECT MAX(ProgressBillingId) FROM ProgressBillingHeaders WHERE ProjectId = @project", new { project });
        // A saved claim redirects to its own details page, which confirms the id found by the MAX
        // query.
        Assert.Equal($"/Construction/ProgressBilling/Details?id={claim}", response.Headers.Location!.OriginalString);
        return (co, project, boq, line, claim);
    }

    private Task<HttpResponseMessage> ClaimActionAsync(Company co, long claim, string handler) =>
        co.Browser.PostFormAsync($"/Construction/ProgressBilling/Details?id={claim}", Browser.Form(),
            $"/Construction/ProgressBilling/Details?handler={handler}&id={claim}");

    [Fact]
    public async Task A_claim_is_created_with_its_lookups_retention_tax_and_creator_and_listed()
    {
        var setup = await ProgressSetupAsync();
        var (co, project, site, boq, line) = setup;
        // Each lookup of the create page answers with JSON: project details with a success flag,
        // then sites, BOQs and BOQ lines. Unlike the progress lookups, these use PascalCase
        // property names.
        Assert.Contains("\"success\":true", await co.Browser.GetPageAsync($"/Construction/ProgressBilling/Create?handler=ProjectDetails&projectId={project}"));
        Assert.Contains("\"SiteName\":\"Block A\"", await co.Browser.GetPageAsync($"/Construction/ProgressBilling/Create?handler=Sites&projectId={project}"));
        Assert.Contains("\"BOQNumber\":\"BOQ-", await co.Browser.GetPageAsync($"/Construction/ProgressBilling/Create?handler=BOQs&projectId={project}"));
        Assert.Contains($"\"BOQLineId\":{line}", await co.Browser.GetPageAsync($"/Construction/ProgressBilling/Create?handler=BOQLines&boqId={boq}&projectId={project}"));

        var (_, _, _, _, claim) = await ClaimAsync(setup);

        // CONCAT reads five header columns in one query, as one string that is compared in one go.
        var row = await app.ScalarAsync<string>(
            "SELECT CONCAT(Status, '|', CurrentBillingAmount, '|', RetentionAmount, '|', TaxAmount, '|', GrandTotal) FROM ProgressBillingHeaders WHERE ProgressBillingId = @claim", new { claim });
        // 4 at 100 is 400; retention of 10 percent is 40; tax of 9 percent on the remaining 360 is
        // 32.40; 360 plus 32.40 gives 392.40.
        Assert.Equal("DRAFT|400.00|40.00|32.40|392.40", row);
        // CreatedBy has to be set, from the signed-in operator, because the form does not post it.
        Assert.NotNull(await app.ScalarAsync<long?>("SELECT CreatedBy FROM ProgressBillingHeaders WHERE ProgressBillingId = @claim", new { claim }));
        Assert.Contains("PB-", await co.Browser.GetPageAsync("/Construction/ProgressBilling/Index?Status=DRAFT"));
    }

    [Fact]
    public async Task A_claim_is_viewed_and_its_draft_edited()
    {
        var (co, _, _, _, claim) = await ClaimAsync();
        Assert.Contains("Concrete", await co.Browser.GetPageAsync($"/Construction/ProgressBilling/Details?id={claim}"));
        var lineId = await app.ScalarAsync<long>("SELECT ProgressBillingLineId FROM ProgressBillingLines WHERE ProgressBillingId = @claim", new { claim });
        // The details page with edit=true turns into a form whose line fields bind under
        // "EditBilling.".
        Assert.Contains("name=\"EditBilling.Lines[0].CurrentQuantity\"", await co.Browser.GetPageAsync($"/Construction/ProgressBilling/Details?id={claim}&edit=true"));

        // Only the current quantity changes, from 4 to 5, and the post goes to the Save handler
        // with the line's id.
        var response = await co.Browser.PostFormAsync($"/Construction/ProgressBilling/Details?id={claim}&edit=true", Browser.Form(
            ("EditBilling.BillingDate", Today), ("EditBilling.RetentionPercent", "10"), ("EditBilling.TaxPercent", "9"),
            ("EditBilling.Lines[0].ProgressBillingLineId", lineId.ToString()), ("EditBilling.Lines[0].CurrentQuantity", "5")),
            $"/Construction/ProgressBilling/Details?handler=Save&id={claim}");

        Assert.Contains("alert-success", await co.Browser.FollowAsync(response));
        // 5 at 100 makes a current billing of 500.
        Assert.Equal(500m, await app.ScalarAsync<decimal>("SELECT CurrentBillingAmount FROM ProgressBillingHeaders WHERE ProgressBillingId = @claim", new { claim }));
    }

    [Fact]
    public async Task A_claim_is_submitted_approved_and_invoiced_once()
    {
        var (co, _, _, _, claim) = await ClaimAsync();

        // A claim goes through Submit and then Approve before it can be invoiced.
        await ClaimActionAsync(co, claim, "Submit");
        Assert.Equal("SUBMITTED", await StatusAsync("ProgressBillingHeaders", "ProgressBillingId", claim));
        await ClaimActionAsync(co, claim, "Approve");
        Assert.Equal("APPROVED", await StatusAsync("ProgressBillingHeaders", "ProgressBillingId", claim));
        // After the invoice is made, the page the redirect leads to names the new invoice id.
        var page = await co.Browser.FollowAsync(await ClaimActionAsync(co, claim, "GenerateInvoice"));

        var invoice = await app.ScalarAsync<long?>("SELECT InvoiceId FROM ProgressBillingHeaders WHERE ProgressBillingId = @claim", new { claim });
        Assert.NotNull(invoice);
        Assert.Contains($"Invoice ID: {invoice}", page);
        // The invoice takes over the claim's grand total of 392.40.
        Assert.Equal(392.40m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM InvoiceHeaders WHERE InvoiceId = @invoice", new { invoice }));
        // A second GenerateInvoice is posted; the count of the company's invoices stays at 1, so
        // the claim is invoiced once only.
        await ClaimActionAsync(co, claim, "GenerateInvoice");
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM InvoiceHeaders WHERE CompanyId = @Id", new { co.Id }));
    }

    [Fact]
    public async Task A_draft_claim_cannot_be_invoiced()
    {
        var (co, _, _, _, claim) = await ClaimAsync();

        // A draft claim is refused with an error alert, and no invoice id is stored on it.
        Assert.Contains("alert-danger", await co.Browser.FollowAsync(await ClaimActionAsync(co, claim, "GenerateInvoice")));

        Assert.Null(await app.ScalarAsync<long?>("SELECT InvoiceId FROM ProgressBillingHeaders WHERE ProgressBillingId = @claim", new { claim }));
    }

    // ---------- reports ----------

    [Fact]
    public async Task The_reports_show_billing_cost_consumption_and_inventory_and_export_says_it_is_not_enabled()
    {
        var (co, project, _, _, claim) = await ClaimAsync();
        var site = await app.ScalarAsync<long>("SELECT ProjectSiteId FROM ProjectSites WHERE ProjectId = @project", new { project });
        // A posted stock issue to the project's site is inserted straight into the database, with
        // warehouse id 1, so that the consumption report has data to show.
        var issue = await app.ScalarAsync<long>(
            "INSERT INTO StockIssueHeaders (CompanyId, IssueNumber, IssueDate, WarehouseId, IssuedToType, IssuedToId, Status) OUTPUT INSERTED.StockIssueId VALUES (@Id, 'SI-1', @today, 1, 'Project Site', @site, 'POSTED')",
            new { co.Id, today = DateTime.Today, site });
        // The issue has one line of the company's item, quantity 3.
        await app.ExecuteAsync("INSERT INTO StockIssueLines (StockIssueId, ItemId, Quantity) VALUES (@issue, @Item, 3)", new { issue, co.Item });

        // The project report shows the claim's grand total of 392.40.
        Assert.Contains("392.40", await co.Browser.GetPageAsync($"/Construction/Reports/Projects/Index?ReportType=Project&ProjectId={project}"));
        var costPage = $"/Construction/Reports/Projects/Index?ReportType=Cost&ProjectId={project}";
        var cost = await co.Browser.GetPageAsync(costPage);
        // The cost report shows the BOQ line's value: 10 at 100 is 1,000.00.
        Assert.Contains("1,000.00", cost);
        // A second site is added to the same project, with no BOQ of its own.
        await app.ExecuteAsync("INSERT INTO ProjectSites (CompanyId, ProjectId, SiteCode, SiteName) VALUES (@Id, @project, 'S2', 'Second site')", new { co.Id, project });
        // The number of times 1,000.00 appears must be the same before and after the second site,
        // so BOQ lines are not repeated for each site.
        Assert.Equal( // each BOQ line once, not once per site
            System.Text.RegularExpressions.Regex.Count(cost, "1,000.00"),
            System.Text.RegularExpressions.Regex.Count(await co.Browser.GetPageAsync(costPage), "1,000.00"));
        // The consumption report for the site shows the issued item and its quantity of 3.00.
        var consumption = await co.Browser.GetPageAsync($"/Construction/Reports/Projects/Index?ReportType=MaterialConsumption&ProjectId={project}&SiteId={site}");
        Assert.Contains("Concrete", consumption);
        Assert.Contains("3.00", consumption);
        Assert.Contains("Concrete", await co.Browser.GetPageAsync("/Construction/Reports/Projects/Index?ReportType=Inventory"));

        // The export is requested with a plain GET through the client; the page that the response
        // leads to then says that export is not enabled for the Cost report.
        var export = await co.Browser.Client.GetAsync($"/Construction/Reports/Projects/Index?handler=ExportExcel&ReportType=Cost&ProjectId={project}");
        var page = await co.Browser.FollowAsync(export);
        Assert.Contains("not enabled yet", page);
        Assert.Contains("Cost report", page);
    }
}
