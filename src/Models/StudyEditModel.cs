/*
 * Holds the study edit form's fields; the birth date is a nullable DateTime, where null means none
 * was given.
 */
using System;

namespace FastPACSAdmin.Models
{
    public class StudyEditModel
    {
        public string StudyInstanceUID { get; set; }
        public string PatientID { get; set; }
        public string PatientName { get; set; }
        public string ReferPhysi { get; set; }
        public string StudyDescription { get; set; }
        public DateTime? PatientDOB { get; set; }
    }
}
