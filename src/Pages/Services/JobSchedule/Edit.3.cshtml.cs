/*
 * Holds the state of a Razor page for editing a job schedule: an optional schedule record, option
 * lists for the form's dropdowns, technician choices, an activity checklist, a branch manager
 * name, an error message and a technician-view flag. The nested classes are flat data holders, and
 * their string properties start as empty strings rather than null.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Data.SqlClient;
using Dapper;
using TalriVan.Models;
using System.Security.Claims;

namespace TalriVan.Pages.Services.JobSchedule
{
    public class EditModel : PageModel
    {
        /// <summary>
        /// Pairs a numeric technician id with a separate string user id, so one choice carries both
        /// identifiers.
        /// </summary>
        public class TechnicianOption
        {
            public int TechnicianId { get; set; }
            public string TechnicianName { get; set; } = "";
            public string TechUserId { get; set; } = "";
        }

        public class ActivityItem
        {
            public string Label { get; set; } = "";
            public string? Icon { get; set; }
            public bool IsDone { get; set; }
        }

        public class DropdownOption
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
        }

        public class BrandOption
        {
            public int BrandCabangID { get; set; }
            public string BrandName { get; set; } = "";
            public string BranchPrefix { get; set; } = "";
        }

        public class ServiceIndicationOption
        {
            public int Id { get; set; }
            public string IndicationName { get; set; } = "";
            /// <summary>
            /// Left null when an indication has no default job nature.
            /// </summary>
            public string? DefaultJobNature { get; set; }
        }

        public class MachineOption
        {
            public int MachineId { get; set; }
            public string MachineName { get; set; } = "";
            public string? SerialNumber { get; set; }
        }

        public List<TechnicianOption> Technicians { get; set; } = new();
        /// <summary>
        /// Unlike the lists, this starts null, so anything reading it must handle the case where no
        /// schedule has been set.
        /// </summary>
        public JobScheduleModel? Input { get; set; }

        // Dropdown data lists
        public List<BrandOption> Brands { get; set; } = new();
        /// <summary>
        /// These lists share one shape, with only an Id and a Name.
        /// </summary>
        public List<DropdownOption> Branches { get; set; } = new();
        public List<DropdownOption> Applications { get; set; } = new();
        public List<ServiceIndicationOption> ServiceIndications { get; set; } = new();
        public List<DropdownOption> BusinessTypes { get; set; } = new();
        public List<DropdownOption> Customers { get; set; } = new();
        public List<DropdownOption> Models { get; set; } = new();
        public List<DropdownOption> Products { get; set; } = new();
        public List<MachineOption> Machines { get; set; } = new();

        public List<string> SalesNames { get; set; } = new();

        public string? BranchManagerName { get; set; }

        public string? ErrorMessage { get; set; }
        public bool IsTechnicianView { get; set; }

        /// <summary>
        /// Each item has a label, an optional icon and a done flag.
        /// </summary>
        public List<ActivityItem> Activities { get; set; } = new();
    }
}
