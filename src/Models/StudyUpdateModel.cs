/*
 * Turns an edited study into the values an update uses. GenerateFromStudyModel formats the birth
 * date and restores the dotted UID. It leaves OldPatientID, InsertPatient and UpdatePatientID
 * unset for the caller to fill in.
 */
namespace FastPACSAdmin.Models
{
    /// <summary>
    /// A study edit in the form the Conquest database stores: dotted UID, birth date as yyyyMMdd.
    /// </summary>
    public class StudyUpdateModel
    {
        public string OldPatientID { get; set; }
        public string NewPatientID { get; set; }
        public string PatientName { get; set; }
        public string PatientDOB { get; set; }
        public string StudyDescription { get; set; }
        public string ReferPhysi { get; set; }
        public string StudyInstanceUID { get; set; }
        public bool InsertPatient { get; set; }
        public bool UpdatePatientID { get; set; }

        public static StudyUpdateModel GenerateFromStudyModel(StudyEditModel study)
        {
            return new StudyUpdateModel()
            {
                NewPatientID = study.PatientID,
                PatientName = study.PatientName,
                PatientDOB = study.PatientDOB != null ? ((System.DateTime)study.PatientDOB).ToString("yyyyMMdd") : null,
                StudyDescription = study.StudyDescription,
                ReferPhysi = study.ReferPhysi,
                StudyInstanceUID = study.StudyInstanceUID.Replace("-", ".")
            };
        }
    }
}
