using System;
using System.Globalization;

namespace FastPACSAdmin.Models
{
    public static class StudyEdit
    {
        /// <summary>
        /// Copies a listed study into the edit form; the UID stays in its "-" form and the birth
        /// date is parsed back from yyyy-MM-dd.
        /// </summary>
        public static StudyEditModel GenerateEditFromStudyModel(StudyModel study)
        {
            return new StudyEditModel()
            {
                StudyInstanceUID = study.StudyInstanceUID,
                PatientID = study.PatientID,
                PatientName = study.PatientName,
                ReferPhysi = study.ReferPhysi,
                StudyDescription = study.StudyDescription,
                PatientDOB = string.IsNullOrWhiteSpace(study.PatientDOB) ? (DateTime?)null : DateTime.ParseExact(study.PatientDOB, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
        }
    }
}
