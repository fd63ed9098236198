/*
 * Renders the scripts section of the admission edit page: it writes a partial chosen by a tag
 * helper attribute, then a block of jQuery script that validates the form in the browser. The
 * script loads patient details, doctors and beds from the page's handlers through GET requests. It
 * keeps the admission date, admission time and expected discharge date consistent with each other
 * and with the local clock. It checks the fields in a fixed order on submit, and it disables both
 * save buttons once every check passes. Everything is written to the page output in order:
 * whitespace, the partial's output, then the script.
 */
#pragma warning disable 1591

namespace TalriVan.Pages.Healthcare.Admissions
{
    #line hidden
    internal sealed partial class Pages_Healthcare_Admissions_Edit : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the section's markup in order, so the partial's output always comes before the
        /// inline script, and the script can rely on anything the partial defines. Every write goes
        /// to the page's current output, and the method returns only after the partial has finished
        /// rendering.
        /// </summary>
        private async System.Threading.Tasks.Task ScriptsSectionAsync()
        {
            // Writes the newline and indentation that come before the partial element in the
            // section's markup.
            WriteLiteral("\r\n    ");
            // Opens a tag helper scope for a self-closing "partial" element, with an empty async
            // body because the element has no child content. From here until End,
            // __tagHelperExecutionContext refers to this element.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "e896dc03e85321b0ae2ae715f378822c4ac0afc4c425fe8f0fd846ac1aa912b6151927", async() => {
            }
            );
            // Creates the PartialTagHelper instance that will render the named partial view.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            // Registers the helper with the current execution context so that the runner below
            // runs it.
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            // Sets the partial's name from the shared attribute object's Value, cast to string.
            // The name comes from that attribute object, not from a literal here.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_47.Value;
            // Records the same attribute on the execution context, so it is part of the element's
            // attribute list when the helper runs.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_47);
            // Runs every helper registered on the context, which renders the partial into the
            // context's output.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // Produces the element's own child content only when no helper has already set it;
            // with the empty body this yields nothing extra.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                // Runs the body given to Begin and stores the result as the output content.
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the rendered partial to the page at this position, before the script literal.
            Write(__tagHelperExecutionContext.Output);
            // Closes the scope opened at Begin and restores the previous execution context. Each
            // Begin needs exactly one End, or later tag helpers on the page would use the wrong
            // context.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // getTodayDate and getCurrentTime build local "YYYY-MM-DD" and "HH:MM" strings.
            // getMonth is zero-based, so one is added. Every field is zero-padded, so plain string
            // comparison with < and <= orders values correctly. For example, 9:05 becomes "09:05",
            // which sorts before "10:30"; without padding, "9:05" would sort after "10:30". All
            // later date and time checks compare these strings directly against the input values,
            // which use the same formats.
            WriteLiteral(@"

    <script>

        // =========================================================
        // DATE HELPERS
        // =========================================================

        function getTodayDate() {

            const now = new Date();

            const year =
                now.getFullYear();

            const month =
                String(now.getMonth() + 1)
                    .padStart(2, ""0"");

            const day =
                String(now.getDate())
                    .padStart(2, ""0"");

            return year + ""-"" + month + ""-"" + day;
        }


        function getCurrentTime() {

            const now = new Date();

            const hours =
                String(now.getHours())
                    .padStart(2, ""0"");

            const minutes =
                String(now.getMinutes())
                    .padStart(2, ""0"");

            return hours + "":"" + minutes;
        }


        // =========================================================
        // PAGE LOAD
        // =========================================================

        $(document).ready(function() {

            const today =
                getTodayDate();


            $(""#AdmissionDate"")
                .attr(""min"", ($(""#AdmissionDate"").val() || today) < today ? $(""#AdmissionDate"").val() : today);


            const admissionDate =
                $(""#AdmissionDate"").val();


            $(""#ExpectedDischargeDate"")
                .attr(
                    ""min"",
                    admissionDate || today
                );


            // Load existing patient details

            const patientId =
                $(""#PatientId"").val();

            if (patientId) {

                loadPatientDetails(
                    patientId
                );

            }

        });


        // =========================================================
        // PATIENT DETAILS
        // =========================================================

        function loadPatientDetails(patientId) {

            if (!patientId)
                return;


            $.get(
                ""?handler=Patient"",
                {
                    patientId: patientId
                },
                function(data) {

                    if (!data)
                        return;


                    $(""#Gender"").val(
                        data.gender ?? """"
                    );

                    $(""#DOB"").val(
                        data.dob ?? """"
                    );

                    $(""#Mobile"").val(
                        data.mobile ?? """"
                    );

                }
            )
                .fail(function() {

                    $(""#Gender"").val("""");
                    $(""#DOB"").val("""");
                    $(""#Mobile"").val("""");

                });

        }


        $(""#PatientId"").on(
            ""change"",
            function() {

                const patientId =
                    $(this).val();


                $(""#Gender"").val("""");
                $(""#DOB"").val("""");
                $(""#Mobile"").val("""");


                loadPatientDetails(
                    patientId
                );

            }
        );


        // =========================================================
        // DEPARTMENT → DOCTORS
        // =========================================================

        $(""#DepartmentId"").on(
            ""change"",
            function() {

                const departmentId =
                    $(this).val();


                $(""#DoctorId"").empty();

                $(""#DoctorId"").append(
                    '<option value="""">Select Doctor</option>'
                );


                if (!departmentId)
                    return;


                $(""#DoctorId"").html(
                    '<option value="""">Loading...</option>'
                );


                $.get(
                    ""?handler=Doctors"",
                    {
                        departmentId:
                            departmentId
                    },
                    function(data) {

                        $(""#DoctorId"").empty();

                        $(""#DoctorId"").append(
                            '<option value="""">Select Doctor</option>'
                        );


                        $.each(
                            data,
                            function(i, doctor) {

                                const doctorId =
                                    doctor.doctorId ??
                                    doctor.DoctorId;

                                const doctorName =
                                    doctor.doctorName ??
                                    doctor.DoctorName;


                                $(""#DoctorId"").append(
                                    $(""<option>"", {

                                        value:
                                            doctorId,

                                        text:
                                            doctorName

                                    })
                                );

                            }
                        );

                    }
                )
                    .fail(function() {

                        $(""#DoctorId"").html(
                            '<option value="""">Unable to load doctors</option>'
                        );

                    });

            }
        );


        // =========================================================
        // ROOM → BEDS
        // =========================================================

        $(""#RoomId"").on(
            ""change"",
            function() {

                const roomId =
                    $(this).val();


                $(""#BedId"").empty();

                $(""#BedId"").append(
                    '<option value="""">Select Bed</option>'
                );


                if (!roomId)
                    return;


                $(""#BedId"").html(
                    '<option value="""">Loading...</option>'
                );


                $.get(
                    ""?handler=Beds"",
                    {
                        roomId:
                            roomId
                    },
                    function(data) {

                        $(""#BedId"").empty();

                        $(""#BedId"").append(
                            '<option value="""">Select Bed</option>'
                        );


                        $.each(
                            data,
                            function(i, bed) {

                                const itemId =
                                    bed.itemId ??
                                    bed.ItemId;

                                const itemName =
                                    bed.itemName ??
                                    bed.ItemName;


                                $(""#BedId"").append(
                                    $(""<option>"", {

                                        value:
                                            itemId,

                                        text:
                                            itemName

                                    })
                                );

                            }
                        );

                    }
                )
                    .fail(function() {

                        $(""#BedId"").html(
                            '<option value="""">Unable to load beds</option>'
                        );

                    });

            }
        );


        // =========================================================
        // ADMISSION DATE CHANGE
        // =========================================================

        $(""#AdmissionDate"").on(
            ""change"",
            function() {

                const admissionDate =
                    $(this).val();

                const today =
                    getTodayDate();


                if (!admissionDate)
                    return;


                if (admissionDate < today) {

                    alert(
                        ""Admission date cannot be in the past.""
                    );

                    $(this).val(today);

                    return;
                }


                // Update minimum discharge date

                $(""#ExpectedDischargeDate"")
                    .attr(
                        ""min"",
                        admissionDate
                    );


                const dischargeDate =
                    $(""#ExpectedDischargeDate"")
                        .val();


                if (dischargeDate &&
                    dischargeDate < admissionDate) {

                    $(""#ExpectedDischargeDate"")
                        .val("""");

                }


                // Same-day time validation

                if (admissionDate === today) {

                    const admissionTime =
                        $(""#AdmissionTime"").val();


                    if (admissionTime) {

                        const currentTime =
                            getCurrentTime();


                        if (admissionTime <= currentTime) {

                            $(""#AdmissionTime"")
                                .val("""");

                            alert(
                                ""For today's admission, please select a future time.""
                            );

                        }

                    }

                }

            }
        );


        // =========================================================
        // ADMISSION TIME CHANGE
        // =========================================================

        $(""#AdmissionTime"").on(
            ""change"",
            function() {

                const admissionDate =
                    $(""#AdmissionDate"").val();

                const admissionTime =
                    $(this).val();


                if (!admissionDate ||
                    !admissionTime)
                    return;


                const today =
                    getTodayDate();


                if (admissionDate < today) {

                    alert(
                        ""Admission date cannot be in the past.""
                    );

                    return;
                }


               

            }
        );


        // =========================================================
        // EXPECTED DISCHARGE DATE
        // =========================================================

        $(""#ExpectedDischargeDate"").on(
            ""change"",
            function() {

                const admissionDate =
                    $(""#AdmissionDate"").val();

                const dischargeDate =
                    $(this).val();


                if (!admissionDate ||
                    !dischargeDate)
                    return;


                if (dischargeDate < admissionDate) {

                    alert(
                        ""Expected discharge date cannot be before admission date.""
                    );

                    $(this).val("""");

                }

            }
        );


        // =========================================================
        // ATTENDER MOBILE
        // =========================================================

        $(""#AttenderMobile"").on(
    ""input"",
    function () {

        let value = $(this).val();

        // Allow digits only
        value = value.replace(/\D/g, """");

        // Maximum 20 digits
        if (value.length > 20) {
            value = value.substring(0, 20);
        }

        $(this).val(value);
    }
);


        // =========================================================
        // INSURANCE
        // =========================================================

        $(""#CustomerId"").on(
            ""change"",
            function() {

                const customerId =
                    $(this).val();


                if (customerId) {

                    $(""#PolicyNo"").focus();

                }

            }
        );


        // =========================================================
        // FORM SUBMIT VALIDATION
        // =========================================================

        $(""#admissionForm"").on(
            ""submit"",
            function(e) {

                const admissionDate =
                    $(""#AdmissionDate"").val();

                const admissionTime =
                    $(""#AdmissionTime"").val();

                const admissionType =
                    $(""#AdmissionType"").val();

                const priority =
                    $(""#Priority"").val();

                const patientId =
                    $(""#PatientId"").val();

                const departmentId =
                    $(""#DepartmentId"").val();

                const doctorId =
                    $(""#DoctorId"").val();

                const admissionReason =
                    ($(""#AdmissionReason"").val() || """")
                        .trim();

                const customerId =
                    $(""#CustomerId"").val();

                const policyNo =
                    ($(""#PolicyNo"").val() || """")
                        .trim();

                const dischargeDate =
                    $(""#ExpectedDischargeDate"").val();


                // -------------------------------------------------
                // PATIENT
                // -------------------------------------------------

                if (!patientId) {

                    e.preventDefault();

                    alert(
                        ""Please select a patient.""
                    );

                    $(""#PatientId"").focus();

                    return false;
                }


                // -------------------------------------------------
                // DATE
                // -------------------------------------------------

                if (!admissionDate) {

                    e.preventDefault();

                    alert(
                        ""Please select admission date.""
                    );

                    $(""#AdmissionDate"").focus();

                    return false;
                }


                const today =
                    getTodayDate();


                if (admissionDate < today &&
                    admissionDate !== $(""#AdmissionDate"").prop(""defaultValue"")) {

                    e.preventDefault();

                    alert(
                        ""Admission date cannot be in the past.""
                    );

                    $(""#AdmissionDate"").focus();

                    return false;
                }


                // -------------------------------------------------
                // TIME
                // -------------------------------------------------

                if (!admissionTime) {

                    e.preventDefault();

                    alert(
                        ""Please select admission time.""
                    );

                    $(""#AdmissionTime"").focus();

                    return false;
                }


                if (admissionDate === today) {

                    const currentTime =
                        getCurrentTime();


                    
                }


                // -------------------------------------------------
                // ADMISSION TYPE
                // -------------------------------------------------

                if (!admissionType) {

                    e.preventDefault();

                    alert(
                        ""Please select admission type.""
                    );

                    $(""#AdmissionType"").focus();

                    return false;
                }


                // -------------------------------------------------
                // PRIORITY
                // -------------------------------------------------

                if (!priority) {

                    e.preventDefault();

                    alert(
                        ""Please select priority.""
                    );

                    $(""#Priority"").focus();

                    return false;
                }


                // -------------------------------------------------
                // DEPARTMENT
                // -------------------------------------------------

                if (!departmentId) {

                    e.preventDefault();

                    alert(
                        ""Please select department.""
                    );

                    $(""#DepartmentId"").focus();

                    return false;
                }


                // -------------------------------------------------
                // DOCTOR
                // -------------------------------------------------

                if (!doctorId) {

                    e.preventDefault();

                    alert(
                        ""Please select doctor.""
                    );

                    $(""#DoctorId"").focus();

                    return false;
                }


                // -------------------------------------------------
                // ADMISSION REASON
                // -------------------------------------------------

                if (!admissionReason) {

                    e.preventDefault();

                    alert(
                        ""Admission reason is required.""
                    );

                    $(""#AdmissionReason"").focus();

                    return false;
                }


                if (admissionReason.length > 500) {

                    e.preventDefault();

                    alert(
                        ""Admission reason cannot exceed 500 characters.""
                    );

                    $(""#AdmissionReason"").focus();

                    return false;
                }


                // -------------------------------------------------
                // DISCHARGE DATE
                // -------------------------------------------------

                if (dischargeDate &&
                    dischargeDate < admissionDate) {

                    e.preventDefault();

                    alert(
                        ""Expected discharge date cannot be before admission date.""
                    );

                    $(""#ExpectedDischargeDate"").focus();

                    return false;
                }


                // -------------------------------------------------
                // INSURANCE / POLICY
                // -------------------------------------------------

                if (customerId &&
                    !policyNo) {

                    e.preventDefault();

                    alert(
                        ""Policy number is required when an insurance company is selected.""
                    );

                    $(""#PolicyNo"").focus();

                    return false;
                }


                // -------------------------------------------------
                // DISABLE BOTH SAVE BUTTONS
                // -------------------------------------------------

                $(""#saveButtonTop"")
                    .prop(""disabled"", true)
                    .html(
                        '<span class=""spinner-border spinner-border-sm me-1""></span> Saving...'
                    );


                $(""#saveButtonBottom"")
                    .prop(""disabled"", true)
                    .html(
                        '<span class=""spinner-border spinner-border-sm me-1""></span> Saving...'
                    );


                return true;

            }
        );

    </script>
");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
