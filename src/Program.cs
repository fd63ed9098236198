/*
 * Configures and starts the web application. It registers Razor Pages, controllers, session,
 * cookie sign-in, EF Core and the application's services, then builds the request pipeline, whose
 * order decides what each stage can see. EF Core and the Dapper pages share the B2BDB connection
 * string. One hosted service runs the subscription reminders in the background for as long as the
 * app runs.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using TalriVan.Data;
using TalriVan.Middleware;
using TalriVan.Services;

var builder = WebApplication.CreateBuilder(args);

// The page models bind non-nullable strings that may be left empty: only [Required] makes a field required.
builder.Services.AddRazorPages().AddMvcOptions(options =>
    options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
builder.Services.AddDistributedMemoryCache();
// Session data lives in the in-memory distributed cache registered above, so a process restart
// loses it whatever the seven-day idle timeout.
builder.Services.AddSession(options => options.IdleTimeout = TimeSpan.FromDays(7));
// Kept beside installation.id, so that authorization.dat stays readable after a restart.
builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalriVan", "keys")));
// Cookie sign-in is the default scheme; unauthenticated requests are sent to /Login and forbidden
// ones to /AccessDenied.
builder.Services
    .AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/Login";
        options.LogoutPath = "/Logout";
        options.AccessDeniedPath = "/AccessDenied";
    });
builder.Services.AddAuthorization();

builder.Services.AddDbContext<ApplicationDbContext>(options =>
    options.UseSqlServer(builder.Configuration.GetConnectionString("B2BDB")));

// Scoped services get one instance per request, so the hosted service registered below has to
// create its own scope to use them.
builder.Services.AddScoped<PermissionService>();
builder.Services.AddScoped<UserService>();
builder.Services.AddScoped<LicenseService>();
builder.Services.AddScoped<AuthorizationStateService>();
builder.Services.AddScoped<SubscriptionReminderService>();
builder.Services.AddHostedService<SubscriptionReminderBatch>();
builder.Services.AddScoped<LoggingService>();
builder.Services.AddScoped<EmailService>();
builder.Services.AddScoped<ISmsService, SmsService>();
builder.Services.AddScoped<BillingPdfService>();
builder.Services.AddScoped<CustomerService>();
builder.Services.AddScoped<ItemService>();
builder.Services.AddScoped<InvoiceService>();
builder.Services.AddScoped<InvoicePdfService>();
builder.Services.AddScoped<QuoteService>();
builder.Services.AddScoped<QuotePdfService>();
builder.Services.AddScoped<RFQService>();
builder.Services.AddScoped<RFQPdfService>();
builder.Services.AddScoped<CustomerPaymentService>();
builder.Services.AddScoped<PaymentPdfService>();
builder.Services.AddScoped<IPOSService, POSService>();
builder.Services.AddScoped<POSReceiptPdfService>();
builder.Services.AddScoped<WholesaleInvoiceService>();
builder.Services.AddScoped<RestaurantInvoiceService>();
builder.Services.AddScoped<GenerateStudentFeeService>();
builder.Services.AddScoped<ExaminationService>();
builder.Services.AddScoped<ExamScheduleService>();
builder.Services.AddScoped<MarksEntryService>();
builder.Services.AddScoped<ResultService>();
// Typed HTTP clients: each of these services is given an HttpClient from the client factory.
builder.Services.AddHttpClient<AuthorizationService>();
builder.Services.AddHttpClient<OpenAIService>();

var app = builder.Build();

// Outside Development, unhandled errors go to the /Error page and HSTS headers are sent.
if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
    app.UseHsts();
}
app.UseHttpsRedirection();
app.UseStaticFiles();
app.UseRouting();
// Session comes before authentication, and the three custom middlewares come after authorization,
// so those middlewares already see the signed-in user and the session.
app.UseSession();
app.UseAuthentication();
app.UseAuthorization();
app.UseMiddleware<RequestLoggingMiddleware>();
app.UseMiddleware<MaintenanceMiddleware>();
app.UseMiddleware<LicenseMiddleware>();

app.MapRazorPages();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

app.Run();

public partial class Program { }
