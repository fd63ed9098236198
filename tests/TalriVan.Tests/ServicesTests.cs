/*
 * Runs the field-services pages end to end through a simulated browser and checks both the
 * rendered HTML and the database rows behind them. Each test seeds its own company through
 * ShopAsync. Its Tag, built from the CompanyId, makes every name unique, so text searches and
 * Contains checks match only that test's rows even though all tests share the "app" collection.
 * The helpers must run in the order the pages require: a service request, a work order made from
 * it, a job schedule for that work order, an edit to COMPLETED, and then invoice generation. Each
 * helper asserts the page's success message and reads the new id back with SQL.
 */
using System.Net;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Field services (src/Pages/Services): service requests, work orders, job schedules,
/// invoices from jobs, the dashboard and the reports, as an operator of a SERVICES company.</summary>
[Collection("app")]
public class ServicesTests(AppFactory app)
{
    /// <summary>
    /// Bundles the logged-in browser, its account and the ids seeded for it. Tag is reused to build
    /// names and to find them again in pages. Being a record, it lets the time zone test swap in a
    /// new Browser with a `with` expression.
    /// </summary>
    private sealed record Shop(Browser Browser, Accounts.Account Account, long CustomerId, long ItemId, long TechnicianId, string Tag);

    /// <summary>An operator of a services company with one customer, one service item (price 200, tax 10%)
    /// and one active technician (a user of the company with role TECHNICIAN).</summary>
    private async Task<Shop> ShopAsync()
    {
        var (browser, account) = await Accounts.OperatorAsync(app, "SERVICES");
        // For example, CompanyId 42 gives tag "T42", customer "Customer T42", SKU "SVC-T42" and
        // technician "Tech T42".
        var tag = $"T{account.CompanyId}";
        var customerId = await app.ScalarAsync<long>(
            "INSERT INTO Customers (CompanyId, CustomerCode, CustomerName, PaymentTerms) OUTPUT INSERTED.CustomerId VALUES (@CompanyId, @Code, @Name, '30 Days')",
            new { account.CompanyId, Code = $"C-{tag}", Name = $"Customer {tag}" });
        // Price 200 with tax 10 percent is where the 220 grand total comes from in the invoice and
        // report assertions (200 + 200 × 10%).
        var itemId = await app.ScalarAsync<long>(
            "INSERT INTO Items (CompanyId, ItemType, SKU, ItemName, DefaultPrice, TaxPercent) OUTPUT INSERTED.ItemId VALUES (@CompanyId, 'SERVICE', @Sku, @Name, 200, 10)",
            new { account.CompanyId, Sku = $"SVC-{tag}", Name = $"Aircon Service {tag}" });
        // The technician is written straight into Users rather than created through a page;
        // dashboard and report tests later look for its name "Tech {tag}".
        var technicianId = await app.ScalarAsync<long>(
            "INSERT INTO Users (CompanyId, FullName, Email, Status, Role) OUTPUT INSERTED.UserId VALUES (@CompanyId, @Name, @Email, 'ACTIVE', 'TECHNICIAN')",
            new { account.CompanyId, Name = $"Tech {tag}", Email = $"tech.{tag}@test.example" });
        return new Shop(browser, account, customerId, itemId, technicianId, tag);
    }

    /// <summary>
    /// Posts the create form, follows the redirect and requires "created successfully". It then
    /// takes the id as MAX(ServiceRequestId) for the company, which holds only because each company
    /// is private to one test and its requests are created one at a time.
    /// </summary>
    private async Task<long> RequestAsync(Shop s, string problem = "Aircon leaking")
    {
        var response = await s.Browser.PostFormAsync("/Services/ServiceRequests/Create", Form(
            ("ServiceRequest.CustomerId", s.CustomerId.ToString()), ("ServiceRequest.ItemId", s.ItemId.ToString()),
            ("ServiceRequest.TechnicianId", s.TechnicianId.ToString()), ("ServiceRequest.RequestDate", "2026-12-01T09:30"),
            ("ServiceRequest.Priority", "HIGH"), ("ServiceRequest.ProblemDescription", problem)));
        Assert.Contains("created successfully", await s.Browser.FollowAsync(response));
        return await app.ScalarAsync<long>("SELECT MAX(ServiceRequestId) FROM ServiceRequests WHERE CompanyId = @CompanyId", s.Account);
    }

    /// <summary>
    /// The id is found by ServiceRequestId, so each request is given exactly one work order in
    /// these tests.
    /// </summary>
    private async Task<long> WorkOrderAsync(Shop s, long requestId)
    {
        var response = await s.Browser.PostFormAsync($"/Services/WorkOrders/Create?serviceRequestId={requestId}", Form(
            ("WorkOrder.ServiceRequestId", requestId.ToString()), ("WorkOrder.TechnicianId", s.TechnicianId.ToString()),
            ("WorkOrder.WorkOrderDate", "2026-12-02T10:00"), ("WorkOrder.Priority", "HIGH"), ("WorkOrder.Description", "Replace the drain pipe")));
        Assert.Contains("created successfully", await s.Browser.FollowAsync(response));
        return await app.ScalarAsync<long>("SELECT WorkOrderId FROM WorkOrders WHERE ServiceRequestId = @requestId", new { requestId });
    }

    /// <summary>
    /// TechnicianId and Description are posted empty so that the page fills them from the work
    /// order. The times are 09:00–11:00 on today's date. The lookup skips CANCELLED rows because a
    /// work order may hold only one active schedule.
    /// </summary>
    private async Task<long> JobAsync(Shop s, long workOrderId)
    {
        var response = await s.Browser.PostFormAsync("/Services/JobSchedule/Create", Form(
            ("JobSchedule.WorkOrderId", workOrderId.ToString()), ("JobSchedule.TechnicianId", ""),
            ("JobSchedule.ScheduledStart", DateTime.Today.ToString("yyyy-MM-dd") + "T09:00"),
            ("JobSchedule.ScheduledEnd", DateTime.Today.ToString("yyyy-MM-dd") + "T11:00"),
            ("JobSchedule.Priority", "HIGH"), ("JobSchedule.Description", "")));
        Assert.Contains("created successfully", await s.Browser.FollowAsync(response));
        return await app.ScalarAsync<long>("SELECT JobScheduleId FROM JobSchedules WHERE WorkOrderId = @workOrderId AND Status <> 'CANCELLED'", new { workOrderId });
    }

    /// <summary>
    /// Posts the whole edit form with only the status and times varying. start and end are suffixes
    /// appended to today's date, e.g. "T14:00" gives "yyyy-MM-ddT14:00". The response is returned
    /// unfollowed, so callers either follow it to read the message or inspect it directly.
    /// </summary>
    private static Task<HttpResponseMessage> EditJobAsync(Shop s, long jobId, string status, string start = "T09:00", string end = "T11:00") =>
        s.Browser.PostFormAsync($"/Services/JobSchedule/Edit?id={jobId}", Form(
            ("JobSchedule.JobScheduleId", jobId.ToString()), ("JobSchedule.TechnicianId", s.TechnicianId.ToString()),
            ("JobSchedule.ScheduledStart", DateTime.Today.ToString("yyyy-MM-dd") + start),
            ("JobSchedule.ScheduledEnd", DateTime.Today.ToString("yyyy-MM-dd") + end),
            ("JobSchedule.Priority", "HIGH"), ("JobSchedule.Status", status),
            ("JobSchedule.Description", "Replace the drain pipe"), ("JobSchedule.CompletionNotes", "Pipe replaced")));

    /// <summary>
    /// Goes straight from SCHEDULED to COMPLETED without passing through IN PROGRESS. The
    /// completion redirect is followed but its message is not checked.
    /// </summary>
    private async Task<(long RequestId, long WorkOrderId, long JobId)> CompletedJobAsync(Shop s)
    {
        var requestId = await RequestAsync(s);
        var workOrderId = await WorkOrderAsync(s, requestId);
        var jobId = await JobAsync(s, workOrderId);
        await s.Browser.FollowAsync(await EditJobAsync(s, jobId, "COMPLETED"));
        return (requestId, workOrderId, jobId);
    }

    /// <summary>
    /// Posts to the GenerateInvoice handler of the job's edit page. The invoice id is then read
    /// from JobSchedules.InvoiceId, so the job row must record its invoice.
    /// </summary>
    private async Task<long> InvoiceAsync(Shop s, long jobId)
    {
        var edit = $"/Services/JobSchedule/Edit?id={jobId}";
        var response = await s.Browser.PostFormAsync(edit, Form(("id", jobId.ToString())), $"{edit}&handler=GenerateInvoice");
        // The raw 302 is checked here, so this response is not followed; the Location must point
        // at invoice details.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith("/Invoices/Details?id=", response.Headers.Location!.OriginalString);
        return await app.ScalarAsync<long>("SELECT InvoiceId FROM JobSchedules WHERE JobScheduleId = @jobId", new { jobId });
    }

    // ---------------------------------------------------------------- jobs

    [Fact]
    public async Task The_dashboard_shows_the_totals_and_completed_jobs_awaiting_an_invoice()
    {
        var s = await ShopAsync();
        // The job is completed but never invoiced; that is the state the dashboard must list, with
        // its code, an edit link and the technician's name.
        var (_, _, jobId) = await CompletedJobAsync(s);
        var code = await app.ScalarAsync<string>("SELECT JobScheduleCode FROM JobSchedules WHERE JobScheduleId = @jobId", new { jobId });

        var page = await s.Browser.GetPageAsync("/Services/Dashboard");
        Assert.Contains(code!, page);
        Assert.Contains($"/Services/JobSchedule/Edit?id={jobId}", page);
        Assert.Contains($"Tech {s.Tag}", page);
    }

    [Fact]
    public async Task Service_requests_are_listed_and_searched()
    {
        var s = await ShopAsync();
        await RequestAsync(s, "Aircon leaking");
        await RequestAsync(s, "Heater broken");

        // The search "Heater" must keep the second request and drop the first, while still showing
        // the seeded customer's name in the row.
        var page = await s.Browser.GetPageAsync("/Services/ServiceRequests/Index?Search=Heater");
        Assert.Contains("Heater broken", page);
        Assert.DoesNotContain("Aircon leaking", page);
        Assert.Contains($"Customer {s.Tag}", page);
    }

    [Fact]
    public async Task A_service_request_is_logged_as_new_with_its_code()
    {
        var s = await ShopAsync();
        // The create form must offer the seeded service item before anything is posted.
        Assert.Contains($"Aircon Service {s.Tag}", await s.Browser.GetPageAsync("/Services/ServiceRequests/Create"));

        var id = await RequestAsync(s);
        var code = await app.ScalarAsync<string>("SELECT ServiceRequestCode FROM ServiceRequests WHERE ServiceRequestId = @id", new { id });
        // The code is "SR-" followed by exactly 8 digits; the job schedule codes checked later
        // carry 9.
        Assert.Matches(@"^SR-\d{8}$", code);
        Assert.Equal("NEW", await app.ScalarAsync<string>("SELECT Status FROM ServiceRequests WHERE ServiceRequestId = @id", new { id }));
        Assert.Equal(s.TechnicianId, await app.ScalarAsync<long>("SELECT TechnicianId FROM ServiceRequests WHERE ServiceRequestId = @id", new { id }));
    }

    [Fact]
    public async Task A_service_request_is_viewed_and_edited()
    {
        var s = await ShopAsync();
        var id = await RequestAsync(s);
        var details = $"/Services/ServiceRequests/Details/{id}";
        Assert.Contains("Aircon leaking", await s.Browser.GetPageAsync(details));

        // The details page also takes the edit post. Its fields use the Input prefix, unlike the
        // ServiceRequest prefix of the create form.
        var response = await s.Browser.PostFormAsync(details, Form(
            ("Input.ServiceRequestId", id.ToString()), ("Input.CustomerId", s.CustomerId.ToString()), ("Input.ItemId", s.ItemId.ToString()),
            ("Input.TechnicianId", s.TechnicianId.ToString()), ("Input.RequestDate", "2026-12-01T09:30"), ("Input.Priority", "URGENT"),
            ("Input.Status", "NEW"), ("Input.ProblemDescription", "Aircon leaking badly")));
        Assert.Contains("Aircon leaking badly", await s.Browser.FollowAsync(response));
        // Priority moves from HIGH to URGENT, and the followed page shows the new description.
        Assert.Equal("URGENT", await app.ScalarAsync<string>("SELECT Priority FROM ServiceRequests WHERE ServiceRequestId = @id", new { id }));
    }

    [Fact]
    public async Task Work_orders_are_listed_and_searched()
    {
        var s = await ShopAsync();
        // Each work order gets its own request, because a request's work order is looked up by its
        // id alone.
        var first = await WorkOrderAsync(s, await RequestAsync(s));
        var second = await WorkOrderAsync(s, await RequestAsync(s));
        var code = await app.ScalarAsync<string>("SELECT WorkOrderCode FROM WorkOrders WHERE WorkOrderId = @second", new { second });
        var other = await app.ScalarAsync<string>("SELECT WorkOrderCode FROM WorkOrders WHERE WorkOrderId = @first", new { first });

        // Searching by the second work order's full code must leave out the first one's code.
        var page = await s.Browser.GetPageAsync($"/Services/WorkOrders/Index?Search={code}");
        Assert.Contains(code!, page);
        Assert.DoesNotContain(other!, page);
        Assert.Contains($"Tech {s.Tag}", page);
    }

    [Fact]
    public async Task A_work_order_is_created_from_a_service_request_which_it_converts()
    {
        var s = await ShopAsync();
        var requestId = await RequestAsync(s);
        // The create page must preselect the request named in the query string; the check depends
        // on this exact attribute markup.
        Assert.Contains($"value=\"{requestId}\" selected=\"selected\"", await s.Browser.GetPageAsync($"/Services/WorkOrders/Create?serviceRequestId={requestId}"));

        var workOrderId = await WorkOrderAsync(s, requestId);
        Assert.Matches(@"^WO-\d{8}$", await app.ScalarAsync<string>("SELECT WorkOrderCode FROM WorkOrders WHERE WorkOrderId = @workOrderId", new { workOrderId }));
        Assert.Equal("OPEN", await app.ScalarAsync<string>("SELECT Status FROM WorkOrders WHERE WorkOrderId = @workOrderId", new { workOrderId }));
        Assert.Equal(s.CustomerId, await app.ScalarAsync<long>("SELECT CustomerId FROM WorkOrders WHERE WorkOrderId = @workOrderId", new { workOrderId }));
        // Creating the work order moves its request from NEW to CONVERTED.
        Assert.Equal("CONVERTED", await app.ScalarAsync<string>("SELECT Status FROM ServiceRequests WHERE ServiceRequestId = @requestId", new { requestId }));
    }

    [Fact]
    public async Task Cancelling_a_work_order_cancels_its_service_request()
    {
        var s = await ShopAsync();
        var requestId = await RequestAsync(s);
        var workOrderId = await WorkOrderAsync(s, requestId);
        // Work order edit takes the id as a route segment, whereas job schedule edit uses ?id=.
        var edit = $"/Services/WorkOrders/Edit/{workOrderId}";
        Assert.Contains("Replace the drain pipe", await s.Browser.GetPageAsync(edit));

        // Setting the work order to CANCELLED must carry through to its service request.
        var response = await s.Browser.PostFormAsync(edit, Form(
            ("WorkOrder.WorkOrderId", workOrderId.ToString()), ("WorkOrder.ServiceRequestId", requestId.ToString()),
            ("WorkOrder.TechnicianId", s.TechnicianId.ToString()), ("WorkOrder.WorkOrderDate", "2026-12-03T10:00"),
            ("WorkOrder.Priority", "LOW"), ("WorkOrder.Status", "CANCELLED"), ("WorkOrder.Description", "Customer cancelled")));
        Assert.Contains("updated successfully", await s.Browser.FollowAsync(response));
        Assert.Equal("CANCELLED", await app.ScalarAsync<string>("SELECT Status FROM WorkOrders WHERE WorkOrderId = @workOrderId", new { workOrderId }));
        Assert.Equal("CANCELLED", await app.ScalarAsync<string>("SELECT Status FROM ServiceRequests WHERE ServiceRequestId = @requestId", new { requestId }));
    }

    [Fact]
    public async Task Job_schedules_are_listed_and_searched()
    {
        var s = await ShopAsync();
        var first = await JobAsync(s, await WorkOrderAsync(s, await RequestAsync(s)));
        var second = await JobAsync(s, await WorkOrderAsync(s, await RequestAsync(s)));
        var code = await app.ScalarAsync<string>("SELECT JobScheduleCode FROM JobSchedules WHERE JobScheduleId = @second", new { second });
        var other = await app.ScalarAsync<string>("SELECT JobScheduleCode FROM JobSchedules WHERE JobScheduleId = @first", new { first });

        var page = await s.Browser.GetPageAsync($"/Services/JobSchedule/Index?Search={code}");
        Assert.Contains(code!, page);
        Assert.DoesNotContain(other!, page);
        Assert.Contains($"Customer {s.Tag}", page);
    }

    [Fact]
    public async Task A_job_is_scheduled_for_an_open_work_order()
    {
        var s = await ShopAsync();
        var workOrderId = await WorkOrderAsync(s, await RequestAsync(s));
        var code = await app.ScalarAsync<string>("SELECT WorkOrderCode FROM WorkOrders WHERE WorkOrderId = @workOrderId", new { workOrderId });
        Assert.Contains(code!, await s.Browser.GetPageAsync("/Services/JobSchedule/Create"));

        var jobId = await JobAsync(s, workOrderId);
        // Job schedule codes are "JS-" followed by 9 digits.
        Assert.Matches(@"^JS-\d{9}$", await app.ScalarAsync<string>("SELECT JobScheduleCode FROM JobSchedules WHERE JobScheduleId = @jobId", new { jobId }));
        Assert.Equal("SCHEDULED", await app.ScalarAsync<string>("SELECT Status FROM JobSchedules WHERE JobScheduleId = @jobId", new { jobId }));
        // no technician chosen: the work order's; empty description: the work order's
        Assert.Equal(s.TechnicianId, await app.ScalarAsync<long>("SELECT TechnicianId FROM JobSchedules WHERE JobScheduleId = @jobId", new { jobId }));
        Assert.Equal("Replace the drain pipe", await app.ScalarAsync<string>("SELECT Description FROM JobSchedules WHERE JobScheduleId = @jobId", new { jobId }));
    }

    [Fact]
    public async Task A_job_is_progressed_and_completing_it_completes_its_work_order_and_request()
    {
        var s = await ShopAsync();
        var requestId = await RequestAsync(s);
        var workOrderId = await WorkOrderAsync(s, requestId);
        var jobId = await JobAsync(s, workOrderId);
        // The "Save Job Schedule" button is present while the job can still be edited; the
        // cancellation test checks that it disappears.
        Assert.Contains("Save Job Schedule", await s.Browser.GetPageAsync($"/Services/JobSchedule/Edit?id={jobId}"));

        // The status value "IN PROGRESS" contains a space. Saving it must stamp ActualStart.
        Assert.Contains("is now in progress", await s.Browser.FollowAsync(await EditJobAsync(s, jobId, "IN PROGRESS")));
        Assert.NotNull(await app.ScalarAsync<DateTime?>("SELECT ActualStart FROM JobSchedules WHERE JobScheduleId = @jobId", new { jobId }));

        // Completing stamps CompletedAt and moves both the work order and the request to
        // COMPLETED.
        Assert.Contains("completed successfully", await s.Browser.FollowAsync(await EditJobAsync(s, jobId, "COMPLETED")));
        Assert.NotNull(await app.ScalarAsync<DateTime?>("SELECT CompletedAt FROM JobSchedules WHERE JobScheduleId = @jobId", new { jobId }));
        Assert.Equal("COMPLETED", await app.ScalarAsync<string>("SELECT Status FROM WorkOrders WHERE WorkOrderId = @workOrderId", new { workOrderId }));
        Assert.Equal("COMPLETED", await app.ScalarAsync<string>("SELECT Status FROM ServiceRequests WHERE ServiceRequestId = @requestId", new { requestId }));
    }

    [Fact]
    public async Task An_invoice_is_generated_from_a_completed_job()
    {
        var s = await ShopAsync();
        var (_, _, jobId) = await CompletedJobAsync(s);
        // A completed job offers "Generate Invoice" on its edit page.
        Assert.Contains("Generate Invoice", await s.Browser.GetPageAsync($"/Services/JobSchedule/Edit?id={jobId}"));

        var invoiceId = await InvoiceAsync(s, jobId);
        // 220 is 200 plus 10 percent tax on the one service item; the invoice takes the job's
        // customer.
        Assert.Equal(220m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId }));
        Assert.Equal(s.CustomerId, await app.ScalarAsync<long>("SELECT CustomerId FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId }));
        // After generation, the job's edit page links to the new invoice, and the invoice page
        // shows its number.
        Assert.Contains($"/Invoices/Details?id={invoiceId}", await s.Browser.GetPageAsync($"/Services/JobSchedule/Edit?id={jobId}"));
        var number = await app.ScalarAsync<string>("SELECT InvoiceNumber FROM InvoiceHeaders WHERE InvoiceId = @invoiceId", new { invoiceId });
        Assert.Contains(number!, await s.Browser.GetPageAsync($"/Invoices/Details?id={invoiceId}"));
    }

    [Fact]
    public async Task The_revenue_report_totals_the_invoices_of_the_period()
    {
        var s = await ShopAsync();
        var (_, _, jobId) = await CompletedJobAsync(s);
        await InvoiceAsync(s, jobId);

        var page = await s.Browser.GetPageAsync("/Services/Reports/Revenue");
        // These matches depend on exact markup. There is one invoice totalling 220.00, and the
        // chart data is grouped both by customer and by payment status, which is UNPAID.
        Assert.Contains("<h5 id=\"totalInvoices\">1</h5>", page);
        Assert.Contains("<h5 id=\"totalRevenue\">220.00</h5>", page);
        Assert.Contains($"\"Label\":\"Customer {s.Tag}\",\"Value\":220", page);
        Assert.Contains("\"Label\":\"UNPAID\",\"Value\":220", page);
    }

    [Fact]
    public async Task The_service_job_report_counts_the_jobs_of_the_period()
    {
        var s = await ShopAsync();
        var (_, _, jobId) = await CompletedJobAsync(s);
        await InvoiceAsync(s, jobId);
        // A second job is scheduled but not completed, giving 2 jobs in total, 1 completed and 1
        // invoiced.
        await JobAsync(s, await WorkOrderAsync(s, await RequestAsync(s)));

        // The report is filtered to this test's technician, so jobs of other companies do not
        // change the counts.
        var page = await s.Browser.GetPageAsync($"/Services/Reports/ServiceReport?TechnicianId={s.TechnicianId}");
        Assert.Contains("<h5 id=\"totalJobs\">2</h5>", page);
        Assert.Contains("<h5 id=\"completedJobs\">1</h5>", page);
        Assert.Contains("<h5 id=\"invoicedJobs\">1</h5>", page);
        Assert.Contains($"\"Label\":\"Tech {s.Tag}\",\"Value\":2", page);
    }

    [Fact]
    public async Task The_technician_performance_report_counts_revenue_from_the_invoices()
    {
        var s = await ShopAsync();
        var (_, _, jobId) = await CompletedJobAsync(s);
        await InvoiceAsync(s, jobId);
        await JobAsync(s, await WorkOrderAsync(s, await RequestAsync(s)));

        var page = await s.Browser.GetPageAsync($"/Services/Reports/TechnicianPerformance?TechnicianId={s.TechnicianId}");
        Assert.Contains("<h5 id=\"totalJobs\">2</h5>", page);
        // 1 completed job out of 2 gives "50 %". Revenue comes only from the invoiced job's 220.
        Assert.Contains("<h5 id=\"completionRate\">50 %</h5>", page);
        Assert.Contains("<h5 id=\"totalRevenue\">220.00</h5>", page);
        Assert.Contains($"\"Label\":\"Tech {s.Tag}\",\"Value\":220", page);
    }

    // ---------------------------------------------------------------- rules and error paths

    [Fact]
    public async Task A_cancelled_service_request_cannot_be_reopened()
    {
        var s = await ShopAsync();
        var id = await RequestAsync(s);
        // The status is forced by SQL, bypassing the pages, to reach the cancelled state directly.
        await app.ExecuteAsync("UPDATE ServiceRequests SET Status = 'CANCELLED' WHERE ServiceRequestId = @id", new { id });
        var details = $"/Services/ServiceRequests/Details/{id}";

        var response = await s.Browser.PostFormAsync(details, Form(
            ("Input.ServiceRequestId", id.ToString()), ("Input.CustomerId", s.CustomerId.ToString()), ("Input.RequestDate", "2026-12-01T09:30"),
            ("Input.Priority", "LOW"), ("Input.Status", "NEW"), ("Input.ProblemDescription", "Reopen please")));
        // A refused save re-renders the page with 200 and the message instead of redirecting, and
        // the row stays CANCELLED.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("A cancelled Service Request cannot be reopened.", await response.Content.ReadAsStringAsync());
        Assert.Equal("CANCELLED", await app.ScalarAsync<string>("SELECT Status FROM ServiceRequests WHERE ServiceRequestId = @id", new { id }));
    }

    [Fact]
    public async Task A_work_order_is_completed_only_through_its_job_schedule()
    {
        var s = await ShopAsync();
        var requestId = await RequestAsync(s);
        var workOrderId = await WorkOrderAsync(s, requestId);
        var edit = $"/Services/WorkOrders/Edit/{workOrderId}";

        // Posting COMPLETED on the work order edit page is refused; only the job schedule edit may
        // complete it.
        var response = await s.Browser.PostFormAsync(edit, Form(
            ("WorkOrder.WorkOrderId", workOrderId.ToString()), ("WorkOrder.ServiceRequestId", requestId.ToString()),
            ("WorkOrder.TechnicianId", s.TechnicianId.ToString()), ("WorkOrder.WorkOrderDate", "2026-12-03T10:00"),
            ("WorkOrder.Priority", "LOW"), ("WorkOrder.Status", "COMPLETED"), ("WorkOrder.Description", "Done")));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Work Order can be completed only from Job Schedule.", await response.Content.ReadAsStringAsync());
        Assert.Equal("OPEN", await app.ScalarAsync<string>("SELECT Status FROM WorkOrders WHERE WorkOrderId = @workOrderId", new { workOrderId }));
    }

    [Fact]
    public async Task A_job_is_not_scheduled_for_a_cancelled_work_order()
    {
        var s = await ShopAsync();
        var workOrderId = await WorkOrderAsync(s, await RequestAsync(s));
        // The work order is cancelled by SQL. The create page then reports it as not found, and no
        // schedule row is written.
        await app.ExecuteAsync("UPDATE WorkOrders SET Status = 'CANCELLED' WHERE WorkOrderId = @workOrderId", new { workOrderId });
        var response = await s.Browser.PostFormAsync("/Services/JobSchedule/Create", Form(
            ("JobSchedule.WorkOrderId", workOrderId.ToString()), ("JobSchedule.TechnicianId", ""),
            ("JobSchedule.ScheduledStart", DateTime.Today.ToString("yyyy-MM-dd") + "T09:00"),
            ("JobSchedule.ScheduledEnd", DateTime.Today.ToString("yyyy-MM-dd") + "T11:00"),
            ("JobSchedule.Priority", "HIGH"), ("JobSchedule.Description", "")));
        Assert.Contains("Selected Work Order was not found.", await response.Content.ReadAsStringAsync());
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM JobSchedules WHERE WorkOrderId = @workOrderId", new { workOrderId }));
    }

    [Fact]
    public async Task A_work_order_has_one_active_job_schedule_at_a_time()
    {
        var s = await ShopAsync();
        var workOrderId = await WorkOrderAsync(s, await RequestAsync(s));
        await JobAsync(s, workOrderId);

        var response = await s.Browser.PostFormAsync("/Services/JobSchedule/Create", Form(
            ("JobSchedule.WorkOrderId", workOrderId.ToString()), ("JobSchedule.ScheduledStart", "2026-12-10T09:00"), ("JobSchedule.Priority", "LOW")));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("This Work Order already has an active Job Schedule.", await response.Content.ReadAsStringAsync());
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM JobSchedules WHERE WorkOrderId = @workOrderId", new { workOrderId }));
    }

    [Fact]
    public async Task Saving_a_job_keeps_its_schedule_as_entered()
    {
        var s = await ShopAsync();
        // The company gets a non-default time zone. A fresh browser then logs in again and
        // replaces the record's Browser, so the following requests come from a session opened
        // after the change.
        await app.ExecuteAsync("UPDATE Companies SET TimeZoneId = 'Asia/Singapore' WHERE CompanyId = @CompanyId", s.Account);
        var browser = app.NewBrowser();
        await Accounts.LogInAsync(browser, s.Account.Email);
        s = s with { Browser = browser };
        var jobId = await JobAsync(s, await WorkOrderAsync(s, await RequestAsync(s)));

        // The same times are saved twice. Any shift by a time zone offset on save would build up
        // across the two saves and show in the stored value or the form.
        await s.Browser.FollowAsync(await EditJobAsync(s, jobId, "SCHEDULED", "T14:00", "T16:00"));
        await s.Browser.FollowAsync(await EditJobAsync(s, jobId, "SCHEDULED", "T14:00", "T16:00"));
        // The stored start must be today at 14:00 exactly as entered, and the edit form must show
        // the same value back.
        Assert.Equal(DateTime.Today.AddHours(14), await app.ScalarAsync<DateTime>("SELECT ScheduledStart FROM JobSchedules WHERE JobScheduleId = @jobId", new { jobId }));
        Assert.Contains(DateTime.Today.ToString("yyyy-MM-dd") + "T14:00", await s.Browser.GetPageAsync($"/Services/JobSchedule/Edit?id={jobId}"));
    }

    [Fact]
    public async Task Cancelling_a_job_cancels_its_work_order_and_request_and_locks_it()
    {
        var s = await ShopAsync();
        var requestId = await RequestAsync(s);
        var workOrderId = await WorkOrderAsync(s, requestId);
        var jobId = await JobAsync(s, workOrderId);

        // Cancelling the job carries CANCELLED to both the work order and the request.
        Assert.Contains("cancelled successfully", await s.Browser.FollowAsync(await EditJobAsync(s, jobId, "CANCELLED")));
        Assert.Equal("CANCELLED", await app.ScalarAsync<string>("SELECT Status FROM WorkOrders WHERE WorkOrderId = @workOrderId", new { workOrderId }));
        Assert.Equal("CANCELLED", await app.ScalarAsync<string>("SELECT Status FROM ServiceRequests WHERE ServiceRequestId = @requestId", new { requestId }));

        // A later edit of the cancelled job is refused with a message, the save button is gone,
        // and the status remains CANCELLED.
        var again = await s.Browser.FollowAsync(await EditJobAsync(s, jobId, "SCHEDULED"));
        Assert.Contains("A cancelled Job Schedule cannot be edited.", again);
        Assert.DoesNotContain("Save Job Schedule", again);
        Assert.Equal("CANCELLED", await app.ScalarAsync<string>("SELECT Status FROM JobSchedules WHERE JobScheduleId = @jobId", new { jobId }));
    }

    [Fact]
    public async Task An_invoice_is_made_once_and_only_for_a_completed_job()
    {
        var s = await ShopAsync();
        var scheduled = await JobAsync(s, await WorkOrderAsync(s, await RequestAsync(s)));
        var edit = $"/Services/JobSchedule/Edit?id={scheduled}";
        // An invoice for a job that is only SCHEDULED is refused; the message appears on the page
        // the redirect leads to.
        var refused = await s.Browser.PostFormAsync(edit, Form(("id", scheduled.ToString())), $"{edit}&handler=GenerateInvoice");
        Assert.Contains("Invoice can only be generated for a completed Job Schedule.", await s.Browser.FollowAsync(refused));

        var (_, _, completed) = await CompletedJobAsync(s);
        var first = await InvoiceAsync(s, completed);
        // Generating a second time returns the first invoice's id, and the company still has
        // exactly one invoice header.
        Assert.Equal(first, await InvoiceAsync(s, completed));
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM InvoiceHeaders WHERE CompanyId = @CompanyId", s.Account));
    }
}
