/*
 * Holds one patient's details for display; every field, dates included, is a string.
 */
namespace FastPACSAdmin.Models
{
    public class PatientModel
    {
        public string PatientID { get; set; }
        public string PatientName { get; set; }
        public string PatientDOB { get; set; }
        public string PatientSex { get; set; }
        public string LastModified { get; set; }
    }
}
