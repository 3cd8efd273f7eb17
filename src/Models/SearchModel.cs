/*
 * Carries search criteria; any field may be left empty, and the dates are nullable.
 */
using System;

namespace FastPACSAdmin.Models
{
    public class SearchModel
    {
        public string PatientID { get; set; }
        public string PatientName { get; set; }
        public DateTime? PatientDOB { get; set; }
        public DateTime? StudyDate { get; set; }
    }
}
