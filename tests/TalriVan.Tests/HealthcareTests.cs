/*
 * Tests for the healthcare pages that act as a logged-in user. They post forms through a Browser
 * and check the result both in the returned HTML and in the database, using the app's scalar and
 * execute queries. Each test first calls ClinicAsync to build its setup: a trial subscription, the
 * system-admin flag, categories and items, an insurer customer inserted by SQL, and a doctor.
 * Helpers such as PatientAsync, AdmissionAsync and AppointmentAsync post a form, require a
 * redirect, and read the new id back by a value the helper chose. The billing checks read
 * GrandTotal filtered only by company and insurer, so each expects exactly one invoice for that
 * insurer in the company.
 */
using System.Net;
using static TalriVan.Tests.Browser;

namespace TalriVan.Tests;

/// <summary>Healthcare: patients, appointments, consultations, doctors, admissions and
/// discharge, prescriptions, lab results, medical records, surgeries and reports, tried as an
/// operator of a HEALTHCARE company.</summary>
[Collection("app")]
public class HealthcareTests(AppFactory app)
{
    /// <summary>
    /// The browser, the account and the ids ClinicAsync created. RoomId is a category id, not an
    /// item id: beds are items filed under that category. DoctorId starts at 0 and is filled in
    /// afterwards with a `with` copy, because creating the doctor needs this record's DepartmentId.
    /// </summary>
    private sealed record Clinic(Browser Browser, Accounts.Account Account, long InsurerId, long DepartmentId, long RoomId,
        long LabTestId, long MedicineId, long SurgeryItemId, long DoctorId);

    /// <summary>
    /// Set once, when the class is first initialised, and shared by every test. It is in the
    /// yyyy-MM-dd form that the date inputs accept. Bookings, consultations, lab results and
    /// surgeries are all dated tomorrow.
    /// </summary>
    private static readonly string Tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
    /// <summary>
    /// Used for the doctor's joining date and the discharge date, which is checked against an
    /// admission moved back to yesterday.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");


    /// <summary>Asserts a redirect to <paramref name="location"/>; otherwise fails with the page's messages.</summary>
    private static async Task Redirected(HttpResponseMessage response, string? location = null)
    {
        // Only 302 passes. A form that fails validation usually comes back as 200 with the page
        // re-rendered, and that is the case this branch reports.
        if (response.StatusCode != HttpStatusCode.Redirect)
        {
            var body = await response.Content.ReadAsStringAsync();
            // Captures the text that follows a `<li>`, an element whose class begins with "alert",
            // or a field-validation-error element, up to the next `<`. Example: `<span
            // class="field-validation-error" data-x>Required</span>` yields "Required". Matches
            // whose text is blank after trimming are dropped.
            var messages = System.Text.RegularExpressions.Regex.Matches(body, @"(?:<li>|class=""alert[^""]*""[^>]*>|field-validation-error""[^>]*>)([^<]*)<", System.Text.RegularExpressions.RegexOptions.Singleline)
                .Select(m => m.Groups[1].Value.Trim()).Where(m => m.Length > 0);
            // The message has the form "status: msg1 | msg2". When nothing was captured, it falls
            // back to the first 3000 characters of the body. Example: a 200 page with two
            // validation messages gives "200: A | B ".
            Assert.Fail($"{(int)response.StatusCode}: {string.Join(" | ", messages)} {(messages.Any() ? "" : body[..Math.Min(body.Length, 3000)])}");
        }
        // OriginalString keeps the relative Location exactly as the app sent it, such as
        // "/Healthcare/Patients". Without a location argument, only the status code is checked.
        if (location != null) Assert.Equal(location, response.Headers.Location!.OriginalString);
    }

    private async Task<long> CategoryAsync(Browser browser, Accounts.Account account, string name)
    {
        // All three fields are required strings on the category form. IsActive is posted as "true"
        // so the category appears in the lookups.
        var response = await browser.PostFormAsync("/Categories/Create", Form(("CategoryName", name), ("Description", name), ("IsActive", "true")));
        await Redirected(response);
        // The id is found by company and name, so a name used twice in the same company would make
        // this lookup ambiguous.
        return await app.ScalarAsync<long>("SELECT CategoryId FROM Categories WHERE CompanyId = @CompanyId AND CategoryName = @name",
            new { account.CompanyId, name });
    }

    /// <summary>An item made through the item page (departments, beds, fees, tests and medicines are items).</summary>
    private async Task<long> ItemAsync(Clinic clinic, string name, decimal price, long? categoryId = null) =>
        await ItemAsync(clinic.Browser, clinic.Account, name, price, categoryId);

    /// <summary>
    /// Every item is a SERVICE with zero tax and zero discount, so the tests expect invoice totals
    /// equal to price times quantity. A null category is posted as an empty string, which leaves
    /// the item without one.
    /// </summary>
    private async Task<long> ItemAsync(Browser browser, Accounts.Account account, string name, decimal price, long? categoryId = null)
    {
        // DefaultPrice is formatted with the current culture's decimal.ToString. The values used
        // here are 1, 20, 2.50, 3000, 500, 50 and 100.
        var response = await browser.PostFormAsync("/Items/Create", Form(("ItemName", name), ("DefaultPrice", price.ToString()),
            ("UnitOfMeasure", "EA"), ("ItemType", "SERVICE"), ("TaxPercent", "0"), ("DiscountPercent", "0"),
            ("CategoryId", categoryId?.ToString() ?? ""), ("Description", name)));
        await Redirected(response);
        // The id is read back by company and item name. That is why bed names carry a counter and
        // each setup item has its own name.
        return await app.ScalarAsync<long>("SELECT ItemId FROM Items WHERE CompanyId = @CompanyId AND ItemName = @name",
            new { account.CompanyId, name });
    }

    /// <summary>An operator of a healthcare company with a department, a room, a lab test, a
    /// medicine, a surgery, an insurer and a doctor.</summary>
    private async Task<Clinic> ClinicAsync()
    {
        // The item pages and self-pay patients need the company's subscription: its admin takes the
        // free trial before becoming the operator.
        var account = await Accounts.ActiveAsync(app, "HEALTHCARE");
        // This separate browser exists only to take the trial. The operator logs in later, on a
        // fresh browser.
        var admin = app.NewBrowser();
        await Accounts.LogInAsync(admin, account.Email);
        await Redirected(await Accounts.SubscribeTrialAsync(app, admin, "HEALTHCARE"));
        // The flag is set directly in the database after the subscription. The login that follows
        // must then land on the super-admin dashboard.
        await app.ExecuteAsync("UPDATE Users SET IsSystemAdmin = 1 WHERE UserId = @UserId", new { account.UserId });
        var browser = app.NewBrowser();
        // The redirect target proves the flag took effect before any item or healthcare page is
        // used.
        await Redirected(await Accounts.LogInAsync(browser, account.Email), "/SuperAdmin/Dashboard");
        // The department is an item priced 1 in a "Department" category. Its name is what the
        // admissions list shows in its department column.
        var department = await ItemAsync(browser, account, "Cardiology", 1, await CategoryAsync(browser, account, "Department"));
        // The room is only a category. AdmissionAsync and the bed tests create bed items under it,
        // so the Beds lookup for this room lists them.
        var room = await CategoryAsync(browser, account, "Room 101");
        // Priced 20, which is the invoice total A_lab_result_is_recorded_and_billed expects.
        var labTest = await ItemAsync(browser, account, "Blood Glucose", 20, await CategoryAsync(browser, account, "Laboratory"));
        // Has no category. At 2.50, a prescription of 10 comes to 25 and an edited one of 14 comes
        // to 35.
        var medicine = await ItemAsync(browser, account, "Paracetamol 500mg", 2.50m);
        // Priced 3000, and its name is expected back as the surgery's ProcedureName.
        var surgery = await ItemAsync(browser, account, "Appendectomy", 3000, await CategoryAsync(browser, account, "Surgery"));
        // The insurer is inserted straight into Customers with category PAYER. Its CompanyId comes
        // from the account object's property of that name. SCOPE_IDENTITY is cast to BIGINT so
        // ScalarAsync<long> can read the new id. Patients and admissions point their CustomerId at
        // this row, and the billing tests look up invoices by it.
        var insurer = await app.ScalarAsync<long>(@"INSERT INTO Customers (CompanyId, CustomerCode, CustomerName, CustomerType, CustomerCategory, Email, Country, Currency, PaymentTerms)
VALUES (@CompanyId, 'CUS-INS', 'Shield Insurance', 'COMPANY', 'PAYER', 'claims@shield.example', 'SG', 'SGD', '30 Days'); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)", account);
        // 0 is a placeholder until the doctor exists.
        var clinic = new Clinic(browser, account, insurer, department, room, labTest, medicine, surgery, 0);
        return clinic with { DoctorId = await DoctorAsync(clinic, "Dr Grace Tan", "REG-1") };
    }

    /// <summary>
    /// The consultation fee of 80 is the line total that
    /// A_consultation_is_created_with_the_current_admission_and_billed expects. The registration
    /// number also forms the email, so each doctor gets a distinct one.
    /// </summary>
    private async Task<long> DoctorAsync(Clinic clinic, string name, string registration)
    {
        var response = await clinic.Browser.PostFormAsync("/Healthcare/Doctors/Create", Form(("Doctor.Title", "Dr."), ("Doctor.DoctorName", name),
            ("Doctor.Gender", "Female"), ("Doctor.DepartmentId", clinic.DepartmentId.ToString()), ("Doctor.Specialization", "Cardiology"),
            ("Doctor.RegistrationNo", registration), ("Doctor.Mobile", "91234567"), ("Doctor.Email", $"{registration}@clinic.example"),
            ("Doctor.Country", "SG"), ("Doctor.ConsultationFee", "80"), ("Doctor.FollowUpFee", "40"), ("Doctor.JoiningDate", Today),
            ("Doctor.IsAvailable", "true"), ("Doctor.IsActive", "true")));
        // The Location header is checked directly instead of through Redirected. A failed post
        // therefore shows up as a missing header, not as the page's messages.
        Assert.Equal("/Healthcare/Doctors", response.Headers.Location!.OriginalString);
        // The id is looked up by doctor name within the company.
        return await app.ScalarAsync<long>("SELECT DoctorId FROM Doctors WHERE CompanyId = @CompanyId AND DoctorName = @name",
            new { clinic.Account.CompanyId, name });
    }

    /// <summary>
    /// With a null payer, CustomerId and PolicyNumber are posted empty.
    /// A_self_pay_patient_gets_a_customer_of_its_own_and_keeps_it_when_edited relies on this to
    /// make a self-pay patient. The mobile number is fixed, which is why the duplicate test clears
    /// it and the lookup test expects it.
    /// </summary>
    private static Dictionary<string, string> PatientForm(string first, string last, long? payer) => Form(("Patient.Title", "Mr"),
        ("Patient.FirstName", first), ("Patient.LastName", last), ("Patient.Gender", "Male"), ("Patient.DateOfBirth", "1980-05-01"),
        ("Patient.MaritalStatus", "Married"), ("Patient.MobileNo", "98765432"), ("Patient.Country", "SG"), ("Patient.PostalCode", "123456"),
        ("Patient.CustomerId", payer?.ToString() ?? ""), ("Patient.PolicyNumber", payer == null ? "" : "POL-1"), ("Patient.MemberId", ""),
        ("Patient.IsActive", "true"));

    /// <summary>A patient insured by the clinic's insurer, registered through the page.</summary>
    private async Task<long> PatientAsync(Clinic clinic, string first = "John", string? last = null)
    {
        // "Lim" plus a 32-character hex Guid is cut to 10 characters, so the default is "Lim"
        // followed by 7 random hex digits, for example "Lim3f2a9c1". This keeps the last-name
        // lookup below from matching another patient.
        last ??= $"Lim{Guid.NewGuid():N}"[..10];
        var response = await clinic.Browser.PostFormAsync("/Healthcare/Patients/Create", PatientForm(first, last, clinic.InsurerId));
        // Registration must redirect back to the patients list.
        Assert.Equal("/Healthcare/Patients", response.Headers.Location!.OriginalString);
        // The lookup relies on the last name being unique in the company. Callers that pass a
        // fixed last name use it only once per test.
        return await app.ScalarAsync<long>("SELECT PatientId FROM Patients WHERE CompanyId = @CompanyId AND LastName = @last",
            new { clinic.Account.CompanyId, last });
    }

    /// <summary>
    /// The counter is static, so it runs across every test in the class. Interlocked.Increment
    /// gives each call a distinct bed name ("Bed 1", "Bed 2", ...), which keeps ItemAsync's name
    /// lookup to one row.
    /// </summary>
    private static int _beds;

    /// <summary>Admits a new patient for tomorrow into a new bed; returns the admission id.</summary>
    private async Task<(long AdmissionId, long PatientId)> AdmissionAsync(Clinic clinic)
    {
        // A fresh patient, so the admission lookup by PatientId below finds exactly this
        // admission.
        var patient = await PatientAsync(clinic);
        // The bed is an item filed under the room's category and priced 100. A new bed per
        // admission avoids the occupied-bed refusal.
        var bed = await ItemAsync(clinic, $"Bed {Interlocked.Increment(ref _beds)}", 100, clinic.RoomId);
        var response = await clinic.Browser.PostFormAsync("/Healthcare/Admissions/Create", Form(("Admission.PatientId", patient.ToString()),
            ("Admission.CustomerId", clinic.InsurerId.ToString()), ("Admission.PolicyNo", "POL-1"), ("Admission.AttenderName", "Mary"),
            ("Admission.AttenderMobile", "91112222"), ("Admission.Relationship", "Wife"), ("Admission.AdmissionDate", Tomorrow),
            ("Admission.AdmissionTime", "09:00"), ("Admission.AdmissionType", "Elective"), ("Admission.Priority", "Normal"),
            ("Admission.DepartmentId", clinic.DepartmentId.ToString()), ("Admission.DoctorId", clinic.DoctorId.ToString()),
            ("Admission.RoomId", clinic.RoomId.ToString()), ("Admission.BedId", bed.ToString()), ("Admission.ExpectedDischargeDate", ""),
            ("Admission.AdmissionReason", "Chest pain"), ("Admission.InitialDiagnosis", "Angina"), ("Admission.Notes", "")));
        // The admission is for the clinic's insurer, department and doctor.
        Assert.Equal("/Healthcare/Admissions", response.Headers.Location!.OriginalString);
        // The tuple returns the patient as well, so callers can use the patient lookups and forms
        // for the same person.
        return (await app.ScalarAsync<long>("SELECT PatientAdmissionId FROM PatientAdmissions WHERE PatientId = @patient", new { patient }), patient);
    }

    // ---------- dashboard, patients ----------

    [Fact]
    public async Task The_healthcare_dashboard_shows_the_day()
    {
        // The dashboard test only checks that the company's currency code appears.
        var clinic = await ClinicAsync();
        // One patient exists, so the dashboard has something to count.
        await PatientAsync(clinic);
        // Loads the dashboard page as the operator.
        var page = await clinic.Browser.GetPageAsync("/Healthcare/Dashboard");
        // The company's currency code must appear on the dashboard.
        Assert.Contains("SGD", page);
    }

    [Fact]
    public async Task Patients_are_listed_and_searched()
    {
        var clinic = await ClinicAsync();
        // The fixed last name makes the search term unique to this patient.
        await PatientAsync(clinic, "Listed", "Patientone");
        // The Search query string must filter the list down to, or at least include, the matching
        // patient.
        Assert.Contains("Patientone", await clinic.Browser.GetPageAsync("/Healthcare/Patients?Search=Patientone"));
    }

    [Fact]
    public async Task A_patient_is_registered_with_the_country_phone_code()
    {
        // The setup is needed so the operator can reach the patient pages.
        var clinic = await ClinicAsync();
        // The CountryPhoneCode handler answers for the country code SG. Its output must contain 65
        // directly followed by a quote, as in a JSON string value.
        Assert.Contains("65\"", await clinic.Browser.GetPageAsync("/Healthcare/Patients/Create?handler=CountryPhoneCode&countryCode=SG"));
        // The fixed name is used once, so PatientAsync's last-name lookup stays unambiguous.
        var patient = await PatientAsync(clinic, "Ravi", "Kumar");
        // The app assigns the patient code itself, and it must start with "PAT-".
        Assert.StartsWith("PAT-", await app.ScalarAsync<string>("SELECT PatientCode FROM Patients WHERE PatientId = @patient", new { patient }));
        // The CustomerId from PatientForm must be stored as posted.
        Assert.Equal(clinic.InsurerId, await app.ScalarAsync<long>("SELECT CustomerId FROM Patients WHERE PatientId = @patient", new { patient }));
    }

    [Fact]
    public async Task A_patient_without_a_mobile_is_not_registered_twice()
    {
        // The clinic supplies the insurer used as the payer on the form.
        var clinic = await ClinicAsync();
        // The same form object is posted twice, so both posts carry identical fields.
        var form = PatientForm("Ana", "Tan", clinic.InsurerId);
        // Clearing the mobile shows that the duplicate check still refuses the second post without
        // a mobile to compare.
        form["Patient.MobileNo"] = "";
        // The first post must create the patient and redirect to the list.
        await Redirected(await clinic.Browser.PostFormAsync("/Healthcare/Patients/Create", form), "/Healthcare/Patients");

        // Not passed to Redirected, because this post is expected to fail and re-render the form.
        var again = await clinic.Browser.PostFormAsync("/Healthcare/Patients/Create", form);

        // The message must be in the raw body, with no HTML decoding.
        Assert.Contains("Patient already exists.", await again.Content.ReadAsStringAsync());
        // Exactly one "Tan" remains in the company after both posts.
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Patients WHERE CompanyId = @CompanyId AND LastName = 'Tan'", new { clinic.Account.CompanyId }));
    }

    [Fact]
    public async Task A_patient_is_edited()
    {
        // The setup is needed so the operator can reach the patient pages.
        var clinic = await ClinicAsync();
        // The patient is created first so the edit has a row to change.
        var patient = await PatientAsync(clinic);
        // New first and last names, so both the page and the database show the change.
        var form = PatientForm("Renamed", "Person", clinic.InsurerId);
        // The form must carry the id as well as the query string.
        form["Patient.PatientId"] = patient.ToString();
        // The edit posts to the Edit page with the patient's id in the query string.
        var response = await clinic.Browser.PostFormAsync($"/Healthcare/Patients/Edit?id={patient}", form);
        // FollowAsync follows the redirect and returns that page, which must show the new first
        // name.
        Assert.Contains("Renamed", await clinic.Browser.FollowAsync(response));
        // The last name is checked in the database.
        Assert.Equal("Person", await app.ScalarAsync<string>("SELECT LastName FROM Patients WHERE PatientId = @patient", new { patient }));
    }

    // ---------- appointments ----------

    private async Task<long> AppointmentAsync(Clinic clinic, long patient, string time = "10:00")
    {
        // Booked for tomorrow with the clinic's doctor. The time defaults to 10:00, which is the
        // slot the double-booking test tries again.
        var response = await clinic.Browser.PostFormAsync("/Healthcare/Patients/Appointments/Create", Form(("Appointment.PatientId", patient.ToString()),
            ("Appointment.AppointmentDate", Tomorrow), ("Appointment.AppointmentTime", time), ("Appointment.DepartmentId", clinic.DepartmentId.ToString()),
            ("Appointment.DoctorId", clinic.DoctorId.ToString()), ("Appointment.VisitType", "New"), ("Appointment.AppointmentType", "Walk-In"),
            ("Appointment.Priority", "Normal"), ("Appointment.Reason", "Check-up")));
        // After booking, the app must redirect to the appointments list.
        await Redirected(response, "/Healthcare/Patients/Appointments");
        // MAX picks the newest appointment when a patient has several.
        return await app.ScalarAsync<long>("SELECT MAX(AppointmentId) FROM Appointments WHERE PatientId = @patient", new { patient });
    }

    [Fact]
    public async Task Appointments_are_listed()
    {
        // The setup is needed so the operator can reach the appointment pages.
        var clinic = await ClinicAsync();
        // The appointment is booked for a new patient.
        var id = await AppointmentAsync(clinic, await PatientAsync(clinic));
        // The app assigns the appointment number, so it is read back from the database.
        var number = await app.ScalarAsync<string>("SELECT AppointmentNo FROM Appointments WHERE AppointmentId = @id", new { id });
        // The `!` assumes the row exists, which the id from AppointmentAsync guarantees.
        Assert.Contains(number!, await clinic.Browser.GetPageAsync("/Healthcare/Patients/Appointments"));
    }

    [Fact]
    public async Task An_appointment_is_booked_with_the_patient_and_doctor_lookups()
    {
        // The setup is needed so the operator can reach the appointment pages.
        var clinic = await ClinicAsync();
        // The patient supplies the fixed mobile number that the lookup below must return.
        var patient = await PatientAsync(clinic);
        // The Patient handler returns JSON. The mobile must be the fixed one from PatientForm.
        Assert.Contains("\"mobile\":\"98765432\"", await clinic.Browser.GetPageAsync($"/Healthcare/Patients/Appointments/Create?handler=Patient&patientId={patient}"));
        // The Doctors handler filters by department and must include the clinic's doctor.
        Assert.Contains("Dr Grace Tan", await clinic.Browser.GetPageAsync($"/Healthcare/Patients/Appointments/Create?handler=Doctors&departmentId={clinic.DepartmentId}"));
        // The appointment is booked after both lookups are checked.
        var id = await AppointmentAsync(clinic, patient);
        // A new appointment starts as "Booked".
        Assert.Equal("Booked", await app.ScalarAsync<string>("SELECT Status FROM Appointments WHERE AppointmentId = @id", new { id }));
        // The appointment number must start with "APT-".
        Assert.StartsWith("APT-", await app.ScalarAsync<string>("SELECT AppointmentNo FROM Appointments WHERE AppointmentId = @id", new { id }));
    }

    [Fact]
    public async Task An_appointment_is_edited()
    {
        // The setup is needed so the operator can reach the appointment pages.
        var clinic = await ClinicAsync();
        // The patient is kept because the edit form must post it again.
        var patient = await PatientAsync(clinic);
        // The appointment to be edited.
        var id = await AppointmentAsync(clinic, patient);
        // The edit also posts a Status, which the create form leaves to its default. Here it is
        // set to Confirmed, with the visit type set to Follow-up.
        var response = await clinic.Browser.PostFormAsync($"/Healthcare/Patients/Appointments/Edit?id={id}", Form(("Appointment.AppointmentId", id.ToString()),
            ("Appointment.PatientId", patient.ToString()), ("Appointment.AppointmentDate", Tomorrow), ("Appointment.AppointmentTime", "11:30"),
            ("Appointment.DepartmentId", clinic.DepartmentId.ToString()), ("Appointment.DoctorId", clinic.DoctorId.ToString()),
            ("Appointment.VisitType", "Follow-up"), ("Appointment.AppointmentType", "Phone"), ("Appointment.Priority", "Urgent"),
            ("Appointment.Status", "Confirmed"), ("Appointment.Reason", "Review")));
        // Redirected checks the 302. FollowAsync then loads the target page, so the page after the
        // edit must also render.
        await Redirected(response); await clinic.Browser.FollowAsync(response);
        // SQL joins both columns with '|', so one query checks both changed fields.
        Assert.Equal("Confirmed|Follow-up", await app.ScalarAsync<string>("SELECT Status + '|' + VisitType FROM Appointments WHERE AppointmentId = @id", new { id }));
    }

    // ---------- consultations ----------

    private async Task<long> ConsultationAsync(Clinic clinic, long patient, long? admission = null)
    {
        // The admission id is optional and posted empty when null. The consultation is scheduled
        // for tomorrow with the clinic's doctor.
        var response = await clinic.Browser.PostFormAsync("/Healthcare/Consultation/Create", Form(("Consultation.PatientId", patient.ToString()),
            ("Consultation.PatientAdmissionId", admission?.ToString() ?? ""), ("Consultation.DoctorId", clinic.DoctorId.ToString()),
            ("Consultation.ConsultationDate", Tomorrow), ("Consultation.ConsultationTime", "14:00"), ("Consultation.ChiefComplaint", "Cough"),
            ("Consultation.Diagnosis", "Bronchitis"), ("Consultation.Status", "Scheduled")));
        // Creating a consultation must redirect to the consultations list.
        await Redirected(response, "/Healthcare/Consultation");
        // MAX picks the newest consultation for the patient.
        return await app.ScalarAsync<long>("SELECT MAX(ConsultationId) FROM Consultations WHERE PatientId = @patient", new { patient });
    }

    [Fact]
    public async Task Consultations_are_listed()
    {
        // The setup is needed so the operator can reach the consultation pages.
        var clinic = await ClinicAsync();
        // The patient's first name is what the list must show.
        await ConsultationAsync(clinic, await PatientAsync(clinic, "Coughing"));
        // The consultations list must show the patient's first name.
        Assert.Contains("Coughing", await clinic.Browser.GetPageAsync("/Healthcare/Consultation"));
    }

    [Fact]
    public async Task A_consultation_is_created_with_the_current_admission_and_billed()
    {
        // The setup is needed so the operator can reach the admission and consultation pages.
        var clinic = await ClinicAsync();
        // The admission gives the patient a current stay for the consultation to link to.
        var (admission, patient) = await AdmissionAsync(clinic);
        // The CurrentAdmission handler must name the patient's open admission in its JSON.
        Assert.Contains($"\"patientAdmissionId\":{admission}",
            await clinic.Browser.GetPageAsync($"/Healthcare/Consultation/Create?handler=CurrentAdmission&patientId={patient}"));
        // The consultation is created with that admission.
        var id = await ConsultationAsync(clinic, patient, admission);
        // The consultation must keep the admission it was created with.
        Assert.Equal(admission, await app.ScalarAsync<long>("SELECT PatientAdmissionId FROM Consultations WHERE ConsultationId = @id", new { id }));
        // Saving a consultation must also write one medical record of type Consultation.
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM MedicalRecords WHERE ConsultationId = @id AND RecordType = 'Consultation'", new { id }));
        // The InvoiceLines ItemCode is text, so TRY_CONVERT turns it into BIGINT to join Items.
        // Codes that are not numbers become NULL and match nothing. The item with SKU CONSULTATION
        // must exist in the company. Its line must total 80, the doctor's ConsultationFee from
        // DoctorAsync.
        Assert.Equal(80m, await app.ScalarAsync<decimal>(@"SELECT L.LineTotal FROM InvoiceLines L JOIN Items I ON I.ItemId = TRY_CONVERT(BIGINT, L.ItemCode)
WHERE I.CompanyId = @CompanyId AND I.SKU = 'CONSULTATION'", clinic.Account));
    }

    [Fact]
    public async Task A_consultation_is_edited()
    {
        // The setup is needed so the operator can reach the consultation pages.
        var clinic = await ClinicAsync();
        // The patient is kept because the edit form must post it again.
        var patient = await PatientAsync(clinic);
        // The consultation to be edited.
        var id = await ConsultationAsync(clinic, patient);
        // The edit changes the time to 15:00, the diagnosis to Asthma and the status to Completed.
        var response = await clinic.Browser.PostFormAsync($"/Healthcare/Consultation/Edit?id={id}", Form(("Consultation.ConsultationId", id.ToString()), ("Consultation.PatientId", patient.ToString()),
            ("Consultation.DoctorId", clinic.DoctorId.ToString()), ("Consultation.ConsultationDate", Tomorrow), ("Consultation.ConsultationTime", "15:00"),
            ("Consultation.ChiefComplaint", "Cough"), ("Consultation.Diagnosis", "Asthma"), ("Consultation.Status", "Completed")));
        // The edit must redirect, and the page it redirects to must render.
        await Redirected(response); await clinic.Browser.FollowAsync(response);
        // Status and diagnosis are checked together through the '|' concatenation.
        Assert.Equal("Completed|Asthma", await app.ScalarAsync<string>("SELECT Status + '|' + Diagnosis FROM Consultations WHERE ConsultationId = @id", new { id }));
    }

    // ---------- doctors ----------

    [Fact]
    public async Task Doctors_are_listed()
    {
        // The setup creates the only doctor this test searches for.
        var clinic = await ClinicAsync();
        // Searching for part of the name must still find the doctor.
        Assert.Contains("Dr Grace Tan", await clinic.Browser.GetPageAsync("/Healthcare/Doctors?Search=Grace"));
    }

    [Fact]
    public async Task A_doctor_is_added_with_a_code()
    {
        // The setup is needed so the operator can reach the doctor pages.
        var clinic = await ClinicAsync();
        // A second registration number gives the new doctor a distinct email.
        var id = await DoctorAsync(clinic, "Dr Ahmad Noor", "REG-2");
        // The app generates the doctor code, which must start with "DOC-".
        Assert.StartsWith("DOC-", await app.ScalarAsync<string>("SELECT DoctorCode FROM Doctors WHERE DoctorId = @id", new { id }));
    }

    [Fact]
    public async Task A_doctor_is_renamed()
    {
        // The setup creates the doctor to be renamed.
        var clinic = await ClinicAsync();
        // The edit posts a new title, a new name and a fee of 90. Only the name is verified.
        var response = await clinic.Browser.PostFormAsync($"/Healthcare/Doctors/Edit?id={clinic.DoctorId}", Form(("Doctor.DoctorId", clinic.DoctorId.ToString()),
            ("Doctor.Title", "Prof."), ("Doctor.DoctorName", "Dr Grace Tan-Lee"), ("Doctor.Gender", "Female"), ("Doctor.DepartmentId", clinic.DepartmentId.ToString()),
            ("Doctor.RegistrationNo", "REG-1"), ("Doctor.Email", "REG-1@clinic.example"), ("Doctor.ConsultationFee", "90"), ("Doctor.FollowUpFee", "40"),
            ("Doctor.IsAvailable", "true"), ("Doctor.IsActive", "true")));
        // The list reached after the redirect must show the new name.
        Assert.Contains("Dr Grace Tan-Lee", await clinic.Browser.FollowAsync(response));
        // The clinic record is passed as the parameter object, so @DoctorId binds to its DoctorId.
        Assert.Equal("Dr Grace Tan-Lee", await app.ScalarAsync<string>("SELECT DoctorName FROM Doctors WHERE DoctorId = @DoctorId", clinic));
    }

    // ---------- admissions and discharge ----------

    [Fact]
    public async Task Admissions_are_listed_with_their_department()
    {
        // The setup is needed so the operator can reach the admission pages.
        var clinic = await ClinicAsync();
        // Only the admission id is needed for the list checks.
        var (admission, _) = await AdmissionAsync(clinic);
        // Loads the admissions list.
        var page = await clinic.Browser.GetPageAsync("/Healthcare/Admissions");
        // The department item's name must appear in its own table cell.
        Assert.Contains("<td>Cardiology</td>", page);
        // The list must link to this admission's edit page.
        Assert.Contains($"/Healthcare/Admissions/Edit?id={admission}", page);
    }

    [Fact]
    public async Task A_patient_is_admitted_with_the_lookups_and_billed()
    {
        // The setup is needed so the operator can reach the admission pages.
        var clinic = await ClinicAsync();
        // An item named ADMISSION priced 500 must exist for the admission to be billed.
        // An_occupied_bed_is_refused_and_a_missing_admission_fee_only_warns leaves it out and
        // expects only a warning.
        await ItemAsync(clinic, "ADMISSION", 500);
        var patient = await PatientAsync(clinic);
        // The patient's appointment is booked before the lookup. The Patient handler must then
        // report the clinic's department id.
        await AppointmentAsync(clinic, patient);
        // The Patient handler returns JSON for the patient, checked here for the department id.
        Assert.Contains($"\"departmentId\":{clinic.DepartmentId}", await clinic.Browser.GetPageAsync($"/Healthcare/Admissions/Create?handler=Patient&patientId={patient}"));
        // This bed is used only for the Beds lookup. The admission below is made through
        // AdmissionAsync, which creates its own patient and bed.
        var bed = await ItemAsync(clinic, "Bed X", 100, clinic.RoomId);
        // The Beds handler lists the bed items under the room's category.
        Assert.Contains("Bed X", await clinic.Browser.GetPageAsync($"/Healthcare/Admissions/Create?handler=Beds&roomId={clinic.RoomId}"));
        // The Doctors handler filters by department and must include the clinic's doctor.
        Assert.Contains("Dr Grace Tan", await clinic.Browser.GetPageAsync($"/Healthcare/Admissions/Create?handler=Doctors&departmentId={clinic.DepartmentId}"));

        // The admission is made for a fresh patient and bed.
        var (admission, _) = await AdmissionAsync(clinic);
        // The admission number must start with "ADM".
        Assert.StartsWith("ADM", await app.ScalarAsync<string>("SELECT PatientAdmissionNo FROM PatientAdmissions WHERE PatientAdmissionId = @admission", new { admission }));
        // The only invoice for the insurer is the admission's, at the ADMISSION item's 500.
        Assert.Equal(500m, await app.ScalarAsync<decimal>(@"SELECT H.GrandTotal FROM InvoiceHeaders H WHERE H.CompanyId = @CompanyId AND H.CustomerId = @InsurerId", new { clinic.Account.CompanyId, clinic.InsurerId }));
        // Admitting must also write one medical record of type Admission.
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM MedicalRecords WHERE PatientAdmissionId = @admission AND RecordType = 'Admission'", new { admission }));
        // The bed created for the lookup must have been found in the database.
        Assert.NotEqual(0, bed);
    }

    [Fact]
    public async Task An_admission_is_edited_with_the_lookups()
    {
        // The setup is needed so the operator can reach the admission pages.
        var clinic = await ClinicAsync();
        // The patient is kept because the edit form must post it again.
        var (admission, patient) = await AdmissionAsync(clinic);
        // The edit page must render for the admission.
        var page = await clinic.Browser.GetPageAsync($"/Healthcare/Admissions/Edit?id={admission}");
        // The edit page offers a Status field, which the create form does not post.
        Assert.Contains("name=\"Admission.Status\"", page);
        // The edit page has its own Patient handler, and it must return the gender "Male" that
        // PatientForm posts.
        Assert.Contains("\"gender\":\"Male\"", await clinic.Browser.GetPageAsync($"/Healthcare/Admissions/Edit?handler=Patient&patientId={patient}"));
        // A second free bed in the same room for the admission to move to.
        var bed = await ItemAsync(clinic, "Bed Y", 100, clinic.RoomId);
        // The edit page's Beds handler must list the new bed too.
        Assert.Contains("Bed Y", await clinic.Browser.GetPageAsync($"/Healthcare/Admissions/Edit?handler=Beds&roomId={clinic.RoomId}"));

        // The posted form moves the admission to the new bed, and sets status Under Treatment,
        // type Emergency and a deposit of 200.
        var response = await clinic.Browser.PostFormAsync($"/Healthcare/Admissions/Edit?id={admission}", Form(("Admission.AdmissionId", admission.ToString()),
            ("Admission.PatientId", patient.ToString()), ("Admission.CustomerId", clinic.InsurerId.ToString()), ("Admission.PolicyNo", "POL-1"),
            ("Admission.AdmissionDate", Tomorrow), ("Admission.AdmissionTime", "10:00"), ("Admission.AdmissionType", "Emergency"),
            ("Admission.VisitType", "New"), ("Admission.Priority", "Urgent"), ("Admission.DepartmentId", clinic.DepartmentId.ToString()),
            ("Admission.DoctorId", clinic.DoctorId.ToString()), ("Admission.RoomId", clinic.RoomId.ToString()), ("Admission.BedId", bed.ToString()),
            ("Admission.Status", "Under Treatment"), ("Admission.DepositAmount", "200"), ("Admission.AdmissionReason", "Chest pain"),
            ("Admission.InitialDiagnosis", "Angina"), ("Admission.AttenderMobile", "91112222")));
        // The edit must redirect, and the page it redirects to must render.
        await Redirected(response); await clinic.Browser.FollowAsync(response);
        // Status and admission type are checked together through the '|' concatenation.
        Assert.Equal("Under Treatment|Emergency", await app.ScalarAsync<string>(
            "SELECT Status + '|' + AdmissionType FROM PatientAdmissions WHERE PatientAdmissionId = @admission", new { admission }));
        // The admission must now hold the new bed's id.
        Assert.Equal(bed, await app.ScalarAsync<long>("SELECT BedId FROM PatientAdmissions WHERE PatientAdmissionId = @admission", new { admission }));
    }

    [Fact]
    public async Task An_admission_from_yesterday_is_edited_and_its_diagnosis_kept()
    {
        // The setup is needed so the operator can reach the admission pages.
        var clinic = await ClinicAsync();
        // The admission starts out dated tomorrow.
        var (admission, patient) = await AdmissionAsync(clinic);
        // DateTime.Today.AddDays(-1) is read again here, so it is yesterday as of this moment.
        var yesterday = DateTime.Today.AddDays(-1);
        // The database is changed directly, because admissions are created for tomorrow. The edit
        // then carries a past admission date.
        await app.ExecuteAsync("UPDATE PatientAdmissions SET AdmissionDate = @yesterday WHERE PatientAdmissionId = @admission", new { yesterday, admission });
        // The admission's current bed is posted back. The save must succeed, so the patient's own
        // bed must not count as occupied by someone else.
        var bed = await app.ScalarAsync<long>("SELECT BedId FROM PatientAdmissions WHERE PatientAdmissionId = @admission", new { admission });

        // The form posts the past admission date with a new Diagnosis field next to
        // InitialDiagnosis.
        var response = await clinic.Browser.PostFormAsync($"/Healthcare/Admissions/Edit?id={admission}", Form(("Admission.AdmissionId", admission.ToString()),
            ("Admission.PatientId", patient.ToString()), ("Admission.CustomerId", clinic.InsurerId.ToString()), ("Admission.PolicyNo", "POL-1"),
            ("Admission.AdmissionDate", yesterday.ToString("yyyy-MM-dd")), ("Admission.AdmissionTime", "09:00"), ("Admission.AdmissionType", "Elective"),
            ("Admission.Priority", "Normal"), ("Admission.DepartmentId", clinic.DepartmentId.ToString()), ("Admission.DoctorId", clinic.DoctorId.ToString()),
            ("Admission.RoomId", clinic.RoomId.ToString()), ("Admission.BedId", bed.ToString()), ("Admission.Status", "Admitted"),
            ("Admission.AdmissionReason", "Chest pain"), ("Admission.InitialDiagnosis", "Angina"), ("Admission.Diagnosis", "Stable angina")));

        // The save must succeed with the past admission date.
        await Redirected(response);
        // Diagnosis is stored as posted.
        Assert.Equal("Stable angina", await app.ScalarAsync<string>("SELECT Diagnosis FROM PatientAdmissions WHERE PatientAdmissionId = @admission", new { admission }));
    }

    [Fact]
    public async Task Admissions_awaiting_discharge_are_listed()
    {
        // The setup is needed so the operator can reach the discharge pages.
        var clinic = await ClinicAsync();
        // The admission is still open, so it awaits discharge.
        var (admission, _) = await AdmissionAsync(clinic);
        // The discharge list must link each open admission to its Create page.
        Assert.Contains($"/Healthcare/Discharge/Create?id={admission}", await clinic.Browser.GetPageAsync("/Healthcare/Discharge"));
    }

    [Fact]
    public async Task A_patient_is_discharged_and_billed()
    {
        // The setup is needed so the operator can reach the discharge pages.
        var clinic = await ClinicAsync();
        // An item named Discharge priced 50. There is no ADMISSION item here, so the discharge is
        // the insurer's only invoice and its total is 50.
        await ItemAsync(clinic, "Discharge", 50);
        // The admission to be discharged.
        var (admission, _) = await AdmissionAsync(clinic);
        // Admissions are made for tomorrow and a discharge cannot be dated in the future: the patient came in yesterday.
        await app.ExecuteAsync("UPDATE PatientAdmissions SET AdmissionDate = @day WHERE PatientAdmissionId = @admission",
            new { day = DateTime.Today.AddDays(-1), admission });
        // The admission id is passed in the query string as well as in the form.
        var url = $"/Healthcare/Discharge/Create?id={admission}";
        // The discharge is dated today, the day after the moved admission date.
        var response = await clinic.Browser.PostFormAsync(url, Form(("Discharge.AdmissionId", admission.ToString()),
            ("Discharge.DischargeDate", Today), ("Discharge.DischargeTime", "11:00"),
            ("Discharge.Condition", "Recovered"), ("Discharge.FinalDiagnosis", "Angina"), ("Discharge.DischargeSummary", "Stable")));
        // The discharge must redirect to the discharge list.
        await Redirected(response, "/Healthcare/Discharge");
        // Discharging moves the admission's status to "Discharged".
        Assert.Equal("Discharged", await app.ScalarAsync<string>("SELECT Status FROM PatientAdmissions WHERE PatientAdmissionId = @admission", new { admission }));
        // The discharge number must start with "DIS".
        Assert.StartsWith("DIS", await app.ScalarAsync<string>("SELECT DischargeNo FROM Discharges WHERE PatientAdmissionId = @admission", new { admission }));
        // The total comes from the Discharge item alone.
        Assert.Equal(50m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM InvoiceHeaders WHERE CompanyId = @CompanyId AND CustomerId = @InsurerId", new { clinic.Account.CompanyId, clinic.InsurerId }));
    }

    // ---------- prescriptions ----------

    private async Task<long> PrescriptionAsync(Clinic clinic, long patient)
    {
        // Create binds its medicine lines as Prescription.Medicines[i]. One line of 10 tablets at
        // 2.50 comes to the 25 that the billing tests expect.
        var response = await clinic.Browser.PostFormAsync("/Healthcare/Prescription/Create", Form(("Prescription.PatientId", patient.ToString()),
            ("Prescription.PatientAdmissionId", ""), ("Prescription.DoctorId", clinic.DoctorId.ToString()), ("Prescription.PrescriptionDate", Tomorrow),
            ("Prescription.PrescriptionTime", "09:30"), ("Prescription.Diagnosis", "Fever"), ("Prescription.Status", "Active"),
            ("Prescription.Medicines[0].ItemId", clinic.MedicineId.ToString()), ("Prescription.Medicines[0].Dose", "1 tab"),
            ("Prescription.Medicines[0].Frequency", "TDS"), ("Prescription.Medicines[0].Duration", "5 days"), ("Prescription.Medicines[0].Quantity", "10")));
        // Writing a prescription must redirect to the prescriptions list.
        await Redirected(response, "/Healthcare/Prescription");
        // MAX picks the newest prescription for the patient.
        return await app.ScalarAsync<long>("SELECT MAX(PrescriptionId) FROM Prescriptions WHERE PatientId = @patient", new { patient });
    }

    [Fact]
    public async Task Prescriptions_are_listed()
    {
        // The setup is needed so the operator can reach the prescription pages.
        var clinic = await ClinicAsync();
        // The prescription is written for a new patient.
        var id = await PrescriptionAsync(clinic, await PatientAsync(clinic));
        // The app assigns the prescription number, so it is read back from the database.
        var number = await app.ScalarAsync<string>("SELECT PrescriptionNo FROM Prescriptions WHERE PrescriptionId = @id", new { id });
        // The prescriptions list must show that number.
        Assert.Contains(number!, await clinic.Browser.GetPageAsync("/Healthcare/Prescription"));
    }

    [Fact]
    public async Task A_prescription_is_written_and_billed()
    {
        // The setup is needed so the operator can reach the prescription pages.
        var clinic = await ClinicAsync();
        // The prescription is written for a new patient.
        var id = await PrescriptionAsync(clinic, await PatientAsync(clinic));
        // The prescription number must start with "RX".
        Assert.StartsWith("RX", await app.ScalarAsync<string>("SELECT PrescriptionNo FROM Prescriptions WHERE PrescriptionId = @id", new { id }));
        // The single detail row holds the posted quantity.
        Assert.Equal(10m, await app.ScalarAsync<decimal>("SELECT Quantity FROM PrescriptionDetails WHERE PrescriptionId = @id", new { id }));
        // 10 × 2.50 = 25, with no tax or discount.
        Assert.Equal(25m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM InvoiceHeaders WHERE CompanyId = @CompanyId AND CustomerId = @InsurerId", new { clinic.Account.CompanyId, clinic.InsurerId }));
    }

    [Fact]
    public async Task A_prescription_is_edited_and_its_invoice_adjusted()
    {
        // The setup is needed so the operator can reach the prescription pages.
        var clinic = await ClinicAsync();
        // The patient is kept because the edit form must post it again.
        var patient = await PatientAsync(clinic);
        // The prescription starts with one line of 10.
        var id = await PrescriptionAsync(clinic, patient);
        // Edit binds its lines as Prescription.Details[i], not Medicines[i]. The quantity changes
        // from 10 to 14.
        var response = await clinic.Browser.PostFormAsync($"/Healthcare/Prescription/Edit?id={id}", Form(("Prescription.PrescriptionId", id.ToString()),
            ("Prescription.PatientId", patient.ToString()), ("Prescription.DoctorId", clinic.DoctorId.ToString()), ("Prescription.PrescriptionDate", Tomorrow),
            ("Prescription.PrescriptionTime", "09:30"), ("Prescription.Diagnosis", "Flu"), ("Prescription.Status", "Active"),
            ("Prescription.Details[0].ItemId", clinic.MedicineId.ToString()), ("Prescription.Details[0].Dose", "1 tab"),
            ("Prescription.Details[0].Frequency", "BD"), ("Prescription.Details[0].Duration", "7 days"), ("Prescription.Details[0].Quantity", "14")));
        // The edit must redirect, and the page it redirects to must render.
        await Redirected(response); await clinic.Browser.FollowAsync(response);
        // The single detail row now holds 14.
        Assert.Equal(14m, await app.ScalarAsync<decimal>("SELECT Quantity FROM PrescriptionDetails WHERE PrescriptionId = @id", new { id }));
        // 14 × 2.50 = 35. The same query still returns one total, so the edit changes the existing
        // invoice.
        Assert.Equal(35m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM InvoiceHeaders WHERE CompanyId = @CompanyId AND CustomerId = @InsurerId", new { clinic.Account.CompanyId, clinic.InsurerId }));
    }

    // ---------- lab results ----------

    private async Task<long> LabResultAsync(Clinic clinic, long patient)
    {
        // The admission id is always posted empty here, so lab results from this helper are not
        // tied to an admission.
        var response = await clinic.Browser.PostFormAsync("/Healthcare/LabResults/Create", Form(("LabResult.PatientId", patient.ToString()),
            ("LabResult.PatientAdmissionId", ""), ("LabResult.ItemId", clinic.LabTestId.ToString()), ("LabResult.DoctorId", clinic.DoctorId.ToString()),
            ("LabResult.ResultDate", Tomorrow), ("LabResult.ResultTime", "08:15"), ("LabResult.ResultValue", "5.4"), ("LabResult.Unit", "mmol/L"),
            ("LabResult.ResultStatus", "Completed")));
        // Recording a lab result must redirect to the lab results list.
        await Redirected(response, "/Healthcare/LabResults");
        // MAX picks the newest lab result for the patient.
        return await app.ScalarAsync<long>("SELECT MAX(LabResultId) FROM LabResults WHERE PatientId = @patient", new { patient });
    }

    [Fact]
    public async Task Lab_results_are_listed()
    {
        // The setup is needed so the operator can reach the lab result pages.
        var clinic = await ClinicAsync();
        // The patient's first name is what the list must show.
        await LabResultAsync(clinic, await PatientAsync(clinic, "Glucosetested"));
        // The lab results list must show the patient's first name.
        Assert.Contains("Glucosetested", await clinic.Browser.GetPageAsync("/Healthcare/LabResults"));
    }

    [Fact]
    public async Task A_lab_result_is_recorded_and_billed()
    {
        // The setup is needed so the operator can reach the admission and lab result pages.
        var clinic = await ClinicAsync();
        // The admission exists only so the Admissions handler has something to list.
        var (admission, patient) = await AdmissionAsync(clinic);
        // The Admissions handler returns the patient's admissions as JSON with an "id" field.
        Assert.Contains($"\"id\":{admission}", await clinic.Browser.GetPageAsync($"/Healthcare/LabResults/Create?handler=Admissions&patientId={patient}"));
        // The lab result itself is recorded without the admission.
        var id = await LabResultAsync(clinic, patient);
        // Recording the result must also write one medical record of type Lab Result.
        Assert.Equal(1, await app.ScalarAsync<int>("SELECT COUNT(*) FROM MedicalRecords WHERE PatientId = @patient AND RecordType = 'Lab Result'", new { patient }));
        // No ADMISSION item exists, so the admission adds no invoice and the total is the lab
        // test's 20.
        Assert.Equal(20m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM InvoiceHeaders WHERE CompanyId = @CompanyId AND CustomerId = @InsurerId", new { clinic.Account.CompanyId, clinic.InsurerId }));
        // The lab result must have been saved.
        Assert.NotEqual(0, id);
    }

    [Fact]
    public async Task A_lab_result_is_edited()
    {
        // The setup is needed so the operator can reach the lab result pages.
        var clinic = await ClinicAsync();
        // The patient is kept because the edit form must post it again.
        var patient = await PatientAsync(clinic);
        // The lab result starts with the value 5.4.
        var id = await LabResultAsync(clinic, patient);
        // The edit changes only the value, from 5.4 to 7.1.
        var response = await clinic.Browser.PostFormAsync($"/Healthcare/LabResults/Edit?id={id}", Form(("LabResult.LabResultId", id.ToString()),
            ("LabResult.PatientId", patient.ToString()), ("LabResult.ItemId", clinic.LabTestId.ToString()), ("LabResult.DoctorId", clinic.DoctorId.ToString()),
            ("LabResult.ResultDate", Tomorrow), ("LabResult.ResultTime", "08:15"), ("LabResult.ResultValue", "7.1"), ("LabResult.Unit", "mmol/L"),
            ("LabResult.ResultStatus", "Completed")));
        // The edit must redirect, and the page it redirects to must render.
        await Redirected(response); await clinic.Browser.FollowAsync(response);
        // ResultValue is stored as text, so it is compared with the string "7.1".
        Assert.Equal("7.1", await app.ScalarAsync<string>("SELECT ResultValue FROM LabResults WHERE LabResultId = @id", new { id }));
    }

    // ---------- medical records ----------

    [Fact]
    public async Task The_medical_record_timeline_lists_a_patients_records()
    {
        // The setup is needed so the operator can reach the medical record pages.
        var clinic = await ClinicAsync();
        // Admitting writes the Admission record that the timeline should show.
        await AdmissionAsync(clinic);
        // The RecordType query string filters the timeline.
        Assert.Contains("Admission", await clinic.Browser.GetPageAsync("/Healthcare/MedicalRecords?RecordType=Admission"));
    }

    [Fact]
    public async Task One_medical_record_is_viewed()
    {
        // The setup is needed so the operator can reach the medical record pages.
        var clinic = await ClinicAsync();
        // Only the admission id is needed to find its record.
        var (admission, _) = await AdmissionAsync(clinic);
        // The record written by the admission is found by its admission id.
        var id = await app.ScalarAsync<long>("SELECT MedicalRecordId FROM MedicalRecords WHERE PatientAdmissionId = @admission", new { admission });
        // The View page must show the admission reason that AdmissionAsync posted.
        Assert.Contains("Chest pain", await clinic.Browser.GetPageAsync($"/Healthcare/MedicalRecords/View?id={id}"));
    }

    // ---------- surgeries ----------

    private async Task<long> SurgeryAsync(Clinic clinic, long patient, long? admission)
    {
        // This page binds its fields under "Input." instead of an entity name. The anaesthetist is
        // left empty. The operation runs 08:00 to 10:00 in OT-1.
        var response = await clinic.Browser.PostFormAsync("/Healthcare/SurgeryOperations/Create", Form(("Input.PatientId", patient.ToString()),
            ("Input.PatientAdmissionId", admission?.ToString() ?? ""), ("Input.ItemId", clinic.SurgeryItemId.ToString()),
            ("Input.SurgeonId", clinic.DoctorId.ToString()), ("Input.AnaesthetistId", ""), ("Input.SurgeryDate", Tomorrow),
            ("Input.StartTime", "08:00"), ("Input.EndTime", "10:00"), ("Input.AnaesthesiaType", "General"), ("Input.OperationTheatre", "OT-1"),
            ("Input.Diagnosis", "Appendicitis"), ("Input.Status", "Scheduled")));
        // Booking a surgery must redirect to the surgeries list.
        await Redirected(response, "/Healthcare/SurgeryOperations");
        // MAX picks the newest surgery for the patient.
        return await app.ScalarAsync<long>("SELECT MAX(SurgeryId) FROM Surgeries WHERE PatientId = @patient", new { patient });
    }

    [Fact]
    public async Task Surgeries_are_listed()
    {
        // The setup is needed so the operator can reach the surgery pages.
        var clinic = await ClinicAsync();
        // The surgery is booked for a new patient with no admission.
        var id = await SurgeryAsync(clinic, await PatientAsync(clinic), null);
        // The app assigns the surgery number, so it is read back from the database.
        var number = await app.ScalarAsync<string>("SELECT SurgeryNo FROM Surgeries WHERE SurgeryId = @id", new { id });
        // The surgeries list must show that number.
        Assert.Contains(number!, await clinic.Browser.GetPageAsync("/Healthcare/SurgeryOperations"));
    }

    [Fact]
    public async Task A_surgery_is_booked_with_the_current_admission_and_billed()
    {
        // The setup is needed so the operator can reach the admission and surgery pages.
        var clinic = await ClinicAsync();
        // The admission gives the patient a current stay for the surgery to link to.
        var (admission, patient) = await AdmissionAsync(clinic);
        // The CurrentAdmission handler on this page must name the patient's open admission.
        Assert.Contains($"\"patientAdmissionId\":{admission}",
            await clinic.Browser.GetPageAsync($"/Healthcare/SurgeryOperations/Create?handler=CurrentAdmission&patientId={patient}"));
        // The surgery is booked with that admission.
        var id = await SurgeryAsync(clinic, patient, admission);
        // The procedure name is taken from the surgery item's name.
        Assert.Equal("Appendectomy", await app.ScalarAsync<string>("SELECT ProcedureName FROM Surgeries WHERE SurgeryId = @id", new { id }));
        // No ADMISSION item exists, so the only invoice is the surgery item's 3000.
        Assert.Equal(3000m, await app.ScalarAsync<decimal>("SELECT GrandTotal FROM InvoiceHeaders WHERE CompanyId = @CompanyId AND CustomerId = @InsurerId", new { clinic.Account.CompanyId, clinic.InsurerId }));
    }

    [Fact]
    public async Task A_surgery_for_a_patient_without_a_customer_is_not_saved()
    {
        // The setup is needed so the operator can reach the surgery pages.
        var clinic = await ClinicAsync();
        // The patient starts out linked to the insurer.
        var patient = await PatientAsync(clinic);
        // Removing the patient's customer leaves the surgery nobody to bill.
        await app.ExecuteAsync("UPDATE Patients SET CustomerId = NULL WHERE PatientId = @patient", new { patient });
        // Only the fields needed to reach the customer check are posted.
        var response = await clinic.Browser.PostFormAsync("/Healthcare/SurgeryOperations/Create", Form(("Input.PatientId", patient.ToString()),
            ("Input.ItemId", clinic.SurgeryItemId.ToString()), ("Input.SurgeryDate", Tomorrow), ("Input.Status", "Scheduled")));
        // The page must name the missing customer.
        Assert.Contains("This patient is not linked to a customer.", Text(await response.Content.ReadAsStringAsync()));
        // No surgery row was written.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM Surgeries WHERE PatientId = @patient", new { patient }));
    }

    [Fact]
    public async Task A_surgery_is_edited()
    {
        // The setup is needed so the operator can reach the surgery pages.
        var clinic = await ClinicAsync();
        // The patient is kept because the edit form must post it again.
        var patient = await PatientAsync(clinic);
        // The surgery starts out Scheduled in OT-1.
        var id = await SurgeryAsync(clinic, patient, null);
        // The edit moves the theatre to OT-2, changes the times and anaesthesia, and sets status
        // Completed.
        var response = await clinic.Browser.PostFormAsync($"/Healthcare/SurgeryOperations/Edit?id={id}", Form(("Input.SurgeryId", id.ToString()),
            ("Input.PatientId", patient.ToString()), ("Input.ItemId", clinic.SurgeryItemId.ToString()), ("Input.SurgeonId", clinic.DoctorId.ToString()),
            ("Input.SurgeryDate", Tomorrow), ("Input.StartTime", "09:00"), ("Input.EndTime", "11:00"), ("Input.AnaesthesiaType", "Spinal"),
            ("Input.OperationTheatre", "OT-2"), ("Input.Status", "Completed")));
        // The edit must redirect, and the page it redirects to must render.
        await Redirected(response); await clinic.Browser.FollowAsync(response);
        // Status and theatre are checked together through the '|' concatenation.
        Assert.Equal("Completed|OT-2", await app.ScalarAsync<string>("SELECT Status + '|' + OperationTheatre FROM Surgeries WHERE SurgeryId = @id", new { id }));
    }

    // ---------- reports ----------

    [Fact]
    public async Task The_doctor_report_counts_appointments()
    {
        // The setup is needed so the operator can reach the report pages.
        var clinic = await ClinicAsync();
        // The appointment is booked tomorrow for the clinic's doctor.
        await AppointmentAsync(clinic, await PatientAsync(clinic));
        // ToDate is set a week ahead so that tomorrow's appointment falls inside the report's
        // range.
        var page = await clinic.Browser.GetPageAsync($"/Healthcare/Reports/Doctors?ToDate={DateTime.Today.AddDays(7):yyyy-MM-dd}");
        // The report must list the clinic's doctor.
        Assert.Contains("Dr Grace Tan", page);
    }

    [Fact]
    public async Task The_laboratory_report_lists_results()
    {
        // The setup is needed so the operator can reach the report pages.
        var clinic = await ClinicAsync();
        // The patient's first name is what the report must show.
        await LabResultAsync(clinic, await PatientAsync(clinic, "Labreported"));
        // The laboratory report must list the patient's first name.
        Assert.Contains("Labreported", await clinic.Browser.GetPageAsync("/Healthcare/Reports/Laboratory"));
    }

    [Fact]
    public async Task The_patient_report_lists_patients()
    {
        // The setup is needed so the operator can reach the report pages.
        var clinic = await ClinicAsync();
        // The patient's first name is what the report must show.
        await PatientAsync(clinic, "Reported");
        // The patient report must list the patient's first name.
        Assert.Contains("Reported", await clinic.Browser.GetPageAsync("/Healthcare/Reports/Patients"));
    }

    [Fact]
    public async Task The_revenue_report_lists_the_invoices()
    {
        // The setup is needed so the operator can reach the report pages.
        var clinic = await ClinicAsync();
        // The prescription's invoice of 25 is the only invoice in the company, so the lookup below
        // finds it.
        await PrescriptionAsync(clinic, await PatientAsync(clinic));
        // The report leaves drafts out: the healthcare invoice is sent to the insurer first.
        var invoice = await app.ScalarAsync<long>("SELECT InvoiceId FROM InvoiceHeaders WHERE CompanyId = @CompanyId", clinic.Account);
        // An empty form is posted for the invoice's Details page and Send handler, and a redirect
        // is required.
        await Redirected(await clinic.Browser.PostFormAsync($"/Invoices/Details?id={invoice}", Form(), $"/Invoices/Details?handler=Send&id={invoice}"));
        // Loads the revenue report.
        var page = await clinic.Browser.GetPageAsync("/Healthcare/Reports/Revenue");
        // The report must show the insurer's name.
        Assert.Contains("Shield Insurance", page);
        // The invoice's 25 (10 × 2.50) must appear with two decimals.
        Assert.Contains("25.00", page);
    }

    // ---------- rules and error paths ----------

    private static string Text(string html) => WebUtility.HtmlDecode(html);

    [Fact]
    public async Task A_self_pay_patient_gets_a_customer_of_its_own_and_keeps_it_when_edited()
    {
        // The setup is needed so the operator can reach the patient pages.
        var clinic = await ClinicAsync();
        // The null payer posts an empty CustomerId and policy number.
        var response = await clinic.Browser.PostFormAsync("/Healthcare/Patients/Create", PatientForm("Self", "Payer", null));
        // Registration must still succeed without a payer.
        await Redirected(response, "/Healthcare/Patients");
        // The app creates a customer for the self-pay patient, with type Individual and category
        // PAYER, and links it.
        Assert.Equal("Individual|PAYER", await app.ScalarAsync<string>(@"SELECT C.CustomerType + '|' + C.CustomerCategory FROM Patients P
JOIN Customers C ON C.CustomerId = P.CustomerId WHERE P.CompanyId = @CompanyId AND P.LastName = 'Payer'", clinic.Account));

        // The edit form posts the payer its page shows selected.
        var patient = await app.ScalarAsync<long>("SELECT PatientId FROM Patients WHERE CompanyId = @CompanyId AND LastName = 'Payer'", clinic.Account);
        // The customer created at registration, which the edit must keep.
        var payer = await app.ScalarAsync<long>("SELECT CustomerId FROM Patients WHERE PatientId = @patient", new { patient });
        // The edit page address, used both to read the selected payer and to post the form.
        var edit = $"/Healthcare/Patients/Edit?id={patient}";
        // Reads the id of the option that is selected and labelled "Self Pay" from the decoded
        // edit page. If no option matched, Groups[1].Value would be empty.
        var shown = System.Text.RegularExpressions.Regex.Match(Text(await clinic.Browser.GetPageAsync(edit)), @"<option selected=""selected"" value=""(\d+)"">Self Pay").Groups[1].Value;
        // The same self-pay form is reused for the edit.
        var form = PatientForm("Self", "Payer", null);
        // The form must carry the patient's id.
        form["Patient.PatientId"] = patient.ToString();
        // The payer id shown on the page is posted back.
        form["Patient.CustomerId"] = shown;
        // The edit must redirect.
        await Redirected(await clinic.Browser.PostFormAsync(edit, form));
        // Reads the CustomerId as long?, so a cleared value fails the comparison instead of
        // throwing.
        Assert.Equal(payer, await app.ScalarAsync<long?>("SELECT CustomerId FROM Patients WHERE PatientId = @patient", new { patient }));
    }

    [Fact]
    public async Task A_doctor_cannot_be_booked_twice_at_the_same_time()
    {
        // The setup is needed so the operator can reach the appointment pages.
        var clinic = await ClinicAsync();
        // Takes the doctor's 10:00 slot tomorrow.
        await AppointmentAsync(clinic, await PatientAsync(clinic));
        // A second patient, with the same doctor, date and time.
        var response = await clinic.Browser.PostFormAsync("/Healthcare/Patients/Appointments/Create", Form(("Appointment.PatientId", (await PatientAsync(clinic)).ToString()),
            ("Appointment.AppointmentDate", Tomorrow), ("Appointment.AppointmentTime", "10:00"), ("Appointment.DepartmentId", clinic.DepartmentId.ToString()),
            ("Appointment.DoctorId", clinic.DoctorId.ToString()), ("Appointment.VisitType", "New"), ("Appointment.AppointmentType", "Walk-In"),
            ("Appointment.Priority", "Normal")));
        // The page must name the clash.
        Assert.Contains("Doctor already has an appointment at the selected date and time.", Text(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task An_occupied_bed_is_refused_and_a_missing_admission_fee_only_warns()
    {
        // The setup is needed so the operator can reach the admission pages.
        var clinic = await ClinicAsync();
        // This admission takes the bed that the second patient will try.
        var (admission, _) = await AdmissionAsync(clinic);
        // No ADMISSION item exists. The admission still saves, and the list reached afterwards
        // carries a warning about the missing billing item.
        Assert.Contains("billing item was not found", Text(await clinic.Browser.GetPageAsync("/Healthcare/Admissions")));
        // The bed now held by the first admission.
        var bed = await app.ScalarAsync<long>("SELECT BedId FROM PatientAdmissions WHERE PatientAdmissionId = @admission", new { admission });
        // A second patient who will try the same bed.
        var patient = await PatientAsync(clinic);
        // This form reuses the bed held by the first admission, for the second patient.
        var response = await clinic.Browser.PostFormAsync("/Healthcare/Admissions/Create", Form(("Admission.PatientId", patient.ToString()),
            ("Admission.AdmissionDate", Tomorrow), ("Admission.AdmissionTime", "09:00"), ("Admission.AdmissionType", "Elective"), ("Admission.Priority", "Normal"),
            ("Admission.DepartmentId", clinic.DepartmentId.ToString()), ("Admission.DoctorId", clinic.DoctorId.ToString()),
            ("Admission.RoomId", clinic.RoomId.ToString()), ("Admission.BedId", bed.ToString()), ("Admission.AdmissionReason", "Fever")));
        // The occupied bed must be refused with this message.
        Assert.Contains("Selected bed is already occupied.", Text(await response.Content.ReadAsStringAsync()));
        // The refused post saved no admission for the second patient.
        Assert.Equal(0, await app.ScalarAsync<int>("SELECT COUNT(*) FROM PatientAdmissions WHERE PatientId = @patient", new { patient }));
    }

    [Fact]
    public async Task A_discharged_admission_cannot_be_discharged_again()
    {
        // The setup is needed so the operator can reach the discharge pages.
        var clinic = await ClinicAsync();
        // The admission that will already count as discharged.
        var (admission, _) = await AdmissionAsync(clinic);
        // The status is set directly, so the admission counts as discharged without a discharge
        // record.
        await app.ExecuteAsync("UPDATE PatientAdmissions SET Status = 'Discharged' WHERE PatientAdmissionId = @admission", new { admission });
        // The raw client GET keeps the response unread, so FollowAsync can follow the redirect it
        // gives.
        var response = await clinic.Browser.Client.GetAsync($"/Healthcare/Discharge/Create?id={admission}");
        // The page reached after the redirect must show the message.
        Assert.Contains("This admission has already been discharged.", Text(await clinic.Browser.FollowAsync(response)));
    }

    [Fact]
    public async Task A_prescription_edit_without_a_patient_asks_for_one()
    {
        // The setup is needed so the operator can reach the prescription pages.
        var clinic = await ClinicAsync();
        // The prescription to be edited.
        var id = await PrescriptionAsync(clinic, await PatientAsync(clinic));
        // The edit posts patient id 0 with one line of quantity 1.
        var response = await clinic.Browser.PostFormAsync($"/Healthcare/Prescription/Edit?id={id}", Form(("Prescription.PrescriptionId", id.ToString()),
            ("Prescription.PatientId", "0"), ("Prescription.DoctorId", clinic.DoctorId.ToString()), ("Prescription.PrescriptionDate", Tomorrow),
            ("Prescription.PrescriptionTime", "09:30"), ("Prescription.Status", "Active"), ("Prescription.Details[0].ItemId", clinic.MedicineId.ToString()),
            ("Prescription.Details[0].Quantity", "1")));
        // Patient id 0 counts as no patient selected.
        Assert.Contains("Please select a patient.", Text(await response.Content.ReadAsStringAsync()));
    }
}
