namespace FastPACSAdmin.Models
{
    /// <summary>
    /// A study as the list shows it: the UID with "-" for ".", dates as yyyy-MM-dd.
    /// </summary>
    public class StudyModel
    {
        public string StudyInstanceUID { get; set; }
        public string StudyDescription { get; set; }
        public string ReferPhysi { get; set; }
        public string PatientID { get; set; }
        public string PatientName { get; set; }
        public string PatientDOB { get; set; }
        public string StudyDate { get; set; }
    }
}
